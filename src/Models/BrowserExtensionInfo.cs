/*
 * Data for one browser extension entry, with flags for whether the app may toggle it or only point
 * to external management. IsReadOnly is left out of JSON and is true when neither is allowed.
 */
using System.Text.Json.Serialization;

namespace WebPilot.Models
{
    public class BrowserExtensionInfo
    {
        public string Id           { get; set; } = string.Empty;
        public string Name         { get; set; } = string.Empty;
        public string Version      { get; set; } = string.Empty;
        public bool   Enabled      { get; set; } = false;
        public string Category     { get; set; } = "Extension";
        public bool   CanToggle    { get; set; } = true;
        public bool   IsFlagged    { get; set; } = false;
        public string? FlagReason  { get; set; }
        public bool   CanManageExternally { get; set; } = false;

        [JsonIgnore]
        public bool IsReadOnly => !CanToggle && !CanManageExternally;
    }
}
