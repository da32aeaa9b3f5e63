/*
 * Drives the main window's update check, restart prompt and pending-update banner, the responsive
 * toolbar, the minimum window size, keyboard shortcuts, and the profile list with its filters,
 * grouping, sorting and toolbar commands. The update button asks UpdateService for a newer app
 * version and downloads it, then refreshes the browser catalogue, saves the check time and picks
 * one outcome dialog. Profile commands go through ProfileService and then call
 * RefreshGroupedProfiles, which rebuilds the grouped grid source from the _settings filters and
 * the search text. Load and size-change events all lead to UpdateActionsCommandBarLabelPosition,
 * which also resizes the filter combos.
 */
using System.Drawing;
using System.IO.Compression;
using System.Threading;
using System.Xml.Linq;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;

using Windows.Graphics;

using WebPilot.Models;
using WebPilot.Services;

using Microsoft.UI.Xaml;
using Windows.System;
using System.Linq;
using Windows.UI;
using ColorHelper = Microsoft.UI.ColorHelper;

namespace WebPilot;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs the application check, the optional download and the catalogue update in that order. It
    /// then shows exactly one outcome, chosen by priority: restart prompt, download failure, check
    /// failure, catalogue failure, catalogue-updated notice, or the up-to-date dialog. The finally
    /// block restores the button and hides both progress indicators on every path, including early
    /// returns and exceptions.
    /// </summary>
    private async void CheckAppUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        var urlBase = _settings.UpdateUrl.Trim();
        if (!string.IsNullOrWhiteSpace(urlBase) && !urlBase.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            await DialogService.ShowMessageAsync(Content!.XamlRoot,
                "URL invalide",
                "L'URL de vérification doit commencer par https://.", "OK");
            return;
        }

        // The button is hidden and disabled while the check runs, so it cannot be started twice.
        // The ring covers the indeterminate phases and the bar covers only the download.
        CheckAppUpdateButton.IsEnabled = false;
        CheckAppUpdateButton.Visibility = Visibility.Collapsed;
        UpdateProgressRing.IsActive = true;
        UpdateProgressRing.Visibility = Visibility.Visible;
        UpdateDownloadProgressBar.Value = 0;
        UpdateDownloadProgressBar.Visibility = Visibility.Collapsed;
        try
        {
            // The service builds every request address from this base, so it is set before any
            // call.
            _updateService.UpdateUrlBase = urlBase;
            UpdateStatusText.Text = "Recherche des mises à jour de l’application…";

            var update = await _updateService.CheckForUpdateAsync();
            // Captured now because DownloadUpdateAsync resets LastError at its start.
            var checkError = _updateService.LastError;
            var applicationDownloaded = false;

            if (update is not null)
            {
                UpdateProgressRing.Visibility = Visibility.Collapsed;
                UpdateDownloadProgressBar.Visibility = Visibility.Visible;
                // Progress<double> is created on the UI thread, so its callback runs there and may
                // update controls directly.
                var downloadProgress = new Progress<double>(percent =>
                {
                    UpdateDownloadProgressBar.Value = percent;
                    UpdateStatusText.Text = $"Téléchargement de la version {update.Version}… {percent:0}%";
                });
                UpdateStatusText.Text = $"Téléchargement de la version {update.Version}…";
                // A ZIP package exits the process inside this call once its copy script has
                // started, so only the MSIX route comes back with true.
                applicationDownloaded = await _updateService.DownloadUpdateAsync(update, downloadProgress);
                UpdateDownloadProgressBar.Visibility = Visibility.Collapsed;
                UpdateProgressRing.Visibility = Visibility.Visible;
            }

            // When no update was found, this holds the check's error again, but it is only shown
            // on the update-found branch.
            var downloadError = _updateService.LastError;

            UpdateStatusText.Text = "Recherche des mises à jour du catalogue…";
            // The catalogue is checked even when the app download failed, so its state is
            // refreshed before the outcome is chosen.
            var (catalogSuccess, catalogUpdated) = await UpdateCatalogAsync();
            // The check time is recorded and saved on every path that reaches here, whatever the
            // outcome.
            _settings.LastUpdateCheck = DateTime.Now;
            await _settingsService.SaveAsync(_settings);
            UpdateAboutUpdateStatus();

            // A downloaded update takes priority over any catalogue result, which is then not
            // reported.
            if (applicationDownloaded && update is not null)
            {
                await PromptRestartAsync(update.Version);
                return;
            }

            // An update was found but not installed; downloadError, when present, explains why.
            if (update is not null)
            {
                await DialogService.ShowMessageAsync(Content!.XamlRoot,
                    "Échec du téléchargement",
                    downloadError != null
                        ? "Le téléchargement de la mise à jour de l’application a échoué :\n\n" + downloadError
                        : "Le téléchargement de la mise à jour de l’application a échoué. Vérifiez votre connexion ou l’URL.",
                    "OK");
                return;
            }

            if (checkError != null)
            {
                await DialogService.ShowMessageAsync(Content!.XamlRoot,
                    "Vérification impossible",
                    "Impossible de vérifier les mises à jour de l’application :\n\n" + checkError,
                    "OK");
                return;
            }

            if (!catalogSuccess)
            {
                var catalogError = ShortcutCatalogService.LastError;
                await DialogService.ShowMessageAsync(Content!.XamlRoot,
                    "Mise à jour du catalogue impossible",
                    catalogError != null
                        ? "La vérification de l’application est terminée, mais le catalogue n’a pas pu être mis à jour :\n\n" + catalogError
                        : "La vérification de l’application est terminée, mais le catalogue n’a pas pu être mis à jour.",
                    "OK");
                return;
            }

            if (catalogUpdated)
            {
                ShowInfoBar("Le catalogue a été mis à jour.", InfoBarSeverity.Success);
                return;
            }

            // GetLocalVersion may return null, which is shown as "inconnue".
            var catalogVersion = ShortcutCatalogService.GetLocalVersion()?.ToString() ?? "inconnue";
            await DialogService.ShowMessageAsync(Content!.XamlRoot,
                "Déjà à jour",
                $"Les versions installées sont toutes les deux à jour :\n\n" +
                $"{AppConstants.AppName} : {AppConstants.AppVersion}\n" +
                $"Catalogue : {catalogVersion}",
                "OK");
        }
        catch (Exception ex)
        {
            // Any exception the services let through is logged and shown here, so it does not
            // escape the async void handler.
            LogService.Exception(ex, "MainWindow.CheckAppUpdateButton_Click");
            await DialogService.ShowMessageAsync(Content!.XamlRoot,
                "Erreur inattendue",
                $"Une erreur inattendue s’est produite pendant la vérification des mises à jour :\n\n{ex.Message}",
                "OK");
        }
        finally
        {
            UpdateProgressRing.IsActive = false;
            UpdateProgressRing.Visibility = Visibility.Collapsed;
            UpdateDownloadProgressBar.Visibility = Visibility.Collapsed;
            CheckAppUpdateButton.Visibility = Visibility.Visible;
            CheckAppUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Does nothing without a XamlRoot. Accepting restarts at once. Declining stores the version
    /// and opens the banner, whose button restarts later.
    /// </summary>
    private async Task PromptRestartAsync(string version)
    {
        if (Content?.XamlRoot is null)
        {
            return;
        }

        var result = await DialogService.ShowRestartDialogAsync(Content.XamlRoot, version);
        if (result)
        {
            UpdateService.RestartApplication();
        }
        else
        {
            _pendingUpdateVersion = version;
            ShowPendingUpdateBanner();
        }
    }

    /// <summary>
    /// Driven only by _pendingUpdateVersion. A blank value clears the title and message and closes
    /// the bar; any other value opens the bar with that version.
    /// </summary>
    private void ShowPendingUpdateBanner()
    {
        var hasPending = !string.IsNullOrWhiteSpace(_pendingUpdateVersion);

        var title = hasPending ? "Mise à jour disponible" : string.Empty;
        var message = hasPending
            ? $"La version {_pendingUpdateVersion} a été téléchargée et est prête à être installée."
            : string.Empty;

        GlobalPendingUpdateBar.Title   = title;
        GlobalPendingUpdateBar.Message = message;
        GlobalPendingUpdateBar.IsOpen  = hasPending;
    }

    private void PendingUpdateRestart_Click(object sender, RoutedEventArgs e)
    {
        UpdateService.RestartApplication();
    }

    private void MainLayout_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateActionsCommandBarLabelPosition();
    }

    private void MainLayout_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateActionsCommandBarLabelPosition();
    }

    private void ProfilesPage_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateActionsCommandBarLabelPosition();
    }

    /// <summary>
    /// Chooses between icon-only and labelled toolbar buttons from the width left after the title
    /// bar's caption buttons. RightInset is in physical pixels, so dividing by the rasterization
    /// scale converts it to view units. For example, an inset of 276 at scale 1.5 gives 184, while
    /// 150 at scale 1.5 gives 100 and is raised to the 140 floor.
    /// </summary>
    private void UpdateActionsCommandBarLabelPosition()
    {
        var scale = Content?.XamlRoot?.RasterizationScale ?? 1;
        var captionButtonsWidth = Math.Max(140, AppWindow.TitleBar.RightInset / scale);
        var availableToolbarWidth = ProfilesPage.ActualWidth - captionButtonsWidth;
        var useCompactToolbar = availableToolbarWidth < ExpandedToolbarRequiredWidth;

        ActionsCommandBar.DefaultLabelPosition = useCompactToolbar
            ? CommandBarDefaultLabelPosition.Collapsed
            : CommandBarDefaultLabelPosition.Right;

        foreach (var button in new[] { NewButton, OpenButton, EditButton, DuplicateButton, DeleteButton, RefreshButton, SaveButton })
        {
            // NaN restores automatic sizing in XAML, and MinWidth 0 removes the compact floor, so
            // labelled buttons size to their content.
            button.Width = useCompactToolbar ? CompactToolbarButtonWidth : double.NaN;
            button.MinWidth = useCompactToolbar ? CompactToolbarButtonWidth : 0;
        }

        UpdateFilterToolbarWidths();
    }

    private void UpdateFilterToolbarWidths()
    {
        // Before layout, ActualWidth is 0, and sizing then would shrink every combo to its
        // minimum.
        if (ProfilesPage.ActualWidth <= 0)
        {
            return;
        }

        // The width left for the filters has a floor of 280, so compactFactor never drops below
        // about 0.49 (280 / 570) and reaches 1 from 570 up. For example, 285 gives 0.5, so three
        // combos request 70 and the sort combo 75, each raised to MinimumFilterWidth if that is
        // larger.
        var filtersWidth = Math.Max(280, ProfilesPage.ActualWidth - FilterToolbarFixedWidth - MinimumSearchWidth);
        var compactFactor = Math.Min(1, filtersWidth / 570);

        BrowserFilterCombo.Width = Math.Max(MinimumFilterWidth, 140 * compactFactor);
        CategoryFilterCombo.Width = Math.Max(MinimumFilterWidth, 140 * compactFactor);
        ViewModeCombo.Width = Math.Max(MinimumFilterWidth, 140 * compactFactor);
        SortByCombo.Width = Math.Max(MinimumFilterWidth, 150 * compactFactor);
    }

    /// <summary>
    /// Pushes the window back to its minimum width and height after a resize. Resize raises Changed
    /// again, so _isEnforcingMinimumWindowSize makes that nested event return at once. The finally
    /// block clears the flag even if Resize throws.
    /// </summary>
    private void AppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (!args.DidSizeChange || _isEnforcingMinimumWindowSize)
        {
            return;
        }

        var currentSize = sender.Size;
        var adjustedSize = new SizeInt32(
            Math.Max(currentSize.Width, MinimumWindowWidth),
            Math.Max(currentSize.Height, MinimumWindowHeight));

        // Returns when both dimensions already meet the minimum, so an ordinary resize does not
        // trigger a second one.
        if (adjustedSize == currentSize)
        {
            return;
        }

        _isEnforcingMinimumWindowSize = true;
        try
        {
            sender.Resize(adjustedSize);
        }
        finally
        {
            _isEnforcingMinimumWindowSize = false;
        }
    }

    /// <summary>
    /// Each shortcut calls the same handler as its button, with the button as sender and new event
    /// args. Open is bound twice, to Ctrl+O and to Enter alone.
    /// </summary>
    private void SetupKeyboardAccelerators()
    {
        AddAccelerator(NewButton, Windows.System.VirtualKey.N, Windows.System.VirtualKeyModifiers.Control, () => NewButton_Click(NewButton, new RoutedEventArgs()));
        AddAccelerator(OpenButton, Windows.System.VirtualKey.O, Windows.System.VirtualKeyModifiers.Control, () => OpenButton_Click(OpenButton, new RoutedEventArgs()));
        AddAccelerator(OpenButton, Windows.System.VirtualKey.Enter, Windows.System.VirtualKeyModifiers.None, () => OpenButton_Click(OpenButton, new RoutedEventArgs()));
        AddAccelerator(EditButton, Windows.System.VirtualKey.E, Windows.System.VirtualKeyModifiers.Control, () => EditButton_Click(EditButton, new RoutedEventArgs()));
        AddAccelerator(SaveButton, Windows.System.VirtualKey.S, Windows.System.VirtualKeyModifiers.Control, () => SaveButton_Click(SaveButton, new RoutedEventArgs()));
        AddAccelerator(RefreshButton, Windows.System.VirtualKey.F5, Windows.System.VirtualKeyModifiers.None, () => RefreshButton_Click(RefreshButton, new RoutedEventArgs()));
        AddAccelerator(DuplicateButton, Windows.System.VirtualKey.D, Windows.System.VirtualKeyModifiers.Control, () => DuplicateButton_Click(DuplicateButton, new RoutedEventArgs()));
        AddAccelerator(DeleteButton, Windows.System.VirtualKey.Delete, Windows.System.VirtualKeyModifiers.None, () => DeleteButton_Click(DeleteButton, new RoutedEventArgs()));
    }

    private void AddAccelerator(UIElement element, Windows.System.VirtualKey key, Windows.System.VirtualKeyModifiers modifiers, Action action)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += (
            KeyboardAccelerator s,
            KeyboardAcceleratorInvokedEventArgs e) =>
        {
            // Marks the key as consumed so it is not processed further once the shortcut has
            // fired.
            e.Handled = true;
            action();
        };
        element.KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// Replaces _settings with the stored copy and maps saved strings to combo positions; any
    /// unknown value selects index 0.
    /// </summary>
    private void LoadSettings()
    {
        _settings = _settingsService.Load();
        ViewModeCombo.SelectedIndex = _settings.ViewMode switch
        {
            "LargeIcons" => 1,
            "List" => 2,
            _ => 0
        };
        BrowserFilterCombo.SelectedIndex = _settings.SelectedBrowserFilter switch
        {
            "Firefox" => 1,
            "Chrome" => 2,
            "Edge" => 3,
            _ => 0
        };
    }

    /// <summary>
    /// Categories absent from CategoryOrder get int.MaxValue, so they come after every listed one,
    /// and RefreshGroupedProfiles then orders those by name.
    /// </summary>
    private int GetCategorySortIndex(string category)
    {
        var index = _settings.CategoryOrder.IndexOf(category);
        return index >= 0 ? index : int.MaxValue;
    }

    /// <summary>
    /// Pinned profiles come first in every mode, because true sorts after false and the order is
    /// descending. LastUsed and Size put the newest or largest first. Notes sorts by notes,
    /// ascending, and any other setting sorts by name, ascending.
    /// </summary>
    private IEnumerable<Profile> SortProfiles(IGrouping<string, Profile> group)
    {
        return _settings.ProfileSortBy switch
        {
            "LastUsed" => group.OrderByDescending(p => p.IsPinned).ThenByDescending(p => p.LastUsed),
            "Notes" => group.OrderByDescending(p => p.IsPinned).ThenBy(p => p.Notes),
            "Size" => group.OrderByDescending(p => p.IsPinned).ThenByDescending(p => p.FolderSize),
            _ => group.OrderByDescending(p => p.IsPinned).ThenBy(p => p.Name)
        };
    }

    /// <summary>
    /// Builds the grid source from ProfileService.Profiles in this order. It first keeps only
    /// profiles whose browser key belongs to an enabled built-in or custom browser. It then applies
    /// the browser and category combos unless they say All, and finally matches the trimmed search
    /// text against name, category or notes. Groups follow CategoryOrder, then name.
    /// </summary>
    private void RefreshGroupedProfiles()
    {
        // A combo with no selection, or without a string Tag, counts as All.
        var selectedBrowserFilter = (BrowserFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "All";
        var selectedCategoryFilter = (CategoryFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "All";
        var enabledBrowserKeys = _settings.Browsers
            .Where(browser => browser.IsEnabled)
            .Concat(_settings.CustomBrowsers.Where(browser => browser.IsEnabled))
            .Select(browser => browser.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The query stays lazy, so GroupBy and the Count() below each run the filters again over
        // the collection.
        IEnumerable<Profile> profiles = _profileService.Profiles
            .AsEnumerable()
            .Where(p => enabledBrowserKeys.Contains(p.BrowserKey));

        if (!string.Equals(selectedBrowserFilter, "All", StringComparison.OrdinalIgnoreCase))
        {
            profiles = profiles.Where(p => p.BrowserKey.Equals(selectedBrowserFilter, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.Equals(selectedCategoryFilter, "All", StringComparison.OrdinalIgnoreCase))
        {
            profiles = profiles.Where(p => p.Category.Equals(selectedCategoryFilter, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var term = _searchText.Trim();
            profiles = profiles.Where(p => p.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                || p.Category.Contains(term, StringComparison.OrdinalIgnoreCase)
                || p.Notes.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        var grouped = profiles
            .GroupBy(p => p.Category)
            .OrderBy(g => GetCategorySortIndex(g.Key))
            .ThenBy(g => g.Key)
            .Select(g => new ProfileGroup(g.Key, SortProfiles(g)))
            .ToList();

        // IsSourceGrouped makes the view treat each element of the list as a group whose items are
        // shown under it.
        var source = new CollectionViewSource
        {
            IsSourceGrouped = true,
            Source = grouped
        };

        ProfilesGridView.ItemsSource = source.View;
        // The empty-state panel appears when the filters, the search or disabled browsers leave no
        // group.
        EmptyStatePanel.Visibility = grouped.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = $"{profiles.Count()} profil(s)";
    }

    /// <summary>
    /// Shows the busy indicator and the status text while the service scans folders. Failures are
    /// only logged, and the finally block hides both indicators.
    /// </summary>
    private async Task CalculateFolderSizesAsync()
    {
        LoadingIndicator.IsActive = true;
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = "Calcul des tailles en cours…";

        try
        {
            // The window's DispatcherQueue lets the service set each profile's size on the UI
            // thread. The token is never cancelled here, so cancellation never skips the service's
            // final save.
            await _profileService.CalculateFolderSizesAsync(_settings, CancellationToken.None, DispatcherQueue);
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "MainWindow.CalculateFolderSizesAsync");
        }
        finally
        {
            LoadingIndicator.IsActive = false;
            StatusText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Sets the status bar icon and text for _currentPage; an unknown page hides the right-hand
    /// part. On the profiles page, the count is the service's full total, unlike the filtered count
    /// that RefreshGroupedProfiles writes.
    /// </summary>
    private void UpdateStatus()
    {
        switch (_currentPage)
        {
            case "Profiles":
                StatusBarIcon.Glyph = "\uE716";
                CountText.Text = $"{_profileService.Profiles.Count} profil(s)";
                StatusBarRight.Visibility = Visibility.Visible;
                break;
            case "Softwares":
                StatusBarIcon.Glyph = "\uE74C";
                CountText.Text = $"{_settings.Browsers.Count} navigateur(s) configuré(s)";
                StatusBarRight.Visibility = Visibility.Visible;
                break;
            case "CreateShortcuts":
                StatusBarIcon.Glyph = "\uE710";
                CountText.Text = "Créer un raccourci";
                StatusBarRight.Visibility = Visibility.Visible;
                break;
            case "ModifyShortcuts":
                StatusBarIcon.Glyph = "\uE70F";
                CountText.Text = "Modifier un raccourci";
                StatusBarRight.Visibility = Visibility.Visible;
                break;
            case "Settings":
                StatusBarIcon.Glyph = "\uE713";
                CountText.Text = "Paramètres";
                StatusBarRight.Visibility = Visibility.Visible;
                break;
            case "About":
                StatusBarIcon.Glyph = "\uE946";
                CountText.Text = $"WebPilot v{AppConstants.AppVersion}";
                StatusBarRight.Visibility = Visibility.Visible;
                break;
            default:
                StatusBarRight.Visibility = Visibility.Collapsed;
                break;
        }
    }

    private void NewButton_Click(object sender, RoutedEventArgs e)
    {
        // The new profile takes its browser from the selected software filter, and the dialog task
        // is not awaited.
        var browserKey = GetCurrentBrowserKey();
        _ = ShowProfileDialogAsync(new Profile { BrowserKey = browserKey }, isNew: true);
    }

    /// <summary>
    /// Reads SoftwareFilterCombo. No selection, no string Tag, or the value All each give Firefox.
    /// </summary>
    private string GetCurrentBrowserKey()
    {
        var tag = (SoftwareFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Firefox";
        return string.Equals(tag, "All", StringComparison.OrdinalIgnoreCase) ? "Firefox" : tag;
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        if (ProfilesGridView.SelectedItem is Profile profile)
        {
            LaunchProfile(profile);
        }
    }

    /// <summary>
    /// Profiles and their metadata are written before the settings, and the success bar appears
    /// only once both writes finish.
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        await _profileService.SaveAsync();
        await _settingsService.SaveAsync(_settings);
        ShowInfoBar("Profils enregistrés", InfoBarSeverity.Success);
    }

    /// <summary>
    /// Reloads the profiles from disk with the current settings and redraws the list at once. When
    /// folder sizes are enabled, it starts the size scan without awaiting it, so sizes fill in
    /// afterwards.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        _profileService.Load(_settings);
        RefreshGroupedProfiles();
        if (_settings.CalculateFolderSizes)
        {
            _ = CalculateFolderSizesAsync();
        }
        ShowInfoBar("Liste rafraîchie", InfoBarSeverity.Informational);
    }

    private async void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (ProfilesGridView.SelectedItem is Profile profile)
        {
            await ShowProfileDialogAsync(profile, isNew: false);
        }
    }

    /// <summary>
    /// Needs both a selected profile and a XamlRoot. After confirmation, the profile is removed,
    /// the file is rewritten and the list is rebuilt. The name in the notice comes from the removed
    /// object, which is still usable.
    /// </summary>
    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (ProfilesGridView.SelectedItem is Profile profile && Content?.XamlRoot is not null)
        {
            var result = await DialogService.ShowConfirmationAsync(
                Content.XamlRoot,
                "Supprimer le profil",
                $"Voulez-vous vraiment supprimer '{profile.Name}' ? Cette action est irréversible.",
                "Supprimer",
                "Annuler",
                ContentDialogButton.Close);

            if (result)
            {
                _profileService.Remove(profile);
                await _profileService.SaveAsync();
                RefreshGroupedProfiles();
                ShowInfoBar($"Profil '{profile.Name}' supprimé", InfoBarSeverity.Success);
            }
        }
    }

    /// <summary>
    /// With StartupTab set to LastTab, the last opened tab is used. The value Shortcuts is treated
    /// as CreateShortcuts, and any other tab, including Settings and About, opens the profiles
    /// page.
    /// </summary>
    private void RootNavigationView_Loaded(object sender, RoutedEventArgs e)
    {
        var tab = _settings.StartupTab == "LastTab" ? _settings.LastOpenedTab : _settings.StartupTab;
        if (tab == "Shortcuts") tab = "CreateShortcuts";

        var item = tab switch
        {
            "CreateShortcuts" => CreateShortcutsNavItem,
            "ModifyShortcuts" => ModifyShortcutsNavItem,
            "Softwares" => SoftwaresNavItem,
            _ => ProfilesNavItem
        };
        RootNavigationView.SelectedItem = item;
    }
}
