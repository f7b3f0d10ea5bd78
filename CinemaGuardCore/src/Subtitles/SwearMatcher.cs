using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace CinemaGuard.Core.Subtitles;

/// <summary>Pure matching: no engine, no interface, no file access.</summary>
public static class SwearMatcher
{
    /// A word masked with symbols — "f***" — still counts, and the masking inside
    /// a token keeps the token whole.
    private static readonly Regex MaskedTokenRegex = new(@"(?<![A-Za-z])[A-Za-z][A-Za-z']*(?:[*#@]{2,}[A-Za-z'*#@]*)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex BleepMarkerRegex = new(@"\[(?:bleep|censored|expletive)\]|\((?:bleep|censored|expletive)\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Keyed by the uppercased, single-spaced phrase, so each distinct phrase is compiled once and
    /// shared across threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> PhraseRegexes = new(StringComparer.Ordinal);

    /// <summary>One shared label for both masked-word detectors.</summary>
    public const string MaskedLabel = "MASKED";

    /// A phrase may place any punctuation or spacing between its words.
    private static Regex BuildPhraseRegex(string phrase) => new(
        @"(?<!\p{L})" + string.Join(@"[^\p{L}\p{N}]+", phrase.Split(' ').Select(Regex.Escape)) + @"(?!\p{L})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Counts whole-word, case-insensitive occurrences of each entry;
    /// punctuation still counts as a boundary, so "swear," still counts "swear".
    /// Returns positions, not just a number.</summary>
    public static List<WordMatch> Find(string text, IReadOnlyCollection<string> entries)
    {
        var matches = new List<WordMatch>();
        if (string.IsNullOrEmpty(text) || entries.Count == 0)
        {
            return matches;
        }

        // Entries are uppercased the same way, so the ordinal search below is case-insensitive
        // without culture rules.
        var upper = text.ToUpperInvariant();
        foreach (var entry in entries)
        {
            var word = entry.Trim().ToUpperInvariant();
            if (word.Length == 0)
            {
                continue;
            }

            // A multi-word entry goes through a regex so any run of punctuation or spacing may sit
            // between its words; "OH  MY,GOD" still matches "oh my god".
            var parts = word.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1)
            {
                var phrase = string.Join(' ', parts);
                foreach (Match match in PhraseRegexes.GetOrAdd(phrase, BuildPhraseRegex).Matches(upper))
                {
                    matches.Add(new WordMatch(match.Index, match.Length, phrase));
                }

                continue;
            }

            // The scan continues at the next character after each occurrence.
            for (var idx = 0; idx <= upper.Length - word.Length;)
            {
                var found = upper.IndexOf(word, idx, StringComparison.Ordinal);
                if (found < 0)
                {
                    break;
                }
                // A boundary is any non-letter, so digits and apostrophes end a word: "SWEAR'S"
                // counts "SWEAR", "SWEARS" does not.
                var before = found == 0 || !char.IsLetter(upper[found - 1]);
                var endsAt = found + word.Length;
                var after = endsAt >= upper.Length || !char.IsLetter(upper[endsAt]);
                if (before && after)
                {
                    matches.Add(new WordMatch(found, word.Length, word));
                }

                // Advancing by one, not by the word's length, keeps overlapping hits; "AA" in
                // "AAA" is tried at 0 and 1.
                idx = found + 1;
            }
        }

        // Each entry adds its hits in its own pass, so only this sort puts the results in text
        // order.
        matches.Sort((a, b) => a.Index.CompareTo(b.Index));
        return matches;
    }

    /// <summary>Words masked in the transcript itself — "f***", and "[BLEEP]"/"(censored)"
    /// cues — counted as detections in their own right, independent of the swears list.</summary>
    public static List<WordMatch> FindMasked(string text)
    {
        var matches = new List<WordMatch>();
        if (string.IsNullOrEmpty(text))
        {
            return matches;
        }

        foreach (Match match in MaskedTokenRegex.Matches(text))
        {
            matches.Add(new WordMatch(match.Index, match.Length, MaskedLabel));
        }
        foreach (Match match in BleepMarkerRegex.Matches(text))
        {
            matches.Add(new WordMatch(match.Index, match.Length, MaskedLabel));
        }

        // The two regexes can overlap and neither list is deduplicated, so a single spot may be
        // reported twice.
        matches.Sort((a, b) => a.Index.CompareTo(b.Index));
        return matches;
    }

    /// True when the line already masks a word.
    public static bool HasMaskedWord(string text) => FindMasked(text).Count > 0;

    /// <summary>Replaces bracketed bleep cues with one uniform marker; masked words
    /// themselves are left alone.</summary>
    public static string MarkBleeps(string text) => BleepMarkerRegex.Replace(text, "BLEEP**");

    /// <summary>Uppercases and trims punctuation off the ends only, keeping apostrophes,
    /// so "SWEARS." reads the same as "swears".</summary>
    public static string NormaliseWord(string word)
    {
        if (string.IsNullOrEmpty(word))
        {
            return string.Empty;
        }

        var upper = SubtitleFormatter.NormaliseSpace(word).Trim().ToUpperInvariant();
        var start = 0;
        var end = upper.Length - 1;
        // Apostrophes are kept at both ends, so "'EM" and "GOIN'" keep their meaning.
        while (start <= end && !char.IsLetterOrDigit(upper[start]) && upper[start] != '\'')
        {
            start++;
        }
        while (end >= start && !char.IsLetterOrDigit(upper[end]) && upper[end] != '\'')
        {
            end--;
        }

        // All-punctuation input, such as "...", collapses to the empty string.
        return start <= end ? upper[start..(end + 1)] : string.Empty;
    }
}
