using System.Security.Cryptography;

namespace WebPilot.Services;

/// <summary>
/// Vérifie qu'un fichier téléchargé a la somme SHA-256 (hexadécimale) annoncée par le manifeste.
/// </summary>
public static class UpdateChecksumValidator
{
    /// <summary>
    /// La casse et les espaces autour de la valeur attendue sont ignorés ; une valeur vide ne
    /// valide rien.
    /// </summary>
    public static bool Validate(byte[] data, string expectedChecksum, string source)
    {
        var computed = Convert.ToHexString(SHA256.HashData(data));
        if (!string.IsNullOrWhiteSpace(expectedChecksum) && computed.Equals(expectedChecksum.Trim(), StringComparison.OrdinalIgnoreCase))
            return true;

        LogService.Warning($"Checksum SHA-256 inattendu : {computed} au lieu de '{expectedChecksum}'.", source);
        return false;
    }
}
