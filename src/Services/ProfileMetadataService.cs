using System.Text.Json;
using WebPilot.Models;

namespace WebPilot.Services;

/// <summary>
/// Libellés propres à WebPilot (catégorie, nom, couleur, icône, épinglage) conservés dans
/// ApplicationEnvironment.MetadataFile, à part de profiles.json.
/// </summary>
public class ProfileMetadataService
{
    private readonly Dictionary<string, ProfileMetadata> _entries = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Le navigateur et le chemin du profil désignent le dossier réel ; un profil sans chemin est
    /// désigné par son Id.
    /// </summary>
    public static string GetProfileKey(Profile profile) =>
        string.IsNullOrWhiteSpace(profile.ProfilePath)
            ? profile.Id
            : $"{profile.BrowserKey}|{profile.ProfilePath}".ToLowerInvariant();

    /// <summary>
    /// Un fichier absent ou illisible laisse les métadonnées vides.
    /// </summary>
    public void Load()
    {
        _entries.Clear();
        if (!File.Exists(ApplicationEnvironment.MetadataFile))
            return;
        try
        {
            var entries = JsonSerializer.Deserialize<Dictionary<string, ProfileMetadata>>(File.ReadAllText(ApplicationEnvironment.MetadataFile));
            foreach (var (key, meta) in entries ?? [])
                _entries[key] = meta;
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "ProfileMetadataService.Load");
        }
    }

    public void Save()
    {
        ApplicationEnvironment.EnsureDataFolderExists();
        File.WriteAllText(ApplicationEnvironment.MetadataFile, JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Une clé inconnue donne des métadonnées vides, non enregistrées tant que Set n'est pas appelé.
    /// </summary>
    public ProfileMetadata Get(string key) => _entries.TryGetValue(key, out var meta) ? meta : new ProfileMetadata();

    public void Set(string key, ProfileMetadata meta) => _entries[key] = meta;
}

public class ProfileMetadata
{
    public string? Category { get; set; }
    public string? CustomName { get; set; }
    public string? AccentColor { get; set; }
    public string? IconStyle { get; set; }
    public bool IsPinned { get; set; }
    public int IconIndex { get; set; }
}
