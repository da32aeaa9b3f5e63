/*
 * Describes a browser at run time: the executable to start, where its profiles live, the argument
 * that selects a profile, and where to look up its newest version. Five presets are static
 * properties that build a new object on each read. Definitions captures one instance of each when
 * the type initializes, and All and GetByKey hand out those shared instances. FromSettings lays a
 * BrowserSettings over the matching preset, and non-blank settings fields win.
 */
namespace WebPilot.Models
{
    public class Browser
    {
        /// <summary>Key used to identify this browser (matches BrowserSettings.Key).</summary>
        public string Key { get; set; } = string.Empty;

        /// <summary>Display name.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Executable file name.</summary>
        public string ExecutableName { get; set; } = string.Empty;

        /// <summary>Default installation path.</summary>
        public string DefaultInstallPath { get; set; } = string.Empty;

        /// <summary>Default user-data directory.</summary>
        public string ProfilesFolder { get; set; } = string.Empty;

        /// <summary>Prefix for the profile launch argument, e.g. "--user-data-dir" or "--profile".</summary>
        public string ProfileArgument { get; set; } = string.Empty;

        /// <summary>URL to query for the latest version.</summary>
        public string VersionCheckUrl { get; set; } = string.Empty;

        /// <summary>Dot-notation path into the version JSON, e.g. "LATEST_FIREFOX_VERSION" or "versions[0].version".</summary>
        public string VersionJsonPath { get; set; } = string.Empty;

        // ── Preset definitions ────────────────────────────────────────────────────

        public static Browser Firefox => new()
        {
            Key              = "Firefox",
            Name             = "Mozilla Firefox",
            ExecutableName   = "firefox.exe",
            DefaultInstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Mozilla Firefox"),
            ProfilesFolder   = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles"),
            ProfileArgument  = "-profile",
            VersionCheckUrl  = "https://product-details.mozilla.org/1.0/firefox_versions.json",
            VersionJsonPath  = "LATEST_FIREFOX_VERSION"
        };

        /// <summary>
        /// This ProfileArgument has no trailing "=". FromSettings applied to the default settings
        /// entry for this key instead yields "--user-data-dir=", which it takes from
        /// "--user-data-dir=$".
        /// </summary>
        public static Browser Chrome => new()
        {
            Key              = "Chrome",
            Name             = "Google Chrome",
            ExecutableName   = "chrome.exe",
            DefaultInstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application"),
            ProfilesFolder   = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data"),
            ProfileArgument  = "--user-data-dir",
            VersionCheckUrl  = "https://versionhistory.googleapis.com/v1/chrome/platforms/win/channels/stable/versions",
            VersionJsonPath  = "versions[0].version"
        };

        /// <summary>
        /// FromSettings falls back to this DefaultInstallPath only when the settings' InstallPath
        /// is blank. The default settings entry for this key lists ProgramFilesX86 first.
        /// </summary>
        public static Browser Edge => new()
        {
            Key              = "Edge",
            Name             = "Microsoft Edge",
            ExecutableName   = "msedge.exe",
            DefaultInstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application"),
            ProfilesFolder   = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "User Data"),
            ProfileArgument  = "--user-data-dir",
            VersionCheckUrl  = "https://edgeupdates.microsoft.com/api/products",
            VersionJsonPath  = "$[?(@.Product == 'Stable')].Releases[0].ProductVersion"
        };

        /// <summary>
        /// The version-check fields are empty here. Since FromSettings takes them only from the
        /// preset, a Browser built for this key has no URL to query, whatever the settings hold.
        /// </summary>
        public static Browser Brave => new()
        {
            Key              = "Brave",
            Name             = "Brave",
            ExecutableName   = "brave.exe",
            DefaultInstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BraveSoftware", "Brave-Browser", "Application"),
            ProfilesFolder   = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveSoftware", "Brave-Browser", "User Data"),
            ProfileArgument  = "--user-data-dir",
            VersionCheckUrl  = string.Empty,
            VersionJsonPath  = string.Empty
        };

        /// <summary>
        /// Has the same empty version-check fields as the preset above.
        /// </summary>
        public static Browser Opera => new()
        {
            Key              = "Opera",
            Name             = "Opera",
            ExecutableName   = "opera.exe",
            DefaultInstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Opera"),
            ProfilesFolder   = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Opera Software", "Opera Stable"),
            ProfileArgument  = "--user-data-dir",
            VersionCheckUrl  = string.Empty,
            VersionJsonPath  = string.Empty
        };

        // ── Registry ──────────────────────────────────────────────────────────────

        private static readonly Browser[] Definitions =
        [
            Firefox, Chrome, Edge, Brave, Opera
        ];

        /// <summary>Extracts the portion of Arguments that comes before "$" (the launch argument prefix).</summary>
        private static string ExtractProfileArgumentPrefix(string arguments)
        {
            // Finds the first "$", and everything from it onward is dropped. For example,
            // "-profile $" gives index 9, the slice is "-profile ", and TrimEnd leaves "-profile".
            int idx = arguments.IndexOf('$');
            // With no "$", the whole string is trimmed on both sides. With one, only trailing
            // whitespace goes, so "--user-data-dir=$" (index 16) keeps its "=" and becomes
            // "--user-data-dir=".
            return idx < 0 ? arguments.Trim() : arguments[..idx].TrimEnd();
        }

        /// <summary>
        /// Returns the shared Definitions array itself. Its Browser objects are mutable, so a
        /// change made through one is seen by every later All or GetByKey caller.
        /// </summary>
        public static IReadOnlyList<Browser> All => Definitions;

        /// <summary>
        /// Returns the first preset whose Key equals the argument while ignoring case. It returns
        /// null for an unknown key and for a null key, since string.Equals is false against a null
        /// value.
        /// </summary>
        public static Browser? GetByKey(string key) =>
            Definitions.FirstOrDefault(b => b.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

        /// <summary>Builds a Browser from a BrowserSettings – uses preset data as fallback for fields not overridden.</summary>
        public static Browser FromSettings(BrowserSettings settings)
        {
            // For a key with no preset, the fallback has empty executable, path, argument and
            // version fields, so any blank settings field stays blank in the result.
            var preset = GetByKey(settings.Key) ?? new Browser { Key = settings.Key, Name = settings.Name };
            // Each of the four per-browser fields takes the settings value unless that value is
            // null, empty or whitespace. InstallPath is copied as stored, not through
            // ResolveInstallPath, and AlternativeInstallPaths is not carried over.
            return new Browser
            {
                Key                = settings.Key,
                Name               = settings.Name,
                ExecutableName     = string.IsNullOrWhiteSpace(settings.ExecutableName) ? preset.ExecutableName : settings.ExecutableName,
                DefaultInstallPath = string.IsNullOrWhiteSpace(settings.InstallPath)    ? preset.DefaultInstallPath : settings.InstallPath,
                ProfilesFolder     = string.IsNullOrWhiteSpace(settings.ProfilesFolder) ? preset.ProfilesFolder : settings.ProfilesFolder,
                ProfileArgument    = string.IsNullOrWhiteSpace(settings.Arguments)       ? preset.ProfileArgument : ExtractProfileArgumentPrefix(settings.Arguments),
                VersionCheckUrl    = preset.VersionCheckUrl,
                VersionJsonPath    = preset.VersionJsonPath
            };
        }
    }
}
