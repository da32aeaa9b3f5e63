/*
 * Turns a profile's icon index into a glyph from IconOptions.All, using the first entry's glyph
 * whenever no match is found.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml.Data;
using WebPilot.Models;

namespace WebPilot.Converters;

public class IconToGlyphConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is int index)
        {
            // The lookup compares each entry's Index, not its list position; non-int values skip
            // it entirely.
            var iconInfo = IconOptions.All.FirstOrDefault(i => i.Index == index);
            return iconInfo?.Glyph ?? IconOptions.All[0].Glyph;
        }
        return IconOptions.All[0].Glyph;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}
