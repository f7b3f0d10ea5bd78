using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Cinema_Guard.Controls;

/// <summary>
/// One setting on the Settings page: its header and description on the left, its control (<see cref="Body"/>)
/// on the right. The page's search reads all three and marks the words it found with <see cref="Highlight"/>.
/// </summary>
public sealed partial class SettingRow : UserControl
{
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
        nameof(Header), typeof(string), typeof(SettingRow), new PropertyMetadata(string.Empty, OnChanged));

    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
        nameof(Description), typeof(string), typeof(SettingRow), new PropertyMetadata(string.Empty, OnChanged));

    public static readonly DependencyProperty BodyProperty = DependencyProperty.Register(
        nameof(Body), typeof(UIElement), typeof(SettingRow), new PropertyMetadata(null, OnChanged));

    private readonly TextBlock _header = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _description = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    private readonly ContentPresenter _body = new() { VerticalAlignment = VerticalAlignment.Center };

    public SettingRow()
    {
        _description.Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"];
        _description.Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];

        var grid = new Grid
        {
            ColumnSpacing = 16,
            MinHeight = 56,
            Padding = new Thickness(16, 8, 16, 8),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { _header, _description } });
        Grid.SetColumn(_body, 1);
        grid.Children.Add(_body);
        Content = grid;
    }

    public string Header
    {
        get => (string)GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    /// <summary>A line under the header; hidden while empty.</summary>
    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    /// <summary>The control that changes the setting.</summary>
    public UIElement? Body
    {
        get => (UIElement?)GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    /// <summary>Marks the search words in the header and the description; no words clears the marks.</summary>
    public void Highlight(string[] words)
    {
        SearchHighlight.Apply(_header, words);
        SearchHighlight.Apply(_description, words);
    }

    private static void OnChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var row = (SettingRow)sender;
        row._header.Text = row.Header ?? string.Empty;
        row._description.Text = row.Description ?? string.Empty;
        row._description.Visibility = string.IsNullOrEmpty(row.Description) ? Visibility.Collapsed : Visibility.Visible;
        row._body.Content = row.Body;
    }
}
