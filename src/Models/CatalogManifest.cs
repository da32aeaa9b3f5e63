namespace WebPilot.Models;

/// <summary>
/// Manifeste signé définissant l'état actuel du catalogue sur le serveur.
/// Le client vérifie la signature puis compare les checksums avec ses fichiers locaux.
/// </summary>
public class CatalogManifest
{
    /// <summary>
    /// The order of fields in ToCanonicalString must match what was signed.
    /// </summary>
    public int    Version         { get; set; }
    public string ListeChecksum  { get; set; } = string.Empty;
    public string IconesChecksum { get; set; } = string.Empty;
    public string MasquesChecksum { get; set; } = string.Empty;
    /// <summary>Signature Ed25519 (base64) du contenu canonique ci-dessous.</summary>
    public string Signature { get; set; } = string.Empty;

    /// <summary>Chaîne canonique signée : "version|listeChecksum|iconesChecksum|masquesChecksum"</summary>
    public string ToCanonicalString() =>
        $"{Version}|{ListeChecksum}|{IconesChecksum}|{MasquesChecksum}";
}
