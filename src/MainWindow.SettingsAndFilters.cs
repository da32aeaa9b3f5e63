/*
 * Keeps the main window in step with stored settings and drives the profile list's filter, sort,
 * view and context-menu controls. ApplySettings pushes saved values into the combo boxes and
 * applies the theme, title-bar colours, desktop and Start Menu shortcuts and the per-user Run
 * registry entry. Each filter or sort handler writes its choice back into _settings, saves it and
 * calls RefreshGroupedProfiles; the view handler swaps the grid's templates instead. The
 * context-menu handlers act on ProfilesGridView.SelectedItem, which the right-tap handler sets
 * before showing the menu, so they rely on that order.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;
using WebPilot.Models;
using WebPilot.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Windows.Storage.Streams;

namespace WebPilot;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Applique les paramètres mémorisés : mode d’affichage, critère de tri, filtres,
    /// thème, raccourcis et démarrage avec Windows.
    /// </summary>
    private void ApplySettings()
    {
        // Unknown or missing stored values fall back to index 0, and these indices must match the
        // switches in ViewModeCombo_SelectionChanged and SortByCombo_SelectionChanged, which map
        // them back to strings.
        ViewModeCombo.SelectedIndex      = _settings.ViewMode switch { "LargeIcons" => 1, "List" => 2, _ => 0 };
        SortByCombo.SelectedIndex        = _settings.ProfileSortBy switch { "LastUsed" => 1, "Notes" => 2, "Size" => 3, _ => 0 };
        // Filters are rebuilt from the current browsers and profiles, and each populate call
        // prefers the combo's current selection over the stored one.
        PopulateBrowserFilterCombo();
        PopulateCategoryFilterCombo();
        ApplyTheme(_settings.AppTheme);
        // Each of these calls can both create and remove, so running ApplySettings again brings
        // the shortcuts and the Run entry in line with the flags.
        ApplyDesktopShortcut(_settings.CreateDesktopShortcut);
        ApplyStartMenuShortcut(_settings.CreateStartMenuShortcut);
        ApplyStartWithWindows(_settings.StartWithWindows);
    }

    /// <summary>
    /// Crée ou supprime le raccourci Bureau vers WebPilot.exe selon l'état.
    /// </summary>
    private static void ApplyDesktopShortcut(bool create)
    {
        string desktop  = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string lnkPath  = Path.Combine(desktop, "WebPilot.lnk");

        if (create)
        {
            CreateAppShortcut(lnkPath);
        }
        else
        {
            // A failed delete, such as on a locked file, is logged and swallowed so the rest of
            // the settings still apply.
            try { if (File.Exists(lnkPath)) File.Delete(lnkPath); }
            catch (Exception ex) { LogService.Exception(ex, "MainWindow.ApplyDesktopShortcut (suppression)"); }
        }
    }

    /// <summary>
    /// Applique le thème à l’application :
    /// <list type="bullet">
    ///   <item><description><b>System</b> — laisse la fenêtre suivre le thème système</description></item>
    ///   <item><description><b>Light</b> — impose le thème clair</description></item>
    ///   <item><description><b>Dark</b> — impose le thème sombre et adapte les boutons natifs de la barre</description></item>
    /// </list>
    /// </summary>
    private void ApplyTheme(string theme)
    {
        // Applied on the root content so every element inherits the correct theme.
        if (Content is FrameworkElement root)
            root.RequestedTheme = ThemeFromString(theme);

        // Title bar button colours
        bool isDark = theme == "Dark"
            || (theme == "System" && IsSystemDarkTheme());

        var titleBar = this.AppWindow.TitleBar;
        if (isDark)
        {
            // In dark mode the button backgrounds are transparent so the dark content shows
            // through, and the glyphs are white. Hover and pressed overlays use alpha 30 and 15
            // out of 255, and inactive glyphs use alpha 100, so they read as faint tints.
            var transparent = Color.FromArgb(0, 0, 0, 0);
            titleBar.ButtonBackgroundColor         = transparent;
            titleBar.ButtonInactiveBackgroundColor  = transparent;
            titleBar.ButtonForegroundColor          = Color.FromArgb(255, 255, 255, 255);
            titleBar.ButtonHoverForegroundColor     = Color.FromArgb(255, 255, 255, 255);
            titleBar.ButtonPressedForegroundColor   = Color.FromArgb(255, 255, 255, 255);
            titleBar.ButtonHoverBackgroundColor     = Color.FromArgb(30, 255, 255, 255);
            titleBar.ButtonPressedBackgroundColor   = Color.FromArgb(15, 255, 255, 255);
            titleBar.ButtonInactiveForegroundColor  = Color.FromArgb(100, 255, 255, 255);
        }
        else
        {
            // Null hands each colour back to the system default for light mode or a light system
            // theme.
            titleBar.ButtonBackgroundColor         = null;
            titleBar.ButtonInactiveBackgroundColor  = null;
            titleBar.ButtonForegroundColor          = null;
            titleBar.ButtonHoverForegroundColor     = null;
            titleBar.ButtonPressedForegroundColor   = null;
            titleBar.ButtonHoverBackgroundColor     = null;
            titleBar.ButtonPressedBackgroundColor   = null;
            titleBar.ButtonInactiveForegroundColor  = null;
        }
    }

    /// <summary>Returns <c>true</c> if the Windows system theme is dark.</summary>
    private static bool IsSystemDarkTheme()
    {
        try
        {
            // AppsUseLightTheme = 0 means apps use dark. A missing key or value, a non-integer
            // value or any registry error yields false, so the caller falls back to the light
            // title bar.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            object? val = key?.GetValue("AppsUseLightTheme");
            return val is int i && i == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Applies a theme string to an arbitrary FrameworkElement.
    /// </summary>
    private static void ApplyThemeToElement(FrameworkElement element, string theme)
    {
        element.RequestedTheme = ThemeFromString(theme);
    }

    /// <summary>Converts a theme setting string to the corresponding <see cref="ElementTheme"/>.</summary>
    private static ElementTheme ThemeFromString(string theme) => theme switch
    {
        "Light" => ElementTheme.Light,
        "Dark"  => ElementTheme.Dark,
        _       => ElementTheme.Default
    };

    // ══════════════════════════════════════════════════════════════════════
    // Start Menu
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>Full path of the .lnk in the Start Menu Programs folder.</summary>
    private static string StartMenuShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        "milano", "WebPilot", "WebPilot.lnk");

    // ══════════════════════════════════════════════════════════════════════
    // Shortcuts
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Crée un fichier .lnk pointant vers WebPilot.exe.
    /// Utilise WScript.Shell via COM.
    /// </summary>
    private static void CreateAppShortcut(string targetPath)
    {
        // Path of the running executable; when it can't be found, the failure is logged and no
        // shortcut is made.
        string? exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            LogService.Exception(new InvalidOperationException("Impossible de déterminer le chemin de l'exécutable WebPilot."), "MainWindow.CreateAppShortcut");
            return;
        }

        // Creates the parent folder first, which the Start Menu subfolder path needs; the call
        // does nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

        // An existing .lnk is kept as is, so its target is not rewritten even if the executable
        // has moved.
        if (File.Exists(targetPath))
            return;

        try
        {
            // Utilise WScript.Shell via COM (présent sur toutes les versions de Windows).
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            // CreateShortcut is called late-bound through reflection and returns a shortcut object
            // in memory; nothing is written to disk until Save.
            dynamic lnk   = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { targetPath })!;
            lnk.TargetPath       = exePath;
            lnk.WorkingDirectory = AppContext.BaseDirectory;

            // The icon is set only when Assets\app.ico sits beside the app; otherwise IconLocation
            // is left unset.
            string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            if (File.Exists(iconPath))
                lnk.IconLocation = iconPath;

            lnk.Description = "WebPilot — Gestionnaire de profils de navigateurs";
            lnk.Save();
        }
        catch (Exception ex) { LogService.Exception(ex, "MainWindow.CreateAppShortcut"); }
    }

    /// <summary>Creates or removes the Start Menu shortcut.</summary>
    private static void ApplyStartMenuShortcut(bool create)
    {
        if (create)
        {
            // Uses the same helper as the desktop shortcut, so an existing shortcut is kept and
            // the subfolder is created on demand.
            CreateAppShortcut(StartMenuShortcutPath);
        }
        else
        {
            // Only the .lnk is deleted; the folders around it are left in place.
            try { if (File.Exists(StartMenuShortcutPath)) File.Delete(StartMenuShortcutPath); }
            catch (Exception ex) { LogService.Exception(ex, "MainWindow.ApplyStartMenuShortcut (suppression)"); }
        }
    }

    /// <summary>
    /// Writes or removes the WebPilot entry in
    /// HKCU\Software\Microsoft\Windows\CurrentVersion\Run.
    /// </summary>
    private static void ApplyStartWithWindows(bool enable)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", writable: true);
            // Returns quietly if the Run key can't be opened.
            if (key is null) return;

            if (enable)
            {
                string exePath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
                // The path is quoted so one with spaces, e.g. C:\Program
                // Files\WebPilot\WebPilot.exe, is read as one command rather than split at the
                // space.
                if (!string.IsNullOrEmpty(exePath))
                    key.SetValue("WebPilot", $"\"{exePath}\"");
            }
            else
            {
                // The GetValue check skips the delete when there is no entry to remove.
                if (key.GetValue("WebPilot") is not null)
                    key.DeleteValue("WebPilot", false);
            }
        }
        catch (Exception ex) { LogService.Exception(ex, "MainWindow.ApplyStartWithWindows"); }
    }

    private void PopulateBrowserFilterCombo()
    {
        // Selection priority is the tag currently selected in the combo, then the saved filter,
        // then All. It must be read before Items.Clear, because clearing drops the selection.
        string? selectedTag = (BrowserFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string
                              ?? _settings.SelectedBrowserFilter
                              ?? "All";

        BrowserFilterCombo.Items.Clear();

        var allItem = new ComboBoxItem { Content = TranslationService.t("common.all"), Tag = "All" };
        BrowserFilterCombo.Items.Add(allItem);

        // Collect browsers present in the current settings (built-in + custom)
        foreach (var b in _settings.Browsers
                                   .Where(b => b.IsEnabled)
                                   .Concat(_settings.CustomBrowsers.Where(b => b.IsEnabled))
                                   .OrderBy(b => b.Name))
        {
            // Tag holds the browser key, which BrowserFilterCombo_SelectionChanged saves as the
            // filter. Disabled browsers are left out, and built-in and custom browsers are merged
            // and sorted by name.
            var item = new ComboBoxItem { Content = b.Name, Tag = b.Key };
            BrowserFilterCombo.Items.Add(item);
        }

        // Restore previous selection
        var restored = BrowserFilterCombo.Items
            .Cast<ComboBoxItem>()
            .FirstOrDefault(c => string.Equals(c.Tag as string, selectedTag,
                                               StringComparison.OrdinalIgnoreCase));
        // If the old tag is no longer offered, for example a filter on a browser that has since
        // been disabled, the All item at index 0 is selected instead. Tags match ignoring case.
        BrowserFilterCombo.SelectedItem = restored ?? BrowserFilterCombo.Items[0];
    }

    private void PopulateCategoryFilterCombo()
    {
        // Same priority as the browser combo: current selection, then saved filter, then All.
        string? selectedTag = (CategoryFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string
                              ?? _settings.SelectedCategoryFilter
                              ?? "All";

        CategoryFilterCombo.Items.Clear();

        var allItem = new ComboBoxItem { Content = TranslationService.t("common.all_f"), Tag = "All" };
        CategoryFilterCombo.Items.Add(allItem);

        // Collect unique non-empty categories from current profiles
        var categories = _profileService.Profiles
            .Select(p => p.Category)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c);

        // Categories come only from existing profiles. Blank ones are dropped and case-insensitive
        // duplicates collapse, so Work and work give one entry, spelled as first seen, before
        // sorting.
        foreach (var cat in categories)
        {
            var item = new ComboBoxItem { Content = cat, Tag = cat };
            CategoryFilterCombo.Items.Add(item);
        }

        var restored = CategoryFilterCombo.Items
            .Cast<ComboBoxItem>()
            .FirstOrDefault(c => string.Equals(c.Tag as string, selectedTag,
                                               StringComparison.OrdinalIgnoreCase));
        // A category that no profile uses any more is not offered, so the selection falls back to
        // All.
        CategoryFilterCombo.SelectedItem = restored ?? CategoryFilterCombo.Items[0];
    }

    private async void CategoryFilterCombo_SelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        // Returns early when no ComboBoxItem is selected, as after Items.Clear while the list is
        // rebuilt.
        if (CategoryFilterCombo.SelectedItem is not ComboBoxItem item) return;
        _settings.SelectedCategoryFilter = item.Tag as string ?? "All";
        await _settings.SaveAsync();
        RefreshGroupedProfiles();
    }

    private async void SortByCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This mapping mirrors ApplySettings; any other index, including -1 for no selection,
        // saves Name.
        _settings.ProfileSortBy = SortByCombo.SelectedIndex switch
        {
            1 => "LastUsed",
            2 => "Notes",
            3 => "Size",
            _ => "Name",
        };

        await _settings.SaveAsync();
        RefreshGroupedProfiles();
    }

    private async void ViewModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Index 0 and any other value save Mosaic, so a stored unknown mode that ApplySettings
        // mapped to 0 is rewritten as Mosaic once this handler runs.
        string mode = ViewModeCombo.SelectedIndex switch
        {
            1 => "LargeIcons",
            2 => "List",
            _ => "Mosaic"
        };

        _settings.ViewMode = mode;
        await _settings.SaveAsync();
        // Only the templates change here; the list is not refreshed, because filtering and sorting
        // are unaffected.
        ApplyViewMode(mode);
    }

    private void ApplyViewMode(string mode)
    {
        // Each branch pulls two resources from the grid's own Resources, and a missing key or
        // wrong type throws here. LargeIcons and Mosaic share the wrap panel and differ only in
        // item template.
        if (mode == "LargeIcons")
        {
            ProfilesGridView.ItemTemplate = (DataTemplate)ProfilesGridView.Resources["LargeIconTemplate"];
            ProfilesGridView.ItemsPanel   = (ItemsPanelTemplate)ProfilesGridView.Resources["WrapPanelTemplate"];
        }
        else if (mode == "List")
        {
            ProfilesGridView.ItemTemplate = (DataTemplate)ProfilesGridView.Resources["ListTemplate"];
            ProfilesGridView.ItemsPanel   = (ItemsPanelTemplate)ProfilesGridView.Resources["ListPanelTemplate"];
        }
        else // Mosaic (defaut)
        {
            ProfilesGridView.ItemTemplate = (DataTemplate)ProfilesGridView.Resources["MosaicTemplate"];
            ProfilesGridView.ItemsPanel   = (ItemsPanelTemplate)ProfilesGridView.Resources["WrapPanelTemplate"];
        }
    }

    private async void BrowserFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BrowserFilterCombo.SelectedItem is not ComboBoxItem item) return;
        // The saved tag is a browser key or All, and the refresh then filters by it.
        _settings.SelectedBrowserFilter = item.Tag as string ?? "All";
        await _settings.SaveAsync();
        RefreshGroupedProfiles();
    }

    /// <summary>
    /// Mirrors the live search box text and refreshes the grouped profile list on every keystroke.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs args)
    {
        // RefreshGroupedProfiles reads this copied text, and the clear button shows only while
        // there is text.
        _searchText = SearchBox.Text;
        SearchClearButton.Visibility = string.IsNullOrEmpty(_searchText)
            ? Visibility.Collapsed
            : Visibility.Visible;
        RefreshGroupedProfiles();
    }

    private void SearchClearButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting Text raises TextChanged, which hides this button and refreshes the list. Focus
        // returns to the box so typing can resume.
        SearchBox.Text = string.Empty;
        SearchBox.Focus(FocusState.Programmatic);
    }

    private void ProfilesGridView_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
    {
        // The tapped element's DataContext supplies the profile; taps on empty space show no menu.
        if (e.OriginalSource is FrameworkElement el && el.DataContext is Profile profile)
        {
            // Selecting the profile first lets the menu's click handlers find it through
            // SelectedItem.
            ProfilesGridView.SelectedItem = profile;

            // One shared flyout serves every profile, so the pin item's text and icon are reset on
            // each open to match this profile.
            var flyout = (MenuFlyout)ProfilesGridView.Resources["ProfileContextMenu"];

            // Mets à jour le label Épingler / Désépingler selon l'état du profil
            var pinItem = flyout.Items
                .OfType<MenuFlyoutItem>()
                .FirstOrDefault(i => i.Name == "ContextMenuPinItem");
            if (pinItem != null)
            {
                pinItem.Text = profile.IsPinned
                    ? "Désépingler"
                    : "Épingler";
                if (pinItem.Icon is FontIcon fi)
                    fi.Glyph = profile.IsPinned ? "\uE77A" : "\uE840"; // Unpin / Pin
            }

            flyout.ShowAt(el, e.GetPosition(el));
        }
        // Marked handled in all cases, so the event goes no further up the tree.
        e.Handled = true;
    }

    private void ContextMenuOpen_Click(object sender, RoutedEventArgs e)
    {
        if (ProfilesGridView.SelectedItem is Profile profile)
            LaunchProfile(profile);
    }

    private void ContextMenuOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (ProfilesGridView.SelectedItem is not Profile profile) return;
        try
        {
            // The browser is the settings entry whose Key matches the profile's BrowserKey
            // ignoring case, with built-ins searched before custom ones. Failing that, a known
            // browser by key is used, then Firefox.
            var browserSettings = _settings.Browsers
                .Concat(_settings.CustomBrowsers)
                .FirstOrDefault(b => b.Key.Equals(profile.BrowserKey, StringComparison.OrdinalIgnoreCase));
            var browser = browserSettings is null
                ? (Browser.GetByKey(profile.BrowserKey) ?? Browser.Firefox)
                : Browser.FromSettings(browserSettings);
            // An empty ProfilePath opens the browser's profiles folder, and a rooted one is used
            // as is. A relative one is joined to that folder, e.g. ProfilesFolder C:\P with
            // abc.default gives C:\P\abc.default.
            string dir  = string.IsNullOrEmpty(profile.ProfilePath)
                ? browser.ProfilesFolder
                : Path.IsPathRooted(profile.ProfilePath)
                    ? profile.ProfilePath
                    : Path.Combine(browser.ProfilesFolder, profile.ProfilePath);

            // UseShellExecute hands the folder path to the shell, which opens it; a missing folder
            // only shows a warning.
            if (Directory.Exists(dir))
                Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
            else
                ShowInfoBar("Dossier introuvable", InfoBarSeverity.Warning);
        }
        catch (Exception ex)
        {
            // Errors are logged and shown in the info bar with the exception message.
            LogService.Exception(ex, "MainWindow.ContextMenuOpenFolder_Click");
            ShowInfoBar("Impossible d’ouvrir le dossier : " + ex.Message,
                InfoBarSeverity.Error);
        }
    }

    private async void ContextMenuPin_Click(object sender, RoutedEventArgs e)
    {
        if (ProfilesGridView.SelectedItem is not Profile profile) return;
        // The pin flag is toggled on the object in place. The profile service then saves its list,
        // and the refresh shows the new pin state.
        profile.IsPinned = !profile.IsPinned;
        await _profileService.SaveAsync();
        RefreshGroupedProfiles();
    }

    private void ContextMenuEdit_Click(object sender, RoutedEventArgs e)
    {
        // The task is discarded, so the dialog runs on its own and this handler returns at once.
        if (ProfilesGridView.SelectedItem is Profile profile)
            _ = ShowProfileDialogAsync(profile, false);
    }
}
