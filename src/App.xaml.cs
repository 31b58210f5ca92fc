/*
 * Keeps one running instance per session with a named mutex, and sends a later launch's archive
 * path over a named pipe to the instance already running. The first instance runs a background
 * thread that accepts one pipe client at a time. It reads a length-prefixed UTF-8 path, passes it
 * to the main window on the UI thread, and answers with one status byte. On exit the listener flag
 * is cleared and the waiting pipe is disposed to release the thread, then the mutex is released.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZipReveal.Core;

namespace ZipReveal;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session.
    /// </summary>
    private const string InstanceMutexName = @"Local\ZipReveal.SingleInstance";
    private const string InstancePipeName = "ZipReveal.SingleInstance.IPC";
    /// <summary>
    /// Caps the path in characters; byte checks use three times this, the most UTF-8 bytes one
    /// UTF-16 char can need.
    /// </summary>
    private const int MaxForwardedArchivePathLength = 32767;

    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// ReleaseMutex throws if the calling thread does not own the mutex, so it is only called when
    /// this instance created it.
    /// </summary>
    private bool _ownsMutex;
    private readonly object _pipeLock = new();
    private volatile bool _pipeListenerRunning;
    /// <summary>
    /// Shared with OnExit under _pipeLock so shutdown can dispose the pipe blocked in
    /// WaitForConnection.
    /// </summary>
    private NamedPipeServerStream? _listeningPipe;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The mutex is requested as initially owned; createdNew is false when another instance
        // already holds the name.
        _singleInstanceMutex = new Mutex(true, InstanceMutexName, out bool createdNew);
        _ownsMutex = createdNew;
        if (!createdNew)
        {
            HandleSecondaryLaunch(e.Args);
            Shutdown();
            return;
        }

        base.OnStartup(e);

        // Check for zero-UI mode: if launched with a single archive argument and
        // ShowWindowOnAssociationLaunch is false, skip showing the window entirely.
        var settingsSvc = new SettingsService();
        // Only the first argument is considered, and a path that does not exist counts as no
        // archive.
        bool launchingWithArchive = e.Args.Length > 0 && File.Exists(e.Args[0]);
        bool zeroUiMode = launchingWithArchive && !settingsSvc.ShowWindowOnAssociationLaunch;

        // Size threshold: archives at or above it always show the window.
        if (launchingWithArchive && settingsSvc.ShowWindowThresholdMB > 0)
        {
            try
            {
                var fi = new FileInfo(e.Args[0]);
                // The cast to long comes before multiplying so large settings do not overflow int;
                // e.g. 50 MB gives 52,428,800 bytes.
                long thresholdBytes = (long)settingsSvc.ShowWindowThresholdMB * 1024 * 1024;
                if (fi.Exists && fi.Length >= thresholdBytes)
                    zeroUiMode = false;
            }
            catch { /* if we can't stat the file, keep the setting's choice */ }
        }

        if (zeroUiMode)
        {
            // Set ShutdownMode to OnExplicitShutdown before the window would show,
            // so closing the (already hidden) window doesn't terminate the process.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        var win = new MainWindow();
        MainWindow = win;
        // Started before extraction begins so later launches can forward archives while this one
        // works.
        StartPipeListener();

        if (!zeroUiMode)
            win.Show();

        // The zero-UI flag is handed to the window so extraction knows no window was shown.
        if (launchingWithArchive)
            _ = win.StartExtractionAsync(e.Args[0], zeroUiMode);
        else
            win.Show();
    }

    private void HandleSecondaryLaunch(string[] args)
    {
        string? archive = args is { Length: > 0 } ? args[0] : null;
        if (string.IsNullOrWhiteSpace(archive) || !File.Exists(archive))
        {
            MessageBox.Show("Zip Reveal is already running.", "Zip Reveal",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ForwardResult result;
        try
        {
            result = ForwardArchive(archive);
        }
        catch
        {
            result = ForwardResult.Unavailable;
        }

        // Busy counts as delivered, so only a failed forward shows a warning.
        if (result is ForwardResult.Busy or ForwardResult.Accepted)
            return;

        MessageBox.Show("Zip Reveal is already running, but the archive could not be sent to it. Please try again.",
            "Zip Reveal", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void StartPipeListener()
    {
        _pipeListenerRunning = true;
        // A background thread, so the blocking pipe wait does not keep the process alive.
        var thread = new Thread(ListenForForwardedArchives)
        {
            IsBackground = true,
            Name = "ZipReveal archive forwarding"
        };
        thread.Start();
    }

    private void ListenForForwardedArchives()
    {
        while (_pipeListenerRunning)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // Only one server instance may exist, so a new pipe is made for each client after
                // the previous one is disposed.
                pipe = new NamedPipeServerStream(
                    InstancePipeName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.None);
                lock (_pipeLock)
                {
                    // Rechecked under the lock in case OnExit ran after the loop test; otherwise
                    // this pipe would wait with nothing left to dispose it.
                    if (!_pipeListenerRunning)
                    {
                        pipe.Dispose();
                        break;
                    }

                    _listeningPipe = pipe;
                }

                pipe.WaitForConnection();
                HandleForwardedArchive(pipe);
            }
            catch (IOException)
            {
                // The listener pipe is replaced between connections, and shutdown can close it while waiting.
            }
            catch (ObjectDisposedException)
            {
                // Shutdown disposes the active pipe to release the wait.
            }
            finally
            {
                lock (_pipeLock)
                {
                    // Clears the field only if it still holds this pipe, since OnExit may already
                    // have cleared it.
                    if (ReferenceEquals(_listeningPipe, pipe))
                        _listeningPipe = null;
                }

                pipe?.Dispose();
            }
        }
    }

    private void HandleForwardedArchive(Stream stream)
    {
        var result = ForwardResult.Unavailable;
        try
        {
            string? archive = ReadForwardedArchivePath(stream);
            // Bounded in characters here, after the byte bound already checked while reading.
            if (!string.IsNullOrWhiteSpace(archive) &&
                archive.Length <= MaxForwardedArchivePathLength &&
                File.Exists(archive))
            {
                result = DispatchForwardedArchive(archive);
            }
        }
        catch
        {
            result = ForwardResult.Unavailable;
        }

        // A reply is always attempted so the client's ReadByte gets a status rather than waiting
        // on an open pipe.
        try
        {
            stream.WriteByte((byte)result);
            stream.Flush();
        }
        catch { }
    }

    private ForwardResult DispatchForwardedArchive(string archivePath)
    {
        var completion = new TaskCompletionSource<ForwardResult>();
        // Shared between this thread and the UI callback; the compare-exchanges below make exactly
        // one side move it out of 0.
        int requestState = 0; // 0 = waiting, 1 = processing, 2 = timed out

        try
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Skips the work if the caller has already timed out and returned Unavailable.
                if (Interlocked.CompareExchange(ref requestState, 1, 0) != 0)
                    return;

                try
                {
                    completion.TrySetResult(MainWindow is MainWindow win
                        ? win.ReceiveForwardedArchive(archivePath) ? ForwardResult.Accepted : ForwardResult.Busy
                        : ForwardResult.Unavailable);
                }
                catch
                {
                    completion.TrySetResult(ForwardResult.Unavailable);
                }
            }));

            // Waits up to ten seconds for the UI thread to handle the request.
            if (completion.Task.Wait(TimeSpan.FromSeconds(10)))
                return completion.Task.Result;

            // Succeeding here means the callback has not started and will now skip; failing means
            // it is already running, so its result is awaited with no limit.
            if (Interlocked.CompareExchange(ref requestState, 2, 0) == 0)
                return ForwardResult.Unavailable;

            completion.Task.Wait();
            return completion.Task.Result;
        }
        catch
        {
            return ForwardResult.Unavailable;
        }
    }

    private static ForwardResult ForwardArchive(string archivePath)
    {
        using var pipe = new NamedPipeClientStream(".", InstancePipeName, PipeDirection.InOut, PipeOptions.None);
        // Throws TimeoutException if no server accepts within three seconds; HandleSecondaryLaunch
        // turns that into Unavailable.
        pipe.Connect(3000);
        WriteForwardedArchivePath(pipe, archivePath);
        int value = pipe.ReadByte();
        // ReadByte returns -1 when the server closes without replying.
        return value >= 0 ? (ForwardResult)value : ForwardResult.Unavailable;
    }

    private static void WriteForwardedArchivePath(Stream stream, string archivePath)
    {
        byte[] data = Encoding.UTF8.GetBytes(archivePath);
        if (data.Length > MaxForwardedArchivePathLength * 3)
            throw new InvalidDataException("The archive path is too long.");

        // Four-byte length prefix in machine byte order, which matches because both ends run on
        // the same machine.
        byte[] length = BitConverter.GetBytes(data.Length);
        stream.Write(length, 0, length.Length);
        stream.Write(data, 0, data.Length);
        stream.Flush();
    }

    private static string ReadForwardedArchivePath(Stream stream)
    {
        byte[] lengthBuffer = new byte[4];
        ReadExactly(stream, lengthBuffer, lengthBuffer.Length);
        int length = BitConverter.ToInt32(lengthBuffer, 0);
        // Rejects negative or oversized lengths from a corrupt header before allocating the
        // buffer.
        if (length < 0 || length > MaxForwardedArchivePathLength * 3)
            throw new InvalidDataException("The archive path length is invalid.");

        byte[] data = new byte[length];
        ReadExactly(stream, data, length);
        return Encoding.UTF8.GetString(data);
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops; zero means the peer closed
    /// early.
    /// </summary>
    private static void ReadExactly(Stream stream, byte[] buffer, int count)
    {
        int total = 0;
        while (total < count)
        {
            int read = stream.Read(buffer, total, count - total);
            if (read == 0) throw new EndOfStreamException();
            total += read;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The flag is cleared before disposing so the listener loop exits instead of opening a new
        // pipe.
        _pipeListenerRunning = false;
        lock (_pipeLock)
        {
            if (_listeningPipe is not null)
            {
                _listeningPipe.Dispose();
                _listeningPipe = null;
            }
        }

        if (_singleInstanceMutex is not null)
        {
            if (_ownsMutex) _singleInstanceMutex.ReleaseMutex();
            _singleInstanceMutex.Dispose();
        }
        base.OnExit(e);
    }

    /// <summary>
    /// Backed by byte so each value fits in the single reply byte.
    /// </summary>
    private enum ForwardResult : byte
    {
        Accepted = 1,
        Busy = 2,
        Unavailable = 3
    }
}
