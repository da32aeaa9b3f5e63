/*
 * Tests how settings are saved and migrated, and how profiles are loaded, labelled, saved, found
 * on disk and launched. The settings file and the metadata file live in ApplicationEnvironment's
 * folders, which each test starts without. Launch tests give the browser's install folder a shell
 * script under the executable name, so the arguments it gets can be read back from a file.
 */
using WebPilot.Models;
using WebPilot.Services;

namespace WebPilot.Tests;

[Collection(AppDataCollection.Name)]
public class SettingsAndProfilesTests
{
    public SettingsAndProfilesTests() => AppDataFolders.Reset();

    [Fact]
    public async Task Settings_saved_by_the_window_are_loaded_back()
    {
        // With no settings file left after Reset, Load gives the defaults, which include a Brave
        // entry.
        var settings = new SettingsService().Load();
        settings.ViewMode = "List";
        settings.CategoryOrder = ["Travail", "Perso"];
        settings.Browsers.Single(b => b.Key == "Brave").IsEnabled = true;

        // SaveAsync is called on the settings object itself; a new SettingsService then reads what
        // it wrote.
        await settings.SaveAsync();
        var loaded = new SettingsService().Load();

        Assert.Equal("List", loaded.ViewMode);
        Assert.Equal(["Travail", "Perso"], loaded.CategoryOrder);
        Assert.True(loaded.Browsers.Single(b => b.Key == "Brave").IsEnabled);
        // Saving and loading must neither drop nor duplicate browser entries.
        Assert.Equal(AppSettings.CreateDefaultBrowsers().Count, loaded.Browsers.Count);
    }

    [Fact]
    public void Legacy_flat_browser_settings_are_migrated_and_missing_browsers_merged()
    {
        // The data folder may not exist after Reset, so it is created before the legacy file is
        // written.
        ApplicationEnvironment.EnsureDataFolderExists();
        // The old flat keys give Firefox values and a Chrome path.
        File.WriteAllText(ApplicationEnvironment.SettingsFile,
            """{ "FirefoxExecutable": "ff.exe", "FirefoxArguments": "-P $", "ChromePath": "C:\\Chrome" }""");

        var settings = new SettingsService().Load();

        var firefox = settings.Browsers.Single(b => b.Key == "Firefox");
        Assert.Equal("ff.exe", firefox.ExecutableName);
        Assert.Equal("-P $", firefox.Arguments);
        // The merge refreshes install paths from the defaults after the migration.
        Assert.Equal(AppSettings.CreateDefaultBrowsers().Single(b => b.Key == "Chrome").InstallPath,
            settings.Browsers.Single(b => b.Key == "Chrome").InstallPath);
        // Migration plus merge ends with one entry per default browser.
        Assert.Equal(AppSettings.CreateDefaultBrowsers().Count, settings.Browsers.Count);
    }

    [Fact]
    public void Profiles_added_and_saved_keep_their_labels_through_the_metadata_file()
    {
        // The profile folder exists, so the reloaded profile must not be reported as missing its
        // path.
        var folder = Scratch.NewFolder();
        var settings = new AppSettings();
        var firefox = settings.Browsers.Single(b => b.Key == "Firefox");
        firefox.InstallPath = Scratch.NewFolder();
        // An empty file under the executable name is enough for the browser to count as present.
        File.WriteAllText(Path.Combine(firefox.InstallPath, firefox.ExecutableName), "");
        var service = new ProfileService();
        service.Load(settings);
        var work = new Profile { Name = "Travail", Category = "Pro", BrowserKey = "Firefox", ProfilePath = folder, IsPinned = true, IconIndex = 4 };
        // This profile is added and removed again, so it must not reach the metadata file.
        var spare = new Profile { Name = "Jetable", Category = "Divers", ProfilePath = "absent" };
        service.Add(work);
        // Add refreshes the view with the settings given to Load.
        Assert.False(work.BrowserMissing);
        service.Add(spare);
        service.Remove(spare);
        service.Save();

        Assert.True(File.Exists(ApplicationEnvironment.MetadataFile));
        var reloaded = new ProfileService();
        // The reload uses fresh default settings, so the profile and its labels can only come from
        // the metadata file.
        reloaded.Load(new AppSettings());

        // A single profile shows that the removed one was not saved.
        var profile = Assert.Single(reloaded.Profiles);
        Assert.Equal(("Travail", "Pro", true, 4), (profile.Name, profile.Category, profile.IsPinned, profile.IconIndex));
        Assert.False(profile.IsProfilePathMissing);
        // LastUsed is filled from the folder date when the saved value is the default.
        Assert.NotEqual(default, profile.LastUsed);
    }

    [Fact]
    public void Metadata_labels_override_the_names_stored_in_profiles_json()
    {
        var service = new ProfileService();
        service.Load();
        service.Add(new Profile { Name = "Ancien nom", ProfilePath = "abc.default" });
        service.Save();
        // Only the label inside the metadata file is changed, to see which source wins on reload.
        var json = File.ReadAllText(ApplicationEnvironment.MetadataFile).Replace("Ancien nom", "Nom choisi");
        File.WriteAllText(ApplicationEnvironment.MetadataFile, json);

        var reloaded = new ProfileService();
        reloaded.Load();

        Assert.Equal("Nom choisi", Assert.Single(reloaded.Profiles).Name);
    }

    [Fact]
    public void Without_profiles_file_the_Firefox_profiles_folder_is_discovered()
    {
        var profilesFolder = Scratch.NewFolder();
        // One folder name has a dot and one does not: the first is expected to be named by its
        // text after the dot, the second by its whole name.
        Directory.CreateDirectory(Path.Combine(profilesFolder, "x1y2z3.default-release"));
        Directory.CreateDirectory(Path.Combine(profilesFolder, "Sans-point"));
        var settings = new AppSettings();
        // No profiles file exists, so the folder set here is the only source of profiles.
        settings.Browsers.Single(b => b.Key == "Firefox").ProfilesFolder = profilesFolder;

        var service = new ProfileService();
        service.Load(settings);

        Assert.Equal(["default-release", "Sans-point"], service.Profiles.Select(p => p.Name).Order());
        // Every profile found this way is tied to Firefox and filed under "Général".
        Assert.All(service.Profiles, p => Assert.Equal(("Firefox", "Général"), (p.BrowserKey, p.Category)));
    }

    [Fact]
    public async Task Launching_a_profile_starts_its_browser_with_the_profile_argument()
    {
        var install = Scratch.NewFolder();
        var output = Path.Combine(install, "args.txt");
        // The script writes all its arguments on one line into args.txt.
        Scratch.WriteScript(install, "firefox.exe", $"echo \"$@\" > '{output}'");
        var settings = new AppSettings();
        var firefox = settings.Browsers.Single(b => b.Key == "Firefox");
        firefox.InstallPath = install;
        // Cleared, which leaves install as the only configured location for the executable.
        firefox.AlternativeInstallPaths = [];
        firefox.ProfilesFolder = "/profiles";

        BrowserLauncher.Launch(new Profile { Name = "Perso", BrowserKey = "Firefox", ProfilePath = "perso", LaunchPrivate = true }, settings);

        // The relative ProfilePath "perso" is joined to "/profiles" to give /profiles/perso, and
        // LaunchPrivate adds -private.
        Assert.Equal("-profile /profiles/perso -private", await Scratch.WaitForFileAsync(output));
    }

    [Fact]
    public void Launch_refuses_a_disabled_browser_and_a_profile_without_folder()
    {
        var install = Scratch.NewFolder();
        // The script exits at once; these launches are expected to be refused before any run.
        Scratch.WriteScript(install, "chrome.exe", "true");
        var settings = new AppSettings();
        var chrome = settings.Browsers.Single(b => b.Key == "Chrome");
        chrome.InstallPath = install;

        chrome.IsEnabled = false;
        var disabled = Assert.Throws<InvalidOperationException>(() => BrowserLauncher.Launch(new Profile { BrowserKey = "Chrome", ProfilePath = "p" }, settings));
        Assert.Contains("n'est pas activé", disabled.Message);

        chrome.IsEnabled = true;
        // This profile has no ProfilePath, so the browser is enabled but the launch is still
        // refused.
        var noFolder = Assert.Throws<InvalidOperationException>(() => BrowserLauncher.Launch(new Profile { Name = "Vide", BrowserKey = "Chrome" }, settings));
        Assert.Contains("n'a pas de dossier de profil", noFolder.Message);
    }
}
