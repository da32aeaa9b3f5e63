namespace WebPilot.Models
{
    /// <summary>
    /// One browser entry as saved in settings, built-in or custom.
    /// </summary>
    public class BrowserSettings
    {
        public string Key { get; set; } = string.Empty;
        public string Name                  { get; set; } = string.Empty;
        public string ExecutableName        { get; set; } = string.Empty;
        public string InstallPath           { get; set; } = string.Empty;
        public List<string> AlternativeInstallPaths { get; set; } = [];

        /// <summary>Returns the first path (InstallPath then AlternativeInstallPaths) where the executable exists, or null.</summary>
        public string? ResolveInstallPath()
        {
            // InstallPath is checked before the alternatives, so it wins when the executable
            // exists in several places.
            if (File.Exists(Path.Combine(InstallPath, ExecutableName)))
                return InstallPath;
            foreach (var alt in AlternativeInstallPaths)
                if (File.Exists(Path.Combine(alt, ExecutableName)))
                    return alt;
            // Null when the executable is in none of the listed folders; an empty list just skips
            // the loop.
            return null;
        }
        /// <summary>
        /// Hits the file system on every read.
        /// </summary>
        public bool IsInstalled => ResolveInstallPath() != null;
        public string Arguments             { get; set; } = string.Empty;
        public bool   IsEnabled             { get; set; } = true;
        public string ProfilesFolder        { get; set; } = string.Empty;
        public string VersionCheckUrl       { get; set; } = string.Empty;
        public string VersionJsonPath       { get; set; } = string.Empty;
        public string WingetId              { get; set; } = string.Empty;

        /// <summary>
        /// For Firefox-family browsers ("-profile $"), the Mozilla-style Profiles folder, whose
        /// parent is the browser's own user folder; null for other browsers.
        /// </summary>
        public string? MozillaDir =>
            Arguments.StartsWith("-profile", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(ProfilesFolder)
                ? ProfilesFolder
                : null;
    }
}
