using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using WebPilot.Models;
using System;
using System.Collections.Generic;

namespace WebPilot.Services;

public static class ShortcutService
{
    /// <summary>Chemin du Bureau par défaut (résolu dynamiquement pour respecter OneDrive et les redirections).</summary>
    public static string DesktopPath => Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

    /// <summary>
    /// Crée un raccourci sur le bureau. Si <paramref name="browserExe"/> est null ou vide, crée un .url simple.
    /// Sinon, crée un .lnk natif (binaire) via WScript.Shell.
    /// </summary>
    public static string CreateDesktopShortcut(
        string name,
        string url,
        string iconPath,
        string? browserExe = null,
        string? browserArgsTemplate = null,
        string? profilePath = null,
        string? fileName = null,
        string? targetDirectory = null,
        bool launchPrivate = false,
        string? browserKey = null)
    {
        // The explicit fileName takes priority over the display name for the file name. The
        // display name is still used for Description.
        var safeName = GetSafeFileName(fileName ?? name);
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "Raccourci";
        }

        // Dossier de destination : custom si demandé, sinon Bureau
        var destFolder = !string.IsNullOrWhiteSpace(targetDirectory) && Directory.Exists(targetDirectory)
            ? targetDirectory
            : DesktopPath;

        // Pas de navigateur (ou exe vide) → .url simple
        if (string.IsNullOrWhiteSpace(browserExe))
        {
            var uniqueUrl = GetUniqueDesktopFileName(safeName, destFolder, ".url");
            var urlPath = Path.Combine(destFolder, $"{uniqueUrl}.url");
            WriteInternetShortcut(urlPath, url, iconPath);
            return urlPath;
        }

        // Lien vers le navigateur → .lnk natif
        var unique = GetUniqueDesktopFileName(safeName, destFolder, ".lnk");
        var shortcutPath = Path.Combine(destFolder, $"{unique}.lnk");

        CreateShortcut(shortcutPath, lnk =>
        {
            lnk.TargetPath = browserExe;
            // private prend le pas sur le template général
            lnk.Arguments = launchPrivate
                ? (BrowserPrivateModeService.GetFlag(browserKey ?? string.Empty) + " \"" + url + "\"").TrimStart()
                : BuildArguments(browserArgsTemplate, profilePath, url);
            // The browser is started from its own install folder, so relative paths it resolves
            // stay valid.
            lnk.WorkingDirectory = Path.GetDirectoryName(browserExe) ?? string.Empty;
            lnk.Description = name;
            // ",0" selects the first icon in the file. An empty location lets the shell fall back
            // to the target's own icon.
            lnk.IconLocation = File.Exists(iconPath) ? iconPath + ",0" : string.Empty;
        });

        return shortcutPath;
    }

    /// <summary>
    /// Écrit un fichier .url standard (Windows INI).
    /// </summary>
    private static void WriteInternetShortcut(string path, string url, string iconPath)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[InternetShortcut]");
        sb.AppendLine($"URL={url}");
        if (File.Exists(iconPath))
        {
            sb.AppendLine($"IconFile={iconPath}");
            sb.AppendLine("IconIndex=0");
        }
        // The file is written as UTF-8 without a BOM and overwrites any existing file at the path.
        File.WriteAllText(path, sb.ToString());
    }

    /// <summary>
    /// Liste les raccourcis (.lnk et .url) du dossier <paramref name="folder"/>.
    /// Si <paramref name="folder"/> est null ou inexistant, scanne le Bureau utilisateur.
    /// </summary>
    public static List<DesktopShortcutInfo> GetDesktopShortcuts(string? folder = null)
    {
        // An empty or missing folder falls back to the Desktop. The check below still covers a
        // Desktop folder that does not exist.
        folder = !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder) ? folder : DesktopPath;

        var results = new List<DesktopShortcutInfo>();
        if (!Directory.Exists(folder))
        {
            return results;
        }

        // Only the top level of the folder is scanned. All .lnk files come first, then all .url
        // files.
        var files = Directory.EnumerateFiles(folder, "*.lnk")
            .Concat(Directory.EnumerateFiles(folder, "*.url"));

        foreach (var path in files)
        {
            try
            {
                if (path.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
                {
                    var (target, icon) = ReadInternetShortcut(path);
                    results.Add(new DesktopShortcutInfo
                    {
                        Name = Path.GetFileNameWithoutExtension(path),
                        FullPath = path,
                        TargetPath = target,
                        Arguments = null,
                        IconLocation = icon,
                        Description = null
                    });
                    continue;
                }

                var (targetPath, arguments, iconLocation, description) = ReadShortcut<(string targetPath, string arguments, string iconLocation, string description)>(path, lnk =>
                {
                    var tp = (string)lnk.TargetPath;
                    var args = (string)lnk.Arguments;
                    var icon = (string)lnk.IconLocation;
                    var desc = (string)lnk.Description;
                    return (tp, args, icon, desc);
                });

                results.Add(new DesktopShortcutInfo
                {
                    Name = Path.GetFileNameWithoutExtension(path),
                    FullPath = path,
                    TargetPath = targetPath,
                    Arguments = arguments,
                    IconLocation = iconLocation,
                    Description = description
                });
            }
            catch
            {
            }
        }

        return results;
    }

    /// <summary>
    /// Lit un raccourci .url : retourne (URL, IconLocation).
    /// </summary>
    private static (string url, string? iconLocation) ReadInternetShortcut(string path)
    {
        string? url = null;
        string? iconFile = null;
        string? iconIndex = null;

        foreach (var line in File.ReadLines(path))
        {
            if (line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
            {
                // If a key appears more than once, the last occurrence wins.
                url = line["URL=".Length..].Trim();
            }
            else if (line.StartsWith("IconFile=", StringComparison.OrdinalIgnoreCase))
            {
                iconFile = line["IconFile=".Length..].Trim();
            }
            else if (line.StartsWith("IconIndex=", StringComparison.OrdinalIgnoreCase))
            {
                iconIndex = line["IconIndex=".Length..].Trim();
            }
        }

        // The icon is reported in the same "file,index" form as a .lnk IconLocation, with the
        // index defaulting to 0.
        var icon = string.IsNullOrWhiteSpace(iconFile) ? null : $"{iconFile},{iconIndex ?? "0"}";
        // If the file has no URL= line, the url returned is null despite the non-null type.
        return (url!, icon);
    }

    public static void DeleteShortcut(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Met à jour l'URL et/ou le nom d'un raccourci existant.
    /// - Si le nom change → renomme le fichier dans son dossier.
    /// - Si l'exe du navigateur est présent → réécrit le .lnk (Arguments).
    /// - Sinon (URL pure) → réécrit le .url.
    /// </summary>
    public static void UpdateDesktopShortcut(DesktopShortcutInfo shortcut, string newName, string newUrl)
    {
        ExtractUrlFromShortcut(shortcut);

        var currentTarget = (shortcut.TargetPath ?? string.Empty).Trim().Trim('"');
        var hasBrowserExe = !string.IsNullOrWhiteSpace(currentTarget)
            && currentTarget.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

        // Détermine si le nom a changé (via Description qui contient le nom original)
        var currentName = string.IsNullOrWhiteSpace(shortcut.Description) ? shortcut.Name : shortcut.Description;
        var nameChanged = !newName.Equals(currentName, StringComparison.OrdinalIgnoreCase);

        // Chemin de destination
        var folder = Path.GetDirectoryName(shortcut.FullPath) ?? DesktopPath;
        var ext = hasBrowserExe ? ".lnk" : ".url";
        // A new path is also chosen when the extension no longer matches the shortcut kind. In
        // that case the file is rewritten under the other extension and the old one is deleted
        // below.
        var newFileName = nameChanged || !shortcut.FullPath.EndsWith(ext, StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(folder, $"{GetUniqueDesktopFileName(newName, folder, ext)}{ext}")
            : shortcut.FullPath;

        if (hasBrowserExe)
        {
            (var existingTarget, var arguments, var workingDirectory, var iconLocation) = ReadShortcut<(string, string, string, string)>(shortcut.FullPath, lnk =>
            {
                var tp = (string)lnk.TargetPath;
                var args = (string)lnk.Arguments;
                var wd = (string)lnk.WorkingDirectory;
                var icon = (string)lnk.IconLocation;
                return (tp, args, wd, icon);
            });

            CreateShortcut(newFileName, lnk =>
            {
                lnk.TargetPath = existingTarget!;
                lnk.Arguments = ReplaceUrlInArguments(arguments!, newUrl);
                lnk.WorkingDirectory = workingDirectory!;
                lnk.Description = newName;
                lnk.IconLocation = iconLocation!;
            });
        }
        else
        {
            var icon = shortcut.IconLocation ?? string.Empty;
            // IconLocation has the form "file,index". Only the file part is kept, because
            // WriteInternetShortcut always writes IconIndex=0. For example, "C:\i.ico,0" gives
            // "C:\i.ico". With no comma the icon is dropped.
            var lastComma = icon.LastIndexOf(',');
            var iconFile = lastComma > 0 ? icon[..lastComma] : string.Empty;

            WriteInternetShortcut(newFileName, newUrl, iconFile);
        }

        // The old file is deleted only after the new one has been written, so a failed write
        // leaves the original shortcut in place.
        if (!newFileName.Equals(shortcut.FullPath, StringComparison.OrdinalIgnoreCase))
        {
            DeleteShortcut(shortcut.FullPath);
        }
    }

    /// <summary>
    /// Profils du dossier ProfilesFolder d'un navigateur, chacun avec le nombre de raccourcis du
    /// Bureau qui le lancent. Le nom affiché suit la règle de Firefox : "abc.default-release"
    /// donne "default-release".
    /// </summary>
    public static List<(string displayName, string profilePath, int shortcutCount)> ListBrowserProfilesWithShortcutCount(BrowserSettings browser)
    {
        var profiles = new List<(string displayName, string profilePath, int shortcutCount)>();
        if (string.IsNullOrWhiteSpace(browser.ProfilesFolder) || !Directory.Exists(browser.ProfilesFolder))
        {
            return profiles;
        }

        var shortcuts = GetDesktopShortcuts();
        foreach (var dir in Directory.GetDirectories(browser.ProfilesFolder))
        {
            var dirName = Path.GetFileName(dir);
            var displayName = dirName.Contains('.') ? dirName[(dirName.IndexOf('.') + 1)..] : dirName;
            profiles.Add((displayName, dir, shortcuts.Count(s => LaunchesProfile(s, dir))));
        }
        return profiles;
    }

    /// <summary>Vrai quand les arguments du raccourci contiennent le chemin du profil.</summary>
    public static bool LaunchesProfile(DesktopShortcutInfo shortcut, string profilePath)
    {
        return !string.IsNullOrWhiteSpace(shortcut.Arguments)
            && shortcut.Arguments.Contains(profilePath.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Supprime les raccourcis donnés et, si <paramref name="deleteIcons"/>, les icônes que
    /// WebPilot avait générées pour eux dans ShortcutIconService.OutputFolder.
    /// </summary>
    public static Task Remove(List<ShortcutItem> items, bool deleteIcons)
    {
        return Task.Run(() =>
        {
            foreach (var item in items)
            {
                DeleteShortcut(item.Shortcut.FullPath);
                var icon = item.Shortcut.IconLocation ?? string.Empty;
                var lastComma = icon.LastIndexOf(',');
                var iconFile = lastComma > 0 ? icon[..lastComma] : icon;
                if (deleteIcons && !string.IsNullOrWhiteSpace(iconFile)
                    && Path.GetFullPath(iconFile).StartsWith(ShortcutIconService.OutputFolder, StringComparison.OrdinalIgnoreCase))
                {
                    DeleteShortcut(iconFile);
                }
            }
        });
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    public static string? ExtractUrlFromShortcut(DesktopShortcutInfo shortcut)
    {
        if (!string.IsNullOrWhiteSpace(shortcut.TargetPath))
        {
            var target = shortcut.TargetPath.Trim().Trim('"');
            if (target.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                return target;
            }
        }

        if (!string.IsNullOrWhiteSpace(shortcut.Arguments))
        {
            var args = shortcut.Arguments;
            // The last pair of double quotes is tried first, matching the quoted URL written at
            // the end of the arguments. If that fails, the last space-separated token is used.
            var lastQuote = args.TrimEnd().LastIndexOf('"');
            if (lastQuote > 0)
            {
                var prevQuote = args.LastIndexOf('"', lastQuote - 1);
                if (prevQuote >= 0 && lastQuote > prevQuote)
                {
                    var candidate = args[(prevQuote + 1)..lastQuote];
                    if (candidate.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }
            }

            var lastToken = args.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim('"');
            if (lastToken is not null && lastToken.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                return lastToken;
            }
        }

        // An empty string, not null, means that no URL was found.
        return string.Empty;
    }

    // -------------------------------------------------------------------------
    // Helpers COM late-binding (via dynamic)
    // -------------------------------------------------------------------------

    /// <summary>
    /// Crée un raccourci .lnk via le moteur COM WScript.Shell (late-binding).
    /// </summary>
    private static void CreateShortcut(string shortcutPath, Action<dynamic> configure)
    {
        // A new WScript.Shell instance is created for each call and released in finally, so no COM
        // object outlives the call.
        var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell n'est pas disponible."))
            ?? throw new InvalidOperationException("Impossible de créer WScript.Shell.");

        // CreateShortcut returns a shortcut object for the path. For an existing file its
        // properties are loaded from disk, and nothing is written until Save is called.
        dynamic lnk = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath })!;

        try
        {
            configure(lnk);
            // Save creates or overwrites the file at the path given to CreateShortcut.
            lnk.Save();
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.ReleaseComObject(lnk);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Lit un raccourci .lnk via le moteur COM WScript.Shell (late-binding).
    /// </summary>
    private static T ReadShortcut<T>(string shortcutPath, Func<dynamic, T> read)
    {
        var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell n'est pas disponible."))
            ?? throw new InvalidOperationException("Impossible de créer WScript.Shell.");

        dynamic lnk = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath })!;

        try
        {
            // The values are read before the finally block releases the COM object, which is why
            // the callback returns plain strings.
            return read(lnk);
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.ReleaseComObject(lnk);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Remplace la dernière URL dans la chaîne d'arguments par <paramref name="newUrl"/>.
    /// </summary>
    private static string ReplaceUrlInArguments(string arguments, string newUrl)
    {
        var args = arguments ?? string.Empty;
        // Only a URL that follows a double quote is found, which matches the quoted URL that
        // BuildArguments and the private-mode branch always put last. Everything from that quote
        // onward is dropped, so any flags written after the URL are lost.
        var lastQuote = args.LastIndexOf("\"http", StringComparison.OrdinalIgnoreCase);

        if (lastQuote >= 0)
        {
            var closingQuote = args.IndexOf('"', lastQuote + 1);
            if (closingQuote > lastQuote)
            {
                var prefix = args[..lastQuote].TrimEnd();
                if (!string.IsNullOrEmpty(prefix))
                {
                    return prefix + " \"" + newUrl + "\"";
                }
                return "\"" + newUrl + "\"";
            }
        }

        // Pas d'URL entre guillemets trouvée : on ajoute à la fin
        args = args.Trim();
        if (!string.IsNullOrWhiteSpace(args))
        {
            args += " ";
        }
        return args + "\"" + newUrl + "\"";
    }

    /// <summary>Détermine de façon fiable si un raccourci Bureau concerne un navigateur ou WebPilot.</summary>
    public static bool IsWebPilotOrBrowserShortcut(DesktopShortcutInfo shortcut, AppSettings? settings = null)
    {
        // A "WebPilot" description marks a shortcut as one of this app's own shortcuts, whatever
        // it targets.
        if (!string.IsNullOrWhiteSpace(shortcut.Description) && shortcut.Description.Contains("WebPilot", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var target = (shortcut.TargetPath ?? string.Empty).Trim().Trim('"');
        // A target starting with "http" covers .url shortcuts, whose TargetPath holds the URL.
        if (target.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var defaultBrowsers = new[]
        {
            "chrome.exe", "firefox.exe", "msedge.exe", "brave.exe", "opera.exe", "opera_gx.exe", "vivaldi.exe", "thorium.exe"
        };
        // When settings is null, only the built-in executable names are used. Names that are null
        // or blank are ignored.
        var customBrowsers = settings?.Browsers
            .Concat(settings.CustomBrowsers)
            .Select(static b => b.ExecutableName)
            .Where(static n => !string.IsNullOrWhiteSpace(n))
            .Select(static n => n!)
            .ToList() ?? new List<string>();

        var allBrowsers = defaultBrowsers.Concat(customBrowsers).Distinct(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(target))
        {
            var targetFileName = Path.GetFileName(target);
            if (allBrowsers.Any(browser => targetFileName.Equals(browser, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            // An unknown .exe still counts if a quoted http(s) URL appears in its arguments, which
            // is the form this class writes.
            if (targetFileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && ArgumentsContainUrl(shortcut.Arguments))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ArgumentsContainUrl(string? arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments))
        {
            return false;
        }

        return arguments.Contains("\"http://", StringComparison.OrdinalIgnoreCase)
            || arguments.Contains("\"https://", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Résout le chemin complet de l'exécutable d'un navigateur à partir de ses settings.</summary>
    public static string? ResolveBrowserExecutable(BrowserSettings settings)
    {
        var installPath = settings.ResolveInstallPath();
        if (string.IsNullOrWhiteSpace(installPath))
        {
            return null;
        }

        var exe = Path.Combine(installPath, settings.ExecutableName);
        // Returns null rather than a path that does not exist, so callers fall back to creating a
        // .url.
        return File.Exists(exe) ? exe : null;
    }

    /// <summary>Résout le chemin absolu d'un profil à partir du chemin brut et du dossier profils global.</summary>
    public static string ResolveProfilePath(string profilePath, string profilesFolder)
    {
        if (string.IsNullOrWhiteSpace(profilePath))
        {
            return string.Empty;
        }

        // A relative profile path is taken from the global profiles folder. For example, "Work"
        // with "D:\P" gives "D:\P\Work".
        return !Path.IsPathRooted(profilePath)
            ? Path.Combine(profilesFolder, profilePath)
            : profilePath;
    }

    /// <summary>
    /// Calcule un nom de fichier déterministe basé sur l'URL + la config du raccourci.
    /// Nettoie le nom de base et ajoute un hash discret en suffixe.
    /// </summary>
    public static string ComputeUniqueFileName(
        string baseName,
        string url,
        string? browserKey,
        string? profilePath,
        string maskName,
        string? backgroundColor)
    {
        var safeBase = GetSafeFileName(baseName);
        if (string.IsNullOrWhiteSpace(safeBase))
        {
            safeBase = "Raccourci";
        }

        // Null parts are replaced by fixed words, so a missing browser key or colour still gives a
        // fixed input. The "|" separators keep fields from running into each other.
        var input = $"{url.ToLowerInvariant()}|{browserKey?.ToLowerInvariant() ?? "default"}|{profilePath?.ToLowerInvariant() ?? ""}|{maskName.ToLowerInvariant()}|{backgroundColor?.ToLowerInvariant() ?? "transparent"}";
        // MD5 is used only to make a stable name that is the same for the same inputs, not for
        // security. All parts are lowercased, so inputs that differ only by case give the same
        // name.
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes(input));
        var hash = Convert.ToHexString(bytes).ToLowerInvariant();

        // Format: Nom_15chars_hash
        if (hash.Length > 15)
        {
            // The 32 hex characters are cut to 15, giving for example "Site_0123456789abcde".
            hash = hash[..15];
        }

        return $"{safeBase}_{hash}";
    }

    private static string BuildArguments(string? template, string? profilePath, string url)
    {
        string args;

        if (!string.IsNullOrWhiteSpace(profilePath))
        {
            // Un profil est spécifié ; un séparateur final échapperait le guillemet fermant.
            profilePath = Path.TrimEndingDirectorySeparator(profilePath);
            if (!string.IsNullOrWhiteSpace(template))
            {
                // Le placeholder $ du template est remplacé par le chemin du profil entre guillemets.
                // Si le placeholder n'existe pas, on append simplement.
                args = template.Contains('$')
                    ? template.Replace("$", "\"" + profilePath + "\"")
                    : template + " \"" + profilePath + "\"";
            }
            else
            {
                args = "\"" + profilePath + "\"";
            }
        }
        else
        {
            // Pas de profil → on retire tout ce qui concerne le profil.
            args = string.IsNullOrWhiteSpace(template) ? string.Empty : StripProfilePlaceholder(template);
        }

        // URL - toujours en dernier, entre guillemets
        if (!string.IsNullOrWhiteSpace(args))
        {
            args += " ";
        }
        args += "\"" + url + "\"";

        return args;
    }

    /// <summary>
    /// Retire le jeton contenant le placeholder "$" laissé par les templates de navigateurs.
    /// </summary>
    private static string StripProfilePlaceholder(string template)
    {
        var tokens = template.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

        // Cas 1 : valeur collée au $ : -profile="$", --user-data-dir=$, --profile-directory=$
        for (var i = 0; i < tokens.Count; i++)
        {
            // Only the first token containing "$" is removed. For example, "--user-data-dir=$
            // --new-window" becomes "--new-window". A lone "$" after a flag is left to the fallback.
            if (tokens[i].Contains('$') && !(tokens[i] == "$" && i > 0 && tokens[i - 1].StartsWith('-')))
            {
                tokens.RemoveAt(i);
                return string.Join(" ", tokens).Trim();
            }
        }

        // Fallback : flag seul suivi de $ séparé : -P $
        for (var i = 1; i < tokens.Count; i++)
        {
            if (tokens[i] == "$" && tokens[i - 1].StartsWith('-'))
            {
                tokens.RemoveAt(i);
                tokens.RemoveAt(i - 1);
                return string.Join(" ", tokens).Trim();
            }
        }

        // No placeholder was found, so the template is kept as is, apart from trimming.
        return template.Trim();
    }

    private static string GetSafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid characters split the name, and the pieces are joined with "_". Runs of invalid
        // characters collapse into one "_", and invalid characters at the start or end disappear.
        // For example, "a/b" becomes "a_b".
        var parts = name.Split(invalid, StringSplitOptions.RemoveEmptyEntries);
        var safe = string.Join("_", parts).Trim();
        // The name is capped at 128 characters before the extension and any " (n)" suffix are
        // added.
        return safe.Length <= 128 ? safe : safe[..128];
    }

    /// <summary>Retourne un nom de fichier disponible dans le dossier cible.</summary>
    private static string GetUniqueDesktopFileName(string displayName, string? folder = null, string extension = ".lnk")
    {
        var safe = GetSafeFileName(displayName);
        if (string.IsNullOrWhiteSpace(safe))
        {
            safe = "Raccourci";
        }

        folder = string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder) ? DesktopPath : folder;

        // The extension is part of the check, so "Site.url" and "Site.lnk" can both exist with the
        // same base name.
        var basePath = Path.Combine(folder, $"{safe}{extension}");
        if (!File.Exists(basePath))
        {
            return safe;
        }

        // Windows-style numbering runs from " (1)" to " (999)". After that, 8 hex characters from
        // a GUID are used instead.
        for (var i = 1; i < 1000; i++)
        {
            var candidate = $"{safe} ({i})";
            if (!File.Exists(Path.Combine(folder, $"{candidate}{extension}")))
            {
                return candidate;
            }
        }

        // Fallback (ne devrait jamais arriver en pratique)
        return $"{safe}_{Guid.NewGuid().ToString("N")[..8]}";
    }
}
