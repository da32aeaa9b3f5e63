/*
 * Shows the homepage and extensions of one browser profile at a time, read from disk through
 * BrowserProfileInspectionService, and filters the extensions by category. A profile choice in
 * ProfileCombo leads to RefreshForCurrentProfile, which refills Extensions and then rebuilds the
 * category combo. Each category choice rebuilds FilteredExtensions. Restoring the homepage,
 * toggling an extension and opening the extension manager all act on the current profile's folder
 * path and report failures in one InfoBar. A text report built from the last homepage and
 * FilteredExtensions can be copied to the clipboard or saved to a file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WebPilot.Models;
using WebPilot.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace WebPilot
{
    public sealed partial class BrowserProfileInspectorDialog : UserControl
    {
        /// <summary>
        /// Tag of the catch-all category entry; the filter treats this tag as matching every
        /// extension.
        /// </summary>
        private const string AllCategoriesTag = "__all__";

        private readonly BrowserSettings _browser;
        private readonly List<(Profile, string)> _profiles;
        private readonly nint _windowHandle;
        /// <summary>
        /// Selected profile and its folder path (Item2). It stays null until the combo selects an
        /// entry, and every profile action returns early while it is null.
        /// </summary>
        private (Profile, string)? _current;
        /// <summary>
        /// Homepage text last shown, reused by BuildReport. It is null when the folder is missing
        /// or reading failed, and the report then prints "Inconnue".
        /// </summary>
        private string _currentHomepage;

        public ObservableCollection<BrowserExtensionInfo> Extensions { get; } = new ObservableCollection<BrowserExtensionInfo>();

        /// <summary>
        /// Extensions matching the selected category, in Extensions order; BuildReport lists these,
        /// not the full set.
        /// </summary>
        public ObservableCollection<BrowserExtensionInfo> FilteredExtensions { get; } = new ObservableCollection<BrowserExtensionInfo>();

        public BrowserProfileInspectorDialog(BrowserSettings browser, List<(Profile, string)> profiles, nint windowHandle)
        {
            _browser = browser;
            _profiles = profiles;
            _windowHandle = windowHandle;
            InitializeComponent();

            // With no profiles the combo stays empty and disabled, so no profile is ever loaded
            // and _current stays null.
            if (_profiles.Count == 0)
            {
                NoProfileInfoBar.IsOpen = true;
                ProfileCombo.IsEnabled = false;
                return;
            }

            foreach ((Profile profile, string _) in _profiles)
            {
                ProfileCombo.Items.Add(new ComboBoxItem { Content = profile.Name });
            }
            // Selecting the first entry loads that profile through ProfileCombo_SelectionChanged.
            ProfileCombo.SelectedIndex = 0;
        }

        private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = ProfileCombo.SelectedIndex;
            // The index is -1 when the selection is cleared, and nothing is reloaded then.
            if (index < 0 || index >= _profiles.Count)
            {
                return;
            }

            _current = _profiles[index];
            RefreshForCurrentProfile();
        }

        private void RefreshForCurrentProfile()
        {
            if (!_current.HasValue)
            {
                return;
            }

            ActionErrorInfoBar.IsOpen = false;
            // While the browser runs, homepage restore and every extension toggle are disabled,
            // and RunningInfoBar shows the reason.
            bool isRunning = BrowserProfileInspectionService.IsBrowserRunning(_browser);
            RunningInfoBar.IsOpen = isRunning;
            RestoreHomepageButton.IsEnabled = !isRunning;

            string profilePath = _current.Value.Item2;
            // A missing folder clears the homepage and the list so nothing from the previously
            // selected profile remains shown.
            if (!Directory.Exists(profilePath))
            {
                _currentHomepage = null;
                HomepageText.Text = "Dossier de profil introuvable sur le disque.";
                Extensions.Clear();
                PopulateCategoryFilter();
                RestoreHomepageButton.IsEnabled = false;
                return;
            }

            try
            {
                // A null homepage from the service is displayed and reported as "Inconnue".
                _currentHomepage = BrowserProfileInspectionService.ReadHomepage(_browser.Key, profilePath) ?? "Inconnue";
                HomepageText.Text = _currentHomepage;

                Extensions.Clear();
                foreach (BrowserExtensionInfo extension in BrowserProfileInspectionService.ReadExtensions(_browser.Key, profilePath))
                {
                    // Extensions read while the browser runs are made read-only, whatever the
                    // service returned.
                    if (isRunning)
                    {
                        extension.CanToggle = false;
                    }
                    Extensions.Add(extension);
                }
                // The filter is rebuilt only after the list is complete, so its categories match
                // the new profile.
                PopulateCategoryFilter();
            }
            catch (Exception ex)
            {
                LogService.Exception(ex, "BrowserProfileInspectorDialog.RefreshForCurrentProfile");
                _currentHomepage = null;
                HomepageText.Text = "Erreur de lecture : " + ex.Message;
                // Nothing from the previous profile stays listed, reported or toggled.
                Extensions.Clear();
                PopulateCategoryFilter();
            }
        }

        private void PopulateCategoryFilter()
        {
            // Distinct categories of the loaded extensions, sorted, one combo entry each after the
            // catch-all.
            List<string> categories = Extensions
                .Select(e => e.Category)
                .Distinct()
                .OrderBy(c => c)
                .ToList();

            // The user's current category is captured before the items are cleared, so it can be
            // kept across refreshes.
            string previousTag = (CategoryFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string;

            CategoryFilterCombo.Items.Clear();
            CategoryFilterCombo.Items.Add(new ComboBoxItem { Content = "Toutes les catégories", Tag = AllCategoriesTag });
            foreach (string category in categories)
            {
                CategoryFilterCombo.Items.Add(new ComboBoxItem { Content = category, Tag = category });
            }

            // If the previous category is absent, "Extension" is used when present, else all.
            // Example: previous "Theme", new categories "App" and "Extension" gives "Extension".
            string defaultTag = categories.Contains("Extension") ? "Extension" : AllCategoriesTag;
            ComboBoxItem selected =
                CategoryFilterCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(c => (string)c.Tag == (previousTag ?? defaultTag))
                ?? CategoryFilterCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(c => (string)c.Tag == defaultTag);

            // Index 0 is always the catch-all entry, and setting the selection rebuilds
            // FilteredExtensions through its handler.
            CategoryFilterCombo.SelectedItem = selected ?? CategoryFilterCombo.Items[0];
        }

        private void CategoryFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, as while the items are being cleared, counts as all categories.
            string tag = (CategoryFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? AllCategoriesTag;

            FilteredExtensions.Clear();
            foreach (BrowserExtensionInfo extension in Extensions.Where(x => tag == AllCategoriesTag || x.Category == tag))
            {
                FilteredExtensions.Add(extension);
            }
        }

        private void RestoreHomepageButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_current.HasValue)
            {
                return;
            }

            try
            {
                BrowserProfileInspectionService.RestoreDefaultHomepage(_browser, _current.Value.Item2);
                // Re-reading makes the displayed homepage reflect the restored value.
                RefreshForCurrentProfile();
            }
            catch (Exception ex)
            {
                LogService.Exception(ex, "BrowserProfileInspectorDialog.RestoreHomepageButton_Click");
                ShowActionError("Impossible de restaurer la page de démarrage : " + ex.Message);
            }
        }

        private void ExtensionToggle_Toggled(object sender, RoutedEventArgs e)
        {
            // The switch's Tag carries the extension id used to find the model and to call the
            // service.
            if (!_current.HasValue || sender is not ToggleSwitch toggle || toggle.Tag is not string extensionId)
            {
                return;
            }

            BrowserExtensionInfo extension = Extensions.FirstOrDefault(x => x.Id == extensionId);
            // Returns when the stored state already matches, which also stops the revert below
            // from calling the service again.
            if (extension == null || extension.Enabled == toggle.IsOn)
            {
                return;
            }

            try
            {
                BrowserProfileInspectionService.SetExtensionEnabled(_browser, _current.Value.Item2, extensionId, toggle.IsOn);
                // The model changes only after the service call succeeds.
                extension.Enabled = toggle.IsOn;
            }
            catch (Exception ex)
            {
                LogService.Exception(ex, "BrowserProfileInspectorDialog.ExtensionToggle_Toggled");
                // The switch is set back to the stored state; the Toggled event this raises ends
                // at the equality check.
                toggle.IsOn = extension.Enabled;
                ShowActionError("Impossible de modifier l'extension : " + ex.Message);
            }
        }

        private void ManageExtensionButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a string Tag is required; the manager is opened for the profile, not for that
            // extension.
            if (!_current.HasValue || sender is not Button { Tag: string })
            {
                return;
            }

            try
            {
                BrowserProfileInspectionService.OpenExtensionManager(_browser, _current.Value.Item2);
            }
            catch (Exception ex)
            {
                LogService.Exception(ex, "BrowserProfileInspectorDialog.ManageExtensionButton_Click");
                ShowActionError("Impossible d'ouvrir le gestionnaire d'extensions : " + ex.Message);
            }
        }

        /// <summary>
        /// One InfoBar serves all action errors; RefreshForCurrentProfile closes it.
        /// </summary>
        private void ShowActionError(string message)
        {
            ActionErrorInfoBar.Message = message;
            ActionErrorInfoBar.IsOpen = true;
        }

        private string BuildReport()
        {
            var sb = new StringBuilder();
            string profileName = _current?.Item1.Name ?? "(aucun profil)";

            sb.AppendLine("WebPilot — Inspection de profil navigateur");
            sb.AppendLine($"Navigateur : {_browser.Name}");
            sb.AppendLine($"Profil : {profileName}");
            // Local time in the current culture's short date and time format.
            sb.AppendLine($"Généré le : {DateTime.Now:g}");
            sb.AppendLine();
            sb.AppendLine($"Page de démarrage : {_currentHomepage ?? "Inconnue"}");
            sb.AppendLine();
            sb.AppendLine($"Extensions affichées ({FilteredExtensions.Count}) :");
            foreach (BrowserExtensionInfo extension in FilteredExtensions)
            {
                // Flagged extensions get a marker after their state.
                string flag = extension.IsFlagged ? "  [⚠ signalée]" : "";
                sb.AppendLine($"  - {extension.Name} (v{extension.Version}) — {extension.Category} — {(extension.Enabled ? "activée" : "désactivée")}{flag}");
            }

            return sb.ToString();
        }

        private async void CopyReportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var package = new DataPackage();
                package.SetText(BuildReport());
                // The clipboard gets the report as plain text.
                Clipboard.SetContent(package);
            }
            catch (Exception ex)
            {
                LogService.Exception(ex, "BrowserProfileInspectorDialog.CopyReportButton_Click");
                await DialogService.ShowMessageAsync(XamlRoot, "Impossible de copier", ex.Message, "OK");
            }
        }

        private async void ExportReportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var picker = new FileSavePicker
                {
                    FileTypeChoices = { { "Fichier texte", new List<string> { ".txt" } } }
                };
                string profileName = _current?.Item1.Name ?? "profil";
                // Spaces become underscores, e.g. browser "Edge" and profile "Profile 1" give
                // "WebPilot_Edge_Profile_1".
                picker.SuggestedFileName = $"WebPilot_{_browser.Name}_{profileName}".Replace(' ', '_');
                // In a desktop WinUI app the picker needs its owner window handle before it can be
                // shown.
                InitializeWithWindow.Initialize(picker, _windowHandle);

                StorageFile file = await picker.PickSaveFileAsync();
                // A null file means the user cancelled, so nothing is written.
                if (file == null)
                {
                    return;
                }

                await FileIO.WriteTextAsync(file, BuildReport());
            }
            catch (Exception ex)
            {
                LogService.Exception(ex, "BrowserProfileInspectorDialog.ExportReportButton_Click");
                await DialogService.ShowMessageAsync(XamlRoot, "Impossible d'exporter", ex.Message, "OK");
            }
        }
    }
}
