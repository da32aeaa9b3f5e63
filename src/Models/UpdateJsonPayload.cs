namespace WebPilot.Models;

/// <summary>
/// Contenu de update.json sur le serveur de mise à jour ; les noms suivent ceux du fichier.
/// </summary>
public class UpdateJsonPayload
{
    public string? Version { get; set; }
    public string? Url { get; set; }
    public string? InstallerUrl { get; set; }
    public string? MsixUrl { get; set; }
    public string? ZipUrl { get; set; }
    public string? Hash { get; set; }
    public bool? Mandatory { get; set; }
    public string? Changelog { get; set; }
}
