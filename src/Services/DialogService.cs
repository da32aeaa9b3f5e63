/*
 * Shows WinUI dialogs one at a time. Every public entry point takes a single-slot semaphore, hides
 * any dialog this class still tracks, shows a new ContentDialog and releases the slot in a finally
 * block. Each show is raced against a 10-second delay, and the dialog is hidden if the delay wins.
 * ShowConfirmationAsync returns true only for the primary button; a busy semaphore, a timeout, an
 * error or any other button gives false. When ShowAsync throws the single-open-dialog error, the
 * confirmation falls back to a hand-built Popup that races against the same delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace WebPilot.Services;

/// <summary>
/// Service pour gérer les ContentDialog de manière thread-safe et robuste.
/// Évite les conflits entre dialogues ouverts simultanément et gère les timeouts.
/// </summary>
public static class DialogService
{
    /// <summary>
    /// One slot, so only one show call can be between its wait and its Release at any moment, and
    /// dialogs from this class do not overlap. Both public show methods release it in finally, so
    /// an exception after the wait succeeds does not leave it taken.
    /// </summary>
    private static readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// Ten seconds, used as the semaphore wait in ShowMessageAsync and as the cap on how long any
    /// dialog or popup stays shown before it is hidden and treated as dismissed.
    /// </summary>
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Dialogs created here that may still be on screen. It is only read or changed while the
    /// semaphore is held. Each show method adds one dialog and clears the list in finally, so it
    /// holds at most one entry.
    /// </summary>
    private static readonly List<ContentDialog> _openDialogs = new();

    /// <summary>
    /// Runs once, before the first member of the class is used.
    /// </summary>
    static DialogService()
    {
        LogService.Info("DialogService initialisé", "DialogService");
    }

    /// <summary>
    /// Ferme tous les dialogues ouverts.
    /// </summary>
    private static void CloseAllOpenDialogs()
    {
        LogService.Info($"Fermeture de {_openDialogs.Count} dialogue(s) ouvert(s)", "DialogService");
        // Iterates a snapshot, so the enumeration stays valid whatever happens to the list during
        // the loop.
        foreach (var dialog in _openDialogs.ToList())
        {
            try
            {
                // Title is an object and may be null; the placeholder keeps the log line readable.
                LogService.Info($"Fermeture du dialogue : {dialog.Title ?? "(sans titre)"}", "DialogService");
                dialog.Hide();
            }
            catch (Exception ex)
            {
                // A failing Hide is logged and the loop moves on, so one dialog that throws does
                // not keep the others open.
                LogService.Error("Erreur lors de la fermeture d'un dialogue : " + ex.Message, "DialogService");
            }
        }
        // Emptied even when some Hide calls failed, so a later call does not try to hide the same
        // dialogs again.
        _openDialogs.Clear();
    }

    /// <summary>
    /// Affiche un dialogue de message simple.
    /// </summary>
    public static async Task ShowMessageAsync(
        XamlRoot xamlRoot,
        string title,
        string content,
        string closeButtonText = "OK")
    {
        // Without the semaphore another dialog is still up: this message is not shown, so that
        // dialog and its tracking list are left alone.
        var semaphoreAcquired = await _semaphore.WaitAsync(_timeout);
        if (!semaphoreAcquired) return;
        try
        {
            // Hides any dialog still tracked before the new one is shown.
            CloseAllOpenDialogs();

            var dialog = new ContentDialog
            {
                XamlRoot = xamlRoot,
                Title = title,
                Content = content,
                CloseButtonText = closeButtonText,
            };
            _openDialogs.Add(dialog);

            // AsTask turns the WinRT operation into a Task so it can be raced against Task.Delay.
            var showTask = dialog.ShowAsync().AsTask();
            // Whichever finishes first wins. If the user closes the dialog within 10 seconds, the
            // show task is awaited, which also rethrows any error it raised. If the dialog stays
            // open for, say, 12 seconds, the delay wins at 10 seconds and the dialog is hidden.
            if (await Task.WhenAny(showTask, Task.Delay(_timeout)) == showTask)
            {
                await showTask;
            }
            else
            {
                // Errors from Hide are ignored, and the method still returns normally.
                try { dialog.Hide(); } catch { }
            }
        }
        finally
        {
            // Clears the tracking list whether the dialog closed, timed out or threw; an exception
            // from ShowAsync still reaches the caller after the semaphore is released.
            _openDialogs.Clear();
            if (semaphoreAcquired)
            {
                _semaphore.Release();
            }
        }
    }

    /// <summary>
    /// Affiche un dialogue de confirmation.
    /// </summary>
    public static async Task<bool> ShowConfirmationAsync(
        XamlRoot xamlRoot,
        string title,
        string content,
        string primaryButtonText,
        string closeButtonText = "Annuler",
        ContentDialogButton defaultButton = ContentDialogButton.Close,
        Window? parentWindowToHide = null)
    {
        LogService.Info($"ShowConfirmationAsync appelé avec titre '{title}'", "DialogService");
        // Waits only 100 ms, far less than ShowMessageAsync. If another dialog holds the slot, the
        // confirmation is dropped and the caller sees false, the same as a cancel.
        var semaphoreAcquired = await _semaphore.WaitAsync(100);
        if (!semaphoreAcquired)
        {
            LogService.Warning("Sémaphore non disponible dans le délai imparti", "DialogService");
            return false;
        }
        try
        {
            LogService.Info("Sémaphore obtenu, fermeture des dialogues existants", "DialogService");
            CloseAllOpenDialogs();

            // The parent window is hidden first, and 100 ms pass before the dialog is built. The
            // window is shown again after the dialog closes, or in the catch block on failure.
            if (parentWindowToHide is not null)
            {
                LogService.Info("Masquage temporaire de la fenêtre parente", "DialogService");
                parentWindowToHide?.AppWindow.Hide();
                await Task.Delay(100);
            }

            LogService.Info($"Création du dialogue '{title}' avec XamlRoot", "DialogService");
            var dialog = new ContentDialog
            {
                XamlRoot = xamlRoot,
                Title = title,
                Content = content,
                PrimaryButtonText = primaryButtonText,
                CloseButtonText = closeButtonText,
                DefaultButton = defaultButton,
            };
            _openDialogs.Add(dialog);

            LogService.Info($"Appel à dialog.ShowAsync() pour '{title}'", "DialogService");
            // The queue of the calling thread decides the path below. With thread access,
            // ShowAsync is called directly; otherwise the call is queued on that dispatcher.
            var dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            LogService.Info($"Thread UI access: {dispatcherQueue.HasThreadAccess}", "DialogService");

            // Waits 50 ms before ShowAsync is called, on either path.
            await Task.Delay(50);

            ContentDialogResult result;

            if (dispatcherQueue.HasThreadAccess)
            {
                try
                {
                    var showTask = dialog.ShowAsync().AsTask();

                    // Same race as in ShowMessageAsync. A dialog still open after 10 seconds is
                    // hidden and the result becomes None, which the final comparison turns into
                    // false.
                    if (await Task.WhenAny(showTask, Task.Delay(_timeout)) == showTask)
                    {
                        result = await showTask;
                        LogService.Info($"Dialogue '{title}' fermé avec résultat {result}", "DialogService");
                    }
                    else
                    {
                        LogService.Warning($"Timeout lors de l'affichage du dialogue '{title}'", "DialogService");
                        try { dialog.Hide(); } catch { }
                        result = ContentDialogResult.None;
                    }
                }
                catch (Exception ex) when (ex.Message.Contains("Only a single ContentDialog can be open at any time"))
                {
                    // Reached only when ShowAsync throws an exception whose message names the
                    // single-open-dialog rule; the same question is then asked through
                    // ShowConfirmationInPopup.
                    LogService.Warning($"ContentDialog bloqué, utilisation du popup pour '{title}'", "DialogService");
                    var popupResult = await ShowConfirmationInPopup(xamlRoot, title, content, primaryButtonText, closeButtonText);
                    // The popup's bool is mapped back onto a dialog result: true becomes Primary
                    // and false becomes Secondary, which the final comparison turns back into the
                    // same bool.
                    result = popupResult ? ContentDialogResult.Primary : ContentDialogResult.Secondary;
                }
            }
            else
            {
                LogService.Info($"Dispatch de l'appel ShowAsync pour '{title}' sur le thread UI", "DialogService");
                // Bridges the queued callback to an awaitable task, so the timeout race below
                // works the same way as on the direct path.
                var tcs = new TaskCompletionSource<ContentDialogResult>();
                if (!dispatcherQueue.TryEnqueue(() =>
                {
                    try
                    {
                        // Forwards the show task's outcome into tcs: a fault, a cancellation or
                        // the chosen button.
                        dialog.ShowAsync().AsTask().ContinueWith(t =>
                        {
                            if (t.IsFaulted) tcs.SetException(t.Exception!);
                            else if (t.IsCanceled) tcs.SetCanceled();
                            else tcs.SetResult(t.Result);
                        });
                    }
                    catch (Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                }))
                {
                    // TryEnqueue returned false, so the dialog was never shown; a result of None
                    // makes the method return false.
                    LogService.Error($"Impossible d'enqueue l'appel ShowAsync pour '{title}'", "DialogService");
                    result = ContentDialogResult.None;
                }
                else
                {
                    var showTask = tcs.Task;
                    // A timed-out wait hides the dialog and yields None, as on the direct path.
                    if (await Task.WhenAny(showTask, Task.Delay(_timeout)) == showTask)
                    {
                        result = await showTask;
                        LogService.Info($"Dialogue '{title}' fermé avec résultat {result}", "DialogService");
                    }
                    else
                    {
                        LogService.Warning($"Timeout lors de l'affichage du dialogue '{title}'", "DialogService");
                        try { dialog.Hide(); } catch { }
                        result = ContentDialogResult.None;
                    }
                }
            }

            // Brings back the window hidden before the dialog and activates it again.
            if (parentWindowToHide is not null)
            {
                LogService.Info("Réaffichage de la fenêtre parente", "DialogService");
                parentWindowToHide?.AppWindow.Show();
                parentWindowToHide?.Activate();
            }

            // Only the primary button counts as a yes; Close, Secondary and None all give false.
            return result == ContentDialogResult.Primary;
        }
        catch (Exception ex)
        {
            // Any exception thrown after the semaphore was taken is logged and turned into false,
            // so callers get a bool instead of an error. The parent window is restored on a
            // best-effort basis, and errors from that restore are ignored.
            LogService.Exception(ex, nameof(ShowConfirmationAsync));
            if (parentWindowToHide is not null)
            {
                try
                {
                    parentWindowToHide?.AppWindow.Show();
                    parentWindowToHide?.Activate();
                }
                catch { }
            }
            return false;
        }
        finally
        {
            // Clearing and releasing here are unconditional because the early return for a failed
            // wait happens before the try block, so the slot is always held at this point.
            _openDialogs.Clear();
            _semaphore.Release();
            LogService.Info("ShowConfirmationAsync terminé, sémaphore libéré", "DialogService");
        }
    }

    /// <summary>
    /// Affiche un dialogue de redémarrage (raccourci).
    /// </summary>
    public static async Task<bool> ShowRestartDialogAsync(XamlRoot xamlRoot, string version)
    {
        // A confirmation whose default button is the primary one. It returns true only when the
        // restart button is chosen, and false for the later button, a timeout or a busy semaphore.
        // No parent window is hidden.
        return await ShowConfirmationAsync(
            xamlRoot,
            "Mise à jour disponible",
            $"La version {version} a été téléchargée. Voulez-vous redémarrer l'application maintenant pour l'installer ?",
            "Redémarrer",
            "Plus tard",
            ContentDialogButton.Primary);
    }

    /// <summary>
    /// Implémentation de repli avec Popup lorsque ContentDialog échoue.
    /// </summary>
    private static async Task<bool> ShowConfirmationInPopup(
        XamlRoot xamlRoot,
        string title,
        string content,
        string primaryButtonText,
        string closeButtonText = "Annuler")
    {
        LogService.Info($"Utilisation de ShowConfirmationInPopup pour '{title}'", "DialogService");

        var tcs = new TaskCompletionSource<bool>();

        // Builds UI elements, so it refuses to run off the UI thread and returns false without
        // showing anything.
        if (!Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().HasThreadAccess)
        {
            LogService.Warning("ShowConfirmationInPopup appelé depuis un thread non-UI", "DialogService");
            return false;
        }

        // Light dismiss is off, so clicking outside does not close the popup; only the two buttons
        // or the timeout do.
        var popup = new Microsoft.UI.Xaml.Controls.Primitives.Popup
        {
            XamlRoot = xamlRoot,
            IsLightDismissEnabled = false
        };

        // Colours are read from the system UI settings, so the popup's background, text and
        // primary button follow the system background, foreground and accent colours.
        var uiSettings = new Windows.UI.ViewManagement.UISettings();
        var windowBg = uiSettings.GetColorValue(Windows.UI.ViewManagement.UIColorType.Background);
        var windowFg = uiSettings.GetColorValue(Windows.UI.ViewManagement.UIColorType.Foreground);
        var accent = uiSettings.GetColorValue(Windows.UI.ViewManagement.UIColorType.Accent);

        var border = new Microsoft.UI.Xaml.Controls.Border
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(windowBg),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.LightGray),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
            Padding = new Microsoft.UI.Xaml.Thickness(24),
            MinWidth = 320,
            MaxWidth = 500,
            Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow()
        };
        var stackPanel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 16 };
        var titleBlock = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = title,
            FontSize = 20,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(windowFg)
        };
        var contentBlock = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = content,
            FontSize = 14,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(windowFg)
        };
        var buttonPanel = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
            Spacing = 8
        };
        var cancelButton = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = closeButtonText,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(windowFg),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.LightGray),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            Padding = new Microsoft.UI.Xaml.Thickness(16, 8, 16, 8),
            MinWidth = 80
        };
        // Cancel closes the popup and completes tcs with false.
        cancelButton.Click += (s, e) =>
        {
            LogService.Info($"Bouton Annuler cliqué pour '{title}'", "DialogService");
            popup.IsOpen = false;
            tcs.SetResult(false);
        };
        var okButton = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = primaryButtonText,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(accent),
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
            Padding = new Microsoft.UI.Xaml.Thickness(16, 8, 16, 8),
            MinWidth = 80
        };
        // OK closes the popup and completes tcs with true, which the caller maps to Primary.
        okButton.Click += (s, e) =>
        {
            LogService.Info($"Bouton OK cliqué pour '{title}'", "DialogService");
            popup.IsOpen = false;
            tcs.SetResult(true);
        };
        buttonPanel.Children.Add(cancelButton);
        buttonPanel.Children.Add(okButton);
        stackPanel.Children.Add(titleBlock);
        stackPanel.Children.Add(contentBlock);
        stackPanel.Children.Add(buttonPanel);
        border.Child = stackPanel;
        popup.Child = border;
        // Centres the popup once it opens, using a fixed 400 by 200 box rather than the measured
        // size of the border. For a 1280 by 720 root, the offsets are 440 and 260.
        popup.Opened += (s, e) =>
        {
            var windowSize = xamlRoot.Size;
            var popupWidth = 400;
            var popupHeight = 200;
            popup.HorizontalOffset = (windowSize.Width - popupWidth) / 2;
            popup.VerticalOffset = (windowSize.Height - popupHeight) / 2;
            LogService.Info($"Popup positionné à ({popup.HorizontalOffset}, {popup.VerticalOffset})", "DialogService");
        };
        popup.IsOpen = true;
        LogService.Info($"Popup ouvert pour '{title}'", "DialogService");
        var timeoutTask = Task.Delay(_timeout);
        // The popup gets the same 10 seconds as a dialog. If no button is clicked by then, it is
        // closed and the answer is false.
        if (await Task.WhenAny(tcs.Task, timeoutTask) == tcs.Task)
        {
            var result = await tcs.Task;
            LogService.Info($"Popup fermé avec résultat {result}", "DialogService");
            return result;
        }
        else
        {
            LogService.Warning($"Timeout pour le popup '{title}'", "DialogService");
            popup.IsOpen = false;
            return false;
        }
    }
}
