/*
 * Data about one shortcut file: its path, target, arguments and icon. DisplayName prefers a
 * non-blank Description over Name, and HasDuplicateDisplayName is a settable flag.
 */
namespace WebPilot.Models
{
    public class DesktopShortcutInfo
    {
        public string Name { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public string? TargetPath { get; set; }
        public string? Arguments { get; set; }
        public string? IconLocation { get; set; }
        public string? Description { get; set; }
        public string DisplayName => !string.IsNullOrWhiteSpace(Description) ? Description! : Name;
        public string TechnicalName => Name;
        public bool HasDuplicateDisplayName { get; set; }
    }
}
