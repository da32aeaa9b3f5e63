namespace WebPilot.Services;

/// <summary>
/// Textes de l'interface désignés par une clé ; une clé inconnue est rendue telle quelle.
/// </summary>
public static class TranslationService
{
    private static readonly Dictionary<string, string> _texts = new()
    {
        ["common.all"] = "Tous",
        ["common.all_f"] = "Toutes"
    };

    public static string t(string key) => _texts.GetValueOrDefault(key, key);
}
