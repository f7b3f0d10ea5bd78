namespace CinemaGuard.Core.Phonon;

/// <summary>
/// One stretch of dialogue in another language, with what the same stretch was translated to, so a reviewer in the window can hear
/// it and read it side by side.
/// </summary>
/// <param name="Start">Seconds from the start of the track.</param>
/// <param name="End">Seconds from the start of the track.</param>
/// <param name="Segments">How many of the engine's segments this covers.</param>
/// <param name="LanguageCode">Language code as the language identifier reports it.</param>
/// <param name="LanguageName">Display name, such as "Japanese".</param>
/// <param name="Text">The dialogue as spoken, in its own script.</param>
/// <param name="EnglishText">The same span translated to English.</param>
public sealed record ForeignSpan(double Start, double End, int Segments, string LanguageCode, string LanguageName, string Text, string EnglishText)
{
    /// <summary>Where the span begins, as a duration rather than raw seconds.</summary>
    public TimeSpan StartTime => TimeSpan.FromSeconds(Start);

    /// <summary>Where the span ends, as a duration rather than raw seconds.</summary>
    public TimeSpan EndTime => TimeSpan.FromSeconds(End);

    /// <summary>"03:12:40 - 03:14:05".</summary>
    public string Range => $"{StartTime:hh\\:mm\\:ss} - {EndTime:hh\\:mm\\:ss}";
}

/// <summary>
/// Turns the two transcriptions Phonon computes into a readable list of foreign-language dialogue.
/// </summary>
/// <remarks>
/// The multilingual run keeps each stretch in its original language; the English run supplies the translation of the same stretch.
/// </remarks>
public static class ForeignLanguageReporter
{
    // Long enough that a short non-foreign aside inside a foreign stretch doesn't split it.
    private const double MergeGapSeconds = 10;

    // Language identification is unreliable on lines shorter than this.
    private const int MinimumTokens = 4;

    /// <summary>
    /// Foreign-language spans, in order. Both results are expected to come from the same audio.
    /// </summary>
    public static List<ForeignSpan> Analyse(PhononResult english, PhononResult multilingual)
    {
        var spans = new List<ForeignSpan>();
        // No multilingual segments gives an empty list, whatever the English run holds.
        if (multilingual.Segments.Count == 0)
        {
            return spans;
        }

        var current = new List<PhononSegment>();
        LanguageGuess? currentLanguage = null;

        // Emits the collected segments as one span and resets, so each span covers a single
        // language with no gap over MergeGapSeconds inside it.
        void Flush()
        {
            if (current.Count == 0 || currentLanguage is null)
            {
                return;
            }

            var start = current[0].Start;
            var end = current[^1].End;
            var text = string.Join(" ", current.Select(s => s.Text)).Trim();
            spans.Add(new ForeignSpan(start, end, current.Count, currentLanguage.Code, currentLanguage.Name, text, EnglishText(english, start, end)));
            current = [];
            currentLanguage = null;
        }

        foreach (var segment in multilingual.Segments)
        {
            if (string.IsNullOrWhiteSpace(segment.Text))
            {
                continue;
            }

            var guess = LanguageIdentifier.Identify(segment.Text);
            // Unknown, English or short lines (under 4 tokens) never start or extend a span.
            // Japanese and Chinese are written without spaces, so each of their letters counts.
            var tokens = guess.Code is "ja" or "zh" ? segment.Text.Count(char.IsLetter) : LanguageIdentifier.Tokenize(segment.Text).Count;
            var usable = guess.IsKnown && !guess.IsEnglish && tokens >= MinimumTokens;
            if (!usable)
            {
                // A skipped line only ends the span when it is more than 10 s after the span's
                // last segment; a closer aside leaves the span open, so a later same-language line
                // still joins it.
                if (current.Count > 0 && segment.Start - current[^1].End > MergeGapSeconds)
                {
                    Flush();
                }

                continue;
            }

            // A gap over 10 s or a change of language starts a new span; for example, French
            // ending at 12.0 then French at 25.0 gives two spans.
            if (current.Count > 0 && (segment.Start - current[^1].End > MergeGapSeconds || currentLanguage?.Code != guess.Code))
            {
                Flush();
            }

            current.Add(segment);
            // The span keeps the language of its first segment; later segments joined only because
            // their code matched.
            currentLanguage ??= guess;
        }

        // Emits the last open span, which no following segment closed.
        Flush();
        return spans;
    }

    // The English segments that overlap the span, joined in order.
    private static string EnglishText(PhononResult english, double start, double end) =>
        string.Join(" ", english.Segments.Where(s => s.End > start && s.Start < end).Select(s => s.Text)).Trim();
}
