/*
 * Maps a bool to Visible or Collapsed for XAML bindings, reversing the result when the parameter
 * is the string "Invert", and maps back by testing for Visible.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace WebPilot.Converters;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Null or any value that is not a bool counts as false, so it collapses unless "Invert" is
        // given.
        bool boolValue = value is bool b && b;
        
        // Gestion du paramètre d'inversion (facultatif)
        if (parameter is string strParam && strParam == "Invert")
        {
            boolValue = !boolValue;
        }
        
        return boolValue ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        return value is Visibility visibility && visibility == Visibility.Visible;
    }
}
