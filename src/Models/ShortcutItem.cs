using WebPilot.Services;

namespace WebPilot.Models;

/// <summary>
/// A desktop shortcut that launches one of a browser's profiles.
/// </summary>
public class ShortcutItem
{
    public DesktopShortcutInfo Shortcut { get; init; } = new();

    /// <summary>
    /// The shortcuts of <paramref name="folder"/> (the Desktop when null) that launch one of the
    /// profiles; with <paramref name="browserExe"/>, only those whose target is that executable.
    /// </summary>
    public static List<ShortcutItem> CreateFromProfiles(
        IEnumerable<(string displayName, string profilePath, int shortcutCount)> profiles,
        string? folder,
        string? browserExe)
    {
        var shortcuts = ShortcutService.GetDesktopShortcuts(folder)
            .Where(s => browserExe is null || string.Equals((s.TargetPath ?? string.Empty).Trim('"'), browserExe, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return profiles
            .SelectMany(p => shortcuts.Where(s => ShortcutService.LaunchesProfile(s, p.profilePath))
                .Select(s => new ShortcutItem { Shortcut = s }))
            .ToList();
    }
}
