/*
 * Maps a bound value to Visible or Collapsed for one-way XAML bindings, and Invert flips the
 * outcome.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Cinema_Guard.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Only a boxed true counts: null or a non-bool value reads as false, so Invert makes such
        // values visible.
        var isTrue = value is true;

        if (Invert)
        {
            isTrue = !isTrue;
        }

        return isTrue ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
