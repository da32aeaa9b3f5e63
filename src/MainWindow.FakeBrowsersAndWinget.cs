/*
 * Lists detected fake browsers as warning cards, each with an uninstall button, and runs WinGet
 * install, upgrade and uninstall for the software entries. Each button carries its definition or
 * settings object in Tag, and the click handlers read it back from there. Uninstalls ask for
 * confirmation, run through WingetHelper, and on success rebuild the affected panel. The profile
 * inspection handler deletes a browser's user folder under the roaming AppData folder, optionally
 * removes the shortcuts for its profiles, then reloads the profiles and refreshes the shortcuts
 * page.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using WebPilot.Models;
using WebPilot.Services;

namespace WebPilot;

public sealed partial class MainWindow
{
    // ========================================================================
    // Param Browsers — Faux navigateurs
    // ========================================================================

    private void PopulateFakeBrowsersPanel()
    {
        // The list is cleared first so each call rebuilds it, and it is left empty when nothing is
        // detected.
        FakeBrowsersListPanel.Children.Clear();

        var installed = FakeBrowserDetector.DetectInstalled().ToList();
        var fontIcon = new FontFamily("Segoe MDL2 Assets");

        if (installed.Count == 0)
        {
            FakeBrowsersPanel.Visibility = Visibility.Collapsed;
            return;
        }

        foreach (var browser in installed)
        {
            // Find install path for display
            string? installPath = browser.InstallPaths.FirstOrDefault(p => browser.ExecutableNames.Any(exe => File.Exists(Path.Combine(p, exe))));

            var card = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Style = (Style)Application.Current.Resources["SoftwareCardStyle"]
            };

            var grid = new Grid
            {
                ColumnSpacing = 10
            };
            // Three columns: the icon and the button take their natural width, and the text column
            // in the middle takes the remaining space.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Warning icon
            var warningIcon = new TextBlock
            {
                FontFamily = fontIcon,
                Text = "\uE7BA",
                FontSize = 20,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.85,
                Foreground = (Brush)Application.Current.Resources["SystemFillColorCautionBrush"],
                MinWidth = 24
            };
            Grid.SetColumn(warningIcon, 0);

            // Name + path + description
            var infoPanel = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            infoPanel.Children.Add(new TextBlock
            {
                Text = browser.Name,
                Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"]
            });
            infoPanel.Children.Add(new TextBlock
            {
                Text = installPath ?? "Chemin inconnu",
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Opacity = 0.6,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            });
            infoPanel.Children.Add(new TextBlock
            {
                Text = browser.Description,
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
            Grid.SetColumn(infoPanel, 1);

            // Uninstall button
            var uninstallButton = new Button
            {
                Content = new FontIcon { Glyph = "\uE74D", FontSize = 14 },
                Tag = browser,
                VerticalAlignment = VerticalAlignment.Center
            };
            ToolTipService.SetToolTip(uninstallButton, "Désinstaller");
            uninstallButton.Click += FakeBrowserUninstall_Click;
            Grid.SetColumn(uninstallButton, 2);

            grid.Children.Add(warningIcon);
            grid.Children.Add(infoPanel);
            grid.Children.Add(uninstallButton);
            card.Child = grid;

            FakeBrowsersListPanel.Children.Add(card);
        }

        FakeBrowsersPanel.Visibility = Visibility.Visible;
    }

    private async void FakeBrowserUninstall_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.Tag is not FakeBrowserDetector.FakeBrowserDefinition browser) return;

        var res = await _msgBox.ShowAsync($"Êtes-vous certain de vouloir désinstaller {browser.Name} ?", "Désinstallation du faux navigateur", MsgBoxStyle.YesNo);
        // Anything other than an explicit Yes, including a closed dialog, cancels.
        if (res is not MsgBoxResult r || r != MsgBoxResult.Yes)
        {
            return;
        }

        // A browser without a WingetId is skipped silently, after the user has already confirmed.
        if (string.IsNullOrWhiteSpace(browser.WingetId))
            return;

        if (!await WingetHelper.Install(browser.WingetId, true, "uninstall"))
        {
            // When WingetHelper reports failure without setting its error flag, the handler
            // returns with no message.
            if (WingetHelper.LastOperationHadError)
            {
                await _msgBox.ShowAsync("Désinstallation échouée. Vérifiez votre connexion réseau ou relancez en tant qu'administrateur.", "Erreur WinGet", MsgBoxStyle.Ok, MsgBoxIcon.Error);
            }
            return;
        }

        // Rebuilding after a successful uninstall removes the browser's card and hides the panel
        // if no fake browser is left.
        PopulateFakeBrowsersPanel();
    }

    // ---------- Logiciels ----------

    private void SoftwWingetInstall_Click(object sender, RoutedEventArgs e)
    {
        // A missing Tag reaches RunWinget as null and is ignored there. WinGet starts in its own
        // process without being awaited, so the page is not refreshed afterwards.
        RunWinget((sender as Button)?.Tag as BrowserSettings, "install");
    }

    private void SoftwWingetUpdate_Click(object sender, RoutedEventArgs e)
    {
        RunWinget((sender as Button)?.Tag as BrowserSettings, "upgrade");
    }

    private async void SoftwWingetUninstall_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not BrowserSettings browser)
            return;

        var result = await _msgBox.ShowAsync(
            $"Êtes-vous certain de vouloir désinstaller {browser.Name} ?",
            "Désinstallation du logiciel",
            MsgBoxStyle.YesNo);

        if (result is not MsgBoxResult r || r != MsgBoxResult.Yes)
            return;

        if (string.IsNullOrWhiteSpace(browser.WingetId))
            return;

        if (!await WingetHelper.Install(browser.WingetId, true, "uninstall"))
        {
            if (WingetHelper.LastOperationHadError)
            {
                await _msgBox.ShowAsync("Désinstallation échouée. Vérifiez votre connexion réseau ou relancez en tant qu'administrateur.", "Erreur WinGet", MsgBoxStyle.Ok, MsgBoxIcon.Error);
            }
            return;
        }

        // After a successful uninstall, the status bar is rolled back and the software page is
        // rebuilt so the removed entry disappears.
        _statusBarService.RollbackApplication();
        BuildSoftwaresPage();
    }

    // ---------- Panel: Inspection Profils ----------

    private async void InspectBrowserProfiles_Click(object sender, RoutedEventArgs e)
    {
        // Only entries with a MozillaDir can be inspected; all others end here without a message.
        if (sender is not Button btn || btn.Tag is not BrowserSettings browser || string.IsNullOrWhiteSpace(browser.MozillaDir))
            return;

        var profiles = ShortcutService.ListBrowserProfilesWithShortcutCount(browser);
        if (profiles.Count == 0)
        {
            var result = await _msgBox.ShowAsync(
                $"Aucun profil utilisateur trouvé pour {browser.Name}.\n" +
                $"Installation normalement conservée.\n\nSupprimer aussi son dossier utilisateur ?",
                $"Désinstallation de {browser.Name} — Dossier utilisateur",
                MsgBoxStyle.YesNo);
            if (result is MsgBoxResult r && r == MsgBoxResult.Yes)
            {
                // The folder to delete is the parent of MozillaDir, resolved under roaming
                // AppData; for example "A\B\Profiles" gives "%APPDATA%\A\B".
                var root = RoamingPath(Path.GetDirectoryName(browser.MozillaDir!)!);
                UninstallMozillaFolder(root);
                RollbackAndRefreshShortcutsPage();
                await _msgBox.ShowAsync($"Dossier {root} supprimé.", "Terminé");
            }
        }
        else
        {
            var names = string.Join("\n", profiles.Select(p => $"• {p.displayName}"));
            var result = await _msgBox.ShowAsync(
                $"{profiles.Count} profil(s) trouvé(s) pour {browser.Name} :\n{names}\n\n" +
                $"Un dossier utilisateur est automatiquement créé pour chacun d'entre eux.\n" +
                $"Un raccourci utilisateur n'est pas compatible avec ce système. Ils sont donc inutilisables dans {browser.Name}.\n" +
                $"Voulez-vous les supprimer également ?",
                $"Désinstallation de {browser.Name}",
                MsgBoxStyle.YesNoCancel);
                
            // Yes removes the profiles' shortcuts and then the folder, No removes only the folder,
            // and Cancel or a closed dialog changes nothing.
            if (result is MsgBoxResult r)
            {
                if (r == MsgBoxResult.Yes)
                {
                    // The shortcuts are removed before the folder is deleted; the two null
                    // arguments are passed as they stand.
                    await ShortcutService.Remove(ShortcutItem.CreateFromProfiles(profiles, null, null), true);
                    var root = RoamingPath(Path.GetDirectoryName(browser.MozillaDir!)!);
                    UninstallMozillaFolder(root);
                    RollbackAndRefreshShortcutsPage();
                    await _msgBox.ShowAsync($"Dossier {root} supprimé avec ses {profiles.Count} profils.", "Terminé");
                }
                else if (r == MsgBoxResult.No)
                {
                    var root = RoamingPath(Path.GetDirectoryName(browser.MozillaDir!)!);
                    UninstallMozillaFolder(root);
                    // The rollback and the final message run even when the deletion failed, since
                    // UninstallMozillaFolder reports its own errors and does not throw.
                    RollbackAndRefreshShortcutsPage();
                    await _msgBox.ShowAsync($"Dossier {root} supprimé, les {profiles.Count} profils ont été conservés.", "Terminé");
                }
            }
        }
    }

    /// <summary>
    /// Resolves a path against the roaming AppData folder; an absolute path is returned as it is.
    /// </summary>
    private static string RoamingPath(string path)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), path);
    }

    /// <summary>
    /// Deletes a browser's user folder with everything in it; a failure is logged and shown.
    /// </summary>
    private void UninstallMozillaFolder(string root)
    {
        try
        {
            if (Directory.Exists(root))
                Directory.Delete(root, recursive: true);
            // The info line is logged even when the folder did not exist and nothing was deleted.
            LogService.Info($"Dossier utilisateur supprimé : {root}", "MainWindow.UninstallMozillaFolder");
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "MainWindow.UninstallMozillaFolder");
            ShowInfoBar($"Impossible de supprimer {root} : {ex.Message}", InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// After a user folder is removed, reloads the profiles from disk (their folders are gone) and
    /// refreshes the shortcuts page, whose profiles and desktop shortcuts changed too.
    /// </summary>
    private void RollbackAndRefreshShortcutsPage()
    {
        _profileService.Load(_settings);
        RefreshGroupedProfiles();
        // Keeps the shortcuts page in its current mode: modify mode when the current page is
        // "ModifyShortcuts", create mode otherwise.
        _shortcutsPageInstance?.SetMode(_currentPage != "ModifyShortcuts");
    }

    /// <summary>
    /// Runs winget install/uninstall/upgrade for a browser.
    /// </summary>
    private static void RunWinget(BrowserSettings? browser, string verb)
    {
        if (browser is null || string.IsNullOrWhiteSpace(browser.WingetId))
            return;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "winget",
                Arguments = $"{verb} --id \"{browser.WingetId.Replace("\"", "\\\"")}\" -e",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "MainWindow.RunWinget");
        }
    }

    /// <summary>Runs winget uninstall by display name (fallback for software without a known WingetId).</summary>
    private static void RunWingetByName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "winget",
                Arguments = $"uninstall --name \"{name.Replace("\"", "\\\"")}\" --exact",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "MainWindow.RunWingetByName");
        }
    }

}
