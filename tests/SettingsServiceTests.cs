/*
 * Tests the path-taking SettingsService constructor on files in a per-test temporary directory
 * that Dispose deletes. One test checks that both stored values are read; the other checks that a
 * missing or malformed file leaves the defaults, true and 0.
 */
using System;
using System.IO;
using Xunit;
using ZipReveal.Core;

namespace ZipReveal.Tests;

public class SettingsServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zipreveal-settings-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ReadsValuesFromTheFile()
    {
        string path = Path.Combine(_dir, "settings.json");
        File.WriteAllText(path, """{ "ShowWindowOnAssociationLaunch": false, "ShowWindowThresholdMB": 200 }""");

        var settings = new SettingsService(path);

        Assert.False(settings.ShowWindowOnAssociationLaunch);
        Assert.Equal(200, settings.ShowWindowThresholdMB);
    }

    [Fact]
    public void MissingOrMalformedFileGivesTheDefaults()
    {
        string malformed = Path.Combine(_dir, "settings.json");
        // The truncated JSON raises a JsonException and the missing file raises an IOException,
        // and the constructor catches both.
        File.WriteAllText(malformed, "{ ShowWindowOnAssociationLaunch: ");

        foreach (string path in new[] { Path.Combine(_dir, "missing.json"), malformed })
        {
            var settings = new SettingsService(path);
            Assert.True(settings.ShowWindowOnAssociationLaunch);
            Assert.Equal(0, settings.ShowWindowThresholdMB);
        }
    }
}
