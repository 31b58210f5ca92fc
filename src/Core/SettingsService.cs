using System;
using System.IO;
using System.Text.Json;

namespace ZipReveal.Core;

/// <summary>Reads the user's settings from %APPDATA%\ZipReveal\settings.json; a missing or broken file gives the defaults.</summary>
public sealed class SettingsService
{
    public SettingsService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZipReveal", "settings.json"))
    {
    }

    public SettingsService(string settingsPath)
    {
        try
        {
            var stored = JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(settingsPath));
            if (stored is null) return;
            ShowWindowOnAssociationLaunch = stored.ShowWindowOnAssociationLaunch;
            ShowWindowThresholdMB = stored.ShowWindowThresholdMB;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // App creates this unguarded at start, so an unreadable file keeps the defaults.
        }
    }

    /// <summary>Whether opening an archive from Explorer shows the window; false means zero-UI mode.</summary>
    public bool ShowWindowOnAssociationLaunch { get; } = true;

    /// <summary>Archives of at least this many MB always show the window; 0 turns this off.</summary>
    public int ShowWindowThresholdMB { get; }

    private sealed record StoredSettings(bool ShowWindowOnAssociationLaunch = true, int ShowWindowThresholdMB = 0);
}
