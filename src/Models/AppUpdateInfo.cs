namespace WebPilot.Models
{
    /// <summary>
    /// Describes one available application release as read from the update catalog.
    /// </summary>
    public class AppUpdateInfo
    {
        public string Version      { get; set; } = string.Empty;
        public string DownloadUrl  { get; set; } = string.Empty;
        public string ReleaseNotes { get; set; } = string.Empty;
        /// <summary>
        /// Null when the catalog gives no checksum.
        /// </summary>
        public string? Checksum    { get; set; }  // SHA256 from catalog
        public string? Signature   { get; set; }  // Ed25519 from catalog
        public bool   Mandatory    { get; set; } = false;
    }
}
