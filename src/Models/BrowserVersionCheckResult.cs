/*
 * Holds one browser's installed and online version strings, an up-to-date flag, any error text,
 * and when the check ran.
 */
namespace WebPilot.Models
{
    public class BrowserVersionCheckResult
    {
        public string BrowserKey      { get; set; } = string.Empty;
        public string BrowserName     { get; set; } = string.Empty;
        public string?  InstalledVersion { get; set; }
        public string?  OnlineVersion    { get; set; }
        public bool     IsUpToDate       { get; set; }
        public string?  ErrorMessage     { get; set; }
        public DateTime CheckedAt        { get; set; }
    }
}
