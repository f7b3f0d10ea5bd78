using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Cinema_Guard.Converters;

/// <summary>Collapsed when the bound value is true, visible otherwise.</summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Only a boxed true hides; null, false or non-bool values all show.
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        // One-way binding only.
        throw new NotSupportedException();
    }
}
