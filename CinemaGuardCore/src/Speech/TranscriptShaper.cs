/*
 * Shape drops words with blank text or an end before their start, sorts the rest by start time,
 * rounds times to milliseconds and trims the text. Split then groups those words into cues. When
 * no words survive, the fallback segments are returned unchanged, or an empty list if there are
 * none. Either way, the result's Text is the segments joined with spaces.
 */
using System.Text;
using CinemaGuard.Core.Phonon;

namespace CinemaGuard.Core.Speech;

/// <summary>
/// Turns a backend's word list into sentence cues, falling back to its own segments when it reports no words.
/// </summary>
public static class TranscriptShaper
{
    /// <summary>A pause this long starts a new cue even mid-sentence.</summary>
    public const double PauseSplitSeconds = 0.8;

    /// <summary>Subtitle readability, and it keeps a cue from running on past the dialogue.</summary>
    public const double MaxSegmentSeconds = 8;

    public static PhononResult Shape(List<PhononWord> words, double durationSeconds,
        List<PhononSegment>? fallbackSegments = null)
    {
        var clean = words
            .Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.End >= w.Start)
            .OrderBy(w => w.Start)
            .Select(w => new PhononWord { Start = Round(w.Start), End = Round(Math.Max(w.End, w.Start)), Text = w.Text.Trim() })
            .ToList();

        // When the fallback is used, Words in the result is empty while Segments come from the
        // backend.
        var segments = clean.Count > 0
            ? Split(clean)
            : fallbackSegments ?? [];

        return new PhononResult
        {
            Words = clean,
            Segments = segments,
            Text = string.Join(" ", segments.Select(s => s.Text)).Trim(),
            DurationSeconds = durationSeconds,
        };
    }

    private static List<PhononSegment> Split(List<PhononWord> words)
    {
        var sentences = new List<PhononSegment>();
        var current = new List<PhononWord>();

        foreach (var word in words)
        {
            if (current.Count > 0)
            {
                var last = current[^1];
                var gap = word.Start - last.End;
                // Length runs from the cue's first word start to this word's end, so a word that
                // would stretch the cue past the limit starts a new one. For example, a cue
                // starting at 10.0 and a word ending at 18.2 gives 8.2, which splits. A single
                // word longer than 8 s still forms its own cue.
                var length = word.End - current[0].Start;
                // The check runs before the word is added, so punctuation closes the cue on the
                // word that carries it. For example, a word ending at 5.0 followed by one starting
                // at 5.8 gives a gap of 0.8, which splits.
                if (EndsSentence(last.Text) || gap >= PauseSplitSeconds || length > MaxSegmentSeconds)
                {
                    sentences.Add(ToSegment(current));
                    current = [];
                }
            }
            current.Add(word);
        }
        if (current.Count > 0) sentences.Add(ToSegment(current));
        return sentences;
    }

    private static bool EndsSentence(string text)
    {
        // Closing quotes and brackets are stripped first, so a word like done." still counts as
        // ending a sentence.
        var t = text.TrimEnd('"', '\'', ')', ']', '»', '”', '’');
        return t.EndsWith('.') || t.EndsWith('?') || t.EndsWith('!') || t.EndsWith('…') || t.EndsWith('。') || t.EndsWith('？') || t.EndsWith('！');
    }

    private static PhononSegment ToSegment(List<PhononWord> words)
    {
        var text = new StringBuilder();
        foreach (var word in words)
        {
            if (text.Length > 0) text.Append(' ');
            text.Append(word.Text);
        }
        return new PhononSegment { Start = words[0].Start, End = words[^1].End, Text = text.ToString() };
    }

    private static double Round(double seconds) => Math.Round(seconds, 3);
}
