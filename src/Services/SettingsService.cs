using System.Text.Json;
using WebPilot.Models;

namespace WebPilot.Services;

public class SettingsService
{
    private readonly string _settingsFile;

    public SettingsService()
    {
        ApplicationEnvironment.EnsureDataFolderExists();
        _settingsFile = ApplicationEnvironment.SettingsFile;
    }

    /// <summary>
    /// A missing file gives defaults. Migration must run before the merge, because the merge adds
    /// the built-in entries and would make the migration check skip the legacy properties.
    /// </summary>
    public AppSettings Load()
    {
        if (!File.Exists(_settingsFile))
            return new AppSettings();

        var json = File.ReadAllText(_settingsFile);
        // A JSON literal null gives defaults. Malformed JSON throws out of Load.
        var settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();

        MigrateLegacyBrowserSettings(settings, json);
        MergeDefaultBrowsers(settings);

        return settings;
    }

    /// <summary>
    /// Ensures built-in browser entries reflect the latest installation paths from Browser.cs.
    /// Without this, existing users keep stale paths saved in settings.json.
    /// </summary>
    private static void MergeDefaultBrowsers(AppSettings settings)
    {
        // Only the install paths and the winget id are refreshed from the defaults. The user's
        // executable name and arguments are kept, and built-in entries missing from the saved list
        // are appended.
        foreach (var def in AppSettings.CreateDefaultBrowsers())
        {
            var existing = settings.Browsers.FirstOrDefault(b =>
                string.Equals(b.Key, def.Key, StringComparison.OrdinalIgnoreCase));

            if (existing is null)
            {
                settings.Browsers.Add(def);
                continue;
            }

            existing.InstallPath = def.InstallPath;
            existing.AlternativeInstallPaths = def.AlternativeInstallPaths;
            existing.WingetId = def.WingetId;
        }
    }

    // Older settings.json formats stored each built-in browser's settings as flat
    // FirefoxPath/FirefoxExecutable/FirefoxArguments properties rather than the Browsers list.
    // This migration rebuilds the Browsers list from those properties.
    private static void MigrateLegacyBrowserSettings(AppSettings settings, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // Migration is skipped once the file's own Browsers list holds any built-in key (without
        // that list, Browsers only holds the defaults). The match is case-sensitive, unlike the
        // lookups elsewhere.
        if (root.TryGetProperty("Browsers", out _) &&
            settings.Browsers.Any(b => b.Key is "Firefox" or "Chrome" or "Edge"))
            return;

        var migrated = AppSettings.CreateDefaultBrowsers();
        foreach (var b in migrated)
        {
            var pathKey = b.Key + "Path";
            var executableKey = b.Key + "Executable";
            var argumentsKey = b.Key + "Arguments";

            // A JSON null keeps the default value. A property that is present but not a string
            // makes GetString throw.
            if (root.TryGetProperty(pathKey, out var path))
                b.InstallPath = path.GetString() ?? b.InstallPath;
            if (root.TryGetProperty(executableKey, out var executable))
                b.ExecutableName = executable.GetString() ?? b.ExecutableName;
            if (root.TryGetProperty(argumentsKey, out var arguments))
                b.Arguments = arguments.GetString() ?? b.Arguments;
        }

        // This replaces any existing Browsers list, including custom entries stored there.
        settings.Browsers = migrated;
    }

    /// <summary>
    /// Unlike profiles, settings are overwritten without a .bak copy.
    /// </summary>
    public void Save(AppSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_settingsFile, json);
    }

    public async Task SaveAsync(AppSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_settingsFile, json);
    }
}
