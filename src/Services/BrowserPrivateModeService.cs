namespace WebPilot.Services;

public static class BrowserPrivateModeService
{
    /// <summary>
    /// Returns the appropriate private browsing flag for the given browser key.
    /// </summary>
    public static string GetFlag(string browserKey)
    {
        // Keys are matched case-sensitively here, unlike the lookup in BrowserLauncher; an
        // unmatched key yields an empty string and no private flag is added.
        return browserKey switch
        {
            // Gecko-based family (Firefox fork)
            "Firefox" or "Waterfox" or "LibreWolf" or "Floorp" or "ZenBrowser" => "-private",
            // Chromium-based family (including neo-browsers)
            "OperaGX" or "Vivaldi" or "Thorium" or "Chrome" or "Edge" or "Brave" or "Opera" => "--incognito",
            _ => string.Empty
        };
    }
}
