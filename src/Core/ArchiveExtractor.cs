using System.IO;
using System.IO.Compression;

namespace ZipReveal.Core;

public static class ArchiveExtractor
{
    /// <summary>
    /// Extracts a .zip into a new folder beside it, named after the archive, or "name (2)", "name (3)", …
    /// where that name is taken. Returns the folder's path.
    /// </summary>
    public static string Extract(string archivePath)
    {
        string fullPath = Path.GetFullPath(archivePath);
        string parent = Path.GetDirectoryName(fullPath)!;
        string name = Path.GetFileNameWithoutExtension(fullPath);

        // Opened before any folder is made, so a file that is not a zip throws and leaves nothing behind.
        using var archive = ZipFile.OpenRead(fullPath);

        string folder = Path.Combine(parent, name);
        for (int n = 2; Directory.Exists(folder) || File.Exists(folder); n++)
            folder = Path.Combine(parent, $"{name} ({n})");

        archive.ExtractToDirectory(folder);
        return folder;
    }
}
