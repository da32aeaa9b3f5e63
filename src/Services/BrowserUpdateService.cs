/*
 * Runs a background browser version check: Start waits a delay and calls RunAsync, which does
 * nothing unless the configured frequency says a check is due. RunAsync asks VersionChecker about
 * each enabled, installed browser, stores one result per browser key in the shared settings, saves
 * them, and reports the outdated ones. Reporting uses the confirm callback when one is given,
 * otherwise a plain message dialog on the XamlRoot, otherwise nothing. The _isRunning flag keeps a
 * second call from starting while a run is in progress.
 */
using Microsoft.UI.Xaml;
using WebPilot.Models;

namespace WebPilot.Services;

/// <summary>
/// Vérification en arrière-plan des mises à jour des navigateurs, différée après le démarrage de WebPilot.
/// Les résultats sont stockés dans AppSettings (BrowserVersionCheckResults) ; les navigateurs obsolètes
/// sont signalés par une boîte de dialogue.
/// </summary>
public class BrowserUpdateService
{
    /// <summary>
    /// Results and the last check date are written into this object in place before saving, so any
    /// other holder of the same settings sees them.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly SettingsService _settingsService;
    private readonly XamlRoot? _xamlRoot;
    /// <summary>
    /// Receives the title and message; a true answer runs _openSoftwaresCallback.
    /// </summary>
    private readonly Func<string, string, Task<bool>>? _confirmCallback;
    private readonly Action? _openSoftwaresCallback;
    private readonly VersionChecker _versionChecker = new();
    /// <summary>
    /// True only while RunAsync is past its early checks; a call arriving during that time returns
    /// at once without checking.
    /// </summary>
    private bool _isRunning;

    public BrowserUpdateService(
        AppSettings settings,
        SettingsService settingsService,
        XamlRoot? xamlRoot = null,
        Func<string, string, Task<bool>>? confirmCallback = null,
        Action? openSoftwaresCallback = null)
    {
        _settings = settings;
        _settingsService = settingsService;
        _xamlRoot = xamlRoot;
        _confirmCallback = confirmCallback;
        _openSoftwaresCallback = openSoftwaresCallback;
    }

    /// <summary>Démarre la vérification en arrière-plan (différée de 2 min par défaut). Fire & forget.</summary>
    public void Start(TimeSpan? initialDelay = null)
    {
        // The check continues on the caller's (UI) synchronisation context, so the callbacks may
        // touch the window. Exceptions, including those from the delay, are logged inside the task,
        // so the discarded task never carries an unobserved fault.
        _ = RunDelayedAsync();

        async Task RunDelayedAsync()
        {
            try
            {
                // Without an argument the check waits two minutes; TimeSpan.Zero makes it run
                // right away.
                await Task.Delay(initialDelay ?? TimeSpan.FromMinutes(2));
                await RunAsync();
            }
            catch (Exception ex)
            {
                LogService.Exception(ex, "BrowserUpdateService.Start");
            }
        }
    }

    /// <summary>Lance la vérification si elle est due selon la fréquence configurée.</summary>
    public async Task RunAsync()
    {
        if (_isRunning) return;
        if (_settings.BrowserUpdateCheckFrequency == "Never") return;
        // Uses local time, the same clock as the stored last date written below.
        if (!ShouldCheckNow(_settings, DateTime.Now)) return;

        _isRunning = true;
        try
        {
            // Disabled or uninstalled browsers are skipped and keep any earlier stored result
            // unchanged.
            var browsers = _settings.Browsers.Where(b => b.IsEnabled && b.IsInstalled).ToList();
            var outdated = new System.Collections.Generic.List<BrowserVersionCheckResult>();

            foreach (var browser in browsers)
            {
                try
                {
                    var (installed, online, isUpToDate) = await _versionChecker.CheckAsync(browser);
                    var result = new BrowserVersionCheckResult
                    {
                        BrowserKey = browser.Key,
                        BrowserName = browser.Name,
                        InstalledVersion = installed,
                        OnlineVersion = online,
                        IsUpToDate = isUpToDate,
                        CheckedAt = DateTime.Now
                    };
                    // Keyed by browser key, so each run replaces the previous result for that
                    // browser.
                    _settings.BrowserVersionCheckResults[browser.Key] = result;
                    // Only results with both versions known count as outdated; unknown versions
                    // are stored but do not trigger the dialog.
                    if (online is not null && !isUpToDate && installed is not null) outdated.Add(result);
                }
                catch (Exception ex)
                {
                    // A failure replaces the earlier result, dropping its version values, and the
                    // loop continues with the next browser.
                    var result = new BrowserVersionCheckResult
                    {
                        BrowserKey = browser.Key,
                        BrowserName = browser.Name,
                        ErrorMessage = ex.Message,
                        CheckedAt = DateTime.Now
                    };
                    _settings.BrowserVersionCheckResults[browser.Key] = result;
                }
            }

            // The date is updated even when every browser failed, so the next attempt waits a full
            // period.
            _settings.BrowserUpdateCheckLastDate = DateTime.Now;
            // Saving before the dialog keeps the results even if the user never answers it.
            await _settingsService.SaveAsync(_settings);

            if (outdated.Count > 0)
            {
                await ShowOutdatedDialogAsync(outdated);
            }
        }
        finally
        {
            // Reset in finally so an exception from saving does not block later runs.
            _isRunning = false;
        }
    }

    /// <summary>Détermine si la prochaine vérification est due selon la fréquence configurée.</summary>
    internal static bool ShouldCheckNow(AppSettings settings, DateTime now)
    {
        if (settings.BrowserUpdateCheckFrequency == "Never") return false;
        var last = settings.BrowserUpdateCheckLastDate;
        // A check that has never run is due at once, whatever the frequency.
        if (last is null) return true;

        // Example: last check at 23:50 and now 00:10 the next day makes Daily due after twenty
        // minutes, while Weekly needs seven full days elapsed; an unrecognised value returns
        // false, so no check runs.
        return settings.BrowserUpdateCheckFrequency switch
        {
            "Daily" => last.Value.Date < now.Date,
            "Weekly" => (now - last.Value).TotalDays >= 7.0,
            "Monthly" => (now - last.Value).TotalDays >= 30.0,
            _ => false
        };
    }

    private async Task ShowOutdatedDialogAsync(System.Collections.Generic.List<BrowserVersionCheckResult> outdated)
    {
        try
        {
            // A missing version is shown as "?".
            var lines = outdated.Select(o => $"• {o.BrowserName} : {o.InstalledVersion ?? "?"} -> {o.OnlineVersion ?? "?"}");
            var nl = Environment.NewLine;
            var message = $"Les navigateurs suivants ne sont pas à jour :{nl}{nl}{string.Join(nl, lines)}{nl}{nl}Voulez-vous ouvrir la page Logiciels pour les mettre à jour ?";

            // The callback takes priority; the XamlRoot dialog only informs and offers no way to
            // open the Logiciels page.
            if (_confirmCallback is not null)
            {
                var ok = await _confirmCallback("Navigateurs obsolètes", message);
                if (ok) _openSoftwaresCallback?.Invoke();
            }
            else if (_xamlRoot is not null)
            {
                await DialogService.ShowMessageAsync(_xamlRoot, "Navigateurs obsolètes", message, "OK");
            }
        }
        catch (Exception ex)
        {
            // Dialog errors are logged, not rethrown, so RunAsync still finishes normally.
            LogService.Exception(ex, "BrowserUpdateService.ShowOutdatedDialogAsync");
        }
    }
}
