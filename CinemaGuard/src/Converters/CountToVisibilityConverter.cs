/*
 * A one-way XAML converter that lets bindings show or collapse elements by a count; ConvertBack
 * throws, so it cannot serve a two-way binding.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Cinema_Guard.Converters;

/// <summary>Visible when the bound count is above zero; <see cref="Invert"/> flips it.</summary>
public sealed class CountToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Only a boxed int qualifies, so a long, a null or a numeric string hides the element; for
        // example 0 gives Collapsed and 3 gives Visible.
        var show = value is int count && count > 0;

        if (Invert)
        {
            show = !show;
        }

        return show ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
