using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Cinema_Guard.Controls;

/// <summary>The top of a page: a Segoe Fluent glyph, the page's title and a line saying what the page is for.</summary>
public sealed partial class PageHeader : UserControl
{
    /// <summary>
    /// All three properties share OnChanged, which rewrites icon, title and subtitle whenever any
    /// one of them changes.
    /// </summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(string), typeof(PageHeader), new PropertyMetadata(string.Empty, OnChanged));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(PageHeader), new PropertyMetadata(string.Empty, OnChanged));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle), typeof(string), typeof(PageHeader), new PropertyMetadata(string.Empty, OnChanged));

    private readonly FontIcon _icon = new() { FontSize = 28, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _title = new();
    private readonly TextBlock _subtitle = new() { TextWrapping = TextWrapping.Wrap };

    public PageHeader()
    {
        // The styles and the brush are looked up in the application resources, so these keys must
        // exist there when a header is created.
        _title.Style = (Style)Application.Current.Resources["TitleTextBlockStyle"];
        _subtitle.Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"];
        _subtitle.Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];

        var grid = new Grid { ColumnSpacing = 16, Padding = new Thickness(24, 24, 24, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { _title, _subtitle } };
        // The icon stays in the default column 0 at its natural width; the text takes the rest.
        Grid.SetColumn(text, 1);
        grid.Children.Add(_icon);
        grid.Children.Add(text);
        Content = grid;
    }

    /// <summary>The glyph, such as "\uE90F".</summary>
    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    private static void OnChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var header = (PageHeader)sender;
        // ?? turns a null set from code or a binding into an empty string.
        header._icon.Glyph = header.Icon ?? string.Empty;
        header._title.Text = header.Title ?? string.Empty;
        header._subtitle.Text = header.Subtitle ?? string.Empty;
    }
}
