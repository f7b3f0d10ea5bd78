using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Cinema_Guard.Controls;

/// <summary>
/// A framed group on the Tools page: a glyph, a title and an optional subtitle above what the card holds
/// (the element written inside it in XAML).
/// </summary>
[ContentProperty(Name = nameof(Body))]
public sealed partial class SettingsCard : UserControl
{
    /// <summary>
    /// All four properties share OnChanged, which rewrites the whole card whenever any one of them
    /// changes.
    /// </summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(string), typeof(SettingsCard), new PropertyMetadata(string.Empty, OnChanged));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(SettingsCard), new PropertyMetadata(string.Empty, OnChanged));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle), typeof(string), typeof(SettingsCard), new PropertyMetadata(string.Empty, OnChanged));

    /// <summary>
    /// Body holds a single element; several need a panel around them.
    /// </summary>
    public static readonly DependencyProperty BodyProperty = DependencyProperty.Register(
        nameof(Body), typeof(UIElement), typeof(SettingsCard), new PropertyMetadata(null, OnChanged));

    private readonly FontIcon _icon = new() { FontSize = 20, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock _title = new();
    /// <summary>
    /// Starts collapsed because OnChanged does not run for the default value, so an empty subtitle
    /// has to be hidden from the start.
    /// </summary>
    private readonly TextBlock _subtitle = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Collapsed until a Body is set, so a card without content shows no empty presenter.
    /// </summary>
    private readonly ContentPresenter _body = new() { Visibility = Visibility.Collapsed };

    public SettingsCard()
    {
        _title.Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"];
        _subtitle.Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"];
        _subtitle.Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Glyph in the Auto column; text and body in the star column, which takes the remaining
        // width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var text = new StackPanel
        {
            Spacing = 10,
            Children = { new StackPanel { Spacing = 2, Children = { _title, _subtitle } }, _body },
        };
        Grid.SetColumn(text, 1);
        grid.Children.Add(_icon);
        grid.Children.Add(text);

        Content = new Border
        {
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            Child = grid,
        };
    }

    /// <summary>The glyph, such as "\uE8FB".</summary>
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

    /// <summary>A line under the title; hidden while empty.</summary>
    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    /// <summary>What the card holds.</summary>
    public UIElement? Body
    {
        get => (UIElement?)GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    private static void OnChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var card = (SettingsCard)sender;
        card._icon.Glyph = card.Icon ?? string.Empty;
        card._title.Text = card.Title ?? string.Empty;
        card._subtitle.Text = card.Subtitle ?? string.Empty;
        // Recomputed on every change, so clearing the subtitle hides its line again.
        card._subtitle.Visibility = string.IsNullOrEmpty(card.Subtitle) ? Visibility.Collapsed : Visibility.Visible;
        card._body.Content = card.Body;
        // Collapsed with no body, so the title block ends the card.
        card._body.Visibility = card.Body is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
