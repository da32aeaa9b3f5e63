/*
 * Part of the main window that handles portable-mode prompts, profile editing and a few toolbar
 * handlers. Startup awaits the layout's Loaded event so that a XamlRoot exists, then runs the
 * portable check once. That check loops on a blocking dialog while the data folder is not
 * writable, then offers installation. The profile dialog collects existing categories, shows an
 * edit control in a themed ContentDialog, and on save either adds the profile or copies fields
 * onto the stored one. It then persists the profiles and rebuilds the grouped view.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Linq;
using System.Threading.Tasks;
using WebPilot.Models;
using WebPilot.Services;
using WinRT.Interop;

namespace WebPilot;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Waits for the window content to be loaded (it has a XamlRoot only then), then runs the
    /// portable-mode check once.
    /// </summary>
    private async Task PromptPortableInstallAsync()
    {
        if (!MainLayout.IsLoaded)
        {
            // TrySetResult is used because Loaded can fire again later, and completing an already
            // finished task must not throw.
            var loaded = new TaskCompletionSource();
            MainLayout.Loaded += (_, _) => loaded.TrySetResult();
            await loaded.Task;
        }
        await CheckPortableModeAsync();
    }

    private async Task CheckPortableModeAsync()
    {
        if (ApplicationEnvironment.IsPortable)
        {
            // Without a XamlRoot no dialog can be shown, so the whole check is skipped silently.
            if (Content?.XamlRoot != null)
            {
                // "Réessayer" (Secondary) loops back here to test writability again, so the dialog
                // keeps returning until the folder becomes writable or the user installs or quits.
                while (!ApplicationEnvironment.IsDataFolderWritable())
                {
                    var fallbackDlg = new ContentDialog
                    {
                        XamlRoot = Content.XamlRoot,
                        Title = "Dossier de données inaccessible",
                        Content = $"Le dossier de données portable n'est pas accessible en écriture :\n{ApplicationEnvironment.BaseDataFolder}\n\nVeuillez autoriser l'écriture ou installer l'application.",
                        PrimaryButtonText = "Installer",
                        SecondaryButtonText = "Réessayer",
                        CloseButtonText = "Quitter",
                        DefaultButton = ContentDialogButton.Primary
                    };
                    var result = await fallbackDlg.ShowAsync();
                    if (result == ContentDialogResult.Primary)
                    {
                        // Returns after installing whatever the outcome, so the later install
                        // prompt is never shown on this path.
                        await PortableInstaller.InstallAsync();
                        return;
                    }
                    // Any result other than Primary or Secondary, such as the Quitter button or
                    // dismissing the dialog, exits the application.
                    if (result != ContentDialogResult.Secondary)
                    {
                        Microsoft.UI.Xaml.Application.Current.Exit();
                        return;
                    }
                }

                // The Close button ("Continuer en portable") is the default, so pressing Enter
                // keeps portable mode.
                var installConfirmed = await DialogService.ShowConfirmationAsync(Content.XamlRoot,
                    "Mode portable détecté",
                    "L'application est actuellement en mode portable. Voulez-vous l'installer dans le menu Démarrer et dans %localappdata%\\Programs\\MilaNo\\WebPilot ?",
                    "Installer",
                    "Continuer en portable",
                    ContentDialogButton.Close);

                if (installConfirmed)
                {
                    if (!await PortableInstaller.InstallAsync())
                    {
                        // XamlRoot is checked again because the window content may have changed
                        // while the install ran.
                        if (Content?.XamlRoot != null)
                        {
                            await DialogService.ShowMessageAsync(Content.XamlRoot,
                                "Échec de l'installation",
                                "L'installation a échoué. Consultez les logs pour plus de détails.",
                                "OK");
                        }
                    }
                }
            }
        }
    }

    private async Task ShowProfileDialogAsync(Profile profile, bool isNew)
    {
        // Builds the category suggestions for the editor: blank categories are dropped and
        // duplicates removed, then sorted.
        var categories = _profileService.Profiles
            .Select(p => p.Category)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct()
            .OrderBy(c => c)
            .ToList();

        var editDialog = new ProfileEditDialog(profile, isNew, _settings, categories);

        var dlg = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = isNew ? "Nouveau profil" : "Editer le profil",
            Content = editDialog,
            PrimaryButtonText = "Enregistrer",
            CloseButtonText = "Annuler",
        };
        ApplyThemeToElement(dlg, _settings.AppTheme);

        var result = await dlg.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            var edited = editDialog.GetProfile();
            if (isNew)
            {
                _profileService.Add(edited);
            }
            else
            {
                // The existing object is updated in place rather than replaced, and its Id is not
                // copied. If no profile matches, the edit is discarded but saving and refreshing
                // still happen.
                var existing = _profileService.Profiles.FirstOrDefault(p => p.Id == edited.Id);
                if (existing is not null)
                {
                    existing.Name = edited.Name;
                    existing.Notes = edited.Notes;
                    existing.Category = edited.Category;
                    existing.BrowserKey = edited.BrowserKey;
                    existing.ProfilePath = edited.ProfilePath;
                    existing.IconIndex = edited.IconIndex;
                    existing.AccentColor = edited.AccentColor;
                }
            }

            // Runs for both new and edited profiles, so the stored list and grouped view stay in
            // step.
            _profileService.Save();
            RefreshGroupedProfiles();
        }
    }

    private async void OnViewModeChanged(object sender, RoutedEventArgs e)
    {
        // Falls back to "Mosaic" when nothing is selected or the tag is not a string.
        var tag = (ViewModeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Mosaic";
        _settings.ViewMode = tag;
        // The setting is saved before the view changes.
        await _settingsService.SaveAsync(_settings);
        ApplyViewMode(tag);
    }

    private async void OnManageBrowserClicked(object sender, RoutedEventArgs e)
    {
        // Acts only on buttons whose Tag carries BrowserSettings.
        if (sender is Button btn && btn.Tag is BrowserSettings settings && Content?.XamlRoot != null)
        {
            var confirm = await DialogService.ShowConfirmationAsync(Content.XamlRoot,
                $"Désinstaller {settings.Name}",
                $"Voulez-vous vraiment désinstaller {settings.Name} via winget ? Cette action supprimera le navigateur du système.",
                "Désinstaller", "Annuler");
            if (confirm)
            {
                // The winget uninstall runs only after explicit confirmation.
                RunWinget(settings, "uninstall");
            }
        }
    }
}
