/*
 * Profile actions for the main window: duplicating a profile along with its folder on disk,
 * confirming a browser uninstall through winget, inspecting a browser's profile folders, and
 * creating a private-browsing profile in one step. Profile paths are stored either rooted or
 * relative to the browser's ProfilesFolder. The duplicate and inspect actions resolve them the
 * same way. The duplicate and private-profile actions share one order: a themed ContentDialog,
 * then a change in _profileService, a save, RefreshGroupedProfiles, and a ShowInfoBar report.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using WebPilot.Models;
using WebPilot.Services;
using Windows.Graphics;
using Application = Microsoft.UI.Xaml.Application;
using Border = Microsoft.UI.Xaml.Controls.Border;
using Button = Microsoft.UI.Xaml.Controls.Button;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using FontIcon = Microsoft.UI.Xaml.Controls.FontIcon;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using MenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using MenuFlyoutSeparator = Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator;
using Slider = Microsoft.UI.Xaml.Controls.Slider;
using Window = Microsoft.UI.Xaml.Window;

namespace WebPilot;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Suggests a free folder name and lets the user edit the copy. The folder is copied before the
    /// profile is registered, so a failed copy adds no profile.
    /// </summary>
    private async Task DuplicateProfileAsync(Profile source)
    {
        // Configured and custom browsers are matched by key, ignoring case. With no match, the
        // built-in definition for the key is used, then Firefox, so browser is never null.
        var browserSettings = _settings.Browsers
            .Concat(_settings.CustomBrowsers)
            .FirstOrDefault(b => b.Key.Equals(source.BrowserKey, StringComparison.OrdinalIgnoreCase));
        var browser = browserSettings is null
            ? (Browser.GetByKey(source.BrowserKey) ?? Browser.Firefox)
            : Browser.FromSettings(browserSettings);

        // An empty path means the profile has no folder, as with private profiles. A relative path
        // is joined to the browser's ProfilesFolder.
        var sourceFullPath = string.IsNullOrWhiteSpace(source.ProfilePath) ? null
            : Path.IsPathRooted(source.ProfilePath)
                ? source.ProfilePath
                : Path.Combine(browser.ProfilesFolder, source.ProfilePath);

        var clone = source.Clone();

        if (!string.IsNullOrWhiteSpace(sourceFullPath) && Directory.Exists(sourceFullPath))
        {
            // Trimming the trailing separator makes GetFileName return the folder name rather than
            // an empty string. For example, "abc.default\" gives "abc.default_copie", and while
            // that exists the loop tries "abc.default_copie2", "abc.default_copie3", and so on.
            var baseName = Path.GetFileName(sourceFullPath.TrimEnd(Path.DirectorySeparatorChar)) + "_copie";
            // A rooted source gets a sibling folder in the same parent directory. A relative one
            // stays inside ProfilesFolder.
            var root = Path.IsPathRooted(source.ProfilePath)
                ? Path.GetDirectoryName(sourceFullPath.TrimEnd(Path.DirectorySeparatorChar))!
                : browser.ProfilesFolder;
            var newFullPath = Path.Combine(root, baseName);
            var n = 2;
            while (Directory.Exists(newFullPath))
                newFullPath = Path.Combine(root, baseName + (n++));
            // The clone keeps the same path form as the source: a full path if rooted, a bare
            // folder name if relative.
            clone.ProfilePath = Path.IsPathRooted(source.ProfilePath)
                ? newFullPath
                : Path.GetFileName(newFullPath);
        }

        // Distinct non-blank categories, sorted, offered as choices in the edit dialog.
        var availableCategories = _profileService.Profiles.Select(p => p.Category).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c => c).ToList();
        var dlg = new ProfileEditDialog(clone, true, _settings, availableCategories);

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Dupliquer le profil",
            Content = dlg,
            PrimaryButtonText = "Enregistrer",
            CloseButtonText = "Annuler"
        };
        ApplyThemeToElement(dialog, _settings.AppTheme);

        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var newProfile = dlg.GetProfile();

        // The checks run again after the dialog because the user may have edited the path, and the
        // suggested folder may have been created since it was computed.
        if (!string.IsNullOrWhiteSpace(sourceFullPath) && Directory.Exists(sourceFullPath))
        {
            var destFullPath = Path.IsPathRooted(newProfile.ProfilePath)
                ? newProfile.ProfilePath
                : Path.Combine(browser.ProfilesFolder, newProfile.ProfilePath);

            // Paths are normalised and compared ignoring case, so "C:\P\a" and "c:\p\a\" count as
            // the same folder, and a copy onto itself is refused.
            var srcNorm = Path.GetFullPath(sourceFullPath).TrimEnd(Path.DirectorySeparatorChar);
            var destNorm = Path.GetFullPath(destFullPath).TrimEnd(Path.DirectorySeparatorChar);
            if (string.Equals(srcNorm, destNorm, StringComparison.OrdinalIgnoreCase))
            {
                ShowInfoBar("Le dossier de destination est identique au dossier source. Choisissez un nom différent.", InfoBarSeverity.Error);
                return;
            }

            if (Directory.Exists(destFullPath))
            {
                ShowInfoBar($"Le dossier '{Path.GetFileName(destFullPath)}' existe déjà. Choisissez un nom différent.", InfoBarSeverity.Error);
                return;
            }

            try
            {
                // The copy runs on the thread pool so the UI stays responsive. Any exception is
                // logged and reported, and the method returns before the profile is added.
                await System.Threading.Tasks.Task.Run(() => CopyDirectory(sourceFullPath, destFullPath));
            }
            catch (Exception ex)
            {
                LogService.Exception(ex, "MainWindow.DuplicateProfileAsync");
                ShowInfoBar($"Impossible de copier le dossier de profil : {ex.Message}", InfoBarSeverity.Error);
                return;
            }
        }

        _profileService.Add(newProfile);
        _profileService.Save();
        RefreshGroupedProfiles();
        ShowInfoBar($"Profil '{newProfile.Name}' créé", InfoBarSeverity.Success);
    }

    /// <summary>
    /// The button's Tag must carry the browser definition, otherwise the click is ignored. winget
    /// runs by name only after the user confirms.
    /// </summary>
    private async void UninstallBrowser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: FakeBrowserDetector.FakeBrowserDefinition def }) return;
        if (Content?.XamlRoot is null) return;

        var confirm = await DialogService.ShowConfirmationAsync(
            Content.XamlRoot,
            $"Désinstaller {def.Name}",
            $"Voulez-vous vraiment désinstaller {def.Name} ? L'action sera effectuée via winget.",
            primaryButtonText: "Désinstaller");
        if (confirm)
            RunWingetByName(def.Name);
    }

    private async void ShowBrowserProfiles_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: BrowserSettings browser }) return;
        if (Content?.XamlRoot is null) return;

        var browserModel = Browser.FromSettings(browser);
        // Only profiles of this browser that have a folder are listed, each paired with its
        // resolved folder path.
        var ownedProfiles = _profileService.Profiles
            .Where(p => p.BrowserKey.Equals(browser.Key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(p.ProfilePath))
            .Select(p => (profile: p, folderPath: Path.IsPathRooted(p.ProfilePath)
                ? p.ProfilePath
                : Path.Combine(browserModel.ProfilesFolder, p.ProfilePath)))
            .ToList();

        // The window handle is passed along with the profiles to the inspector dialog.
        var content = new BrowserProfileInspectorDialog(browser, ownedProfiles, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = $"Inspecter les profils — {browser.Name}",
            Content = content,
            CloseButtonText = "Fermer"
        };
        ApplyThemeToElement(dialog, _settings.AppTheme);
        await dialog.ShowAsync();
    }

    private async void CreatePrivateProfileQuick_Click(object sender, RoutedEventArgs e)
    {
        // Only enabled browsers are offered, sorted by name. Nothing is shown when none exist or
        // the window has no XamlRoot.
        var browsers = _settings.Browsers
            .Concat(_settings.CustomBrowsers)
            .Where(b => b.IsEnabled)
            .OrderBy(b => b.Name)
            .ToList();
        if (browsers.Count == 0 || Content?.XamlRoot is null) return;

        var browserCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var b in browsers)
            browserCombo.Items.Add(new ComboBoxItem { Content = b.Name, Tag = b.Key });
        browserCombo.SelectedIndex = 0;

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "Choisissez le navigateur. Un profil « Navigation privée » sera créé : il ne charge aucun dossier de profil, il lance directement une fenêtre privée.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(browserCombo);

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Navigation privée",
            Content = panel,
            PrimaryButtonText = "Créer",
            CloseButtonText = "Annuler"
        };
        ApplyThemeToElement(dialog, _settings.AppTheme);

        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var selected = (browserCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        // The key is compared ordinally here, since both sides come from the same list.
        var selectedBrowser = browsers.FirstOrDefault(b => b.Key == selected);
        if (selectedBrowser is null) return;

        var name = $"{selectedBrowser.Name} — Navigation privée";

        // At most one private profile per browser: any profile of this browser with LaunchPrivate
        // set blocks creation, whatever its name.
        var alreadyExists = _profileService.Profiles.Any(p =>
            p.BrowserKey.Equals(selectedBrowser.Key, StringComparison.OrdinalIgnoreCase) && p.LaunchPrivate);
        if (alreadyExists)
        {
            ShowInfoBar($"Un profil de navigation privée existe déjà pour {selectedBrowser.Name}.", InfoBarSeverity.Informational);
            return;
        }

        // An empty ProfilePath means no folder is loaded. The icon is "Incognito" if
        // IconOptions.All lists it, otherwise index 0.
        var profile = new Profile
        {
            Name = name,
            Category = "Navigation privée",
            BrowserKey = selectedBrowser.Key,
            ProfilePath = string.Empty,
            LaunchPrivate = true,
            LastUsed = DateTime.Now,
            IconIndex = IconOptions.All.FirstOrDefault(i => i.Name == "Incognito")?.Index ?? 0
        };

        _profileService.Add(profile);
        // The profile is saved asynchronously before the list is refreshed, so the refreshed view
        // includes it.
        await _profileService.SaveAsync();
        RefreshGroupedProfiles();
        ShowInfoBar($"Profil « {name} » créé.", InfoBarSeverity.Success);
    }

}
