/*
 * Turns one AppSettings object into a settings form and back: the constructor binds saved values
 * into the controls, Loaded builds the browser rows, and GetUpdatedSettings copies every control
 * back into the same instance. Some handlers write to Settings at once (browser toggles, update
 * frequency, minimize on close), while the rest reach Settings only through GetUpdatedSettings.
 * The Save button checks the update URL and then awaits SettingsSavedCallback. Side actions also
 * run from here: creating and deleting shortcut files, pinning to the taskbar, installing the
 * portable build, and exporting or importing profiles through ProfileService and file pickers.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using WebPilot.Models;
using WebPilot.Services;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Shell;
using Windows.Foundation.Metadata;

namespace WebPilot;

public sealed partial class SettingsPage : UserControl
{
    /// <summary>
    /// Owner window handle passed to InitializeWithWindow, because WinUI 3 desktop pickers need an
    /// owner window before they can be shown.
    /// </summary>
    private readonly IntPtr _windowHandle;
    /// <summary>
    /// Categories the caller currently knows about; BuildCategoryOrderList uses them to filter and
    /// complete the saved order. A null argument becomes an empty list, which gives an empty order
    /// list.
    /// </summary>
    private readonly List<string> _availableCategories;
    /// <summary>
    /// When this is null, export and import only show a flyout saying the service is unavailable.
    /// </summary>
    private readonly ProfileService? _profileService;
    /// <summary>
    /// Set while BindSettings reads the shortcut switches from disk, so their Toggled handlers do
    /// not create or delete files during binding.
    /// </summary>
    private bool _suppressShortcutToggle;

    /// <summary>
    /// This is the caller's own instance, and it is changed in place rather than copied, so the
    /// caller sees every write made by this page.
    /// </summary>
    public AppSettings Settings { get; }
    public Action<string>? ThemePreviewCallback { get; set; }
    public Action? ProfilesImportedCallback { get; set; }
    /// <summary>
    /// Awaited by the Save button, and only after the update URL passes validation.
    /// </summary>
    public Func<Task>? SettingsSavedCallback { get; set; }
    public Action? OpenSoftwaresPageCallback { get; set; }

    private readonly VersionChecker _versionChecker = new();
    /// <summary>
    /// Backs CategoryOrderListView; the move buttons reorder it, and GetUpdatedSettings copies it
    /// into Settings.CategoryOrder.
    /// </summary>
    private ObservableCollection<string> _categoryOrderItems = [];

    /// <summary>
    /// InitializeComponent must run before BindSettings because the named controls do not exist
    /// until it returns. Building the browser rows waits for Loaded.
    /// </summary>
    public SettingsPage(AppSettings settings, IntPtr windowHandle, List<string>? availableCategories = null, ProfileService? profileService = null)
    {
        Settings = settings;
        _windowHandle = windowHandle;
        _profileService = profileService;
        _availableCategories = availableCategories ?? [];
        InitializeComponent();
        BindSettings();
        Loaded += SettingsPage_Loaded;
    }

    /// <summary>
    /// BuildBrowsersPanel clears the panel first, so if Loaded fires again the rows are not
    /// duplicated. Portable builds show the install section and lock both shortcut switches;
    /// installed builds hide the install section.
    /// </summary>
    private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
    {
        BuildBrowsersPanel();
        if (!ApplicationEnvironment.IsPortable)
        {
            InstallSectionTitle.Visibility = Visibility.Collapsed;
            InstallSectionBorder.Visibility = Visibility.Collapsed;
        }
        else
        {
            CreateShortcutSwitch.IsEnabled = false;
            CreateStartMenuShortcutSwitch.IsEnabled = false;
        }
    }

    /// <summary>
    /// Each switch maps a stored string to a combo index, and any unknown or null value falls back
    /// to index 0. Those indices must stay in step with the item order in the markup, because
    /// GetUpdatedSettings reads the values back from the selected item's Tag.
    /// </summary>
    private void BindSettings()
    {
        StartWithWindowsSwitch.IsOn = Settings.StartWithWindows;
        MinimizeToTraySwitch.IsOn = Settings.MinimizeToTrayOnLaunch;
        MinimizeToTrayOnCloseSwitch.IsOn = Settings.MinimizeToTrayOnClose;

        // The shortcut switches show whether the .lnk files really exist, not the stored
        // CreateDesktopShortcut and CreateStartMenuShortcut flags.
        _suppressShortcutToggle = true;
        CreateShortcutSwitch.IsOn = File.Exists(DesktopShortcutPath);
        CreateStartMenuShortcutSwitch.IsOn = File.Exists(StartMenuShortcutPath);
        _suppressShortcutToggle = false;

        // For example, "Weekly" selects index 2, while "Never", null or any other string selects
        // index 0.
        BrowserUpdateFrequencyCombo.SelectedIndex = Settings.BrowserUpdateCheckFrequency switch
        {
            "Daily" => 1,
            "Weekly" => 2,
            "Monthly" => 3,
            _ => 0
        };
        CheckAppUpdatesSwitch.IsOn = Settings.CheckForAppUpdatesOnStartup;
        CalculateSizesSwitch.IsOn = Settings.CalculateFolderSizes;
        AppThemeCombo.SelectedIndex = Settings.AppTheme switch
        {
            "Light" => 1,
            "Dark" => 2,
            _ => 0
        };
        WindowStartupModeCombo.SelectedIndex = Settings.WindowStartupMode == "Maximized" ? 1 : 0;
        ViewModeCombo.SelectedIndex = Settings.ViewMode switch
        {
            "LargeIcons" => 1,
            "List" => 2,
            _ => 0
        };
        SortByCombo.SelectedIndex = Settings.ProfileSortBy switch
        {
            "LastUsed" => 1,
            "Notes" => 2,
            "Size" => 3,
            _ => 0
        };

        _categoryOrderItems = new ObservableCollection<string>(BuildCategoryOrderList());
        CategoryOrderListView.ItemsSource = _categoryOrderItems;

        PopulateDefaultBrowserFilterCombo();
        // "Shortcuts" and "CreateShortcuts" both select index 1, so a stored value is saved back
        // as whatever Tag item 1 carries.
        StartupTabCombo.SelectedIndex = Settings.StartupTab switch
        {
            "Shortcuts" => 1,
            "CreateShortcuts" => 1,
            "ModifyShortcuts" => 2,
            "Softwares" => 3,
            "LastTab" => 4,
            _ => 0
        };
        StartupExpandStateCombo.SelectedIndex = Settings.StartupExpandState switch
        {
            "Collapsed" => 1,
            "LastState" => 2,
            _ => 0
        };

        AttachValidationHandlers();
    }

    /// <summary>
    /// Builds one row per entry in Settings.Browsers: a four-column grid holding the icon, the
    /// name, a caution badge when the browser is not installed, and a toggle. Browsers that are not
    /// installed are dimmed and get a disabled toggle shown as off. Their stored IsEnabled value is
    /// left unchanged.
    /// </summary>
    private void BuildBrowsersPanel()
    {
        BrowsersListPanel.Children.Clear();
        var notDetectedCount = 0;

        for (var i = 0; i < Settings.Browsers.Count; i++)
        {
            var browser = Settings.Browsers[i];
            var installed = browser.IsInstalled;
            if (!installed) notDetectedCount++;

            var rowContainer = new StackPanel { Spacing = 0 };

            var grid = new Grid { Padding = new Thickness(16, 12, 16, 12), MinHeight = 56 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A null font key means the glyph is drawn with Segoe MDL2 Assets; otherwise the font
            // comes from the application's resources under that key.
            var (glyph, fontKeyOrNull) = BrowserGlyph(browser.Key);
            var mdl2Icon = new TextBlock
            {
                FontFamily = fontKeyOrNull is not null
                    ? (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources[fontKeyOrNull]!
                    : new FontFamily("Segoe MDL2 Assets"),
                Text = glyph,
                FontSize = 18,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = installed ? 0.85 : 0.35,
                Margin = new Thickness(0, 0, 12, 0),
                MinWidth = 22
            };
            Grid.SetColumn(mdl2Icon, 0);

            var nameText = new TextBlock
            {
                Text = browser.Name,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = installed ? 1.0 : 0.45,
                Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyTextBlockStyle"]
            };
            Grid.SetColumn(nameText, 1);

            Grid? cautionBadge = null;
            if (!installed)
            {
                cautionBadge = new Grid
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0),
                    Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["SystemFillColorCautionBackgroundBrush"],
                    Padding = new Thickness(8, 3, 8, 4),
                    CornerRadius = new CornerRadius(10)
                };
                cautionBadge.Children.Add(new TextBlock
                {
                    Text = "Non détecté",
                    Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"],
                    Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["SystemFillColorCautionBrush"],
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                });
                Grid.SetColumn(cautionBadge, 2);
            }

            // IsOn is set in the initializer, before the Toggled handler is attached below, so
            // this initial value never writes back into the browser.
            var toggle = new ToggleSwitch
            {
                IsOn = browser.IsEnabled && installed,
                IsEnabled = installed,
                OnContent = "",
                OffContent = "",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0)
            };
            // Each lambda captures its own loop's browser and toggle and writes straight into
            // Settings.Browsers, with no need for GetUpdatedSettings.
            toggle.Toggled += (_, _) => { browser.IsEnabled = toggle.IsOn; };
            Grid.SetColumn(toggle, 3);

            grid.Children.Add(mdl2Icon);
            grid.Children.Add(nameText);
            if (cautionBadge is not null) grid.Children.Add(cautionBadge);
            grid.Children.Add(toggle);

            rowContainer.Children.Add(grid);

            // A divider goes after every row except the last; for example, three browsers produce
            // dividers after rows 0 and 1.
            if (i < Settings.Browsers.Count - 1)
            {
                rowContainer.Children.Add(new Microsoft.UI.Xaml.Controls.Border
                {
                    Height = 1,
                    Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["DividerStrokeColorDefaultBrush"],
                    Margin = new Thickness(16, 0, 16, 0)
                });
            }

            BrowsersListPanel.Children.Add(rowContainer);
        }

        // The info bar reports the number of browsers that were not detected, and it is closed
        // when all of them are installed.
        if (notDetectedCount > 0)
        {
            BrowsersNotDetectedInfoBar.Title = "Navigateurs non détectés";
            BrowsersNotDetectedInfoBar.Message = $"{notDetectedCount} navigateur(s) ne semble(nt) pas installé(s). Consultez la page Logiciels pour plus de détails.";
            BrowsersNotDetectedInfoBar.IsOpen = true;
        }
        else
        {
            BrowsersNotDetectedInfoBar.IsOpen = false;
        }
    }

    private void OpenSoftwaresPageButton_Click(object sender, RoutedEventArgs e)
    {
        OpenSoftwaresPageCallback?.Invoke();
    }

    /// <summary>
    /// Matches the browser key without regard to case, returning a glyph and an optional resource
    /// font key. A null key becomes null through the null-conditional call and falls to the default
    /// entry. Keys paired with a null font share one glyph drawn in the system icon font.
    /// </summary>
    private static (string glyph, string? fontKeyOrNull) BrowserGlyph(string key) => key?.ToLowerInvariant() switch
    {
        "firefox" => ("\uF269", "FontAwesomeBrands"),
        "chrome" => ("\uF268", "FontAwesomeBrands"),
        "edge" => ("\uF282", "FontAwesomeBrands"),
        "brave" => ("\uE63C", "FontAwesomeBrands"),
        "opera" => ("\uF26A", "FontAwesomeBrands"),
        "operagx" => ("\uF26A", "FontAwesomeBrands"),
        "vivaldi" => ("\uF4F5", "FontAwesomeBrands"),
        "waterfox" => ("\uE909", null),
        "librewolf" => ("\uE909", null),
        "floorp" => ("\uE909", null),
        "zenbrowser" => ("\uE909", null),
        "thorium" => ("\uF268", "FontAwesomeBrands"),
        _ => ("\uF773", "FontAwesomeBrands")
    };

    private void AttachValidationHandlers()
    {
    }

    private void UpdateUrlBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ValidateUpdateUrl();
    }

    private bool ValidateUpdateUrl()
    {
        var text = UpdateUrlBox.Text.Trim();
        var valid = string.IsNullOrWhiteSpace(text) || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        UpdateUrlInfoBar.IsOpen = !valid;
        return valid;
    }

    private void ShowValidationInfoBar(InfoBar infoBar, string title, string message)
    {
        infoBar.Title = title;
        infoBar.Message = message;
        infoBar.IsOpen = true;
    }

    /// <summary>
    /// Keeps the saved order for categories that still exist, drops categories that no longer
    /// exist, and adds new ones alphabetically at the end. Example: saved [B, X, A] with available
    /// [A, B, D, C] gives [B, A] and then C, D, for [B, A, C, D].
    /// </summary>
    private List<string> BuildCategoryOrderList()
    {
        var ordered = Settings.CategoryOrder.Where(c => _availableCategories.Contains(c)).ToList();
        foreach (var category in _availableCategories.Where(c => !ordered.Contains(c)).OrderBy(c => c))
            ordered.Add(category);
        return ordered;
    }

    /// <summary>
    /// The item list is built from IsEnabled as it stands at bind time, so toggling browsers later
    /// on this page does not refresh it.
    /// </summary>
    private void PopulateDefaultBrowserFilterCombo()
    {
        DefaultBrowserFilterCombo.Items.Clear();
        DefaultBrowserFilterCombo.Items.Add(new ComboBoxItem { Content = "Tous", Tag = "All" });
        // Built-in and custom browsers are merged and sorted by display name, after a fixed "All"
        // item at index 0.
        foreach (var b in Settings.Browsers.Where(b => b.IsEnabled)
                     .Concat(Settings.CustomBrowsers.Where(b => b.IsEnabled))
                     .OrderBy(b => b.Name))
        {
            DefaultBrowserFilterCombo.Items.Add(new ComboBoxItem { Content = b.Name, Tag = b.Key });
        }

        var current = Settings.SelectedBrowserFilter ?? "All";
        // The saved key is matched against item Tags without regard to case. A key whose browser
        // is disabled or gone finds nothing, and the selection falls back to "All".
        var selectedItem = DefaultBrowserFilterCombo.Items
            .Cast<ComboBoxItem>()
            .FirstOrDefault(c => string.Equals(c.Tag as string, current, StringComparison.OrdinalIgnoreCase));
        DefaultBrowserFilterCombo.SelectedItem = selectedItem ?? DefaultBrowserFilterCombo.Items[0];
    }

    /// <summary>
    /// Writes the current state of every control into Settings and returns that same instance. When
    /// no item is selected or its Tag is not a string, each combo falls back to the default string
    /// shown in its line.
    /// </summary>
    public AppSettings GetUpdatedSettings()
    {
        Settings.StartWithWindows = StartWithWindowsSwitch.IsOn;
        Settings.MinimizeToTrayOnLaunch = MinimizeToTraySwitch.IsOn;
        Settings.MinimizeToTrayOnClose = MinimizeToTrayOnCloseSwitch.IsOn;
        // Only records the switch states; the toggle handlers have already created or deleted the
        // files themselves.
        Settings.CreateDesktopShortcut = CreateShortcutSwitch.IsOn;
        Settings.CreateStartMenuShortcut = CreateStartMenuShortcutSwitch.IsOn;
        Settings.BrowserUpdateCheckFrequency = (BrowserUpdateFrequencyCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Never";
        // Derived rather than read from a control: any frequency other than "Never" turns startup
        // checks on.
        Settings.CheckForUpdatesOnStartup = Settings.BrowserUpdateCheckFrequency != "Never";
        Settings.CheckForAppUpdatesOnStartup = CheckAppUpdatesSwitch.IsOn;
        Settings.CalculateFolderSizes = CalculateSizesSwitch.IsOn;
        Settings.AppTheme = (AppThemeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "System";
        Settings.WindowStartupMode = (WindowStartupModeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Normal";
        Settings.ViewMode = (ViewModeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Mosaic";
        Settings.ProfileSortBy = (SortByCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Name";
        Settings.SelectedBrowserFilter = (DefaultBrowserFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "All";
        Settings.CategoryOrder = _categoryOrderItems.ToList();
        // Stored after trimming but without validation here; only the Save button runs
        // ValidateUpdateUrl.
        Settings.UpdateUrl = UpdateUrlBox.Text.Trim();
        Settings.StartupTab = (StartupTabCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Profiles";
        Settings.StartupExpandState = (StartupExpandStateCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Expanded";
        return Settings;
    }

    /// <summary>
    /// Applies the frequency at once, using the same derivation of CheckForUpdatesOnStartup as
    /// GetUpdatedSettings.
    /// </summary>
    private void BrowserUpdateFrequencyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var freq = (BrowserUpdateFrequencyCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Never";
        Settings.BrowserUpdateCheckFrequency = freq;
        Settings.CheckForUpdatesOnStartup = freq != "Never";
    }

    /// <summary>
    /// Only previews the theme through the callback; Settings.AppTheme changes only in
    /// GetUpdatedSettings.
    /// </summary>
    private void AppThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var themeName = (AppThemeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "System";
        ThemePreviewCallback?.Invoke(themeName);
    }

    #region Shortcut helpers

    /// <summary>
    /// Recomputed on each access from the current user's Desktop folder.
    /// </summary>
    private static string DesktopShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "WebPilot.lnk");

    private static string StartMenuShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "milano", "WebPilot", "WebPilot.lnk");

    /// <summary>
    /// Does nothing, after logging, if the executable path cannot be found. Otherwise it creates
    /// the parent folder, which the nested Start Menu path needs, and builds the .lnk through the
    /// WScript.Shell COM object. COM failures are logged and not rethrown, so the switch can stay
    /// on with no file written.
    /// </summary>
    private static void CreateShortcut(string targetPath)
    {
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            LogService.Exception(new InvalidOperationException("Impossible de déterminer le chemin de l'exécutable WebPilot."), $"{nameof(SettingsPage)}.{nameof(CreateShortcut)}");
            return;
        }

        var directory = Path.GetDirectoryName(targetPath)!;
        Directory.CreateDirectory(directory);

        // An existing .lnk is left untouched, even if it points to a different executable.
        if (File.Exists(targetPath))
            return;

        try
        {
            // Use WScript.Shell COM to create a shortcut
            var shellType = Type.GetTypeFromProgID("WScript.Shell")!;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(targetPath);
            shortcut.TargetPath = exePath;
            shortcut.WorkingDirectory = AppContext.BaseDirectory;
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            // The icon is set only when the .ico file sits beside the app; otherwise the shortcut
            // keeps its default icon.
            if (File.Exists(iconPath))
                shortcut.IconLocation = iconPath;
            shortcut.Description = "WebPilot — Gestionnaire de profils de navigateurs";
            shortcut.Save();
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, $"{nameof(SettingsPage)}.{nameof(CreateShortcut)}");
        }
    }

    /// <summary>
    /// A missing file is a no-op, and deletion errors such as a locked file or denied access are
    /// logged rather than thrown.
    /// </summary>
    private static void DeleteShortcut(string targetPath)
    {
        try
        {
            if (File.Exists(targetPath))
                File.Delete(targetPath);
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, $"{nameof(SettingsPage)}.{nameof(DeleteShortcut)}");
        }
    }

    #endregion

    /// <summary>
    /// Written at once instead of waiting for GetUpdatedSettings.
    /// </summary>
    private void MinimizeToTrayOnCloseSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        Settings.MinimizeToTrayOnClose = MinimizeToTrayOnCloseSwitch.IsOn;
    }

    /// <summary>
    /// Switching on creates the desktop .lnk and switching off deletes it, right away and
    /// independently of saving.
    /// </summary>
    private void CreateShortcutSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_suppressShortcutToggle)
            return;

        if (CreateShortcutSwitch.IsOn)
            CreateShortcut(DesktopShortcutPath);
        else
            DeleteShortcut(DesktopShortcutPath);
    }

    private void CreateStartMenuShortcutSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_suppressShortcutToggle)
            return;

        if (CreateStartMenuShortcutSwitch.IsOn)
            CreateShortcut(StartMenuShortcutPath);
        else
            DeleteShortcut(StartMenuShortcutPath);
    }

    /// <summary>
    /// On an invalid URL, ValidateUpdateUrl has already opened its info bar; the box takes focus
    /// and the save callback is skipped.
    /// </summary>
    private async void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateUpdateUrl())
        {
            UpdateUrlBox.Focus(FocusState.Programmatic);
            return;
        }
        if (SettingsSavedCallback is not null)
            await SettingsSavedCallback();
    }

    /// <summary>
    /// The checks run in order: type presence, support, policy, current pin state, then the pin
    /// request. The ApiInformation check comes first so TaskbarManager is never touched on Windows
    /// builds that lack it. Every failure path, including exceptions, ends in the manual-pinning
    /// dialog.
    /// </summary>
    private async void PinToTaskbarButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ApiInformation.IsTypePresent("Windows.UI.Shell.TaskbarManager"))
        {
            await ShowManualTaskbarPinningAsync("Cette version de Windows ne permet pas de demander automatiquement l’épinglage de WebPilot.");
            return;
        }

        try
        {
            var manager = TaskbarManager.GetDefault();
            if (manager is null || !manager.IsSupported)
            {
                await ShowManualTaskbarPinningAsync("La barre des tâches Windows n’est pas disponible pour l’épinglage automatique sur cet appareil.");
                return;
            }

            if (!manager.IsPinningAllowed)
            {
                await ShowManualTaskbarPinningAsync("Windows n’autorise pas l’épinglage automatique de WebPilot dans cette configuration.");
                return;
            }

            // An app that is already pinned gets a plain message and no pin request.
            var isPinned = await manager.IsCurrentAppPinnedAsync();
            if (isPinned)
            {
                await ShowTaskbarMessageAsync("WebPilot est déjà épinglé", "WebPilot est déjà présent dans la barre des tâches.");
                return;
            }

            // False means the user declined or Windows refused the request.
            var accepted = await manager.RequestPinCurrentAppAsync();
            if (!accepted)
            {
                await ShowManualTaskbarPinningAsync("La demande Windows a été refusée ou annulée.");
            }
        }
        catch (Exception ex)
        {
            await ShowManualTaskbarPinningAsync("Windows n’a pas pu traiter la demande : " + ex.Message);
        }
    }

    private async Task ShowTaskbarMessageAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = message,
            CloseButtonText = "OK"
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Explorer is opened before the dialog, so the file is already shown when the instructions
    /// appear.
    /// </summary>
    private async Task ShowManualTaskbarPinningAsync(string reason)
    {
        OpenExeInExplorer();
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Épinglage manuel requis",
            Content = reason + "\n\nL’Explorateur a été ouvert sur WebPilot.exe. Faites un clic droit sur le fichier, puis choisissez « Épingler à la barre des tâches ».",
            CloseButtonText = "OK"
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// The /select switch makes Explorer open the containing folder with the file highlighted, and
    /// the quotes keep paths with spaces intact. This returns silently when the path is unknown or
    /// the file is missing.
    /// </summary>
    private static void OpenExeInExplorer()
    {
        try
        {
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                return;

            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{exePath}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, $"{nameof(SettingsPage)}.{nameof(OpenExeInExplorer)}");
        }
    }

    /// <summary>
    /// The button's Tag carries the category string, and IndexOf finds its first occurrence. Index
    /// 0 is a no-op; otherwise the item swaps places with the one above it, and the bound list view
    /// updates through the ObservableCollection.
    /// </summary>
    private void MoveUpButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string category })
        {
            var index = _categoryOrderItems.IndexOf(category);
            if (index > 0)
            {
                _categoryOrderItems.RemoveAt(index);
                _categoryOrderItems.Insert(index - 1, category);
            }
        }
    }

    private void MoveDownButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string category })
        {
            var index = _categoryOrderItems.IndexOf(category);
            // Ignores a category that is not found (-1) and the last item, which cannot move
            // further down.
            if (index >= 0 && index < _categoryOrderItems.Count - 1)
            {
                _categoryOrderItems.RemoveAt(index);
                _categoryOrderItems.Insert(index + 1, category);
            }
        }
    }

    /// <summary>
    /// A target that is not a FrameworkElement arrives as null, and then no message is shown.
    /// </summary>
    private static void ShowFlyoutAt(FrameworkElement? target, string message)
    {
        if (target is null) return;
        var flyout = new Microsoft.UI.Xaml.Controls.Flyout
        {
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }
        };
        flyout.ShowAt(target);
    }

    /// <summary>
    /// Writes a snapshot of the service's profiles as indented JSON to the chosen file. Cancelling
    /// the picker returns null and ends the method quietly. Serialization or write errors appear in
    /// a flyout on the button.
    /// </summary>
    private async void ExportProfilesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_profileService is null)
        {
            ShowFlyoutAt(sender as FrameworkElement, "Le service de profils n'est pas disponible.");
            return;
        }

        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary
        };
        picker.FileTypeChoices.Add("Fichier JSON", new List<string> { ".json" });
        picker.SuggestedFileName = "webpilot-profiles";

        InitializeWithWindow.Initialize(picker, _windowHandle);

        var file = await picker.PickSaveFileAsync();
        if (file is null) return;

        try
        {
            var profiles = _profileService.Profiles.ToList();
            var json = JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(file.Path, json);
            ShowFlyoutAt(sender as FrameworkElement, "Profils exportés avec succès.");
        }
        catch (Exception ex)
        {
            ShowFlyoutAt(sender as FrameworkElement, $"Erreur lors de l'export : {ex.Message}");
        }
    }

    private Window? GetParentWindow()
    {
        return null;
    }

    /// <summary>
    /// Asks for confirmation before running PortableInstaller. ContentDialogButton.Close makes
    /// Annuler the default button. A successful install shows nothing here; only failure gets a
    /// flyout.
    /// </summary>
    private async void InstallAppButton_Click(object sender, RoutedEventArgs e)
    {
        if (XamlRoot is null) return;
        var parentWindow = GetParentWindow();
        var confirm = await DialogService.ShowConfirmationAsync(
            XamlRoot,
            "Installer WebPilot",
            "L'application va être copiée dans %localappdata%\\Programs\\MilaNo\\WebPilot et un raccourci va être créé dans le menu Démarrer. Voulez-vous continuer ?",
            "Installer", "Annuler",
            ContentDialogButton.Close,
            parentWindow);
        if (!confirm) return;

        var success = await PortableInstaller.InstallAsync();
        if (!success)
        {
            ShowFlyoutAt(sender as FrameworkElement, "L'installation a échoué. Consultez les logs pour plus de détails.");
        }
    }

    /// <summary>
    /// The file is parsed first, only to confirm it holds at least one profile, but the raw text is
    /// what gets written over ProfilesFile. The current file is backed up, restored if a later step
    /// fails, and the backup is removed in every case.
    /// </summary>
    private async void ImportProfilesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_profileService is null)
        {
            ShowFlyoutAt(sender as FrameworkElement, "Le service de profils n'est pas disponible.");
            return;
        }

        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            FileTypeFilter = { ".json" }
        };

        InitializeWithWindow.Initialize(picker, _windowHandle);

        var file = await picker.PickSingleFileAsync();
        if (file is null) return;

        try
        {
            var json = await File.ReadAllTextAsync(file.Path);
            var imported = JsonSerializer.Deserialize<List<Profile>>(json);
            // For example, a file containing "[]" or "null" gets this message, and the profiles
            // file is not touched.
            if (imported is null || imported.Count == 0)
            {
                ShowFlyoutAt(sender as FrameworkElement, "Aucun profil trouvé dans le fichier.");
                return;
            }

            var profilesFile = ApplicationEnvironment.ProfilesFile;
            var backupPath = profilesFile + ".import.bak";
            // When there was no profiles file before, rollback deletes the new one instead of
            // restoring a copy.
            var backupCreated = File.Exists(profilesFile);
            if (backupCreated) File.Copy(profilesFile, backupPath, overwrite: true);
            try
            {
                await File.WriteAllTextAsync(profilesFile, json);
                // Called after the new text is on disk, and before the caller is notified through
                // ProfilesImportedCallback.
                _profileService.Load(Settings);
                ProfilesImportedCallback?.Invoke();
                ShowFlyoutAt(sender as FrameworkElement, $"{imported.Count} profil(s) importé(s).");
            }
            catch
            {
                // A failure in the write, the reload, the callback or the flyout rolls back the
                // file and is rethrown, so the outer catch reports it.
                if (backupCreated) File.Copy(backupPath, profilesFile, overwrite: true);
                else if (File.Exists(profilesFile)) File.Delete(profilesFile);
                throw;
            }
            finally
            {
                // Runs after both success and rollback, so the .import.bak file never stays behind
                // once the restore copy has been made.
                if (File.Exists(backupPath)) File.Delete(backupPath);
            }
        }
        catch (Exception ex)
        {
            ShowFlyoutAt(sender as FrameworkElement, $"Erreur lors de l'import : {ex.Message}");
        }
    }
}
