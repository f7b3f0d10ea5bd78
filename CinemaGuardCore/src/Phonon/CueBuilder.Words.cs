using System;
using System.Collections.Generic;
using System.Linq;

namespace CinemaGuard.Core.Phonon;

/// <summary>
/// Turns the transcription's segments into subtitles made of whole sentences and
/// thought groups, and dense ones into two readable, timed cues.
/// </summary>
public static partial class CueBuilder
{
    /// <summary>How far, in seconds, a word may reach past its segment's edges.</summary>
    private const double WordSlackSeconds = 0.05;

    /// <summary>
    /// Which recognised words belong to each segment, and which words the
    /// segment text is built from. Attribution is by time: a word inside a
    /// segment, give or take a small slack, belongs to it.
    /// </summary>
    private static List<List<PhononWord>> AttachWords(List<PhononSegment> segments, List<PhononWord> words)
    {
        var attached = new List<List<PhononWord>>(segments.Count);
        // The position is shared across segments, so each word is looked at in order and at most
        // once.
        var j = 0;
        foreach (var segment in segments)
        {
            var list = new List<PhononWord>();
            while (j < words.Count)
            {
                var word = words[j];
                // Segments and words are both taken to be in time order; a word ending before this
                // segment can belong to no later one either, so it is skipped for good.
                if (word.End <= segment.Start - WordSlackSeconds)
                {
                    j++;
                    continue;
                }
                if (word.Start >= segment.Start - WordSlackSeconds &&
                    word.End <= segment.End + WordSlackSeconds)
                {
                    list.Add(word);
                    j++;
                    continue;
                }
                // A word that neither ends before the segment nor fits inside it is left for the
                // next segment.
                break;
            }

            var join = string.Join(" ", list.Select(w => w.Text));
            // Words pair with a segment only if they rebuild its text exactly; otherwise the
            // segment cannot be split by words, though the words stay consumed.
            attached.Add(string.Equals(join, segment.Text, StringComparison.Ordinal)
                ? list
                : []); // normalization changed the text; keep it whole rather than pair them up wrongly
        }
        return attached;
    }

    /// <summary>A cue that cannot hold its words inside the reading limit is cut
    /// into shorter pieces by word timing, never by gaps.</summary>
    private static List<Piece> SplitDense(Piece cue, double maxCps)
    {
        var rate = Cps(cue.Text, cue.Start, cue.End);
        // Fewer than two words leaves nothing to split.
        if (cue.Words.Count < 2 || rate <= maxCps) return [cue];

        (double Excess, int Difference, int Cut)? best = null;
        for (var cut = 1; cut < cue.Words.Count; cut++)
        {
            var first = cue.Words.Take(cut).ToList();
            var rest = cue.Words.Skip(cut).ToList();
            var firstText = string.Join(" ", first.Select(w => w.Text));
            var restText = string.Join(" ", rest.Select(w => w.Text));
            // A side that would need a third line is never a candidate.
            if (Wrap(firstText).Count > CueLines || Wrap(restText).Count > CueLines) continue;

            var firstStart = first[0].Start;
            var firstEnd = first[^1].End;
            var restStart = rest[0].Start;
            var restEnd = rest[^1].End;
            // Halves are measured by their words' timing, so silence before or after does not
            // count.
            if (firstEnd - firstStart < MinPieceSeconds || restEnd - restStart < MinPieceSeconds) continue;

            // Excess is rounded to three places so tiny float differences do not decide between
            // equally good cuts.
            var excess = Math.Round(
                Math.Max(0, Cps(firstText, firstStart, firstEnd) - maxCps)
                + Math.Max(0, Cps(restText, restStart, restEnd) - maxCps), 3);
            // Splitting must make the pair better than the original.
            if (excess >= rate - maxCps - 1e-9) continue;
            var difference = Math.Abs(firstText.Length - restText.Length);
            // Among cuts of equal excess the one with the more even halves wins.
            if (best is null || excess < best.Value.Excess - 1e-9 ||
                (Math.Abs(excess - best.Value.Excess) < 1e-9 && difference < best.Value.Difference))
                best = (excess, difference, cut);
        }

        if (best is null) return [cue];

        var chosen = best.Value.Cut;
        var left = cue.Words.Take(chosen).ToList();
        var right = cue.Words.Skip(chosen).ToList();
        // The left half ends no later than the right half's first word, so the halves cannot overlap.
        var split = new Piece
        {
            Start = left[0].Start,
            End = Math.Min(left[^1].End, right[0].Start),
            Text = string.Join(" ", left.Select(w => w.Text)),
            Words = left,
        };
        var remainder = new Piece
        {
            Start = right[0].Start,
            End = right[^1].End,
            Text = string.Join(" ", right.Select(w => w.Text)),
            Words = right,
        };
        // Each half is split again until it is readable or cannot be improved; every split leaves
        // fewer words on each side, so this ends.
        return SplitDense(split, maxCps).Concat(SplitDense(remainder, maxCps)).ToList();
    }
}
