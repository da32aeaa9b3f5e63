/*
 * Resolves an icon style name to one of the Font Awesome font families stored in the application
 * resources, defaulting to the Regular family.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace WebPilot.Converters;

public class IconStyleToFontFamilyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Matching ignores case, so "SOLID" picks FontAwesomeSolid; null, non-string or
        // unrecognized styles such as "bold" pick FontAwesomeRegular.
        string resourceKey = (value as string)?.ToLowerInvariant() switch
        {
            "solid" => "FontAwesomeSolid",
            "light" => "FontAwesomeLight",
            "thin" => "FontAwesomeThin",
            _ => "FontAwesomeRegular"
        };

        // The key must exist and hold a FontFamily; otherwise the fallback below applies.
        if (Application.Current.Resources.TryGetValue(resourceKey, out object? resource) &&
            resource is FontFamily fontFamily)
        {
            return fontFamily;
        }

        // Fallback sur Regular si la ressource n'est pas trouvée
        return Application.Current.Resources["FontAwesomeRegular"] as FontFamily;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
