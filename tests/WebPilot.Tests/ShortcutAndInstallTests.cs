/*
 * Tests .url desktop shortcuts from creation through listing, renaming and deletion, and which
 * shortcuts count as ones made by the app or for a browser. It also checks the hashed file names
 * that tell shortcut configurations apart and the listing of Firefox-family profiles. Two tests
 * cover outside work: winget is a shell script put first on PATH that logs its arguments and fails
 * for one package id, and the portable install copies the test output folder into a target under
 * XDG_DATA_HOME.
 */
using WebPilot.Models;
using WebPilot.Services;

namespace WebPilot.Tests;

[Collection(AppDataCollection.Name)]
public class ShortcutAndInstallTests
{
    public ShortcutAndInstallTests() => AppDataFolders.Reset();

    [Fact]
    public void Url_shortcut_is_created_listed_changed_and_removed()
    {
        var desktop = Scratch.NewFolder();
        var icon = Path.Combine(desktop, "site.ico");
        File.WriteAllText(icon, "ico");

        // targetDirectory points the shortcut at the scratch folder rather than the real desktop.
        var path = ShortcutService.CreateDesktopShortcut("Météo/Paris", "https://meteo.example", icon, targetDirectory: desktop);
        var again = ShortcutService.CreateDesktopShortcut("Météo/Paris", "https://meteo.example", icon, targetDirectory: desktop);

        Assert.Equal(Path.Combine(desktop, "Météo_Paris.url"), path);
        // The slash in the name becomes an underscore, and a second shortcut with the same name
        // gets " (1)" instead of overwriting the first.
        Assert.Equal(Path.Combine(desktop, "Météo_Paris (1).url"), again);
        var shortcut = ShortcutService.GetDesktopShortcuts(desktop).First(s => s.FullPath == path);
        // The icon location gets ",0" appended after the icon path.
        Assert.Equal(("https://meteo.example", icon + ",0"), (shortcut.TargetPath, shortcut.IconLocation));
        Assert.True(ShortcutService.IsWebPilotOrBrowserShortcut(shortcut));

        // Renaming writes a new file under the new name and removes the old one, keeping the icon.
        ShortcutService.UpdateDesktopShortcut(shortcut, "Météo Lyon", "https://meteo.example/lyon");

        Assert.False(File.Exists(path));
        var changed = ShortcutService.GetDesktopShortcuts(desktop).Single(s => s.Name == "Météo Lyon");
        Assert.Equal(("https://meteo.example/lyon", icon + ",0"), (changed.TargetPath, changed.IconLocation));

        ShortcutService.DeleteShortcut(changed.FullPath);
        ShortcutService.DeleteShortcut(again);
        Assert.Empty(ShortcutService.GetDesktopShortcuts(desktop));
    }

    [Fact]
    public void Only_shortcuts_to_a_site_or_a_browser_count_as_WebPilot_shortcuts()
    {
        var settings = new AppSettings();
        // This executable name is known only through these settings.
        settings.CustomBrowsers.Add(new BrowserSettings { Key = "Perso", ExecutableName = "monnav.exe" });

        // Of the two checks on monnav.exe, only the one given the settings counts it as a browser
        // shortcut.
        Assert.True(ShortcutService.IsWebPilotOrBrowserShortcut(new DesktopShortcutInfo { TargetPath = "/opt/nav/monnav.exe" }, settings));
        // These arguments and the ones in the last check differ only in their text; only these
        // count.
        Assert.True(ShortcutService.IsWebPilotOrBrowserShortcut(new DesktopShortcutInfo { TargetPath = "/opt/x/other.exe", Arguments = "--a \"https://site.example\"" }));
        Assert.True(ShortcutService.IsWebPilotOrBrowserShortcut(new DesktopShortcutInfo { TargetPath = "/opt/x/tool.exe", Description = "Créé par WebPilot" }));
        Assert.False(ShortcutService.IsWebPilotOrBrowserShortcut(new DesktopShortcutInfo { TargetPath = "/opt/nav/monnav.exe" }));
        Assert.False(ShortcutService.IsWebPilotOrBrowserShortcut(new DesktopShortcutInfo { TargetPath = "/opt/x/tool.exe", Arguments = "https://site.example" }));
    }

    [Fact]
    public void Shortcut_file_name_depends_on_the_whole_configuration_but_not_on_case()
    {
        var name = ShortcutService.ComputeUniqueFileName("Mon/site", "https://Site.example", "Chrome", null, "carré arrondi", null);

        // The slash becomes an underscore, and 15 lowercase hex characters follow.
        Assert.Matches("^Mon_site_[0-9a-f]{15}$", name);
        // Letter case in the URL, browser and shape changes nothing, and "transparent" as the last
        // value gives the same name as null.
        Assert.Equal(name, ShortcutService.ComputeUniqueFileName("Mon/site", "https://site.example", "chrome", null, "Carré arrondi", "transparent"));
        // Giving a profile changes the name.
        Assert.NotEqual(name, ShortcutService.ComputeUniqueFileName("Mon/site", "https://site.example", "Chrome", "p", "carré arrondi", null));
    }

    [Fact]
    public void Firefox_family_profiles_are_listed_for_uninstall()
    {
        var profiles = Scratch.NewFolder();
        Directory.CreateDirectory(Path.Combine(profiles, "k3j.default-release"));
        // "-profile $" arguments make this a Firefox-family browser, whose MozillaDir is its
        // profiles folder.
        var waterfox = new BrowserSettings { Key = "Waterfox", Arguments = "-profile $", ProfilesFolder = profiles };

        var listed = ShortcutService.ListBrowserProfilesWithShortcutCount(waterfox);

        Assert.Equal(profiles, waterfox.MozillaDir);
        // The entry holds the name after the dot, the full folder path and a shortcut count of 0.
        Assert.Equal(("default-release", Path.Combine(profiles, "k3j.default-release"), 0), Assert.Single(listed));
        Assert.Null(new BrowserSettings { Arguments = "--user-data-dir=$", ProfilesFolder = profiles }.MozillaDir);
    }

    [Fact]
    public async Task Winget_runs_the_asked_operation_and_reports_its_failure()
    {
        var log = Path.Combine(Scratch.NewFolder(), "winget.txt");
        // For "install --id Broken.Id ...", $3 is Broken.Id, so the script exits with code 3;
        // every other call exits with 0.
        Scratch.WriteScript(Scratch.ProgramsOnPath, "winget", $"echo \"$@\" > '{log}'\n[ \"$3\" = Broken.Id ] && exit 3\nexit 0");

        // Silent mode adds --silent, and an uninstall gets no package agreement flag.
        Assert.True(await WingetHelper.Install("Comodo.ComodoDragon", true, "uninstall"));
        Assert.False(WingetHelper.LastOperationHadError);
        Assert.Equal("uninstall --id Comodo.ComodoDragon -e --accept-source-agreements --silent", File.ReadAllText(log).Trim());

        // The non-zero exit gives false and sets LastOperationHadError, and a non-silent install
        // adds --accept-package-agreements.
        Assert.False(await WingetHelper.Install("Broken.Id", false, "install"));
        Assert.True(WingetHelper.LastOperationHadError);
        Assert.Equal("install --id Broken.Id -e --accept-source-agreements --accept-package-agreements", File.ReadAllText(log).Trim());
    }

    [Fact]
    public async Task Portable_app_is_copied_to_the_install_folder_without_its_data()
    {
        var home = Scratch.NewFolder();
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A "user" folder beside the test binaries holds the data that must not be copied.
        var portableData = Path.Combine(AppContext.BaseDirectory, "user");
        Directory.CreateDirectory(portableData);
        File.WriteAllText(Path.Combine(portableData, "settings.json"), "{}");
        // TargetInstallDirectory is expected to fall under this scratch folder, as checked below.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            Assert.True(await PortableInstaller.InstallAsync());

            var target = ApplicationEnvironment.TargetInstallDirectory;
            Assert.StartsWith(home, target);
            // Both a top-level file and a nested native file must be copied.
            Assert.True(File.Exists(Path.Combine(target, "WebPilot.Tests.dll")));
            Assert.True(File.Exists(Path.Combine(target, "runtimes", "win-x64", "native", "libsodium.dll")));
            Assert.False(Directory.Exists(Path.Combine(target, "user")));
        }
        finally
        {
            // This runs even when an assertion fails, so XDG_DATA_HOME is restored and the "user"
            // folder is removed from beside the test binaries.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(portableData, true);
            Directory.Delete(home, true);
        }
    }
}
