/*
 * Starts a browser for a profile by looking up that browser's settings by key, with Firefox's
 * settings as the fallback. It then checks that the browser is enabled and that its install
 * directory and executable exist before it builds the command line. The arguments are either the
 * private-mode flag alone or an argument template with the quoted profile path substituted,
 * followed by an optional private flag. Each failure raises InvalidOperationException with a
 * French message.
 */
using System.Diagnostics;
using WebPilot.Models;

namespace WebPilot.Services;

public static class BrowserLauncher
{
    public static void Launch(Profile profile, AppSettings settings)
    {
        // A disabled match is not skipped in favour of Firefox; it throws below instead.
        var browserSettings = FindBrowserSettings(settings, profile.BrowserKey)
            ?? FindBrowserSettings(settings, "Firefox")
            ?? throw new InvalidOperationException(
                $"Aucun navigateur configuré pour le profil '{profile.Name}' et Firefox n'est pas disponible en secours.");

        if (!browserSettings.IsEnabled)
        {
            throw new InvalidOperationException(
                $"Le navigateur {browserSettings.Name} n'est pas activé dans les paramètres.");
        }

        var browser = Browser.FromSettings(browserSettings);
        var installPath = browserSettings.ResolveInstallPath();

        if (string.IsNullOrWhiteSpace(installPath))
        {
            throw new InvalidOperationException(
                $"Le répertoire d'installation de {browserSettings.Name} est introuvable. Vérifiez le chemin dans les paramètres.");
        }

        var executable = Path.Combine(installPath, browserSettings.ExecutableName);
        if (!File.Exists(executable))
            throw new InvalidOperationException($"Exécutable introuvable : {executable}");

        // With no profile path and private mode on, only the flag is passed, so a key with no
        // known flag starts the browser with no arguments at all. In every other case
        // ResolveProfilePath runs, and it throws if the path is empty.
        var arguments = string.IsNullOrEmpty(profile.ProfilePath) && profile.LaunchPrivate
            ? BrowserPrivateModeService.GetFlag(browserSettings.Key)
            : BuildArguments(browserSettings.Arguments, ResolveProfilePath(profile, browser), profile.LaunchPrivate, browserSettings.Key);

        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            Arguments = arguments,
            UseShellExecute = false
        };

        // The browser keeps running; only this process's handle on it is released.
        Process.Start(startInfo)?.Dispose();
    }

    /// <summary>
    /// Built-in browsers are searched before custom ones, so a custom entry whose key matches a
    /// built-in one, ignoring case, is never returned.
    /// </summary>
    private static BrowserSettings? FindBrowserSettings(AppSettings settings, string key)
    {
        return settings.Browsers.FirstOrDefault(b => b.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? settings.CustomBrowsers.FirstOrDefault(b => b.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    private static string BuildArguments(
        string template,
        string profilePath,
        bool launchPrivate,
        string browserKey)
    {
        // A trailing separator would escape the closing quote of "C:\p\".
        profilePath = Path.TrimEndingDirectorySeparator(profilePath);
        // An empty template yields just the quoted path, for example "C:\p" followed by any
        // private flag.
        if (string.IsNullOrWhiteSpace(template))
            return $"\"{profilePath}\"" + PrivateArgument(launchPrivate, browserKey);

        string withProfile;
        // Every '$' is replaced. For example, template "-profile $ -no-remote" with path C:\p\
        // gives -profile "C:\p" -no-remote. Without a '$', the quoted path is appended after a
        // space.
        if (template.Contains('$'))
        {
            withProfile = template.Replace("$", $"\"{profilePath}\"");
        }
        else
        {
            withProfile = $"{template} \"{profilePath}\"";
        }

        return withProfile + PrivateArgument(launchPrivate, browserKey);
    }

    private static string PrivateArgument(bool launchPrivate, string browserKey)
    {
        if (!launchPrivate)
            return string.Empty;

        // A key with no known flag returns nothing, so private mode is dropped for that browser.
        var flag = BrowserPrivateModeService.GetFlag(browserKey);
        if (!string.IsNullOrEmpty(flag))
            return $" {flag}";

        return string.Empty;
    }

    private static string ResolveProfilePath(Profile profile, Browser browser)
    {
        if (string.IsNullOrEmpty(profile.ProfilePath))
        {
            if (profile.LaunchPrivate)
                return string.Empty;
            throw new InvalidOperationException(
                $"Le profil '{profile.Name}' n'a pas de dossier de profil défini. Définissez un chemin de profil ou activez la navigation privée.");
        }

        // A relative profile path is resolved under the browser's profiles folder; a rooted path
        // is used unchanged.
        return Path.IsPathRooted(profile.ProfilePath)
            ? profile.ProfilePath
            : Path.Combine(browser.ProfilesFolder, profile.ProfilePath);
    }
}
