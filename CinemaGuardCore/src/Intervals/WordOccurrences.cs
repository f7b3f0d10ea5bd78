using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Subtitles;

namespace CinemaGuard.Core.Intervals;

/// <summary>The hits of a scan as the words the review lists: one occurrence per moment, each
/// one ticked (muted) or unticked (left in).</summary>
public static class WordOccurrences
{
    /// <summary>Hits that overlap (<see cref="WordOccurrence.Overlaps"/>: same whole-line flag, spans
    /// crossing) become one occurrence, so the word the transcript and the subtitles both found is
    /// listed once. Occurrences come out in order of their start.</summary>
    public static List<WordOccurrence> Group(IEnumerable<Hit> hits)
    {
        var occurrences = new List<WordOccurrence>();
        foreach (var hit in hits.OrderBy(hit => hit.Start).ThenBy(hit => hit.End))
        {
            // Hits come in order of their start, so only the latest occurrence of the same kind
            // can still reach this one.
            var at = occurrences.FindLastIndex(occurrence => occurrence.WholeCue == hit.WholeCue);
            if (at >= 0 && occurrences[at].Overlaps(hit))
            {
                var joined = occurrences[at];
                occurrences[at] = new WordOccurrence
                {
                    Start = joined.Start,
                    End = Math.Max(joined.End, hit.End),
                    Hits = [.. joined.Hits, hit],
                };
                continue;
            }
            occurrences.Add(new WordOccurrence { Start = hit.Start, End = hit.End, Hits = [hit] });
        }
        return occurrences;
    }

    /// <summary>Fills in what the review shows beside each occurrence: the subtitle line on screen
    /// at its middle (cue times mapped through <paramref name="fit"/>) and the words the transcript
    /// heard within it.</summary>
    public static void Describe(IReadOnlyList<WordOccurrence> occurrences, PhononResult? transcript,
        IReadOnlyList<Cue>? cues, SyncFit fit)
    {
        foreach (var occurrence in occurrences)
        {
            var middle = (occurrence.Start + occurrence.End) / 2;
            if (cues is { Count: > 0 })
            {
                // Of the cues the occurrence reaches, the one nearest its middle.
                var line = cues
                    .Select(cue => (Cue: cue, Start: fit.Map(cue.Start.TotalSeconds), End: fit.Map(cue.End.TotalSeconds)))
                    .Where(cue => cue.Start < occurrence.End && occurrence.Start < cue.End)
                    .OrderBy(cue => Math.Max(0, Math.Max(cue.Start - middle, middle - cue.End)))
                    .Select(cue => SubtitleFormatter.FormatCue(cue.Cue.Text, singleLine: true))
                    .FirstOrDefault(text => text.Length > 0);
                occurrence.SubtitleText = line;
            }
            if (transcript is not null)
            {
                var heard = SubtitleFormatter.NormaliseSpace(string.Join(' ', transcript.Words
                    .Where(word => word.Start < occurrence.End && occurrence.Start < word.End)
                    .Select(word => word.Text.Trim()))).Trim();
                occurrence.HeardText = heard.Length > 0 ? heard : null;
            }
        }
    }

    /// <summary>The scan's hits without those of the occurrences the review unticked, and the
    /// ranges built again from what is left. The fits and the rest of the scan are kept.</summary>
    public static HitSet LeaveIn(HitSet hits, IReadOnlyList<WordOccurrence> occurrences, double duration, double audioOffset)
    {
        var leftIn = occurrences.Where(occurrence => !occurrence.Mute).SelectMany(occurrence => occurrence.Hits).ToHashSet();
        var kept = hits.Hits.Where(hit => !leftIn.Contains(hit)).ToList();
        return hits with { Hits = kept, Ranges = HitCollector.BuildRanges(kept, duration, audioOffset) };
    }

    /// <summary>Whether a hit found apart from the scan (a side channel's own transcript, a
    /// subtitle line) falls on a word the review left in: it would have been grouped with it.</summary>
    public static bool IsLeftIn(Hit hit, IReadOnlyList<WordOccurrence> leftIn) =>
        leftIn.Any(occurrence => occurrence.Overlaps(hit) || occurrence.Hits.Contains(hit));

    /// <summary>Where in the output cues the words the review left in are written, so the
    /// censored subtitles leave them unmasked too. Per cue index, the matches to spare.</summary>
    /// <remarks>Each left-in occurrence spares, for each of its words, as many matches as its
    /// busiest source heard (one spoken word found by the transcript and the subtitles is still
    /// one word). The matches taken are those in cues it overlaps, nearest its middle by their
    /// place in the line, cue times mapped through <paramref name="fit"/>.</remarks>
    public static Dictionary<int, List<WordMatch>> SparedInCues(IReadOnlyList<WordOccurrence> occurrences, List<Cue> cues, SyncFit fit)
    {
        var spared = new Dictionary<int, List<WordMatch>>();
        foreach (var occurrence in occurrences.Where(occurrence => !occurrence.Mute))
        {
            var middle = (occurrence.Start + occurrence.End) / 2;
            // A masked word is already hidden in the subtitles; there is nothing to spare.
            foreach (var label in occurrence.Hits.Select(hit => hit.Label).Where(label => label != SwearMatcher.MaskedLabel).Distinct(StringComparer.Ordinal))
            {
                var words = occurrence.Hits.Where(hit => hit.Label == label).GroupBy(hit => hit.Source).Max(group => group.Count());
                var candidates = new List<(int Cue, WordMatch Match, double Distance)>();
                for (var i = 0; i < cues.Count; i++)
                {
                    var cue = cues[i];
                    double start = fit.Map(cue.Start.TotalSeconds), end = fit.Map(cue.End.TotalSeconds);
                    if (!(start < occurrence.End && occurrence.Start < end) || cue.Text.Length == 0)
                    {
                        continue;
                    }
                    foreach (var match in SwearMatcher.Find(cue.Text, [label]))
                    {
                        // The moment the match is said, by its place in the line.
                        var at = start + (match.Index + match.Length / 2d) / cue.Text.Length * (end - start);
                        candidates.Add((i, match, Math.Abs(at - middle)));
                    }
                }
                foreach (var (cue, match, _) in candidates.OrderBy(candidate => candidate.Distance).Take(words))
                {
                    if (!spared.TryGetValue(cue, out var list))
                    {
                        spared[cue] = list = new List<WordMatch>();
                    }
                    if (!list.Contains(match))
                    {
                        list.Add(match);
                    }
                }
            }
        }
        return spared;
    }
}
