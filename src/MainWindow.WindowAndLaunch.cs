/*
 * Handles the profile toolbar and context-menu actions, short-lived status messages, saving and
 * restoring the window's geometry, tray behaviour and profile launching for the main window.
 * Selection changes in ProfilesGridView enable the action buttons, and the duplicate, delete and
 * launch handlers act on the selected Profile. SaveWindowBounds writes geometry into _settings and
 * saves it through _settingsService, and ApplyWindowBounds reads the same fields back.
 * EnsureTrayIcon creates _trayIcon lazily whenever the window is hidden on close or after a
 * launch, and a real close disposes it.
 */
using System;
using System.Linq;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using WebPilot.Models;
using WebPilot.Services;

namespace WebPilot;

public sealed partial class MainWindow : Window
{
    private void DuplicateButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens without a selected Profile; the returned task is not awaited, so the
        // handler returns before duplication finishes.
        if (ProfilesGridView.SelectedItem is Profile source)
            _ = DuplicateProfileAsync(source);
    }

    private void ContextMenuDuplicate_Click(object sender, RoutedEventArgs e)
    {
        if (ProfilesGridView.SelectedItem is Profile source)
            _ = DuplicateProfileAsync(source);
    }

    /// <summary>Copie un dossier de manière récursive, en écrasant les fichiers existants.</summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);

        // Each level creates its destination first, copies its files, then recurses, so nested
        // folders are rebuilt under the same relative names.
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);

        foreach (var dir in Directory.GetDirectories(source))
            CopyDirectory(dir, Path.Combine(destination, Path.GetFileName(dir)));
    }

    private async void ContextMenuDelete_Click(object sender, RoutedEventArgs e)
    {
        // Forwards to the toolbar handler so both entry points delete in the same way.
        DeleteButton_Click(sender, e);
    }

    private void ShowInfoBar(string message, InfoBarSeverity severity)
    {
        // Stopping the previous timer keeps an older message's tick from closing a newer message
        // early.
        _infoBarTimer?.Stop();

        StatusInfoBar.Message = message;
        StatusInfoBar.Severity = severity;
        StatusInfoBar.Visibility = Visibility.Visible;
        StatusInfoBar.IsOpen = true;

        // Display time grows with severity: an Error stays 5 seconds, while Success or any other
        // value falls back to 3.
        var displaySeconds = severity switch
        {
            InfoBarSeverity.Informational => 3,
            InfoBarSeverity.Warning => 4,
            InfoBarSeverity.Error => 5,
            _ => 3
        };

        // A new timer is created for each message, and its tick closes the bar and stops the timer
        // so it fires only once.
        _infoBarTimer = DispatcherQueue.CreateTimer();
        _infoBarTimer.Interval = TimeSpan.FromSeconds(displaySeconds);
        _infoBarTimer.Tick += (s, e) =>
        {
            StatusInfoBar.IsOpen = false;
            _infoBarTimer?.Stop();
        };
        _infoBarTimer.Start();
    }

    private void ProfilesGridView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = ProfilesGridView.SelectedItem as Profile;
        // All four actions need a Profile, so they are enabled or disabled together.
        EditButton.IsEnabled = selected is not null;
        DuplicateButton.IsEnabled = selected is not null;
        DeleteButton.IsEnabled = selected is not null;
        OpenButton.IsEnabled = selected is not null;
    }

    private void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_settings.MinimizeToTrayOnClose)
        {
            // Cancelling keeps the window alive; geometry is saved before hiding, while the window
            // still shows the user's position and state.
            args.Cancel = true;
            SaveWindowBounds();
            EnsureTrayIcon();
            AppWindow.Hide();
        }
        else
        {
            // Vraie fermeture : retirer proprement l'icône tray avant de quitter
            // le processus, sinon elle reste orpheline dans la barre des tâches
            // jusqu'à ce que l'utilisateur passe la souris dessus.
            SaveWindowBounds();
            _trayIcon?.Dispose();
            _trayIcon = null;
        }
    }

    private void ApplyWindowBounds()
    {
        // Zero or negative stored sizes fall back to 1200 by 800, and Math.Max keeps the result at
        // or above the minimum constants.
        int width = Math.Max(_settings.WindowWidth > 0 ? _settings.WindowWidth : 1200, MinimumWindowWidth);
        int height = Math.Max(_settings.WindowHeight > 0 ? _settings.WindowHeight : 800, MinimumWindowHeight);

        AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));

        // Coordonnées invalides (écran débranché, monitor disparu) :
        // laisser Windows centrer la fenêtre plutôt que de la pousser
        // hors-écran.
        if (_settings.WindowX >= 0 && _settings.WindowY >= 0)
        {
            AppWindow.Move(new Windows.Graphics.PointInt32(_settings.WindowX, _settings.WindowY));
        }

        // Maximizing after Resize and Move leaves the restored size and position underneath the
        // maximized state.
        if (_settings.WindowStartupMode == "Maximized" &&
            AppWindow.Presenter is OverlappedPresenter op)
        {
            op.Maximize();
        }
    }

    /// <summary>Persiste position, taille et état maximisé dans les préférences.</summary>
    private void SaveWindowBounds()
    {
        try
        {
            // Capturer l'état AVANT toute modif pour déterminer ce qu'il faut
            // vraiment persister. Ne pas écraser la géométrie "restaurée" par
            // les coordonnées de la fenêtre maximisée, sinon le prochain
            // lancement n'a plus rien à restaurer une fois l'utilisateur
            // re-cliquera sur "Restaurer".
            bool isMaximized = AppWindow.Presenter is OverlappedPresenter op &&
                                op.State == OverlappedPresenterState.Maximized;

            // When the window is maximized, only the mode changes and the previously saved normal
            // coordinates are kept.
            _settings.WindowStartupMode = isMaximized ? "Maximized" : "Normal";
            if (!isMaximized)
            {
                var position = AppWindow.Position;
                var size = AppWindow.Size;
                _settings.WindowX = position.X;
                _settings.WindowY = position.Y;
                _settings.WindowWidth = size.Width;
                _settings.WindowHeight = size.Height;
            }

            // Written synchronously: on a real close the process ends right after this returns.
            _settingsService.Save(_settings);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so hiding or closing still goes ahead.
            LogService.Exception(ex, "MainWindow (sauvegarde position/taille fenêtre)");
        }
    }

    private void EnsureTrayIcon()
    {
        // Only one tray icon is created; later calls reuse it.
        if (_trayIcon is not null) return;

        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        _trayIcon = new TrayIconService(WinRT.Interop.WindowNative.GetWindowHandle(this), iconPath);
        // Showing is queued on the window's DispatcherQueue, then the window is brought to the top
        // of the z-order.
        _trayIcon.OnShow = () => DispatcherQueue.TryEnqueue(() => { AppWindow.Show(); AppWindow.MoveInZOrderAtTop(); });
    }

    private async void LaunchProfile(Profile profile)
    {
        try
        {
            // If Launch throws, LastUsed stays unchanged and the dialog shows the message; if only
            // the save fails, the browser has still started.
            BrowserLauncher.Launch(profile, _settings);
            profile.LastUsed = DateTime.Now;
            await _profileService.SaveAsync();

            if (_settings.MinimizeToTrayOnLaunch)
            {
                EnsureTrayIcon();
                AppWindow.Hide();
            }
        }
        catch (Exception ex)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = "Erreur de lancement",
                Content = ex.Message,
                CloseButtonText = "OK"
            };
            // The dialog is not awaited, so the handler ends while it is still open.
            _ = dialog.ShowAsync();
        }
    }

    private void ProfilesGridView_DoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        // The tapped item is preferred and also selected so the buttons follow it; otherwise the
        // current selection is launched.
        if (e.OriginalSource is FrameworkElement el && el.DataContext is Profile profile)
        {
            ProfilesGridView.SelectedItem = profile;
            LaunchProfile(profile);
        }
        else if (ProfilesGridView.SelectedItem is Profile selected)
        {
            LaunchProfile(selected);
        }
    }

    private static void LogException(Exception ex, string context)
    {
        // Forwards to LogService.Exception with the caller's context label.
        LogService.Exception(ex, context);
    }
}
