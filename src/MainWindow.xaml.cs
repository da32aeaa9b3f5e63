/*
 * Main application window that builds its services, sets up the window and title bar, loads
 * settings and profiles into the UI, and then starts background work: folder sizes, the app update
 * check, the browser update watcher and preview-image cleanup. Settings are loaded first because
 * window bounds, the profile load and every later startup step read the shared _settings instance.
 * Any exception during construction is logged and rethrown. The app update check runs at most once
 * per calendar day, downloads any update it finds, saves the check time, refreshes the About
 * status and offers a restart.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using WebPilot.Models;
using WebPilot.Services;

namespace WebPilot;

public sealed partial class MainWindow : Window
{
    private readonly ProfileService _profileService = new();
    private readonly SettingsService _settingsService = new();
    private readonly VersionChecker _versionChecker = new();
    private readonly UpdateService _updateService = new();
    private BrowserUpdateService? _browserUpdateService;
    private TrayIconService? _trayIcon;
    /// <summary>
    /// Both readonly services are assigned in the constructor after InitializeComponent, because
    /// each receives this window.
    /// </summary>
    private readonly MessageBoxService _msgBox;
    private readonly StatusBarService _statusBarService;
    /// <summary>
    /// Set at startup from UpdateService.GetPendingUpdateVersion; a non-null value makes the
    /// constructor show the pending update banner.
    /// </summary>
    private string? _pendingUpdateVersion;
    private const int MinimumWindowWidth = 780;
    private const int MinimumWindowHeight = 600;
    private const double ExpandedToolbarRequiredWidth = 730;
    private const double CompactToolbarButtonWidth = 40;
    private const double MinimumFilterWidth = 70;
    private const double MinimumSearchWidth = 120;
    private const double FilterToolbarFixedWidth = 162;
    /// <summary>
    /// Guard flag, set while the window is being resized back to the minimum so the
    /// resulting Changed event is not handled again.
    /// </summary>
    private bool _isEnforcingMinimumWindowSize;
    private AppSettings _settings = new();
    private string _searchText = string.Empty;
    private string _currentPage = "Profiles";

    private bool _softwaresPageBuilt;

    private BrowserSettings? _selectedSoftware;

    private bool _aboutPagePopulated;
    private DispatcherQueueTimer? _aboutUptimeTimer;

    private SettingsPage? _settingsPageInstance;
    private ShortcutsPage? _shortcutsPageInstance;

    private DispatcherQueueTimer? _infoBarTimer;

    /// <summary>
    /// Keys match case-insensitively, so "chrome" and "Chrome" find the same entry; each value
    /// pairs a glyph string with the usesFa flag.
    /// </summary>
    private readonly Dictionary<string, (string glyph, bool usesFa)> _browserGlyphMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Firefox"] = ("\uF269", true),
        ["Chrome"] = ("\uF268", true),
        ["Edge"] = ("\uF282", true),
        ["Brave"] = ("\uE63C", true),
        ["Opera"] = ("\uF26A", true),
        ["OperaGX"] = ("\uF26A", true),
        ["Vivaldi"] = ("\uF4F5", true),
        ["Waterfox"] = ("\uE909", false),
        ["LibreWolf"] = ("\uE909", false),
    };

    private readonly Dictionary<string, Border> _softwareCards = new();

    public MainWindow()
    {
        try
        {
            // A failure here is logged under its own context and rethrown, so no partly built
            // window is returned.
            InitializeComponent();
        }
        catch (Exception ex)
        {
            LogException(ex, "MainWindow.InitializeComponent");
            throw;
        }

        _msgBox = new MessageBoxService(this);
        _statusBarService = new StatusBarService(this);

        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        if (File.Exists(iconPath))
        {
            AppWindow.SetIcon(iconPath);
        }

        AppWindow.Closing += AppWindow_Closing;

        var titleBar = AppWindow.TitleBar;
        titleBar.ExtendsContentIntoTitleBar = true;
        titleBar.PreferredHeightOption = Microsoft.UI.Windowing.TitleBarHeightOption.Tall;

        AppWindow.Changed += AppWindow_Changed;
        SetupKeyboardAccelerators();

        try
        {
            // ApplyWindowBounds, the profile load and ApplySettings all read _settings, so this
            // call must come first.
            LoadSettings();
            ApplyWindowBounds();
            // The discarded tasks run without being awaited, so the constructor does not wait for
            // them and does not see their exceptions.
            _ = PromptPortableInstallAsync();
            _profileService.Load(_settings);
            ApplySettings();
            RefreshGroupedProfiles();
            ApplyViewMode(_settings.ViewMode);
            UpdateStatus();
            AppVersionText.Text = $"v{VersionInfo.Version}";
            if (_settings.CalculateFolderSizes)
            {
                _ = CalculateFolderSizesAsync();
            }

            _pendingUpdateVersion = UpdateService.GetPendingUpdateVersion();
            if (_pendingUpdateVersion != null)
            {
                ShowPendingUpdateBanner();
            }

            if (_settings.CheckForAppUpdatesOnStartup)
            {
                _ = CheckForAppUpdateAsync();
            }

            // The XamlRoot is captured now and may be null; the confirmation callback checks
            // Content.XamlRoot again when it runs and returns false if there is none. The second
            // callback selects the Softwares item and navigates to that page.
            _browserUpdateService = new BrowserUpdateService(
                _settings,
                _settingsService,
                Content?.XamlRoot,
                async (title, message) =>
                {
                    if (Content?.XamlRoot is null)
                        return false;
                    return await DialogService.ShowConfirmationAsync(
                        Content.XamlRoot,
                        title,
                        message,
                        "Ouvrir Logiciels",
                        "Plus tard",
                        ContentDialogButton.Close);
                },
                () =>
                {
                    RootNavigationView.SelectedItem = SoftwaresNavItem;
                    NavigateTo("Softwares");
                });
            _browserUpdateService.Start();

            // Clean up icon preview images after 60 seconds
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(60));
                ShortcutIconService.CleanupPreviewFolder();
            });
        }
        catch (Exception ex)
        {
            LogException(ex, "MainWindow.InitializeComponent");
            throw;
        }
    }

    private async Task CheckForAppUpdateAsync()
    {
        // Only calendar dates are compared: a check at 08:00 today stops a second check at 17:00
        // today, while a check made yesterday lets this one run.
        if (_settings.LastUpdateCheck is { } lastCheck && lastCheck.Date >= DateTime.Now.Date)
            return;

        try
        {
            _updateService.UpdateUrlBase = _settings.UpdateUrl;
            var update = await _updateService.CheckForUpdateAsync();
            if (update != null)
            {
                var downloaded = await _updateService.DownloadUpdateAsync(update);
                if (downloaded)
                {
                    // The check time is saved before the restart prompt, so restarting on the same
                    // day will not check again; the return skips the second save below.
                    _settings.LastUpdateCheck = DateTime.Now;
                    await _settingsService.SaveAsync(_settings);
                    UpdateAboutUpdateStatus();
                    await PromptRestartAsync(update.Version);
                    return;
                }
            }

            // This point is reached when no update exists or the download failed, so both cases
            // still count as today's check.
            _settings.LastUpdateCheck = DateTime.Now;
            await _settingsService.SaveAsync(_settings);
            UpdateAboutUpdateStatus();
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown. If one happens before LastUpdateCheck is saved,
            // the next start checks again.
            LogService.Exception(ex, "MainWindow.CheckForAppUpdateAsync");
        }
    }
}
