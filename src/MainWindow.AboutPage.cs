/*
 * Builds the About page and handles the buttons that open or copy the install, data and catalog
 * folders. PopulateAboutPage fills the page once, from build constants, the running process, the
 * registry and the local catalog. The runtime and Windows checks each turn a version into a
 * colored status line. A one-second dispatcher timer keeps the memory and uptime figures live. The
 * same partial class also creates the settings and shortcuts pages the first time they are shown
 * and wires the settings page's callbacks back into this window.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using WebPilot.Models;
using WebPilot.Services;

namespace WebPilot;

public sealed partial class MainWindow
{
    // ========================================================================
    // Logiciels
    // ========================================================================

    private void RefreshSoftwaresButton_Click(object sender, RoutedEventArgs e)
    {
        // Force re-detection of installed browsers
        SoftwaresListPanel.Children.Clear();
        // Clears the list, the details area, the cached cards and the selection, and resets the
        // built flag before BuildSoftwaresPage runs, so the browser list is built again from a
        // fresh detection.
        SoftwaresDetailsContent.Children.Clear();
        SoftwaresDetailsPanel.Visibility = Visibility.Collapsed;
        _softwaresPageBuilt = false;
        _softwareCards.Clear();
        _selectedSoftware = null;
        BuildSoftwaresPage();
        ShowInfoBar("Détection des navigateurs actualisée", InfoBarSeverity.Informational);
    }

    private void OpenInstallFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // AppContext.BaseDirectory usually ends with a separator, which does not matter to
        // Explorer, so it is not trimmed here as it is for copying.
        var path = AppContext.BaseDirectory;
        if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
        {
            OpenFolderInExplorer(path);
        }
    }

    private void CopyInstallPathButton_Click(object sender, RoutedEventArgs e)
    {
        // Drops the trailing separator so the copied text is a plain folder path; for example
        // "C:\App\" becomes "C:\App".
        var path = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        if (!string.IsNullOrWhiteSpace(path))
        {
            CopyToClipboard(path);
        }
    }

    private void OpenDataFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Opening requires the folder to exist, while the copy handler below only requires a
        // non-blank path.
        var path = UpdateService.AppDataFolder;
        if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
        {
            OpenFolderInExplorer(path);
        }
    }

    private void CopyDataPathButton_Click(object sender, RoutedEventArgs e)
    {
        var path = UpdateService.AppDataFolder;
        if (!string.IsNullOrWhiteSpace(path))
        {
            CopyToClipboard(path);
        }
    }

    private void OpenCatalogFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var path = ShortcutCatalogService.CacheFolder;
        if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
        {
            OpenFolderInExplorer(path);
        }
    }

    private static void OpenFolderInExplorer(string folder)
    {
        try
        {
            // Quotes the folder so a path with spaces reaches Explorer as one argument. A failure
            // to start Explorer is only logged; the user sees no message.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{folder}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "MainWindow.OpenFolderInExplorer");
        }
    }

    private void CopyCatalogPathButton_Click(object sender, RoutedEventArgs e)
    {
        var path = ShortcutCatalogService.CacheFolder;
        if (!string.IsNullOrWhiteSpace(path))
        {
            CopyToClipboard(path);
        }
    }

    /// <summary>
    /// Shows an info bar whether the copy works or not, so every copy button gives feedback.
    /// </summary>
    private void CopyToClipboard(string text)
    {
        try
        {
            var dataPackage = new Windows.ApplicationModel.DataTransfer.DataPackage();
            dataPackage.SetText(text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
            ShowInfoBar("Chemin copié dans le presse-papiers", InfoBarSeverity.Informational);
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "MainWindow.CopyToClipboard");
            ShowInfoBar("Impossible de copier le chemin dans le presse-papiers", InfoBarSeverity.Error);
        }
    }

    // ========================================================================
    // À propos
    // ========================================================================

    /// <summary>
    /// Peuple la page A propos lazily (une seule fois par navigation).
    /// Affiche chemin, version, dépendances et catalogue.
    /// </summary>
    private void PopulateAboutPage()
    {
        // The flag is set before any work, so later calls do nothing even if a step below throws;
        // the values shown are those of the first call.
        if (_aboutPagePopulated) return;
        _aboutPagePopulated = true;

        AboutProductName.Text = "WebPilot";
        AppVersionText.Text = $"Version {VersionInfo.Version}";

        // Data path
        AboutDataPathText.Text = UpdateService.AppDataFolder;

        // Catalog path
        AboutCatalogPathText.Text = ShortcutCatalogService.CacheFolder;

        // Update status
        UpdateAboutUpdateStatus();

        // Dependencies
        AboutSdkVersionText.Text = BuildInfo.DotNetSdkVersion;
        AboutTargetFrameworkText.Text = BuildInfo.TargetFramework;
        AboutBuildConfigurationText.Text = BuildInfo.BuildConfiguration;
        AboutRuntimeIdentifierText.Text = BuildInfo.RuntimeIdentifier;

        // The framework description is shown as is and also passed to CompareRuntimeVersion, which
        // pulls the three-part version number out of it.
        var runtimeDescription = RuntimeInformation.FrameworkDescription;
        AboutRuntimeText.Text = runtimeDescription;
        CompareRuntimeVersion(runtimeDescription);
        AboutArchitectureText.Text = RuntimeInformation.ProcessArchitecture.ToString();

        // Windows version
        AboutWindowsText.Text = GetWindowsVersionDescription();
        CompareWindowsVersion();

        // Install path
        var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // The build date below is the install folder's last write time in the current culture's
        // short "g" format, not a build stamp.
        AboutInstallPathText.Text = baseDir;

        // Build date (derived from install folder timestamp)
        AboutBuildDateText.Text = File.GetLastWriteTime(AppContext.BaseDirectory).ToString("g", System.Globalization.CultureInfo.CurrentCulture);

        // Catalog version + last write time
        UpdateAboutCatalogStatus();

        // Live runtime metrics
        UpdateAboutRuntimeMetrics();

        // Logo
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app_logo.png");
        // Prefers the PNG logo, falls back to the ICO file, and leaves the image source unchanged
        // when neither exists.
        var icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        var logoSource = File.Exists(logoPath) ? logoPath : File.Exists(icoPath) ? icoPath : null;
        if (logoSource is not null)
        {
            AboutLogoImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(logoSource));
        }

        // Milano logo
        var milaNoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "milano.png");
        // This image is set only when its file exists; otherwise the control keeps whatever source
        // it already has.
        if (File.Exists(milaNoPath))
        {
            MilaNoLogoImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(milaNoPath));
        }
    }

    /// <summary>
    /// Telecharge le catalogue de sites et met à jour l'affichage des versions.
    /// Recharge la page des raccourcis si le catalogue a change.
    /// </summary>
    private async Task<(bool Success, bool Updated)> UpdateCatalogAsync()
    {
        // A blank setting falls back to the built-in address. Otherwise the value is trimmed and
        // its trailing slashes are removed, so a setting ending in "/" still gives a single "/"
        // before "liste.xml".
        var url = string.IsNullOrWhiteSpace(_settings.UpdateUrl) ? "https://logiciels.milano.fr/WebPilot" : _settings.UpdateUrl.Trim().TrimEnd('/');
        var result = await ShortcutCatalogService.UpdateCatalogAsync($"{url}/liste.xml");
        // Refreshes the displayed catalog version whatever the result, so a failed download still
        // shows the current local version.
        UpdateAboutCatalogStatus();

        if (result.Success && result.Updated)
        {
            // The shortcuts page reloads only when the download worked and changed the catalog,
            // and only if that page has already been created.
            _shortcutsPageInstance?.ReloadCatalog();
        }

        return result;
    }

    /// <summary>
    /// Démarre le timer qui rafraichit les metrics live de la page About.
    /// </summary>
    private void StartAboutUptimeTimer()
    {
        if (_aboutUptimeTimer is null)
        {
            // The timer is created and its Tick handler attached only once, so repeated calls
            // never stack handlers; later calls only restart a stopped timer.
            _aboutUptimeTimer = DispatcherQueue.CreateTimer();
            _aboutUptimeTimer.Interval = TimeSpan.FromSeconds(1);
            _aboutUptimeTimer.Tick += (_, _) => UpdateAboutRuntimeMetrics();
        }

        if (!_aboutUptimeTimer.IsRunning)
        {
            _aboutUptimeTimer.Start();
        }
    }

    private void UpdateAboutRuntimeMetrics()
    {
        // The Process object is disposed after each read because this method runs every second
        // while the timer is active.
        using var process = Process.GetCurrentProcess();
        var uptime = DateTime.Now - process.StartTime;
        // Converts bytes to mebibytes with one decimal; for example 157286400 bytes gives "150.0
        // Mo".
        var memoryMb = process.WorkingSet64 / (1024.0 * 1024.0);
        AboutMemoryText.Text = $"{memoryMb:F1} Mo";
        // Picks the largest unit that applies: 1 h 5 min gives "Il y a 1 h 05 min", 90 s gives "Il
        // y a 1 min" and 42 s gives "Il y a 42 s".
        AboutUptimeText.Text = uptime.TotalHours >= 1
            ? $"Il y a {(int)uptime.TotalHours} h {uptime.Minutes:D2} min"
            : uptime.TotalMinutes >= 1
                ? $"Il y a {(int)uptime.TotalMinutes} min"
                : $"Il y a {uptime.Seconds} s";
    }

    private void UpdateAboutUpdateStatus()
    {
        // A downloaded pending update takes precedence over the last check date, and with neither
        // the text says that no check has been done.
        var pendingVersion = UpdateService.GetPendingUpdateVersion();
        UpdateStatusText.Text = !string.IsNullOrWhiteSpace(pendingVersion)
            ? $"Mise à jour {pendingVersion} téléchargée · prête à être installée"
            : _settings.LastUpdateCheck.HasValue
                ? $"À jour · dernière vérification le {_settings.LastUpdateCheck.Value:g}"
                : "Aucune vérification effectuée";
    }
    private void UpdateAboutCatalogStatus()
    {
        var version = ShortcutCatalogService.GetLocalVersion();
        // A null local version means no catalog is stored locally yet.
        AboutCatalogVersionText.Text = version?.ToString() ?? "Non téléchargé";
    }

    /// <summary>
    /// Lit le nom et la version de Windows depuis la registry, compatible Win10/Win11.
    /// </summary>
    private static string GetWindowsVersionDescription()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var displayVersion = key?.GetValue("DisplayVersion") as string;
        var os = Environment.OSVersion;
        // Only the build number decides the product name: builds 22000 and above are labeled
        // Windows 11, all others Windows 10.
        var major = os.Version.Build >= 22000 ? "Windows 11" : "Windows 10";

        return !string.IsNullOrWhiteSpace(displayVersion)
            ? $"{major} {displayVersion} ({os.Version})"
            : $"{major} ({os.Version})";
    }

    /// <summary>
    /// Compare la version Windows installee avec la derniere version connue.
    /// </summary>
    private void CompareWindowsVersion()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var displayVersion = key?.GetValue("DisplayVersion") as string;

        // Without a DisplayVersion value there is nothing to classify, so the status panel is
        // hidden.
        if (string.IsNullOrWhiteSpace(displayVersion))
        {
            WindowsStatusPanel.Visibility = Visibility.Collapsed;
            return;
        }

        WindowsStatusPanel.Visibility = Visibility.Visible;
        // The value is trimmed and uppercased before matching, so " 24h2 " matches "24H2". An
        // unlisted value such as "20H2" gets the gray style with the normalized value itself as
        // its text.
        var (icon, iconColor, text) = displayVersion.Trim().ToUpperInvariant() switch
        {
            "25H2" or "24H2" => (
                Glyph: "\uE73E",
                Color: Microsoft.UI.Colors.LimeGreen,
                Text: "Stable"),
            "26H1" or "BETA" or "DEV" or "CANARY" or "RELEASEPREVIEW" or "INSIDER" or "PREVIEW" => (
                Glyph: "\uE7BA",
                Color: Microsoft.UI.Colors.Orange,
                Text: "Bêta"),
            "23H2" or "23H1" or "22H2" or "21H2" => (
                Glyph: "\uEA39",
                Color: Microsoft.UI.Colors.Red,
                Text: "Obsolète"),
            _ => (
                Glyph: "\uE946",
                Color: Microsoft.UI.Colors.Gray,
                Text: displayVersion.Trim().ToUpperInvariant())
        };

        WindowsStatusIcon.Glyph = icon;
        WindowsStatusIcon.Foreground = new SolidColorBrush(iconColor);
        WindowsStatusText.Text = text;
        WindowsStatusText.Foreground = new SolidColorBrush(iconColor);
    }

    /// <summary>
    /// Compare la version du runtime .NET actuellement utilisee avec la version de compilation.
    /// Affiche un avertissement si le runtime installe est plus ancien.
    /// </summary>
    private void CompareRuntimeVersion(string runtimeDescription)
    {
        // If either version cannot be parsed, the method returns without changing the status
        // panel.
        var currentRuntime = ParseDotNetVersion(runtimeDescription);
        var buildRuntime = ParseDotNetVersion(BuildInfo.BuildRuntimeVersion);

        if (currentRuntime is null || buildRuntime is null)
            return;

        RuntimeStatusPanel.Visibility = Visibility.Visible;

        // Same major and minor with a patch at least as high is up to date: 8.0.6 against 8.0.4 is
        // green, while 8.0.4 against 8.0.6 is orange with the build version shown.
        if (currentRuntime.Major == buildRuntime.Major && currentRuntime.Minor == buildRuntime.Minor)
        {
            if (currentRuntime.Build >= buildRuntime.Build)
            {
                RuntimeStatusIcon.Glyph = "\uE73E";
                RuntimeStatusIcon.Foreground = new SolidColorBrush(Microsoft.UI.Colors.LimeGreen);
                RuntimeStatusText.Text = "Runtime à jour";
                RuntimeStatusText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.LimeGreen);
            }
            else
            {
                RuntimeStatusIcon.Glyph = "\uE7BA";
                RuntimeStatusIcon.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Orange);
                RuntimeStatusText.Text = $"Compatible, mais pas à jour (compilé avec .NET {buildRuntime.Major}.{buildRuntime.Minor}.{buildRuntime.Build})";
                RuntimeStatusText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Orange);
            }
        }
        else if (currentRuntime.Major > buildRuntime.Major || (currentRuntime.Major == buildRuntime.Major && currentRuntime.Minor > buildRuntime.Minor))
        {
            RuntimeStatusIcon.Glyph = "\uE73E";
            RuntimeStatusIcon.Foreground = new SolidColorBrush(Microsoft.UI.Colors.LimeGreen);
            RuntimeStatusText.Text = "Runtime plus récent que la version de compilation";
            RuntimeStatusText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.LimeGreen);
        }
        else
        {
            RuntimeStatusIcon.Glyph = "\uEA39";
            RuntimeStatusIcon.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red);
            RuntimeStatusText.Text = $"Runtime potentiellement incompatible (compilé avec .NET {buildRuntime.Major}.{buildRuntime.Minor})";
            RuntimeStatusText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red);
        }
    }

    /// <summary>
    /// Extrait le numero de version du framework .NET en string type "8.0.4".
    /// </summary>
    private static Version? ParseDotNetVersion(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        // Takes the first three dot-separated numbers anywhere in the text, so ".NET 8.0.4" gives
        // 8.0.4. A text with only two parts, such as "8.0", gives null.
        var match = System.Text.RegularExpressions.Regex.Match(input, @"(\d+\.\d+\.\d+)");
        return match.Success && Version.TryParse(match.Groups[1].Value, out var ver) ? ver : null;
    }

    private void ShowSettingsPage()
    {
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        // Categories are deduplicated with the default case-sensitive comparer and sorted, while
        // the pruning below compares them without regard to case.
        var categories = _profileService.Profiles
            .Select(p => p.Category)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct()
            .OrderBy(c => c)
            .ToList();

        // Removes saved order entries whose category no longer exists on any profile. This runs on
        // every call, even when the page already exists.
        _settings.CategoryOrder = _settings.CategoryOrder
            .Where(c => categories.Contains(c, StringComparer.OrdinalIgnoreCase))
            .ToList();

        if (_settingsPageInstance == null)
        {
            // The page is built only once, so the category list and window handle passed here are
            // those of the first visit.
            _settingsPageInstance = new SettingsPage(_settings, hwnd, categories, _profileService);
            _settingsPageInstance.ProfilesImportedCallback = () =>
            {
                _profileService.Load(_settings);
                RefreshGroupedProfiles();
            };
            _settingsPageInstance.ThemePreviewCallback = (theme) =>
            {
                ApplyTheme(theme);
            };
            _settingsPageInstance.SettingsSavedCallback = async () =>
            {
                // The page's edited settings replace the window's settings object before they are
                // saved, applied and used to refresh the grouped profiles.
                _settings = _settingsPageInstance.GetUpdatedSettings();
                await _settingsService.SaveAsync(_settings);
                ApplySettings();
                RefreshGroupedProfiles();
            };
            _settingsPageInstance.OpenSoftwaresPageCallback = () =>
            {
                RootNavigationView.SelectedItem = SoftwaresNavItem;
                NavigateTo("Softwares");
            };

            // Remove previous settings page if any
            if (SettingsPageContent.Children.Count > 1)
            {
                // Keeps only the first child of the host panel and removes everything after it
                // before the new page is added.
                while (SettingsPageContent.Children.Count > 1)
                    SettingsPageContent.Children.RemoveAt(SettingsPageContent.Children.Count - 1);
            }
            SettingsPageContent.Children.Add(_settingsPageInstance);
        }
    }

    private void ShowShortcutsPage(bool createMode)
    {
        if (_shortcutsPageInstance == null)
        {
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            _shortcutsPageInstance = new ShortcutsPage(_settings, _profileService, hwnd);
            this.ShortcutsPage.Children.Add(_shortcutsPageInstance);
        }
        // The page is created once and reused; only its mode switches between creating and
        // modifying on each call.
        _shortcutsPageInstance.SetMode(createMode);
    }

    private async void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        // The page is shown and populated first. The status bar update check is awaited, then the
        // catalog update starts without being awaited, so the handler returns while the download
        // is still running.
        NavigateTo("About");
        PopulateAboutPage();
        await _statusBarService.CheckUpdatesAsync();
        _ = UpdateCatalogAsync();
    }
}
