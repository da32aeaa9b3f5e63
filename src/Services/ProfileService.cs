/*
 * Keeps the master list of browser profiles. It loads that list from a JSON file or, when the file
 * is missing, discovers Firefox profile folders, then overlays per-profile metadata and projects
 * the result into an observable collection for the UI. Save and SaveAsync write the metadata
 * first, then the JSON with a backup copy. Relative profile paths are resolved against the
 * profile's own browser folder, taken from the settings when an entry exists. Folder sizes are
 * computed separately, one task per profile.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using WebPilot.Models;

namespace WebPilot.Services;

public class ProfileService
{
    private readonly string _profilesFile;
    private readonly ProfileMetadataService _metadataService = new();
    /// <summary>Liste maître des profils — source de vérité unique.</summary>
    private readonly List<Profile> _profiles = [];
    /// <summary>Réglages donnés au dernier Load, repris par RefreshView quand il n'en reçoit pas.</summary>
    private AppSettings? _settings;

    /// <summary>
    /// The collection the UI sees, rebuilt from _profiles by RefreshView; Add, Remove and Load
    /// change _profiles and then rebuild it.
    /// </summary>
    public ObservableCollection<Profile> Profiles { get; } = [];

    public ProfileService()
    {
        ApplicationEnvironment.EnsureDataFolderExists();
        _profilesFile = ApplicationEnvironment.ProfilesFile;
    }

    /// <summary>
    /// Stores the settings for later RefreshView calls, even when they are null. When the file is
    /// missing, Firefox discovery runs instead. A file containing JSON null gives an empty list.
    /// </summary>
    public void Load(AppSettings? settings = null)
    {
        _settings = settings;
        _metadataService.Load();

        if (File.Exists(_profilesFile))
        {
            var json = File.ReadAllText(_profilesFile);
            var profiles = JsonSerializer.Deserialize<List<Profile>>(json) ?? [];
            // The list is cleared only on the file route and only after a successful parse, so a
            // malformed file throws before the current profiles are touched.
            _profiles.Clear();
            _profiles.AddRange(profiles);

            // Diagnostic : signalement des profils persistés avec une date de dernier
            // accès par défaut (jamais correctement initialisée).
            LogService.Info($"Chargement de {profiles.Count} profil(s) depuis {_profilesFile}", "ProfileService");
            foreach (var p in profiles.Where(p => p.LastUsed == default))
            {
                LogService.Warning(
                    $"Profil '{p.Name}' (catégorie '{p.Category}') a une date de dernier accès par défaut (LastUsed = {p.LastUsed:O}). " +
                    $"ProfilePath = '{p.ProfilePath}', FolderSize = {p.FolderSize}",
                    "ProfileService");
            }
        }
        else
        {
            LogService.Info("Aucun fichier de profils trouvé, découverte des profils Firefox", "ProfileService");
            DiscoverFirefoxProfiles(settings);
        }

        // Applique les métadonnées une seule fois après chargement
        ApplyMetadata();
        // InitializeLastUsedFromFolder only touches profiles whose LastUsed is still default, so
        // it sees the list after metadata has been applied. Reconciliation runs here and again
        // inside RefreshView.
        InitializeLastUsedFromFolder(settings);
        ReconcileWithFileSystem(settings);
        RefreshView(settings);
    }

    /// <summary>
    /// Writes the metadata, then copies the current file to .bak and overwrites the file. A failed
    /// backup copy is ignored so the write still happens. SaveAsync does the same with an
    /// asynchronous write.
    /// </summary>
    public void Save()
    {
        SaveMetadata();
        var json = JsonSerializer.Serialize(_profiles, new JsonSerializerOptions { WriteIndented = true });
        if (File.Exists(_profilesFile))
        {
            try
            {
                File.Copy(_profilesFile, _profilesFile + ".bak", true);
            }
            catch
            {
            }
        }
        File.WriteAllText(_profilesFile, json);
    }

    public async Task SaveAsync()
    {
        SaveMetadata();
        var json = JsonSerializer.Serialize(_profiles, new JsonSerializerOptions { WriteIndented = true });
        if (File.Exists(_profilesFile))
        {
            try
            {
                File.Copy(_profilesFile, _profilesFile + ".bak", true);
            }
            catch
            {
            }
        }
        await File.WriteAllTextAsync(_profilesFile, json);
    }

    /// <summary>
    /// Non-empty metadata values override the values read from JSON, while IsPinned and IconIndex
    /// are copied unconditionally.
    /// </summary>
    private void ApplyMetadata()
    {
        foreach (var profile in _profiles)
        {
            var profileKey = ProfileMetadataService.GetProfileKey(profile);
            var meta = _metadataService.Get(profileKey);

            if (!string.IsNullOrEmpty(meta.Category))
                profile.Category = meta.Category;
            if (!string.IsNullOrEmpty(meta.CustomName))
                profile.Name = meta.CustomName;
            if (!string.IsNullOrEmpty(meta.AccentColor))
                profile.AccentColor = meta.AccentColor;
            if (!string.IsNullOrEmpty(meta.IconStyle))
                profile.IconStyle = meta.IconStyle;
            profile.IsPinned = meta.IsPinned;
            profile.IconIndex = meta.IconIndex;
        }
    }

    /// <summary>
    /// Copies the display fields of every profile into its metadata entry, keyed by GetProfileKey,
    /// and saves the metadata store once at the end. ApplyMetadata reads the same fields back on
    /// the next load.
    /// </summary>
    private void SaveMetadata()
    {
        foreach (var profile in _profiles)
        {
            var profileKey = ProfileMetadataService.GetProfileKey(profile);
            var meta = _metadataService.Get(profileKey);
            meta.Category = profile.Category;
            meta.CustomName = profile.Name;
            meta.AccentColor = profile.AccentColor;
            meta.IconIndex = profile.IconIndex;
            meta.IsPinned = profile.IsPinned;
            meta.IconStyle = profile.IconStyle;
            _metadataService.Set(profileKey, meta);
        }
        _metadataService.Save();
    }

    /// <summary>
    /// Add and Remove change the master list and rebuild the projection with the settings stored by
    /// the last Load. Remove does nothing to the list when the profile is absent.
    /// </summary>
    public void Add(Profile profile)
    {
        _profiles.Add(profile);
        RefreshView();
    }

    public void Remove(Profile profile)
    {
        _profiles.Remove(profile);
        RefreshView();
    }

    /// <summary>
    /// Reconciliation runs here as well as in Load, so Add and Remove also refresh the
    /// missing-folder flags. When settings is null, the settings given to the last Load are used;
    /// without any, FindBrowserSettings returns null and every profile is flagged BrowserMissing.
    /// </summary>
    public void RefreshView(AppSettings? settings = null)
    {
        settings ??= _settings;
        ReconcileWithFileSystem(settings);

        // Marque les profils dont le navigateur est introuvable avant la projection.
        foreach (var profile in _profiles)
        {
            // A profile is flagged as missing its browser when no settings entry has its key, or
            // when the entry names an executable whose install path cannot be resolved. An entry
            // with no executable name is never flagged.
            var browser = FindBrowserSettings(profile.BrowserKey, settings);
            profile.BrowserMissing = browser is null ||
                (!string.IsNullOrWhiteSpace(browser.ExecutableName) && browser.ResolveInstallPath() is null);
        }

        Profiles.Clear();
        // The projection is ordered by category, then name; the main window regroups it with its
        // own ordering.
        foreach (var p in _profiles.OrderBy(p => p.Category).ThenBy(p => p.Name))
            Profiles.Add(p);

        // Diagnostic : signale les profils sans date de dernier accès après
        // projection, pour confirmer qu'aucun profil n'est oublié en route.
        var withDefaultLastUsed = _profiles.Where(p => p.LastUsed == default).ToList();
        if (withDefaultLastUsed.Count > 0)
        {
            var list = string.Join(", ", withDefaultLastUsed.Select(p => $"'{p.Name}' ({p.Category})"));
            LogService.Warning(
                $"{withDefaultLastUsed.Count} profil(s) sans date de dernier accès après RefreshView : {list}",
                "ProfileService");
        }
    }

    /// <summary>
    /// For profiles that have a path but no LastUsed value, uses the folder's last write time. A
    /// missing folder leaves the value at default.
    /// </summary>
    private void InitializeLastUsedFromFolder(AppSettings? settings = null)
    {
        foreach (var profile in _profiles.Where(p => p.LastUsed == default && !string.IsNullOrWhiteSpace(p.ProfilePath)))
        {
            var browser = ResolveBrowser(profile.BrowserKey, settings);
            // A rooted path is used as is; a relative one, such as a bare folder name, is combined
            // with the browser's profiles folder.
            var fullPath = Path.IsPathRooted(profile.ProfilePath)
                ? profile.ProfilePath
                : Path.Combine(browser.ProfilesFolder, profile.ProfilePath);

            if (Directory.Exists(fullPath))
            {
                var lastWrite = Directory.GetLastWriteTime(fullPath);
                profile.LastUsed = lastWrite;
                LogService.Info(
                    $"LastUsed initialisé pour '{profile.Name}' (catégorie '{profile.Category}') à la date de dernière modification du dossier ({lastWrite:O}). ProfilePath = '{profile.ProfilePath}'",
                    "ProfileService");
            }
        }
    }

    private void ReconcileWithFileSystem(AppSettings? settings = null)
    {
        foreach (var profile in _profiles)
        {
            // Profiles without a path are never flagged as missing.
            if (string.IsNullOrWhiteSpace(profile.ProfilePath))
            {
                profile.IsProfilePathMissing = false;
                continue;
            }

            // On résout le dossier de profils du navigateur mémorisé dans le profil
            // plutôt que le navigateur courant de l'utilisateur.
            var browser = ResolveBrowser(profile.BrowserKey, settings);
            var fullPath = Path.IsPathRooted(profile.ProfilePath)
                ? profile.ProfilePath
                : Path.Combine(browser.ProfilesFolder, profile.ProfilePath);

            // A path counts as present if it names either a directory or a file.
            profile.IsProfilePathMissing = !Directory.Exists(fullPath) && !File.Exists(fullPath);
        }
    }

    /// <summary>
    /// Appends one profile per subfolder of the Firefox profiles folder to _profiles. The folder
    /// comes from the settings when a Firefox entry exists, and from Browser.Firefox otherwise.
    /// Nothing is added if that folder does not exist.
    /// </summary>
    public void DiscoverFirefoxProfiles(AppSettings? settings = null)
    {
        var firefoxSettings = settings?.Browsers
            .Concat(settings.CustomBrowsers)
            .FirstOrDefault(b => b.Key.Equals("Firefox", StringComparison.OrdinalIgnoreCase));
        var browser = firefoxSettings is not null
            ? Browser.FromSettings(firefoxSettings)
            : Browser.Firefox;

        if (!Directory.Exists(browser.ProfilesFolder))
            return;

        // La taille des dossiers n'est pas calculée ici : CalculateFolderSizesAsync
        // remplit FolderSize en arrière-plan.
        foreach (var dir in Directory.GetDirectories(browser.ProfilesFolder))
        {
            var dirName = Path.GetFileName(dir);
            // The display name drops everything up to and including the first dot, so a folder
            // named abc.default-release becomes default-release, while a name without a dot is
            // kept whole. ProfilePath keeps the bare folder name, which later code resolves
            // against the profiles folder.
            var name = dirName.Contains(".")
                ? dirName[(dirName.IndexOf('.') + 1)..]
                : dirName;

            _profiles.Add(new Profile
            {
                Name = name,
                Category = "Général",
                BrowserKey = browser.Key,
                ProfilePath = dirName,
                IconIndex = 0,
                LastUsed = Directory.GetLastWriteTime(dir)
            });
        }
    }

    /// <summary>
    /// Starts one task per profile at once. Each task resolves the full path, skips blank or
    /// missing folders, and sums the file sizes on the thread pool. Property changes go through the
    /// dispatcher when one is given, so bindings are raised on the UI thread.
    /// </summary>
    public async Task CalculateFolderSizesAsync(
        AppSettings? settings = null,
        CancellationToken cancellationToken = default,
        DispatcherQueue? dispatcher = null)
    {
        // Traite les profils en parallèle : une tâche par profil.
        await Task.WhenAll(_profiles.Select(async profile =>
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            if (string.IsNullOrWhiteSpace(profile.ProfilePath))
                return;

            var browser = ResolveBrowser(profile.BrowserKey, settings);
            var fullPath = Path.IsPathRooted(profile.ProfilePath)
                ? profile.ProfilePath
                : Path.Combine(browser.ProfilesFolder, profile.ProfilePath);

            if (!Directory.Exists(fullPath))
                return;

            void runOnUiThread(Action action)
            {
                if (dispatcher is not null)
                    dispatcher.TryEnqueue(() => action());
                else
                    action();
            }

            runOnUiThread(() => profile.IsSizeCalculating = true);
            // Passing the token to Task.Run only stops a task that has not started yet; a scan
            // already running completes.
            var size = await Task.Run(() => CalculateDirectorySize(fullPath), cancellationToken);
            runOnUiThread(() =>
            {
                profile.FolderSize = size;
                profile.IsSizeCalculating = false;
            });
        }));

        // N'écrit le profiles.json que si le scan n'a pas été annulé.
        if (!cancellationToken.IsCancellationRequested)
        {
            await SaveAsync();
        }
    }

    /// <summary>
    /// Tries the settings entry first, then the built-in Browser.GetByKey, and finally
    /// Browser.Firefox.
    /// </summary>
    private static Browser ResolveBrowser(string browserKey, AppSettings? settings)
    {
        var configured = FindBrowserSettings(browserKey, settings);
        if (configured is not null)
            return Browser.FromSettings(configured);

        return Browser.GetByKey(browserKey) ?? Browser.Firefox;
    }

    /// <summary>
    /// Searches built-in browsers before custom ones, with case-insensitive keys; null settings
    /// give null.
    /// </summary>
    private static BrowserSettings? FindBrowserSettings(string browserKey, AppSettings? settings)
    {
        if (settings is null)
            return null;

        return settings.Browsers.FirstOrDefault(b => b.Key.Equals(browserKey, StringComparison.OrdinalIgnoreCase))
            ?? settings.CustomBrowsers.FirstOrDefault(b => b.Key.Equals(browserKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sums every file under the folder, recursively. Any exception, such as a denied subfolder, is
    /// logged and the whole folder counts as 0 bytes.
    /// </summary>
    private static long CalculateDirectorySize(string path)
    {
        try
        {
            return Directory.GetFiles(path, "*", SearchOption.AllDirectories)
                .Sum(f => new FileInfo(f).Length);
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "CalculateDirectorySize(" + path + ")");
            return 0;
        }
    }
}
