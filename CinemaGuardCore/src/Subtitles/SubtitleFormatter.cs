using System.Text.RegularExpressions;

namespace CinemaGuard.Core.Subtitles;

/// <summary>The words of a cue as they are shown: tags gone, lines joined, spacing single.</summary>
public static class SubtitleFormatter
{
    /// <summary>HTML-style tags (&lt;i&gt;, &lt;font …&gt;, WebVTT's &lt;v Name&gt;) and ASS
    /// override blocks ({\an8}, {\i1}).</summary>
    private static readonly Regex TagRegex = new(@"<[^<>]*>|\{[^{}]*\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex SpaceRegex = new(@"\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>A cue's text without its tags, its lines joined by single spaces and trimmed.</summary>
    /// <param name="singleLine">The text word matches are found in (HitSet, SubtitleConfirmation,
    /// GuidedSpeech).</param>
    /// <param name="highlight">The text word positions are taken from (WordAligner). It is the
    /// same text as the single-line one, character for character, since WordAligner's positions
    /// are looked up with the matches found in it.</param>
    /// <remarks>Every form joins the lines the same way: callers split the text on spaces, so a line
    /// break must never glue two words together.</remarks>
    public static string FormatCue(string text, bool singleLine = false, bool highlight = false)
    {
        // ASS line breaks and hard spaces can still sit in text that was not read as ASS.
        var plain = TagRegex.Replace(text.Replace("\\N", "\n", StringComparison.Ordinal)
            .Replace("\\n", "\n", StringComparison.Ordinal)
            .Replace("\\h", " ", StringComparison.Ordinal), string.Empty);
        return NormaliseSpace(plain).Trim();
    }

    /// <summary>Every run of white space (line breaks, tabs, no-break spaces) becomes one space.
    /// The ends are not trimmed.</summary>
    public static string NormaliseSpace(string text) => SpaceRegex.Replace(text, " ");
}
