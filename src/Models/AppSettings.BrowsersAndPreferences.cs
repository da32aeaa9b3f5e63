/*
 * Holds the browser list and the user's app-wide preferences as settable properties of the partial
 * AppSettings class. Browsers starts from CreateDefaultBrowsers, which builds twelve presets with
 * three of them enabled. User-added entries go in CustomBrowsers, which starts empty. Each
 * preset's Arguments is a template holding a "$" placeholder, and Browser.FromSettings later cuts
 * it down to the part before that "$". The other properties are plain values, many of them strings
 * that stand for fixed choices, and each carries the default a new instance starts with.
 */
namespace WebPilot.Models
{
    public partial class AppSettings
    {
        /// <summary>
        /// Set from a list built for this instance alone, so changing one AppSettings object's
        /// entries leaves other instances and later default lists untouched.
        /// </summary>
        public List<BrowserSettings> Browsers { get; set; } = CreateDefaultBrowsers();

        /// <summary>
        /// Returns a new list on every call, always in the same order. Install and profile folders
        /// are computed from the current user's special folders at the moment of the call, so the
        /// paths follow the running machine and account. Entries whose Arguments start with
        /// "-profile" get a non-null BrowserSettings.MozillaDir, which is their ProfilesFolder. The
        /// "--user-data-dir=$" entries get null there.
        /// </summary>
        public static List<BrowserSettings> CreateDefaultBrowsers()
        {
            // Short alias for Environment.GetFolderPath. That call returns an empty string for a
            // special folder that does not exist on the machine, and Path.Combine then yields a
            // relative path.
            static string Pf(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);

            // Only the first three entries set VersionCheckUrl and VersionJsonPath, and only those
            // three start enabled. Where AlternativeInstallPaths is set,
            // BrowserSettings.ResolveInstallPath tries those folders in listed order after
            // InstallPath and returns the first one containing ExecutableName. Two entries share
            // the same ExecutableName and differ only in their folders.
            return
            [
                new BrowserSettings
                {
                    // Browser.GetByKey matches Key while ignoring case, but only five of these
                    // twelve keys have a preset there. For the other keys FromSettings falls back
                    // to a blank preset. FromSettings also always takes the version-check fields
                    // from the preset and never from these settings, so those seven keys end up
                    // with empty version-check fields.
                    Key                 = "Firefox",
                    Name                = "Mozilla Firefox",
                    ExecutableName      = "firefox.exe",
                    InstallPath         = Path.Combine(Pf(Environment.SpecialFolder.ProgramFiles), "Mozilla Firefox"),
                    Arguments           = "-profile $",
                    ProfilesFolder      = Path.Combine(Pf(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles"),
                    VersionCheckUrl     = "https://product-details.mozilla.org/1.0/firefox_versions.json",
                    VersionJsonPath     = "LATEST_FIREFOX_VERSION",
                    WingetId            = "Mozilla.Firefox",
                    IsEnabled           = true
                },
                new BrowserSettings
                {
                    Key                 = "Chrome",
                    Name                = "Google Chrome",
                    ExecutableName      = "chrome.exe",
                    InstallPath         = Path.Combine(Pf(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application"),
                    Arguments           = "--user-data-dir=$",
                    ProfilesFolder      = Path.Combine(Pf(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data"),
                    VersionCheckUrl     = "https://versionhistory.googleapis.com/v1/chrome/platforms/win/channels/stable/versions",
                    VersionJsonPath     = "versions[0].version",
                    WingetId            = "Google.Chrome",
                    IsEnabled           = true
                },
                new BrowserSettings
                {
                    Key                  = "Edge",
                    Name                 = "Microsoft Edge",
                    ExecutableName       = "msedge.exe",
                    InstallPath          = Path.Combine(Pf(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application"),
                    AlternativeInstallPaths = [Path.Combine(Pf(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application")],
                    Arguments            = "--user-data-dir=$",
                    ProfilesFolder       = Path.Combine(Pf(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "User Data"),
                    VersionCheckUrl      = "https://edgeupdates.microsoft.com/api/products",
                    VersionJsonPath      = "$[?(@.Product == 'Stable')].Releases[0].ProductVersion",
                    WingetId             = "Microsoft.Edge",
                    IsEnabled            = true
                },
                new BrowserSettings
                {
                    Key                 = "Brave",
                    Name                = "Brave",
                    ExecutableName      = "brave.exe",
                    InstallPath         = Path.Combine(Pf(Environment.SpecialFolder.ProgramFiles), "BraveSoftware", "Brave-Browser", "Application"),
                    AlternativeInstallPaths = [Path.Combine(Pf(Environment.SpecialFolder.ProgramFilesX86), "BraveSoftware", "Brave-Browser", "Application")],
                    Arguments           = "--user-data-dir=$",
                    ProfilesFolder      = Path.Combine(Pf(Environment.SpecialFolder.LocalApplicationData), "BraveSoftware", "Brave-Browser", "User Data"),
                    WingetId            = "Brave.Brave",
                    IsEnabled           = false
                },
                new BrowserSettings
                {
                    Key                 = "Opera",
                    Name                = "Opera",
                    ExecutableName      = "opera.exe",
                    InstallPath         = Path.Combine(Pf(Environment.SpecialFolder.ProgramFiles), "Opera"),
                    AlternativeInstallPaths = [Path.Combine(Pf(Environment.SpecialFolder.ProgramFilesX86), "Opera"), Path.Combine(Pf(Environment.SpecialFolder.LocalApplicationData), "Programs", "Opera")],
                    Arguments           = "--user-data-dir=$",
                    ProfilesFolder      = Path.Combine(Pf(Environment.SpecialFolder.ApplicationData), "Opera Software", "Opera Stable"),
                    WingetId            = "Opera.Opera",
                    IsEnabled           = false
                },
                new BrowserSettings
                {
                    Key                 = "OperaGX",
                    Name                = "Opera GX",
                    ExecutableName      = "opera.exe",
                    InstallPath         = Path.Combine(Pf(Environment.SpecialFolder.LocalApplicationData), "Programs", "Opera GX"),
                    Arguments           = "--user-data-dir=$",
                    ProfilesFolder      = Path.Combine(Pf(Environment.SpecialFolder.ApplicationData), "Opera Software", "Opera GX Stable"),
                    WingetId            = "Opera.OperaGX",
                    IsEnabled           = false
                },
                new BrowserSettings
                {
                    Key                 = "Vivaldi",
                    Name                = "Vivaldi",
                    ExecutableName      = "vivaldi.exe",
                    InstallPath         = Path.Combine(Pf(Environment.SpecialFolder.LocalApplicationData), "Vivaldi", "Application"),
                    AlternativeInstallPaths = [Path.Combine(Pf(Environment.SpecialFolder.ProgramFiles), "Vivaldi", "Application")],
                    Arguments           = "--user-data-dir=$",
                    ProfilesFolder      = Path.Combine(Pf(Environment.SpecialFolder.LocalApplicationData), "Vivaldi", "User Data"),
                    WingetId            = "Vivaldi.Vivaldi",
                    IsEnabled           = false
                },
                new BrowserSettings
                {
                    Key                 = "Waterfox",
                    Name                = "Waterfox",
                    ExecutableName      = "waterfox.exe",
                    InstallPath         = Path.Combine(Pf(Environment.SpecialFolder.ProgramFiles), "Waterfox"),
                    AlternativeInstallPaths = [Path.Combine(Pf(Environment.SpecialFolder.ProgramFilesX86), "Waterfox")],
                    Arguments           = "-profile $",
                    ProfilesFolder      = Path.Combine(Pf(Environment.SpecialFolder.ApplicationData), "Waterfox", "Profiles"),
                    WingetId            = "Waterfox.Waterfox",
                    IsEnabled           = false
                },
                new BrowserSettings
                {
                    Key                 = "LibreWolf",
                    Name                = "LibreWolf",
                    ExecutableName      = "librewolf.exe",
                    InstallPath         = Path.Combine(Pf(Environment.SpecialFolder.ProgramFiles), "LibreWolf"),
                    AlternativeInstallPaths = [Path.Combine(Pf(Environment.SpecialFolder.ProgramFilesX86), "LibreWolf")],
                    Arguments           = "-profile $",
                    ProfilesFolder      = Path.Combine(Pf(Environment.SpecialFolder.ApplicationData), "librewolf", "Profiles"),
                    WingetId            = "LibreWolf.LibreWolf",
                    IsEnabled           = false
                },
                new BrowserSettings
                {
                    Key                 = "Floorp",
                    Name                = "Floorp",
                    ExecutableName      = "floorp.exe",
                    InstallPath         = Path.Combine(Pf(Environment.SpecialFolder.ProgramFiles), "Floorp"),
                    AlternativeInstallPaths = [Path.Combine(Pf(Environment.SpecialFolder.ProgramFilesX86), "Floorp")],
                    Arguments           = "-profile $",
                    ProfilesFolder      = Path.Combine(Pf(Environment.SpecialFolder.ApplicationData), "Floorp", "Profiles"),
                    WingetId            = "Ablaze.Floorp",
                    IsEnabled           = false
                },
                new BrowserSettings
                {
                    Key                 = "ZenBrowser",
                    Name                = "Zen Browser",
                    ExecutableName      = "zen.exe",
                    InstallPath         = Path.Combine(Pf(Environment.SpecialFolder.ProgramFiles), "Zen Browser"),
                    AlternativeInstallPaths = [Path.Combine(Pf(Environment.SpecialFolder.LocalApplicationData), "Programs", "Zen Browser")],
                    Arguments           = "-profile $",
                    ProfilesFolder      = Path.Combine(Pf(Environment.SpecialFolder.ApplicationData), "zen", "Profiles"),
                    WingetId            = "Zen-Team.Zen-Browser",
                    IsEnabled           = false
                },
                new BrowserSettings
                {
                    Key                 = "Thorium",
                    Name                = "Thorium",
                    ExecutableName      = "thorium.exe",
                    InstallPath         = Path.Combine(Pf(Environment.SpecialFolder.ProgramFiles), "Thorium"),
                    AlternativeInstallPaths = [Path.Combine(Pf(Environment.SpecialFolder.LocalApplicationData), "Thorium")],
                    Arguments           = "--user-data-dir=$",
                    ProfilesFolder      = Path.Combine(Pf(Environment.SpecialFolder.LocalApplicationData), "Thorium", "User Data"),
                    WingetId            = "Alex313031.Thorium",
                    IsEnabled           = false
                }
            ];
        }
        /// <summary>
        /// Separate from Browsers, which CreateDefaultBrowsers fills. It has the same
        /// BrowserSettings shape and starts empty.
        /// </summary>
        public List<BrowserSettings> CustomBrowsers { get; set; } = [];
        public bool StartWithWindows { get; set; } = false;
        public bool MinimizeToTrayOnLaunch { get; set; } = false;
        public bool MinimizeToTrayOnClose { get; set; } = false;
        public string  UpdateUrl                  { get; set; } = "https://updates.example/WebPilot/";
        public bool   CreateDesktopShortcut     { get; set; } = false;
        public bool   CreateTaskbarShortcut     { get; set; } = false;
        public bool   CreateStartMenuShortcut   { get; set; } = false;
        /// <summary>
        /// Distinct from CheckForAppUpdatesOnStartup below. This one starts false, while that one
        /// starts true.
        /// </summary>
        public bool   CheckForUpdatesOnStartup         { get; set; } = false;
        /// <summary>
        /// Held as free text rather than an enum, so any comparison must use the exact spelling
        /// that was saved.
        /// </summary>
        public string BrowserUpdateCheckFrequency      { get; set; } = "Never";
        /// <summary>
        /// Null on a fresh instance, so readers must handle the case where no browser check date is
        /// stored yet.
        /// </summary>
        public DateTime? BrowserUpdateCheckLastDate    { get; set; } = null;
        /// <summary>
        /// Uses the default case-sensitive string comparer, unlike Browser.GetByKey. Each stored
        /// BrowserVersionCheckResult also carries its own BrowserKey and CheckedAt.
        /// </summary>
        public Dictionary<string, BrowserVersionCheckResult> BrowserVersionCheckResults { get; set; } = new();
        public bool CheckForAppUpdatesOnStartup { get; set; } = true;
        public bool CalculateFolderSizes        { get; set; } = true;
        /// <summary>
        /// Null until a date is stored. It is kept apart from BrowserUpdateCheckLastDate.
        /// </summary>
        public DateTime? LastUpdateCheck { get; set; } = null;
        public string AppTheme { get; set; } = "System";
        /// <summary>
        /// StartupTab and LastOpenedTab both start at "Profiles", so on a fresh instance either one
        /// names the same tab.
        /// </summary>
        public string StartupTab { get; set; } = "Profiles";
        public string StartupExpandState { get; set; } = "Expanded";
        public string LastOpenedTab { get; set; } = "Profiles";
        /// <summary>
        /// Starts empty, so a tab has no stored state until an entry is added. The default comparer
        /// is case-sensitive, so tab names must match exactly.
        /// </summary>
        public Dictionary<string, bool> ExpanderStates { get; set; } = []; // clé = tab name, valeur = expanded

        // Géométrie et mode d'ouverture de la fenêtre principale
        public string WindowStartupMode { get; set; } = "Normal"; // Normal | Maximized | Minimized
        public int WindowX      { get; set; } = -1; // -1 = centré automatiquement
        /// <summary>
        /// Follows the same -1 convention as WindowX.
        /// </summary>
        public int WindowY      { get; set; } = -1;
        /// <summary>
        /// A fresh instance describes a 1200 by 800 window with both coordinates at -1.
        /// </summary>
        public int WindowWidth  { get; set; } = 1200;
        public int WindowHeight { get; set; } = 800;
        /// <summary>
        /// A text value, so the three choices listed in the trailing comment must be matched with
        /// their exact spelling.
        /// </summary>
        public string ViewMode { get; set; } = "Mosaic"; // "Mosaic", "LargeIcons" ou "List"

        // Filtres persistés
        public string SelectedBrowserFilter { get; set; } = "All"; // "All" = tous navigateurs
        /// <summary>
        /// Its "All" sentinel is the same as SelectedBrowserFilter's, so on a fresh instance
        /// neither filter narrows anything.
        /// </summary>
        public string SelectedCategoryFilter  { get; set; } = "All"; // "All", "Non classé", ou une catégorie
        /// <summary>
        /// Empty on a fresh instance. As a list it keeps items in insertion order, and nothing here
        /// prevents duplicates.
        /// </summary>
        public List<string> CategoryOrder { get; set; } = [];
        /// <summary>
        /// One of "Name", "LastUsed", "Notes" or "Size".
        /// </summary>
        public string ProfileSortBy { get; set; } = "Name"; // "Name", "LastUsed", "Notes", "Size"
    }
}
