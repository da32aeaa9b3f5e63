using System.IO;
using System.Security.Cryptography;
using System.Text;
using WebPilot.Models;

namespace WebPilot.Services;

/// <summary>Gestion des icones bundlees (PNG locales) et calcul du nom de fichier correspondant.</summary>
public static class BundledIconService
{
    /// <summary>
    /// Code à 1 caractère pour chaque groupe de raccourcis intégrés
    /// (ex. "Réseaux sociaux" -> "d").
    /// </summary>
    private static readonly Dictionary<string, string> CategoryCodeMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Actualités et magazines"] = "0",
        ["Communication"] = "2",
        ["Cuisine et boissons"] = "3",
        ["Divertissement"] = "4",
        ["Finance"] = "5",
        ["Médecine"] = "7",
        ["Météo"] = "8",
        ["Musique et audio"] = "9",
        ["Outils"] = "a",
        ["Professionnel"] = "c",
        ["Réseaux sociaux"] = "d",
        ["Santé et remise en forme"] = "e",
        ["Shopping"] = "f",
        ["Sports"] = "g",
        ["Style de vie"] = "h",
        ["Voyages et infos locales"] = "i",
        ["Livres et références"] = "k"
    };

    /// <summary>Dossier des icones bundlees.</summary>
    public static string IconsFolder => ShortcutCatalogService.IconsFolder;

    /// <summary>Retourne la liste des chemins complets de toutes les icones bundlees disponibles.</summary>
    public static List<string> GetIconPaths()
    {
        var folder = IconsFolder;
        if (!Directory.Exists(folder))
        {
            return new List<string>();
        }

        try
        {
            return Directory.EnumerateFiles(folder, "*.png")
                .OrderBy(p => p)
                .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Calcule le chemin de l'icone bundlee correspondant a un item du catalogue, ou null si le groupe
    /// n'est pas connu ou que le fichier n'existe pas.
    /// </summary>
    public static string? GetCatalogIconPath(ShortcutCatalogItem item)
    {
        if (string.IsNullOrWhiteSpace(item.GroupName) ||
            string.IsNullOrWhiteSpace(item.Name) ||
            string.IsNullOrWhiteSpace(item.Url))
        {
            return null;
        }

        // The group name is trimmed and compared without regard to case. Groups missing from the
        // map never get an icon.
        if (!CategoryCodeMap.TryGetValue(item.GroupName.Trim(), out var categoryCode))
        {
            return null;
        }

        var nameHash = ComputeMd5Prefix(item.Name.ToLowerInvariant());
        var urlHash = ComputeMd5Prefix(item.Url.ToLowerInvariant());
        // As an example, a "Réseaux sociaux" item gives "d_<15 hex>_<15 hex>.png". The name and
        // URL are lower-cased before hashing, so the stored file names depend on that exact
        // casing.
        var fileName = $"{categoryCode}_{nameHash}_{urlHash}.png";
        var filePath = Path.Combine(IconsFolder, fileName);
        return File.Exists(filePath) ? filePath : null;
    }

    /// <summary>
    /// Premiers 15 caracteres du MD5 (en hexa, minuscule) de la chaine fournie, encodee en ASCII.
    /// </summary>
    private static string ComputeMd5Prefix(string input)
    {
        // ASCII encoding turns every non-ASCII character into '?'. Names that differ only in such
        // characters therefore produce the same hash.
        var bytes = MD5.HashData(Encoding.ASCII.GetBytes(input));
        var hex = Convert.ToHexString(bytes).ToLowerInvariant();
        // MD5 always gives 32 hex characters, so the first 15 are kept.
        return hex.Length <= 15 ? hex : hex[..15];
    }
}
