using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace Cinema_Guard.Controls;

/// <summary>
/// Highlights every occurrence of the search words in a row's text, ignoring case, in the accent colour.
/// </summary>
public static class SearchHighlight
{
    public static void Apply(TextBlock block, string[] words)
    {
        // Old highlights are cleared first so a row reused with a new search shows none left over.
        block.TextHighlighters.Clear();

        var text = block.Text;

        if (words.Length == 0 || string.IsNullOrEmpty(text))
        {
            return;
        }

        var highlighter = new TextHighlighter
        {
            Background = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"],
            Foreground = (Brush)Application.Current.Resources["TextOnAccentFillColorPrimaryBrush"],
        };

        foreach (var word in words)
        {
            // Matching is ordinal and case-insensitive, so a match is always word.Length long.
            var index = text.IndexOf(word, StringComparison.OrdinalIgnoreCase);

            while (index >= 0)
            {
                highlighter.Ranges.Add(new TextRange { StartIndex = index, Length = word.Length });
                // The search resumes after the match, so overlapping matches of one word are not
                // marked; matches of different words can overlap.
                index = text.IndexOf(word, index + word.Length, StringComparison.OrdinalIgnoreCase);
            }
        }

        // The highlighter is attached only when something matched.
        if (highlighter.Ranges.Count > 0)
        {
            block.TextHighlighters.Add(highlighter);
        }
    }
}
