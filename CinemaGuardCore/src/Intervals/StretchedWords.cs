using System;
using System.Collections.Generic;
using System.Linq;
using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Subtitles;

namespace CinemaGuard.Core.Intervals;

/// <summary>
/// Cuts back transcript words whose aligned end runs on past the point the word could plausibly
/// still have been said.
///
/// <para>
/// A word may run for a base second plus a fixed share per syllable. A word longer than that is cut
/// to the end of the caption it falls in, or, where no caption covers it and it runs right up to the
/// next word, to its plausible length.
/// </para>
/// </summary>
public static class StretchedWords
{
    /// <summary>
    /// Worked example: a three-syllable word may run 1.0 + 3 × 0.35 = 2.05 seconds before it counts
    /// as stretched.
    /// </summary>
    private const double BaseSeconds = 1.0;
    private const double SecondsPerSyllable = 0.35;
    // A word may still be being said just after its caption has gone; this much later is not.
    private const double CaptionLeewaySeconds = 0.3;
    // The floor: however short a word's own puff of air, it is pronounceable as a syllable.
    private const double ShortestSeconds = 0.3;
    // Gap under which a word is taken to run straight into the next; well under a frame at 24 fps.
    private const double TouchingSeconds = 0.01;

    /// <summary>How long a word may run for: a base second plus <see cref="SecondsPerSyllable"/> for each syllable <see cref="WordAlignment.Syllables"/> counts.</summary>
    public static double LongestPlausible(string text)
    {
        // Only letters, upper-cased, reach the syllable count, so punctuation and digits add
        // nothing to the limit.
        var letters = new string(text.Where(char.IsLetter).Select(char.ToUpperInvariant).ToArray());
        return BaseSeconds + (SecondsPerSyllable * WordAlignment.Syllables(letters));
    }

    /// <summary>
    /// The same transcript, with every word that ran too long cut back and the cut recorded — or, if
    /// nothing ran away, the transcript handed back untouched. Every word keeps its place.
    /// </summary>
    public static (PhononResult Transcript, List<TrimmedWord> Trimmed) Trim(
        PhononResult transcript,
        HitSource source,
        IReadOnlyList<Cue>? cues,
        SyncFit fit)
    {
        var trimmed = new List<TrimmedWord>();
        List<PhononWord>? words = null;
        // Captions are used only when the sync fit was accepted; otherwise the list is empty and
        // every long word falls to the no-caption branch.
        var captions = cues is { Count: > 0 } && fit.Accepted
            ? cues.Select(c => (Start: fit.Map(c.Start.TotalSeconds), End: fit.Map(c.End.TotalSeconds))).ToList()
            : new List<(double Start, double End)>();

        for (var i = 0; i < transcript.Words.Count; i++)
        {
            var word = transcript.Words[i];
            var longest = LongestPlausible(word.Text);
            if (word.End - word.Start <= longest)
                continue;

            // Of all captions whose span, widened by the leeway, holds the word's start, the
            // latest ending one wins; Max over nullable yields null when none match.
            var latestEnd = captions
                .Where(c => c.Start - CaptionLeewaySeconds <= word.Start && word.Start <= c.End + CaptionLeewaySeconds)
                .Max(new Func<(double Start, double End), double?>(c => c.End));
            double end;
            string reason;
            if (latestEnd is { } ended)
            {
                // A word ending within the leeway after its caption is left alone even though it
                // exceeds its plausible length.
                if (word.End <= ended + CaptionLeewaySeconds)
                    continue;
                // Cutting to the caption end never leaves the word shorter than the floor, even
                // when the caption ended before or just after the word began.
                end = Math.Max(ended, word.Start + ShortestSeconds);
                reason = "its caption ends there";
            }
            else
            {
                var next = i + 1 < transcript.Words.Count ? transcript.Words[i + 1] : null;
                // Without a caption, only a word that runs into the next word is cut; a long word
                // followed by a gap, or the last word, is kept as is.
                if (next is null || next.Start - word.End > TouchingSeconds)
                    continue;
                end = word.Start + longest;
                reason = "no caption; it ran up to the next word";
            }

            // The copy is made on the first cut only, so an untouched transcript is returned as
            // the same instance.
            words ??= transcript.Words.ToList();
            words[i] = new PhononWord { Start = word.Start, End = end, Text = word.Text };
            trimmed.Add(new TrimmedWord(source, word.Text, word.Start, word.End, end, reason));
        }

        if (words is null)
            return (transcript, trimmed);

        return (new PhononResult
            {
                Text = transcript.Text,
                Segments = transcript.Segments,
                Words = words,
                DurationSeconds = transcript.DurationSeconds,
                Truncated = transcript.Truncated,
                Extra = transcript.Extra,
            }, trimmed);
    }
}

/// <summary>One word that was cut back, as the log reads it.</summary>
/// <param name="Source">Whose alignment it was read out of.</param>
/// <param name="Text">The word, exactly as that transcriber heard it.</param>
/// <param name="Start">Where it began.</param>
/// <param name="End">Where the transcriber had it end.</param>
/// <param name="TrimmedEnd">The end it was cut to.</param>
/// <param name="Reason">What the trim was made against.</param>
public sealed record TrimmedWord(
    HitSource Source,
    string Text,
    double Start,
    double End,
    double TrimmedEnd,
    string Reason);
