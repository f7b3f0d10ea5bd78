using System;
using System.Collections.Generic;
using System.Linq;
using CinemaGuard.Core.Subtitles;

namespace CinemaGuard.Core.Phonon;

/// <summary>
/// Turns the transcription's segments into subtitles made of whole sentences and
/// thought groups, and dense ones into two readable, timed cues.
/// </summary>
public static class CueBuilder
{
    private sealed class Piece
    {
        public double Start;
        public double End;
        public string Text = string.Empty;
        public List<PhononWord> Words = [];
    }

    public const int CueLineChars = 42;
    public const int CueLines = 2;
    public const double MinPieceSeconds = 0.8;
    public const double MinCueSeconds = 0.8;
    public const double MaxCueSeconds = 7.0;

    /// <summary>How far, in seconds, a word may reach past its segment's edges.</summary>
    private const double WordSlackSeconds = 0.05;

    public static List<Cue> Build(PhononResult result, double maxCps)
    {
        // A result with no segments or words builds no cues rather than failing.
        var segments = result.Segments ?? [];
        var words = result.Words ?? [];
        var perSegment = AttachWords(segments, words);

        var pieces = new List<Piece>();
        for (var i = 0; i < segments.Count; i++)
        {
            var piece = new Piece
            {
                Start = segments[i].Start,
                End = segments[i].End,
                Text = segments[i].Text ?? string.Empty,
                Words = perSegment[i],
            };
            // Each segment is split on its own; words are never moved between segments.
            pieces.AddRange(SplitDense(piece, maxCps));
        }

        for (var i = 0; i < pieces.Count; i++)
        {
            // Overlaps are resolved by moving the later piece's start, so cues stay in order and
            // never share screen time.
            if (i > 0 && pieces[i].Start < pieces[i - 1].End) pieces[i].Start = pieces[i - 1].End;
            // A piece left empty or reversed gets 40 ms, the same gap used between cues below.
            if (pieces[i].End <= pieces[i].Start) pieces[i].End = pieces[i].Start + 0.04;
        }

        // A piece the split could not make readable keeps its whole-sentence
        // rendering, but is held on screen just long enough to read at the rate.
        for (var i = 0; i < pieces.Count; i++)
        {
            if (Cps(pieces[i].Text, pieces[i].Start, pieces[i].End) <= maxCps) continue;
            var readable = pieces[i].Start + pieces[i].Text.Length / maxCps;
            // The last piece has no neighbour, so it may run as long as reading needs, still
            // capped at MaxCueSeconds.
            var room = i + 1 < pieces.Count ? pieces[i + 1].Start - 0.04 : readable;
            // An end is only ever lengthened here, never cut short of where speech ended.
            pieces[i].End = Math.Max(pieces[i].End,
                Math.Min(Math.Min(readable, room), pieces[i].Start + MaxCueSeconds));
        }

        for (var i = 0; i < pieces.Count; i++)
        {
            if (pieces[i].End - pieces[i].Start > MaxCueSeconds) pieces[i].End = pieces[i].Start + MaxCueSeconds;
            if (pieces[i].End - pieces[i].Start < MinCueSeconds)
            {
                // A short cue grows toward 0.8 s but stops 40 ms before the next cue starts.
                var room = i + 1 < pieces.Count ? pieces[i + 1].Start - 0.04 : double.PositiveInfinity;
                pieces[i].End = Math.Max(pieces[i].End, Math.Min(pieces[i].Start + MinCueSeconds, room));
            }
        }

        // Empty pieces are dropped only now, after they have taken part in the timing passes.
        return pieces.Where(piece => !string.IsNullOrWhiteSpace(piece.Text))
            .Select(piece => new Cue
            {
                StartSeconds = piece.Start,
                EndSeconds = piece.End,
                Text = Layout(piece.Text),
            })
            .ToList();
    }

    /// <summary>
    /// Which recognised words belong to each segment, and which words the
    /// segment text is built from. Attribution is by time: a word inside a
    /// segment, give or take a small slack, belongs to it.
    /// </summary>
    private static List<List<PhononWord>> AttachWords(List<PhononSegment> segments, List<PhononWord> words)
    {
        var attached = new List<List<PhononWord>>(segments.Count);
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
            // segment cannot be split by words.
            attached.Add(string.Equals(join, segment.Text, StringComparison.Ordinal)
                ? list
                : []); // normalization changed the text; keep it whole rather than pair them up wrongly
        }
        return attached;
    }

    private static List<Piece> SplitDense(Piece cue, double maxCps)
    {
        var rate = Cps(cue.Text, cue.Start, cue.End);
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

    /// <summary>
    /// Wraps to lines of at most <paramref name="width"/> characters, treating a
    /// word longer than the width as its own line rather than breaking it.
    /// </summary>
    public static List<string> Wrap(string text, int width = CueLineChars)
    {
        var lines = new List<string>();
        var line = string.Empty;
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.Length == 0)
            {
                line = word;
                continue;
            }
            if (line.Length + 1 + word.Length <= width)
            {
                line += " " + word;
                continue;
            }
            lines.Add(line);
            line = word;
        }
        if (line.Length > 0) lines.Add(line);
        return lines;
    }

    /// <summary>A cue's text, split into at most two lines of balanced length.</summary>
    public static string Layout(string text)
    {
        // Text that already fits one line is never broken.
        if (text.Length <= CueLineChars) return text;
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        (int Difference, string Both)? best = null;
        for (var cut = 1; cut < words.Length; cut++)
        {
            var first = string.Join(" ", words.Take(cut));
            var rest = string.Join(" ", words.Skip(cut));
            if (first.Length > CueLineChars || rest.Length > CueLineChars) continue;
            // Ending a line on a clause break looks better than any length balance.
            var tail = first.TrimEnd();
            // A clause break takes 4 characters off the score: it beats balance unless the lengths
            // differ by 4 or more.
            var breakScore = tail.Length > 0 && ",;:".Contains(tail[^1]) ? 0 : 4;
            var difference = Math.Abs(first.Length - rest.Length) + breakScore;
            if (best is null || difference < best.Value.Difference)
                best = (difference, first + "\n" + rest);
        }
        // When no two-line cut fits, the text is wrapped into as many lines as it needs.
        return best?.Both ?? string.Join("\n", Wrap(text));
    }

    private static double Cps(string text, double start, double end) =>
        text.Length / Math.Max(0.001, end - start);
}
