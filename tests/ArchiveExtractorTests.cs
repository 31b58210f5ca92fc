/*
 * Tests ArchiveExtractor.Extract on archives built in a fresh temporary directory that Dispose
 * deletes with everything in it. One test builds a two-entry zip and extracts it three times to
 * check the folder naming; the other checks that a non-zip throws before any folder exists.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;
using ZipReveal.Core;

namespace ZipReveal.Tests;

public class ArchiveExtractorTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zipreveal-extract-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ExtractsBesideTheArchiveIntoAFreeName()
    {
        string archive = Path.Combine(_dir, "photos.zip");
        // The archive is disposed before Extract opens it, so its central directory is written and
        // the file is complete.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("a.txt").Open())) writer.Write("first");
            using (var writer = new StreamWriter(zip.CreateEntry("sub/b.txt").Open())) writer.Write("second");
        }

        string first = ArchiveExtractor.Extract(archive);
        Assert.Equal(Path.Combine(_dir, "photos"), first);
        Assert.Equal("first", File.ReadAllText(Path.Combine(first, "a.txt")));
        Assert.Equal("second", File.ReadAllText(Path.Combine(first, "sub", "b.txt")));

        // A folder and then a file holding the next names are both passed over.
        Assert.Equal(Path.Combine(_dir, "photos (2)"), ArchiveExtractor.Extract(archive));
        // An empty file takes "photos (3)", and Extract's File.Exists check passes over it to
        // "photos (4)".
        File.WriteAllText(Path.Combine(_dir, "photos (3)"), "");
        Assert.Equal(Path.Combine(_dir, "photos (4)"), ArchiveExtractor.Extract(archive));
    }

    [Fact]
    public void NotAZipThrowsAndLeavesNoFolder()
    {
        string archive = Path.Combine(_dir, "broken.zip");
        File.WriteAllText(archive, "this is not a zip archive");

        // ZipFile.OpenRead throws before Extract makes any folder.
        Assert.Throws<InvalidDataException>(() => ArchiveExtractor.Extract(archive));
        Assert.False(Directory.Exists(Path.Combine(_dir, "broken")));
    }
}
