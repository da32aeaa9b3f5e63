/*
 * Exercises reading and changing browser profiles, spotting look-alike browsers, and checking
 * browser versions, all against temporary folders, shell scripts and a local HTTP server. Each
 * test starts from empty app data: the constructor calls AppDataFolders.Reset, and the collection
 * attribute ties the class to the shared fixture that sets the real data folders aside. The
 * version tests copy xunit's own assembly in as the browser executable, so the installed version
 * is known in advance, while LocalServer serves the online version files.
 */
using WebPilot.Models;
using WebPilot.Services;

namespace WebPilot.Tests;

/// <summary>
/// Tests in this collection share the AppDataFolders fixture and, with parallelization disabled for
/// the assembly, never run at the same time.
/// </summary>
[Collection(AppDataCollection.Name)]
public class BrowserTests
{
    /// <summary>
    /// xunit builds a new instance for each test, so this deletes the data folder and catalog cache
    /// left by the previous test.
    /// </summary>
    public BrowserTests() => AppDataFolders.Reset();

    [Fact]
    public void Firefox_profile_homepage_and_extensions_are_read_and_flagged()
    {
        var profile = Scratch.NewFolder();
        // Only the homepage pref should be read; the second pref line must not be taken for it.
        File.WriteAllText(Path.Combine(profile, "prefs.js"), """
            user_pref("browser.startup.homepage", "https://intranet.example/accueil");
            user_pref("browser.tabs.warnOnClose", false);
            """);
        // The third add-on has no defaultLocale, so it can only be listed under its id; the second
        // is inactive.
        File.WriteAllText(Path.Combine(profile, "extensions.json"), """
            { "addons": [
              { "id": "ublock@example", "defaultLocale": { "name": "uBlock" }, "version": "1.0", "active": true, "type": "extension" },
              { "id": "coupons@example", "defaultLocale": { "name": "Super Coupon Finder" }, "active": false, "type": "extension" },
              { "id": "google@search.mozilla.org", "active": true, "type": "extension" }
            ] }
            """);

        Assert.Equal("https://intranet.example/accueil", BrowserProfileInspectionService.ReadHomepage("Firefox", profile));
        var extensions = BrowserProfileInspectionService.ReadExtensions("Firefox", profile);

        // The add-on without a display name shows up under its id, and the order of the list is
        // checked along with the names.
        Assert.Equal(["google@search.mozilla.org", "Super Coupon Finder", "uBlock"], extensions.Select(e => e.Name));
        // The search.mozilla.org add-on is expected to get the "Moteur de recherche" category
        // rather than the plain extension one.
        Assert.Equal("Moteur de recherche", extensions[0].Category);
        // The coupon add-on is flagged and, being "active": false, is reported as disabled; uBlock
        // is not flagged.
        Assert.True(extensions[1].IsFlagged);
        Assert.False(extensions[1].Enabled);
        Assert.False(extensions[2].IsFlagged);

        // The executable name matches no program, and afterwards the homepage reads as the default
        // new-tab label, with the old prefs.js kept as prefs.js.bak.
        BrowserProfileInspectionService.RestoreDefaultHomepage(new BrowserSettings { Key = "Firefox", ExecutableName = "no-such-browser" }, profile);
        Assert.Equal("Nouvel onglet (par défaut)", BrowserProfileInspectionService.ReadHomepage("Firefox", profile));
        Assert.True(File.Exists(Path.Combine(profile, "prefs.js.bak")));
    }

    [Fact]
    public async Task Chromium_profile_startup_pages_win_and_extensions_can_be_toggled()
    {
        var profile = Scratch.NewFolder();
        // Both a homepage and startup_urls are set; the second extension's name is a __MSG_
        // placeholder and its manifest has a theme key.
        File.WriteAllText(Path.Combine(profile, "Preferences"), """
            { "homepage": "https://ignored.example", "homepage_is_newtabpage": false,
              "session": { "startup_urls": ["https://a.example", "https://b.example"] },
              "extensions": { "settings": {
                "abc": { "manifest": { "name": "Free VPN Pro", "version": "2.1" }, "state": 1 },
                "def": { "manifest": { "name": "__MSG_appName__", "theme": {} }, "state": 0 } } } }
            """);
        var chrome = new BrowserSettings { Key = "Chrome", ExecutableName = "no-such-browser" };

        // The two startup URLs are joined with ", ", and the homepage value is not used.
        Assert.Equal("https://a.example, https://b.example", BrowserProfileInspectionService.ReadHomepage("Chrome", profile));
        var extensions = BrowserProfileInspectionService.ReadExtensions("Chrome", profile);
        // The placeholder name falls back to the id "def", the theme key gives the "Thème"
        // category, and state 1 or 0 maps to enabled or disabled; only the VPN add-on is flagged.
        Assert.Equal([("def", "Thème", false, false), ("Free VPN Pro", "Extension", true, true)],
            extensions.Select(e => (e.Name, e.Category, e.Enabled, e.IsFlagged)));

        // Both calls rewrite Preferences, so the homepage reset must keep the extension change
        // made just before it, as checked below.
        BrowserProfileInspectionService.SetExtensionEnabled(chrome, profile, "abc", false);
        BrowserProfileInspectionService.RestoreDefaultHomepage(chrome, profile);

        Assert.False(BrowserProfileInspectionService.ReadExtensions("Chrome", profile).Single(e => e.Id == "abc").Enabled);
        // After the reset, the startup URLs no longer win and the default label is reported.
        Assert.Equal("Nouvel onglet (par défaut)", BrowserProfileInspectionService.ReadHomepage("Chrome", profile));

        // The extension manager opens this profile inside its user-data folder.
        var install = Scratch.NewFolder();
        // The script prints each argument on its own line into args.txt, so the expected text
        // below has one argument per line.
        var argsFile = Path.Combine(install, "args.txt");
        Scratch.WriteScript(install, "chrome-stand-in", $"printf '%s\\n' \"$@\" > '{argsFile}'");
        BrowserProfileInspectionService.OpenExtensionManager(new BrowserSettings { Key = "Chrome", ExecutableName = "chrome-stand-in", InstallPath = install }, profile);
        // For a profile at /x/y, the parent /x becomes --user-data-dir and y becomes
        // --profile-directory, followed by the extensions page. The process runs on its own, so
        // the file is polled for.
        Assert.Equal($"--user-data-dir={Path.GetDirectoryName(profile)}\n--profile-directory={Path.GetFileName(profile)}\nchrome://extensions/",
            await Scratch.WaitForFileAsync(argsFile));
    }

    [Fact]
    public void Look_alike_browsers_are_detected_from_their_install_folders()
    {
        // These are the two definitions that get made-up installs below.
        var installed = FakeBrowserDetector.Definitions.Where(d => d.Key is "CentBrowser" or "SlimjetBrowser").ToList();
        // LocalApplicationData points at an empty scratch folder, so nothing is found before the
        // files are created.
        Assert.Empty(FakeBrowserDetector.DetectInstalled());
        foreach (var definition in installed)
        {
            // The install path under LocalApplicationData is chosen so the files land in the
            // scratch folder; First throws if a definition has no such path.
            var folder = definition.InstallPaths.First(p => p.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
            Directory.CreateDirectory(folder);
            // An empty file with the first executable name is all the detection needs here.
            File.WriteAllText(Path.Combine(folder, definition.ExecutableNames[0]), "");
        }

        // The result must hold exactly these two definitions, compared element by element in this
        // order.
        Assert.Equal(installed, FakeBrowserDetector.DetectInstalled());
    }

    /// <summary>An executable whose version info says 2.9.3: xunit's own assembly.</summary>
    private static BrowserSettings InstalledBrowser(string key, string exe, string url, string jsonPath)
    {
        var install = Scratch.NewFolder();
        File.Copy(typeof(FactAttribute).Assembly.Location, Path.Combine(install, exe));
        return new BrowserSettings { Key = key, Name = key, ExecutableName = exe, InstallPath = install, VersionCheckUrl = url, VersionJsonPath = jsonPath, IsEnabled = true };
    }

    [Fact]
    public async Task Browser_update_check_records_installed_and_online_versions()
    {
        // The server listens on a free loopback port until disposed.
        using var server = new LocalServer();
        // Firefox's version is a top-level key, while Chrome's JSON path "versions[0].version"
        // takes the first array entry.
        server.Add("firefox.json", """{ "LATEST_FIREFOX_VERSION": "133.0.3", "FIREFOX_ESR": "128.5.1esr" }""");
        server.Add("chrome.json", """{ "versions": [ { "version": "2.9.3" }, { "version": "2.9.2" } ] }""");
        var settings = new AppSettings { BrowserUpdateCheckFrequency = "Daily" };
        // missing.json is not served, so the Edge check gets a 404.
        settings.Browsers = [
            InstalledBrowser("Firefox", "firefox.exe", server.BaseUrl + "firefox.json", "LATEST_FIREFOX_VERSION"),
            InstalledBrowser("Chrome", "chrome.exe", server.BaseUrl + "chrome.json", "versions[0].version"),
            InstalledBrowser("Edge", "msedge.exe", server.BaseUrl + "missing.json", "x")];
        var confirmations = new List<string>();
        // The context current inside the callback is captured here, to show which context ran it.
        var confirmedOn = new TaskCompletionSource<SynchronizationContext?>();
        var previous = SynchronizationContext.Current;
        var window = new WindowContext();

        // Started as the window starts it, from its own thread's context.
        SynchronizationContext.SetSynchronizationContext(window);
        // The callback records the message and returns false, declining the offered action; the
        // zero delay makes the check run at once.
        new BrowserUpdateService(settings, new SettingsService(), confirmCallback: (_, message) =>
        {
            confirmations.Add(message);
            confirmedOn.SetResult(SynchronizationContext.Current);
            return Task.FromResult(false);
        }).Start(TimeSpan.Zero);
        // The caller's context is restored straight after Start, so if the callback still sees
        // window, Start must have captured the context it was called from.
        SynchronizationContext.SetSynchronizationContext(previous);

        // The 10-second bound keeps a check that never confirms from hanging the test.
        Assert.Same(window, await confirmedOn.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        var firefox = settings.BrowserVersionCheckResults["Firefox"];
        // The installed 2.9.3 is below the online 133.0.3, so Firefox is not up to date.
        Assert.Equal(("2.9.3", "133.0.3", false), (firefox.InstalledVersion, firefox.OnlineVersion, firefox.IsUpToDate));
        // Chrome's first listed version is 2.9.3, equal to the installed one.
        Assert.True(settings.BrowserVersionCheckResults["Chrome"].IsUpToDate);
        Assert.NotNull(settings.BrowserVersionCheckResults["Edge"].ErrorMessage);
        // The single message names only the outdated browser, in the form "name : installed ->
        // online".
        Assert.Contains("Firefox : 2.9.3 -> 133.0.3", Assert.Single(confirmations));
        // A fresh SettingsService reads the file, so the last check date must have been saved to
        // disk and not only set in memory.
        Assert.NotNull(new SettingsService().Load().BrowserUpdateCheckLastDate);
    }

    /// <summary>Stands in for the window thread's context: each posted callback runs with it as current.</summary>
    private sealed class WindowContext : SynchronizationContext
    {
        /// <summary>
        /// Each callback is run on the thread pool with this context made current first, so code
        /// continuing through it finds the same context.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state) => ThreadPool.QueueUserWorkItem(_ =>
        {
            SetSynchronizationContext(this);
            callback(state);
        });
    }

    [Fact]
    public async Task Edge_release_list_is_read_through_its_filter_path()
    {
        using var server = new LocalServer();
        // Beta comes first and holds a higher version than any Stable release.
        server.Add("products", """
            [ { "Product": "Beta", "Releases": [ { "ProductVersion": "132.0.1" } ] },
              { "Product": "Stable", "Releases": [ { "ProductVersion": "131.0.2903.86" }, { "ProductVersion": "131.0.2903.70" } ] } ]
            """);
        // The default Edge JSON path is used, so the test checks the path the application ships
        // with.
        var edge = InstalledBrowser("Edge", "msedge.exe", server.BaseUrl + "products",
            AppSettings.CreateDefaultBrowsers().Single(b => b.Key == "Edge").VersionJsonPath);

        var (installed, online, isUpToDate) = await new VersionChecker().CheckAsync(edge);

        // The online version is Stable's first release, neither Beta's 132.0.1 nor Stable's second
        // entry.
        Assert.Equal(("2.9.3", "131.0.2903.86", false), (installed, online, isUpToDate));
    }

    [Fact]
    public async Task Browser_update_check_waits_for_its_period()
    {
        // A weekly check last run three days ago is not yet due.
        var settings = new AppSettings { BrowserUpdateCheckFrequency = "Weekly", BrowserUpdateCheckLastDate = DateTime.Now.AddDays(-3) };
        settings.Browsers = [InstalledBrowser("Firefox", "firefox.exe", "http://127.0.0.1:9/none", "x")];

        await new BrowserUpdateService(settings, new SettingsService()).RunAsync();

        // Even a failed fetch would leave an entry, as Edge's does above, so an empty result means
        // no check ran.
        Assert.Empty(settings.BrowserVersionCheckResults);
    }
}
