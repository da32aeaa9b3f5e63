/*
 * Handles the main window's left-hand navigation and builds the page that lists configured
 * browsers. A navigation selection becomes a string tag. NavigateTo shows one page panel, saves
 * the tag as the last opened tab and runs that page's setup. The browsers page is built once from
 * the standard and custom browser lists, with one card per browser keyed in _softwareCards.
 * Tapping a card rebuilds the shared details panel for that browser, whose edit boxes write back
 * into _settings and save it. UpdateSoftwareCard later patches a card in place and depends on the
 * child order that CreateSoftwareCard sets up.
 */
#pragma warning disable WUXC001, WUXC015, IDE1006
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using WebPilot.Models;
using WebPilot.Services;
using WinRT.Interop;

namespace WebPilot;

public sealed partial class MainWindow : Window
{
    private void RootNavigationView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // The settings entry is checked first because it is reported through IsSettingsSelected
        // rather than through a tagged NavigationViewItem.
        if (args.IsSettingsSelected)
        {
            NavigateTo("Settings");
            return;
        }

        // An item with no string Tag, or a selection that is not a NavigationViewItem, falls back
        // to the profiles page.
        var tag = (args.SelectedItem as NavigationViewItem)?.Tag as string;
        NavigateTo(tag ?? "Profiles");
    }

    private void NavigateTo(string tag)
    {
        // Both shortcut tags share one page panel; the tag only decides which mode that panel
        // opens in.
        bool isShortcutsPage = tag == "CreateShortcuts" || tag == "ModifyShortcuts";
        // An unrecognised tag maps to null, so every panel below is collapsed and no fade runs,
        // but the tag is still stored and saved.
        UIElement? targetPage = tag switch
        {
            "Profiles" => ProfilesPage,
            "Softwares" => SoftwaresPage,
            "CreateShortcuts" => ShortcutsPage,
            "ModifyShortcuts" => ShortcutsPage,
            "Settings" => SettingsPage,
            "About" => AboutPage,
            _ => null
        };
        // Each panel's visibility is set on every call, so exactly one panel is visible for a
        // known tag. For example, "ModifyShortcuts" shows only ShortcutsPage.
        ProfilesPage.Visibility = tag == "Profiles" ? Visibility.Visible : Visibility.Collapsed;
        SoftwaresPage.Visibility = tag == "Softwares" ? Visibility.Visible : Visibility.Collapsed;
        ShortcutsPage.Visibility = isShortcutsPage ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = tag == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        AboutPage.Visibility = tag == "About" ? Visibility.Visible : Visibility.Collapsed;

        if (targetPage is not null) FadeIn(targetPage);

        _currentPage = tag;
        _settings.LastOpenedTab = tag;
        // The save is started and not awaited, so navigation never waits on disk and a failed save
        // is not seen here.
        _ = _settingsService.SaveAsync(_settings);
        UpdateStatus();
        if (tag == "Settings")
        {
            ShowSettingsPage();
        }

        if (isShortcutsPage)
        {
            // True only for "CreateShortcuts"; "ModifyShortcuts" passes false to the same page.
            ShowShortcutsPage(tag == "CreateShortcuts");
        }

        if (tag == "Softwares")
        {
            // BuildSoftwaresPage returns at once after its first run, so coming back to this tab
            // keeps the existing cards and selection.
            BuildSoftwaresPage();
        }

        if (tag == "About")
        {
            PopulateAboutPage();
            UpdateAboutRuntimeMetrics();
            // The uptime timer runs only while the About page is shown; every other tag stops it
            // in the else branch.
            StartAboutUptimeTimer();
        }
        else
        {
            _aboutUptimeTimer?.Stop();
        }
    }

    private static void FadeIn(UIElement element)
    {
        // A new storyboard is created on each call, with the theme fade-in aimed at the given
        // element, and started right away.
        var anim = new FadeInThemeAnimation();
        var sb = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        sb.Children.Add(anim);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(anim, element);
        sb.Begin();
    }

    private void BuildSoftwaresPage()
    {
        // The flag is set before any building, so later calls skip the whole rebuild even if this
        // first build stops partway.
        if (_softwaresPageBuilt) return;
        _softwaresPageBuilt = true;

        SoftwaresListPanel.Children.Clear();
        FakeBrowsersListPanel.Children.Clear();
        SoftwaresDetailsContent.Children.Clear();
        SoftwaresDetailsPanel.Visibility = Visibility.Collapsed;
        // Cards, the details panel and the selection are all reset together so that _softwareCards
        // only ever refers to cards in SoftwaresListPanel.
        _softwareCards.Clear();
        _selectedSoftware = null;

        // Fonts Font Awesome
        var faBrands = (FontFamily)Application.Current.Resources["FontAwesomeBrands"];
        var segoeMdl2 = new FontFamily("Segoe MDL2 Assets");

        // Standard browsers come first and custom ones after, so the first standard browser is the
        // default selection when one exists.
        var allBrowsers = _settings.Browsers.Concat(_settings.CustomBrowsers).ToList();

        foreach (var browser in allBrowsers)
        {
            var card = CreateSoftwareCard(browser, faBrands, segoeMdl2);
            SoftwaresListPanel.Children.Add(card);
            // The indexer overwrites, so if two browsers share a Key the dictionary keeps the
            // later card while both stay in the list panel.
            _softwareCards[browser.Key] = card;
        }

        // Sélectionner le premier par défaut
        if (allBrowsers.Count > 0)
            ShowSoftwareDetails(allBrowsers[0], _softwareCards[allBrowsers[0].Key]);

        PopulateFakeBrowsersPanel();
    }

    private Border CreateSoftwareCard(BrowserSettings browser, FontFamily faBrands, FontFamily segoeMdl2)
    {
        // A null resolved path is what marks the browser as not installed, both for the badge
        // colour and for the path caption.
        string? path    = browser.ResolveInstallPath();
        bool installed  = path is not null;
        // With no entry for the key, glyphInfo is the default tuple: usesFa is false and glyph is
        // null. That gives the Segoe MDL2 font with the fallback glyph below.
        _browserGlyphMap.TryGetValue(browser.Key, out var glyphInfo);

        var card = new Border
        {
            Tag                 = browser,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Style               = (Style)Application.Current.Resources["SoftwareCardStyle"]
        };

        // Three columns: the icon and the badge size to their content, and the name and path
        // column takes the remaining width.
        var innerGrid = new Grid { ColumnSpacing = 10 };
        innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Glyphe FA
        var glyph = new TextBlock
        {
            FontFamily          = glyphInfo.usesFa ? faBrands : segoeMdl2,
            Text                = glyphInfo.glyph ?? "\uE909",
            FontSize            = 20,
            VerticalAlignment   = VerticalAlignment.Center,
            Opacity             = 0.85,
            MinWidth            = 24
        };
        Grid.SetColumn(glyph, 0);

        // Nom + chemin
        var textStack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(new TextBlock
        {
            Text  = browser.Name,
            Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"]
        });
        // The second child of textStack is the path caption that UpdateSoftwareCard rewrites later
        // by index.
        textStack.Children.Add(new TextBlock
        {
            Text        = path ?? "Non détecté",
            Style       = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Opacity     = 0.6,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        });
        Grid.SetColumn(textStack, 1);

        // Badge visuel installé/non installé (bullet coloré)
        var badge = new InfoBadge
        {
            Value  = -1,
            Style  = installed
                ? (Style)Application.Current.Resources["SuccessIconInfoBadgeStyle"]
                : (Style)Application.Current.Resources["CautionIconInfoBadgeStyle"],
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 2);

        // Children are added in the order icon, text stack, badge. UpdateSoftwareCard reads them
        // back as Children[1] and Children[2], so this order must not change.
        innerGrid.Children.Add(glyph);
        innerGrid.Children.Add(textStack);
        innerGrid.Children.Add(badge);

        card.Child = innerGrid;
        // The handler captures this browser and this card, so a tap selects exactly the card that
        // was built for it.
        card.Tapped += (s, e) => ShowSoftwareDetails(browser, card);

        return card;
    }

    private void ShowSoftwareDetails(BrowserSettings browser, Border selectedCard)
    {
        _selectedSoftware = browser;

        // Every card is first reset to the normal style, so only one card at a time carries the
        // selected style.
        foreach (var card in _softwareCards.Values)
            card.Style = (Style)Application.Current.Resources["SoftwareCardStyle"];
        selectedCard.Style = (Style)Application.Current.Resources["SoftwareCardSelectedStyle"];

        // The whole details panel is rebuilt from scratch on each selection. The event handlers on
        // the old boxes and buttons go away with the old controls.
        SoftwaresDetailsContent.Children.Clear();

        string? path    = browser.ResolveInstallPath();
        bool installed  = path is not null;
        // The same default-tuple fallback as in CreateSoftwareCard applies, so the header icon
        // always matches the card icon.
        _browserGlyphMap.TryGetValue(browser.Key, out var glyphInfo);

        var faBrands = (FontFamily)Application.Current.Resources["FontAwesomeBrands"];
        var segoeMdl2 = new FontFamily("Segoe MDL2 Assets");

        // ── Header ────────────────────────────────────────────────────────────
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconText = new TextBlock
        {
            FontFamily        = glyphInfo.usesFa ? faBrands : segoeMdl2,
            Text              = glyphInfo.glyph ?? "\uE909",
            FontSize          = 28,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity           = 0.9,
            MinWidth          = 32
        };
        Grid.SetColumn(iconText, 0);

        var nameText = new TextBlock
        {
            Text              = browser.Name,
            Style             = (Style)Application.Current.Resources["TitleTextBlockStyle"],
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameText, 1);

        var badge = new InfoBadge
        {
            Value             = -1,
            Style             = installed
                ? (Style)Application.Current.Resources["SuccessIconInfoBadgeStyle"]
                : (Style)Application.Current.Resources["CautionIconInfoBadgeStyle"],
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 2);

        header.Children.Add(iconText);
        header.Children.Add(nameText);
        header.Children.Add(badge);
        SoftwaresDetailsContent.Children.Add(header);

        // ── InfoBar statut installation ────────────────────────────────────────
        var statusBar = new InfoBar
        {
            IsOpen       = true,
            IsClosable   = false,
            Severity     = installed ? InfoBarSeverity.Success : InfoBarSeverity.Warning,
            Title        = installed ? "Navigateur détecté" : "Navigateur non installé",
            Message      = installed
                ? $"Installé dans : {path}"
                : $"{browser.Name} n'a pas été trouvé sur ce poste."
        };
        SoftwaresDetailsContent.Children.Add(statusBar);

        // ── Comparaison chemin ────────────────────────────────────────────────
        var compareGrid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        compareGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        compareGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        compareGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        compareGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var pathBox = new TextBox
        {
            Header          = "Dossier d'installation",
            Text            = path ?? browser.InstallPath,
            PlaceholderText = "Chemin vers le dossier contenant l'exécutable"
        };
        Grid.SetRow(pathBox, 0); Grid.SetColumn(pathBox, 0); Grid.SetColumnSpan(pathBox, 2);
        // The folder is saved when focus leaves the box, not on every keystroke, and only the list
        // card is refreshed. The status bar and action buttons in this panel keep the state they
        // were built with until the browser is selected again.
        pathBox.LostFocus += (_, _) =>
        {
            browser.InstallPath = pathBox.Text.Trim();
            _ = _settingsService.SaveAsync(_settings);
            UpdateSoftwareCard(browser);
        };

        var exeBox = new TextBox
        {
            Header          = "Exécutable",
            Text            = browser.ExecutableName,
            PlaceholderText = "ex: chrome.exe"
        };
        Grid.SetRow(exeBox, 1); Grid.SetColumn(exeBox, 0);
        // The executable name and the arguments are trimmed and saved on every text change, each
        // one starting its own unawaited save.
        exeBox.TextChanged += (_, _) =>
        {
            browser.ExecutableName = exeBox.Text.Trim();
            _ = _settingsService.SaveAsync(_settings);
        };

        var argsBox = new TextBox
        {
            Header          = "Arguments de profil",
            Text            = browser.Arguments,
            PlaceholderText = "ex: --user-data-dir=$   ou   -profile $"
        };
        Grid.SetRow(argsBox, 1); Grid.SetColumn(argsBox, 1);
        argsBox.TextChanged += (_, _) =>
        {
            browser.Arguments = argsBox.Text.Trim();
            _ = _settingsService.SaveAsync(_settings);
        };

        compareGrid.Children.Add(pathBox);
        compareGrid.Children.Add(exeBox);
        compareGrid.Children.Add(argsBox);
        SoftwaresDetailsContent.Children.Add(compareGrid);

        // Note sur le $
        var dollarNote = new TextBlock
        {
            Text         = "Le caractère $ sera remplacé par le chemin du profil au lancement.",
            TextWrapping = TextWrapping.Wrap,
            Opacity      = 0.6,
            Style        = (Style)Application.Current.Resources["CaptionTextBlockStyle"]
        };
        SoftwaresDetailsContent.Children.Add(dollarNote);

        // ── Séparateur + Actions ──────────────────────────────────────────────
        var divider = new Border
        {
            Style  = (Style)Application.Current.Resources["SoftwareDividerStyle"],
            Margin = new Thickness(0, 4, 0, 0)
        };
        SoftwaresDetailsContent.Children.Add(divider);

        var actions = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };

        // A browser that is not installed gets only the install action. An installed one gets
        // update, uninstall and the two profile actions.
        if (!installed)
        {
            // Each action button carries its browser in Tag so that the shared click handlers can
            // tell which browser was chosen.
            var btnInstall = new Button { Tag = browser };
            var iStack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
            iStack.Children.Add(new FontIcon { Glyph = "\uE896", FontSize = 13 });
            iStack.Children.Add(new TextBlock { Text = "Installer via winget", VerticalAlignment = VerticalAlignment.Center });
            btnInstall.Content = iStack;
            btnInstall.Click += SoftwWingetInstall_Click;
            actions.Children.Add(btnInstall);
        }
        else
        {
            var btnUpgrade = new Button { Tag = browser };
            var uStack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
            uStack.Children.Add(new FontIcon { Glyph = "\uE895", FontSize = 13 });
            uStack.Children.Add(new TextBlock { Text = "Mettre à jour via winget", VerticalAlignment = VerticalAlignment.Center });
            btnUpgrade.Content = uStack;
            btnUpgrade.Click += SoftwWingetUpdate_Click;
            actions.Children.Add(btnUpgrade);

            var btnUninstall = new Button { Tag = browser };
            var uiStack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
            uiStack.Children.Add(new FontIcon { Glyph = "\uE74D", FontSize = 13 });
            uiStack.Children.Add(new TextBlock { Text = "Désinstaller", VerticalAlignment = VerticalAlignment.Center });
            btnUninstall.Content = uiStack;
            btnUninstall.Click += SoftwWingetUninstall_Click;
            actions.Children.Add(btnUninstall);

            var btnInspect = new Button { Tag = browser };
            var inStack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
            inStack.Children.Add(new FontIcon { Glyph = "\uE946", FontSize = 13 });
            inStack.Children.Add(new TextBlock { Text = "Inspecter les profils", VerticalAlignment = VerticalAlignment.Center });
            btnInspect.Content = inStack;
            btnInspect.Click += InspectBrowserProfiles_Click;
            actions.Children.Add(btnInspect);

            var btnProfiles = new Button { Tag = browser };
            var pStack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
            pStack.Children.Add(new FontIcon { Glyph = "\uEA86", FontSize = 13 });
            pStack.Children.Add(new TextBlock { Text = "Accueil et extensions", VerticalAlignment = VerticalAlignment.Center });
            btnProfiles.Content = pStack;
            btnProfiles.Click += ShowBrowserProfiles_Click;
            actions.Children.Add(btnProfiles);
        }

        SoftwaresDetailsContent.Children.Add(actions);

        // ── InfoBar vérification version ───────────────────────────────────────
        if (installed)
        {
            var versionInfoBar = new InfoBar
            {
                IsOpen     = true,
                IsClosable = false,
                Margin     = new Thickness(0, 4, 0, 0)
            };

            // These local functions capture versionInfoBar, so the async click handler below can
            // update the bar after its await.
            void SetVersionSuccess(string text)
            {
                versionInfoBar.Title    = "Version courante";
                versionInfoBar.Message  = text;
                versionInfoBar.Severity = InfoBarSeverity.Success;
            }
            void SetVersionError(string text)
            {
                versionInfoBar.Title    = "Erreur";
                versionInfoBar.Message  = text;
                versionInfoBar.Severity = InfoBarSeverity.Error;
            }
            void SetVersionInfo(string text)
            {
                versionInfoBar.Title    = "Version courante";
                versionInfoBar.Message  = text;
                versionInfoBar.Severity = InfoBarSeverity.Informational;
            }

            // The bar opens in the informational state until a check runs.
            SetVersionInfo("Cliquez sur « Vérifier la version » pour charger.");

            SoftwaresDetailsContent.Children.Add(versionInfoBar);

            var verStack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 4, 0, 0) };
            var versionBtn = new Button();
            var vBtnStack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
            var versionRing = new ProgressRing { Width = 14, Height = 14, IsActive = false, Visibility = Visibility.Collapsed };
            vBtnStack.Children.Add(new FontIcon { Glyph = "\uE946", FontSize = 13 });
            vBtnStack.Children.Add(new TextBlock { Text = "Vérifier la version", VerticalAlignment = VerticalAlignment.Center });
            vBtnStack.Children.Add(versionRing);
            versionBtn.Content = vBtnStack;

            var versionResult = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping      = TextWrapping.Wrap,
                Visibility        = Visibility.Collapsed,
                Style             = (Style)Application.Current.Resources["CaptionTextBlockStyle"]
            };

            // The handler builds the executable path from the resolved folder and the stored
            // executable name. For example, folder C:\App and name app.exe run C:\App\app.exe
            // --version, with that folder as the working directory and a 10000 ms limit.
            versionBtn.Click += async (_, _) =>
            {
                versionRing.IsActive = true;
                versionRing.Visibility = Visibility.Visible;
                versionResult.Visibility = Visibility.Collapsed;
                string output = await RunCommandCaptureAsync(Path.Combine(path!, browser.ExecutableName), "--version", path!, 10000);
                versionRing.Visibility = Visibility.Collapsed;
                versionResult.Visibility = Visibility.Visible;
                // An empty or whitespace result covers a failed start, a timeout and a program
                // that printed nothing, and all three show the same error message.
                if (!string.IsNullOrWhiteSpace(output))
                    SetVersionSuccess(output);
                else
                    SetVersionError("Aucune version retournée.");
            };

            verStack.Children.Add(versionBtn);
            verStack.Children.Add(versionResult);
            SoftwaresDetailsContent.Children.Add(verStack);
        }

        // The panel is only made visible once all of its content has been added.
        SoftwaresDetailsPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Runs a program and returns its trimmed standard output; empty when it cannot start, fails
    /// or is still running after <paramref name="timeoutMs"/> (it is then killed).
    /// </summary>
    private static async Task<string> RunCommandCaptureAsync(string fileName, string arguments, string workingDirectory, int timeoutMs)
    {
        // Declared outside the try so that the catch blocks can kill it and the finally block can
        // dispose it.
        Process? process = null;
        try
        {
            // UseShellExecute must be false to redirect standard output. Standard error is not
            // redirected, so nothing written there is captured.
            process = Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });
            // Process.Start can return null when no new process was started; that case counts as
            // no output.
            if (process is null) return string.Empty;

            // The timer starts here and the same token covers both the read and the wait, so 10000
            // ms is the total budget for the two together, not for each one.
            using var timeout = new CancellationTokenSource(timeoutMs);
            // Output is read to the end before waiting for exit, so a child that fills the pipe
            // buffer is not left blocked while this method waits for it to exit.
            var output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            // The exit code is not inspected, so a program that prints and then exits with an
            // error still returns its trimmed output.
            return output.Trim();
        }
        catch (OperationCanceledException)
        {
            LogService.Warning($"{fileName} {arguments} : délai de {timeoutMs} ms dépassé.", "MainWindow.RunCommandCaptureAsync");
            // Killing the whole tree also removes any child processes it started. Errors are
            // ignored because the process may already have exited between the timeout and the
            // kill.
            try { process?.Kill(entireProcessTree: true); } catch { }
            return string.Empty;
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "MainWindow.RunCommandCaptureAsync");
            return string.Empty;
        }
        finally
        {
            // Runs on every path, including the early null return, where the null-conditional call
            // does nothing.
            process?.Dispose();
        }
    }

    private void UpdateSoftwareCard(BrowserSettings browser)
    {
        // Returns quietly when no card exists for the key, for example before the browsers page
        // has been built.
        if (!_softwareCards.TryGetValue(browser.Key, out var card)) return;
        string? path   = browser.ResolveInstallPath();
        bool installed = path is not null;

        // The pattern checks walk the layout built by CreateSoftwareCard: the Grid's second child
        // is the name and path stack, and that stack's second child is the path caption.
        if (card.Child is Grid g && g.Children.Count > 1 && g.Children[1] is StackPanel sp && sp.Children.Count > 1)
        {
            ((TextBlock)sp.Children[1]).Text = path ?? "Non détecté";
            // The badge is expected as the Grid's third child, and only its style changes; the -1
            // Value set at creation stays as it is.
            if (g.Children[2] is InfoBadge badge)
            {
                badge.Style = installed
                    ? (Style)Application.Current.Resources["SuccessIconInfoBadgeStyle"]
                    : (Style)Application.Current.Resources["CautionIconInfoBadgeStyle"];
            }
        }
    }
}
