/*
 * Picks an icon-font glyph string for a browser key so the UI can show a browser logo, and only
 * converts one way.
 */
using System;
using Microsoft.UI.Xaml.Data;

namespace WebPilot.Converters;

public sealed class BrowserKeyToGlyphConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Normalise la clé en minuscules
        string key = (value as string)?.ToLowerInvariant() ?? string.Empty;

        // Keys are compared after lowercasing, so "Chrome" and "CHROME" match alike; null,
        // non-string or unknown keys get the default glyph. Some keys share a glyph, such as
        // "opera" and "operagx", or "explorer" and "ie".
        return key switch
        {
            "firefox" => "\uF269",   // fa-firefox (Font Awesome Brands)
            "chrome" => "\uF268",   // fa-chrome
            "edge" => "\uF282",   // fa-edge
            "brave" => "\uE63C",
            "opera" => "\uF26A",   // fa-opera
            "operagx" => "\uF26A",
            "vivaldi" => "\uF4F5",
            "waterfox" => "\uF0AC",
            "librewolf" => "\uF0AC",
            "safari" => "\uF267",   // fa-safari
            "explorer" or "ie" => "\uF26B",   // fa-internet-explorer
            _ => "\uF773"
        };
    }

    /// <summary>
    /// Bindings using this converter must be one-way, since converting back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
