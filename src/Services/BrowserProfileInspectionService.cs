/*
 * Reads and edits the homepage and extension settings inside one browser profile folder, picking a
 * file format from the browser key. Chromium-style profiles keep both in a JSON Preferences file,
 * while Firefox-style profiles keep the homepage as a user_pref line in prefs.js and the add-on
 * list in extensions.json. The public readers branch on IsFirefoxBased and return null, a fallback
 * label or an empty list when a file is missing or fails to parse. The writers that edit a profile
 * file first call EnsureBrowserNotRunning, then copy the file to a .bak sibling before rewriting
 * it. Extension lists are flagged by matching names against keywords taken from a local text file
 * or the built-in defaults.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using WebPilot.Models;

namespace WebPilot.Services;

/// <summary>
/// Lit et modifie la page d'accueil et les extensions des profils de navigateurs (Chromium et Firefox).
/// Toute modification exige que le navigateur soit fermé et crée une sauvegarde .bak du fichier modifié.
/// La (dés)activation directe d'extensions n'est prise en charge que pour les navigateurs Chromium.
/// </summary>
public static class BrowserProfileInspectionService
{
    /// <summary>
    /// Keys are matched case-insensitively, and any key outside this set, including an unknown one,
    /// takes the Chromium path everywhere in this class.
    /// </summary>
    private static readonly HashSet<string> FirefoxBasedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "Firefox",
        "Waterfox",
        "LibreWolf",
        "Floorp",
        "ZenBrowser"
    };

    /// <summary>Retourne si la clé de navigateur est basée sur Firefox.</summary>
    public static bool IsFirefoxBased(string browserKey) => FirefoxBasedKeys.Contains(browserKey);

    /// <summary>
    /// Fallback list used when the local keyword file is absent, unreadable or has no usable lines;
    /// each entry is matched as a case-insensitive substring of an extension name.
    /// </summary>
    private static readonly string[] DefaultDiscouragedKeywords =
    {
        "vpn gratuit",
        "free vpn",
        "coupon",
        "cashback",
        "toolbar",
        "speed test",
        "driver update",
        "pdf gratuit",
        "convertisseur pdf gratuit",
        "video downloader"
    };

    /// <summary>
    /// The path is rebuilt on each access and read on every ReadExtensions call, so edits to the
    /// file take effect on the next listing without a restart.
    /// </summary>
    private static string DiscouragedKeywordsFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "milano", "webpilot", "discouraged-extensions.txt");

    /// <summary>
    /// Mots-clés des extensions signalées comme douteuses — chargés depuis
    /// %LocalAppData%\en2clic\webpilot\discouraged-extensions.txt s'il existe, sinon liste par défaut.
    /// </summary>
    public static IReadOnlyList<string> GetDiscouragedKeywords()
    {
        try
        {
            if (File.Exists(DiscouragedKeywordsFilePath))
            {
                // Lines are trimmed before filtering, so an indented "#" line still counts as a
                // comment and whitespace-only lines are dropped.
                var fromFile = File.ReadAllLines(DiscouragedKeywordsFilePath)
                    .Select(l => l.Trim())
                    .Where(l => l.Length > 0 && !l.StartsWith('#'))
                    .ToList();
                // A file holding only comments or blanks falls through to the defaults rather than
                // turning flagging off.
                if (fromFile.Count > 0) return fromFile;
            }
        }
        catch (Exception ex)
        {
            // Read errors are logged and swallowed so that flagging still runs with the default
            // list.
            LogService.Exception(ex, "BrowserProfileInspectionService.GetDiscouragedKeywords");
        }
        return DefaultDiscouragedKeywords;
    }

    /// <summary>Vérifie si le navigateur est actuellement en cours d'exécution (toute instance confondue).</summary>
    public static bool IsBrowserRunning(BrowserSettings browser)
    {
        try
        {
            // An executable name such as "browser.exe" becomes "browser", the form
            // GetProcessesByName expects; a blank name returns false, which lets writes go ahead.
            var processName = Path.GetFileNameWithoutExtension(browser.ExecutableName);
            if (string.IsNullOrWhiteSpace(processName)) return false;
            // Any process with that name counts, so another profile of the same browser being open
            // also blocks writes to this profile.
            return Process.GetProcessesByName(processName).Length > 0;
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "BrowserProfileInspectionService.IsBrowserRunning");
            return true; // en cas de doute, on bloque l'écriture par sécurité
        }
    }

    /// <summary>
    /// File locations inside a profile folder: Preferences for Chromium, prefs.js and
    /// extensions.json for Firefox-based profiles.
    /// </summary>
    private static string PreferencesPath(string profileFullPath) => Path.Combine(profileFullPath, "Preferences");
    private static string PrefsJsPath(string profileFullPath) => Path.Combine(profileFullPath, "prefs.js");
    private static string ExtensionsJsonPath(string profileFullPath) => Path.Combine(profileFullPath, "extensions.json");

    // -------------------------------------------------------------------------
    // Page d'accueil
    // -------------------------------------------------------------------------

    /// <summary>Retourne la page d'accueil configurée dans le profil, ou null si le fichier est illisible.</summary>
    public static string? ReadHomepage(string browserKey, string profileFullPath)
    {
        // Only the Chromium branch can return null (missing or unparseable file); the Firefox
        // branch always falls back to the default label.
        return IsFirefoxBased(browserKey)
            ? ReadFirefoxHomepage(profileFullPath)
            : ReadChromiumHomepage(profileFullPath);
    }

    /// <summary>Restaure la page d'accueil par défaut (nouvel onglet). Navigateur fermé requis.</summary>
    public static void RestoreDefaultHomepage(BrowserSettings browser, string profileFullPath)
    {
        // The check runs before the branch, so both formats throw InvalidOperationException while
        // the browser is open.
        EnsureBrowserNotRunning(browser);

        if (IsFirefoxBased(browser.Key))
        {
            RestoreFirefoxHomepage(profileFullPath);
            return;
        }

        RestoreChromiumHomepage(profileFullPath);
    }

    /// <summary>
    /// The result is display text rather than a single URL: the comma-joined startup pages, the
    /// custom homepage, or the default label.
    /// </summary>
    private static string? ReadChromiumHomepage(string profileFullPath)
    {
        var preferencesPath = PreferencesPath(profileFullPath);
        if (!File.Exists(preferencesPath)) return null;

        var root = ParseJsonFile(preferencesPath);
        if (root is null) return null;

        // Les pages de démarrage (startup_urls) sont prioritaires sur la page d'accueil.
        var startupUrls = root["session"]?["startup_urls"]?.AsArray();
        if (startupUrls is not null && startupUrls.Count > 0)
        {
            return string.Join(", ", startupUrls.Select(u => u?.GetValue<string>() ?? string.Empty));
        }

        var homepage       = root["homepage"]?.GetValue<string>();
        // A missing flag counts as true, so a stored homepage value is shown only when
        // homepage_is_newtabpage is explicitly false.
        var useNewTabPage  = root["homepage_is_newtabpage"]?.GetValue<bool>() ?? true;

        if (!useNewTabPage && !string.IsNullOrWhiteSpace(homepage)) return homepage;
        return "Nouvel onglet (par défaut)";
    }

    private static void RestoreChromiumHomepage(string profileFullPath)
    {
        var preferencesPath = PreferencesPath(profileFullPath);
        // A missing or unparseable file leaves the profile untouched and reports nothing to the
        // caller.
        if (!File.Exists(preferencesPath)) return;

        var root = ParseJsonFile(preferencesPath);
        if (root is null) return;

        // Assigning null keeps the "homepage" key in the file with a JSON null value instead of
        // removing it.
        root["homepage"] = null;
        root["homepage_is_newtabpage"] = true;

        // Startup settings are reset only when a session object already exists; none is created
        // otherwise.
        if (root["session"] is JsonObject session)
        {
            session["startup_urls"] = new JsonArray();
            session["restore_on_startup"] = 1;
        }

        // The whole file is rewritten from the parsed tree without indentation, so formatting of
        // the original is not kept.
        BackupAndWrite(preferencesPath, root.ToJsonString());
    }

    private static string ReadFirefoxHomepage(string profileFullPath)
    {
        // Valeur null = clé absente de prefs.js → page d'accueil par défaut
        return ReadPrefsJsValue(profileFullPath, "browser.startup.homepage")
               ?? "Nouvel onglet (par défaut)";
    }

    private static void RestoreFirefoxHomepage(string profileFullPath)
    {
        // Removing the line, rather than writing a value, leaves the browser on its own default;
        // when no line matches, nothing is written and no backup is made.
        RemovePrefsJsLine(profileFullPath, "browser.startup.homepage");
    }

    // -------------------------------------------------------------------------
    // Extensions
    // -------------------------------------------------------------------------

    /// <summary>Liste les extensions du profil + signale les extensions douteuses.</summary>
    public static List<BrowserExtensionInfo> ReadExtensions(string browserKey, string profileFullPath)
    {
        // Both readers return an empty list when their file is missing or unreadable, so flagging
        // and sorting then have nothing to do.
        var extensions = IsFirefoxBased(browserKey)
            ? ReadFirefoxExtensions(profileFullPath)
            : ReadChromiumExtensions(profileFullPath);

        var discouragedKeywords = GetDiscouragedKeywords();
        foreach (var ext in extensions)
        {
            // The first keyword in list order wins, so FlagReason names a single keyword even when
            // several match; with the defaults, "Free VPN Coupon" is flagged for "free vpn".
            var matched = discouragedKeywords.FirstOrDefault(k => ext.Name.Contains(k, StringComparison.OrdinalIgnoreCase));
            if (matched is not null)
            {
                ext.IsFlagged = true;
                ext.FlagReason = "Nom correspondant au mot-clé « " + matched + " » (liste locale personnalisable)";
            }
        }

        // Sorting happens after flagging and is case-insensitive by name, so the output order does
        // not depend on the order in the profile file.
        return extensions.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Active ou désactive une extension Chromium directement via le fichier Preferences.</summary>
    public static void SetExtensionEnabled(BrowserSettings browser, string profileFullPath, string extensionId, bool enabled)
    {
        // Firefox-based keys are rejected before the running check, so the call fails with
        // NotSupportedException even while the browser is open.
        if (IsFirefoxBased(browser.Key))
        {
            throw new NotSupportedException("La (dés)activation directe d'extensions n'est pas prise en charge pour les navigateurs Firefox — utilisez about:addons dans le navigateur.");
        }

        EnsureBrowserNotRunning(browser);

        var preferencesPath = PreferencesPath(profileFullPath);
        // Unlike the readers, a missing file is an error here: ParseJsonFile logs the read failure
        // and returns null, which becomes InvalidOperationException.
        var root = ParseJsonFile(preferencesPath) ?? throw new InvalidOperationException("Fichier Preferences introuvable ou illisible.");

        var settings = root["extensions"]?["settings"] as JsonObject;
        // extensionId must match an existing key under extensions.settings; unknown ids throw
        // rather than creating an entry.
        if (settings?[extensionId] is not JsonObject entry)
        {
            throw new InvalidOperationException("Extension introuvable dans les préférences du profil.");
        }

        // Chromium enregistre l'état dans 'state' (1 = Enabled, 0 = Disabled)
        entry["state"] = enabled ? 1 : 0;
        // Only the state value changes, but the whole Preferences file is reserialised and
        // rewritten after a backup.
        BackupAndWrite(preferencesPath, root.ToJsonString());
    }

    /// <summary>Ouvre la page de gestion d'extensions du navigateur directement sur CE profil.</summary>
    public static void OpenExtensionManager(BrowserSettings browser, string profileFullPath)
    {
        // Uses the same closed-browser check as the writers, so this throws
        // InvalidOperationException while any instance runs.
        EnsureBrowserNotRunning(browser);

        var installPath = browser.ResolveInstallPath();
        if (string.IsNullOrWhiteSpace(installPath))
        {
            throw new FileNotFoundException($"Le navigateur {browser.Name} n'est pas installé ou son chemin n'est pas configuré.");
        }

        // The executable is expected directly inside the install folder; a missing file throws
        // before anything is launched.
        var executablePath = Path.Combine(installPath, browser.ExecutableName);
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException($"Exécutable introuvable : {executablePath}");
        }

        // A trailing separator would escape the closing quote of "C:\p\".
        profileFullPath = Path.TrimEndingDirectorySeparator(profileFullPath);
        string args;
        // Example: "C:\U\Data\Profile 1" gives --user-data-dir="C:\U\Data"
        // --profile-directory="Profile 1" for Chromium, or -profile "C:\U\Data\Profile 1" for
        // Firefox.
        if (IsFirefoxBased(browser.Key))
        {
            args = $"-profile \"{profileFullPath}\" -url about:addons";
        }
        else
        {
            // The profile folder lives inside the browser's user-data folder, which Chromium takes
            // with the profile's folder name.
            args = $"--user-data-dir=\"{Path.GetDirectoryName(profileFullPath)}\" --profile-directory=\"{Path.GetFileName(profileFullPath)}\" chrome://extensions/";
        }

        // UseShellExecute is false, so the executable is started directly with these arguments;
        // the Process handle is disposed at once while the browser keeps running.
        Process.Start(new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = args,
            UseShellExecute = false
        })?.Dispose();
    }

    private static List<BrowserExtensionInfo> ReadChromiumExtensions(string profileFullPath)
    {
        var result = new List<BrowserExtensionInfo>();
        var preferencesPath = PreferencesPath(profileFullPath);
        if (!File.Exists(preferencesPath)) return result;

        var root = ParseJsonFile(preferencesPath);
        if (root is null) return result;

        var settings = root["extensions"]?["settings"] as JsonObject;
        if (settings is null) return result;

        foreach (var (id, node) in settings)
        {
            if (node is not JsonObject entry) continue;

            var manifest = entry["manifest"] as JsonObject;
            var name = manifest?["name"]?.GetValue<string>();
            // Names starting with "__MSG_" are placeholders resolved from locale files this code
            // does not read, so the extension id is shown instead.
            if (string.IsNullOrWhiteSpace(name) || name.StartsWith("__MSG_"))
            {
                name = id; // nom localisé non résolu
            }

            // A missing state counts as enabled, and any nonzero value is reported as enabled.
            var state = entry["state"]?.GetValue<int>() ?? 1;
            // The theme key is checked before app, so a manifest carrying both is reported as a
            // theme.
            var type = manifest?["theme"] is not null ? "Thème"
                : manifest?["app"] is not null ? "Application"
                : "Extension";

            result.Add(new BrowserExtensionInfo
            {
                Id = id,
                Name = name,
                Version = manifest?["version"]?.GetValue<string>() ?? string.Empty,
                Enabled = state != 0,
                Category = type,
                CanToggle = true,
                CanManageExternally = false
            });
        }

        return result;
    }

    private static List<BrowserExtensionInfo> ReadFirefoxExtensions(string profileFullPath)
    {
        var result = new List<BrowserExtensionInfo>();
        var extensionsJsonPath = ExtensionsJsonPath(profileFullPath);
        if (!File.Exists(extensionsJsonPath)) return result;

        var root = ParseJsonFile(extensionsJsonPath);
        if (root is null) return result;

        var addons = root["addons"] as JsonArray;
        if (addons is null) return result;

        foreach (var node in addons)
        {
            if (node is not JsonObject entry) continue;

            // A missing id becomes an empty string, and the name then falls back to that id.
            var id = entry["id"]?.GetValue<string>() ?? string.Empty;
            var name = entry["defaultLocale"]?["name"]?.GetValue<string>() ?? id;
            // A missing active flag counts as disabled, the opposite of the Chromium default.
            var active = entry["active"]?.GetValue<bool>() ?? false;
            var type = entry["type"]?.GetValue<string>() ?? "extension";
            var location = entry["location"]?.GetValue<string>() ?? string.Empty;

            string category;
            // Checks run in order, so a theme wins over the search-engine id suffix, which wins
            // over the built-in locations.
            if (string.Equals(type, "theme", StringComparison.OrdinalIgnoreCase))
            {
                category = "Thème";
            }
            else if (id.EndsWith("@search.mozilla.org", StringComparison.OrdinalIgnoreCase))
            {
                category = "Moteur de recherche";
            }
            else if (location == "app-builtin" || location == "app-system-defaults")
            {
                category = "Composant système";
            }
            else
            {
                category = "Extension";
            }

            // CanToggle is false to match the NotSupportedException in SetExtensionEnabled; these
            // entries are managed through OpenExtensionManager instead.
            result.Add(new BrowserExtensionInfo
            {
                Id = id,
                Name = name,
                Version = entry["version"]?.GetValue<string>() ?? string.Empty,
                Enabled = active,
                Category = category,
                CanToggle = false,
                CanManageExternally = true
            });
        }

        return result;
    }

    // -------------------------------------------------------------------------
    // Utilitaires communs
    // -------------------------------------------------------------------------

    private static void EnsureBrowserNotRunning(BrowserSettings browser)
    {
        if (IsBrowserRunning(browser))
        {
            throw new InvalidOperationException($"{browser.Name} est actuellement ouvert. Fermez complètement le navigateur avant de modifier ses réglages, pour éviter que vos changements ne soient écrasés ou que le profil soit corrompu.");
        }
    }

    /// <summary>
    /// Any read or parse error is logged and yields null, and a file holding the JSON literal null
    /// also yields null; callers treat all three cases alike.
    /// </summary>
    private static JsonNode? ParseJsonFile(string path)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "BrowserProfileInspectionService.ParseJsonFile(" + path + ")");
            return null;
        }
    }

    /// <summary>
    /// A failed backup is logged but does not stop the write; the .bak file is overwritten each
    /// time, so it holds only the previous version.
    /// </summary>
    private static void BackupAndWrite(string path, string content)
    {
        try
        {
            // Sauvegarde simple : <fichier>.bak
            File.Copy(path, path + ".bak", overwrite: true);
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "BrowserProfileInspectionService.BackupAndWrite (backup) (" + path + ")");
        }

        // Write errors are not caught here and reach the public caller.
        File.WriteAllText(path, content);
    }

    private static string? ReadPrefsJsValue(string profileFullPath, string key)
    {
        var path = PrefsJsPath(profileFullPath);
        if (!File.Exists(path)) return null;

        try
        {
            foreach (var line in File.ReadLines(path))
            {
                var match = Regex.Match(line, "user_pref\\(\\s*\"" + Regex.Escape(key) + "\"\\s*,\\s*\"(.*)\"\\s*\\)\\s*;");
                if (match.Success)
                {
                    // The first matching line wins; later lines for the same key are ignored.
                    return match.Groups[1].Value;
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "BrowserProfileInspectionService.ReadPrefsJsValue(" + path + ")");
        }
        return null;
    }

    private static void RemovePrefsJsLine(string profileFullPath, string key)
    {
        var path = PrefsJsPath(profileFullPath);
        if (!File.Exists(path)) return;

        // Read errors are not caught here and propagate to the caller of RestoreDefaultHomepage.
        var lines = File.ReadAllLines(path);
        // The pattern stops at the comma, so a line with any value type is removed, and every
        // matching line is dropped, not just the first.
        var pattern = "user_pref\\(\\s*\"" + Regex.Escape(key) + "\"\\s*,";
        var filtered = lines.Where(l => !Regex.IsMatch(l, pattern)).ToArray();
        // When nothing matched, no backup is made and the file is left untouched.
        if (filtered.Length == lines.Length) return; // rien trouvé

        try { File.Copy(path, path + ".bak", overwrite: true); }
        catch (Exception ex) { LogService.Exception(ex, "BrowserProfileInspectionService.RemovePrefsJsLine (backup) (" + path + ")"); }

        // The backup attempt comes first, and the file is rewritten only after it, even when the
        // backup failed.
        File.WriteAllLines(path, filtered);
    }
}
