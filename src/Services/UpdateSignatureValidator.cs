using NSec.Cryptography;

namespace WebPilot.Services;

/// <summary>
/// Vérifie les signatures Ed25519 de l'éditeur. Sa clé publique est lue dans le fichier
/// <see cref="PublicKeyFileName"/> livré à côté de l'application : sans ce fichier, aucune
/// signature n'est acceptée.
/// </summary>
public static class UpdateSignatureValidator
{
    /// <summary>Clé publique Ed25519 brute (32 octets), encodée en base64.</summary>
    public const string PublicKeyFileName = "WebPilot_UpdateKey.pub";

    public static UpdatePublicKey LoadPublicKey()
    {
        var path = Path.Combine(AppContext.BaseDirectory, PublicKeyFileName);
        if (!File.Exists(path))
        {
            LogService.Warning($"Clé publique de mise à jour absente : {path}", nameof(UpdateSignatureValidator));
            return new UpdatePublicKey(null);
        }

        try
        {
            var blob = Convert.FromBase64String(File.ReadAllText(path).Trim());
            return new UpdatePublicKey(PublicKey.Import(SignatureAlgorithm.Ed25519, blob, KeyBlobFormat.RawPublicKey));
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "UpdateSignatureValidator.LoadPublicKey");
            return new UpdatePublicKey(null);
        }
    }

    /// <summary>
    /// Faux si la clé manque, si la signature n'est pas du base64 ou si elle ne correspond pas.
    /// </summary>
    public static bool VerifyDataSignature(byte[] data, string signature, UpdatePublicKey key)
    {
        if (key.Key is null || string.IsNullOrWhiteSpace(signature))
            return false;

        try
        {
            return SignatureAlgorithm.Ed25519.Verify(key.Key, data, Convert.FromBase64String(signature.Trim()));
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

/// <summary>
/// Clé publique chargée par <see cref="UpdateSignatureValidator.LoadPublicKey"/> ; Key est null
/// quand aucune clé n'est disponible.
/// </summary>
public sealed class UpdatePublicKey(PublicKey? key) : IDisposable
{
    public PublicKey? Key { get; } = key;

    public void Dispose()
    {
    }
}
