using CinemaGuard.Core.Subtitles;

namespace CinemaGuard.Core.Phonon;

/// <summary>Turns recognized speech into display cues: recognizer timing, two lines
/// of 42 characters, a readable pace.</summary>
public static class CueBuilder
{
    public const int CueLineChars = 42;
    public const int CueLines = 2;
    public const double MinPieceSeconds = 0.8;
    public const double MinCueSeconds = 0.8;
    public const double MaxCueSeconds = 7.0;

    public static List<Cue> Build(PhononResult result, double maxCps)
    {
        // A missing list counts as empty.
        var segments = result.Segments ?? new List<PhononSegment>();
        var words = result.Words ?? new List<PhononWord>();
        // Segments may overlap in time, so a word could fit more than one;
        // every word is only used once.
        var attached = AttachWords(segments, words);
        var pieces = new List<Piece>();
        for (int index = 0; index < segments.Count; index++)
        {
            var piece = new Piece
            {
                Start = segments[index].Start,
                End = segments[index].End,
                Text = segments[index].Text ?? string.Empty,
                Words = attached[index],
            };
            // One segment can come back as several pieces.
            pieces.AddRange(SplitDense(piece, maxCps));
        }
        for (int index = 0; index < pieces.Count; index++)
        {
            // Overlap is removed by moving the later start, never the earlier end.
            if (index > 0 && pieces[index].Start < pieces[index - 1].End)
            {
                pieces[index].Start = pieces[index - 1].End;
            }
            if (pieces[index].End <= pieces[index].Start)
            {
                // A piece with no length gets 0.04 s.
                pieces[index].End = pieces[index].Start + 0.04;
            }
        }
        // A piece that is still too fast on its own gets time from the gap after
        // it, as far as its text needs.
        for (int index = 0; index < pieces.Count; index++)
        {
            if (Cps(pieces[index].Text, pieces[index].Start, pieces[index].End) <= maxCps)
            {
                continue;
            }
            // Example: 84 characters at 17 cps want to end 4.94 s after the start. The end stops
            // 0.04 s before the next piece and never moves earlier.
            double wanted = pieces[index].Start + pieces[index].Text.Length / maxCps;
            double room = index + 1 < pieces.Count ? pieces[index + 1].Start - 0.04 : wanted;
            pieces[index].End = Math.Max(pieces[index].End,
                Math.Min(Math.Min(wanted, room), pieces[index].Start + MaxCueSeconds));
        }
        for (int index = 0; index < pieces.Count; index++)
        {
            if (pieces[index].End - pieces[index].Start > MaxCueSeconds)
            {
                pieces[index].End = pieces[index].Start + MaxCueSeconds;
            }
            if (pieces[index].End - pieces[index].Start < MinCueSeconds)
            {
                // The last piece has nothing after it and always reaches the minimum. Other pieces
                // stop 0.04 s short of the next one, so they can stay under 0.8 s.
                double room = index + 1 < pieces.Count ? pieces[index + 1].Start - 0.04 : double.PositiveInfinity;
                pieces[index].End = Math.Max(pieces[index].End,
                    Math.Min(pieces[index].Start + MinCueSeconds, room));
            }
        }
        // Blank pieces go only now, so their time still limited their neighbours' room above.
        return pieces.Where(piece => !string.IsNullOrWhiteSpace(piece.Text)).Select(piece => new Cue
        {
            StartSeconds = piece.Start,
            EndSeconds = piece.End,
            Text = Layout(piece.Text),
        }).ToList();
    }

    private static List<List<PhononWord>> AttachWords(List<PhononSegment> segments, List<PhononWord> words)
    {
        var result = new List<List<PhononWord>>(segments.Count);
        // The position is shared across segments, so each word is looked at in order and at most
        // once.
        int index = 0;
        foreach (PhononSegment segment in segments)
        {
            var mine = new List<PhononWord>();
            while (index < words.Count)
            {
                PhononWord word = words[index];
                // Words that end before this segment starts belong to an earlier one.
                if (word.End <= segment.Start - 0.05)
                {
                    index++;
                    continue;
                }
                // A word that sticks out of this segment by more than 0.05 s ends the segment's
                // list. It stays unconsumed for the next segment.
                if (word.Start < segment.Start - 0.05 || word.End > segment.End + 0.05)
                {
                    break;
                }
                mine.Add(word);
                index++;
            }
            string joined = string.Join(" ", mine.Select(word => word.Text));
            // Words count only when they spell the segment's text exactly. Otherwise the piece
            // gets none and SplitDense leaves it whole, though the words stay consumed.
            result.Add(string.Equals(joined, segment.Text, StringComparison.Ordinal) ? mine : new List<PhononWord>());
        }
        return result;
    }

    /// <summary>A cue that cannot hold its words inside the reading limit is cut
    /// into shorter pieces by word timing, never by gaps.</summary>
    private static List<Piece> SplitDense(Piece cue, double maxCps)
    {
        double pace = Cps(cue.Text, cue.Start, cue.End);
        // Fewer than two words leaves nothing to split.
        if (cue.Words.Count < 2 || pace <= maxCps)
        {
            return new List<Piece> { cue };
        }
        (double Cost, int Length, int Cut)? best = null;
        for (int cut = 1; cut < cue.Words.Count; cut++)
        {
            List<PhononWord> first = cue.Words.Take(cut).ToList();
            List<PhononWord> second = cue.Words.Skip(cut).ToList();
            string firstText = string.Join(" ", first.Select(word => word.Text));
            string secondText = string.Join(" ", second.Select(word => word.Text));
            // Each half must wrap into at most two lines of 42 characters.
            if (Wrap(firstText).Count > 2 || Wrap(secondText).Count > 2)
            {
                continue;
            }
            double firstStart = first[0].Start, firstEnd = first[^1].End;
            double secondStart = second[0].Start, secondEnd = second[^1].End;
            // Halves are measured by their words' timing, so silence before or after does not
            // count.
            if (firstEnd - firstStart < MinPieceSeconds || secondEnd - secondStart < MinPieceSeconds)
            {
                continue;
            }
            // Both halves must be easier to read than the original was.
            double cost = Math.Round(Math.Max(0.0, Cps(firstText, firstStart, firstEnd) - maxCps)
                + Math.Max(0.0, Cps(secondText, secondStart, secondEnd) - maxCps), 3);
            if (cost >= pace - maxCps - 1e-9)
            {
                continue;
            }
            int gap = Math.Abs(firstText.Length - secondText.Length);
            // On equal cost, the cut with the more even text lengths wins.
            if (best is null || cost < best.Value.Cost - 1e-9
                || (Math.Abs(cost - best.Value.Cost) < 1e-9 && gap < best.Value.Length))
            {
                best = (cost, gap, cut);
            }
        }
        if (best is null)
        {
            return new List<Piece> { cue };
        }
        int cutAt = best.Value.Cut;
        List<PhononWord> head = cue.Words.Take(cutAt).ToList();
        List<PhononWord> tail = cue.Words.Skip(cutAt).ToList();
        // The head ends no later than the tail's first word, so the halves cannot overlap.
        var left = new Piece
        {
            Start = head[0].Start,
            End = Math.Min(head[^1].End, tail[0].Start),
            Words = head,
        };
        left.Text = string.Join(" ", head.Select(word => word.Text));
        var right = new Piece
        {
            Start = tail[0].Start,
            End = tail[^1].End,
            Text = string.Join(" ", tail.Select(word => word.Text)),
            Words = tail,
        };
        // Each half has fewer words than the piece, so the recursion ends.
        return SplitDense(left, maxCps).Concat(SplitDense(right, maxCps)).ToList();
    }

    /// <summary>Fills lines word by word up to the given width; words break on spaces.</summary>
    public static List<string> Wrap(string text, int width = CueLineChars)
    {
        var lines = new List<string>();
        string current = string.Empty;
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A word wider than the line still gets a line of its own and is never broken.
            if (current.Length == 0)
            {
                current = word;
            }
            else if (current.Length + 1 + word.Length <= width)
            {
                current += " " + word;
            }
            else
            {
                lines.Add(current);
                current = word;
            }
        }
        if (current.Length > 0)
        {
            lines.Add(current);
        }
        return lines;
    }

    /// <summary>Two lines of 42 characters when the words allow it: every way of
    /// splitting once, lines as even as they can be, a break after a comma,
    /// semicolon or colon preferred.</summary>
    public static string Layout(string text)
    {
        // Text that fits one line stays on one line.
        if (text.Length <= CueLineChars)
        {
            return text;
        }
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        (int Cost, string Pair)? best = null;
        for (int cut = 1; cut < words.Length; cut++)
        {
            string upper = string.Join(" ", words.Take(cut));
            string lower = string.Join(" ", words.Skip(cut));
            if (upper.Length > CueLineChars || lower.Length > CueLineChars)
            {
                continue;
            }
            string upperTrimmed = upper.TrimEnd();
            // A break at a preferred mark costs nothing, and any other costs 4. Thus a preferred
            // break wins unless it makes the lines more than 4 characters more uneven.
            int breakCost = upperTrimmed.Length > 0 && "\u002C\u003B\u003A".Contains(upperTrimmed[^1]) ? 0 : 4;
            int cost = Math.Abs(upper.Length - lower.Length) + breakCost;
            // Strict comparison keeps the earliest cut on a tie.
            if (best is null || cost < best.Value.Cost)
            {
                best = (cost, upper + "\n" + lower);
            }
        }
        // When no single cut fits both lines, Wrap decides, and that can give more than two lines.
        return best?.Pair ?? string.Join("\n", Wrap(text));
    }

    private static double Cps(string text, double start, double end)
    {
        // A 1 ms floor keeps a zero or negative length from dividing by zero.
        return text.Length / Math.Max(0.001, end - start);
    }

    private sealed class Piece
    {
        public double Start;
        public double End;
        public string Text = string.Empty;
        public List<PhononWord> Words = new();
    }
}
