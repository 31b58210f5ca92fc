using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using ZipReveal.Core;

namespace ZipReveal;

public partial class MainWindow : Window
{
    private bool _extracting;

    public MainWindow()
    {
        InitializeComponent();
    }

    // Runs on the UI thread and never throws: App discards the task.
    public async Task StartExtractionAsync(string archivePath, bool zeroUiMode)
    {
        _extracting = true;
        StatusText.Text = $"Extracting {Path.GetFileName(archivePath)}…";
        ExtractionProgress.Visibility = Visibility.Visible;
        try
        {
            string folder = await Task.Run(() => ArchiveExtractor.Extract(archivePath));
            StatusText.Text = $"Extracted to {folder}";
            Process.Start("explorer.exe", new[] { folder })?.Dispose();
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not extract {Path.GetFileName(archivePath)}: {ex.Message}";
            if (zeroUiMode)
                MessageBox.Show(StatusText.Text, "Zip Reveal", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ExtractionProgress.Visibility = Visibility.Collapsed;
            _extracting = false;
        }

        // App set ShutdownMode to OnExplicitShutdown for zero-UI mode, so nothing else ends the process.
        if (zeroUiMode)
            Application.Current.Shutdown();
    }

    // Called on the UI thread for an archive that a second launch forwarded; false makes App answer Busy.
    public bool ReceiveForwardedArchive(string archivePath)
    {
        if (_extracting)
            return false;

        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        _ = StartExtractionAsync(archivePath, false);
        return true;
    }
}
