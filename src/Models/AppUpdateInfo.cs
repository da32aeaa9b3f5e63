/*
 * Describes one available app release: its version, optional download links for each package kind,
 * changelog text, the catalog's hash and signature strings, and whether the update is mandatory.
 */
namespace WebPilot.Models
{
    public class AppUpdateInfo
    {
        public string Version      { get; set; } = string.Empty;
        public string? Url         { get; set; }
        public string? InstallerUrl { get; set; }
        public string? MsixUrl     { get; set; }
        public string? ZipUrl      { get; set; }
        public string? Changelog   { get; set; }
        public string? Hash        { get; set; }  // SHA256 from catalog
        public string? Signature   { get; set; }  // Ed25519 from catalog
        public bool   Mandatory    { get; set; } = false;
    }
}
