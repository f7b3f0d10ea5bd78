using CinemaGuard.Core.Subtitles;

namespace CinemaGuard.Core.Phonon;

/// <summary>Turns recognized speech into display cues: recognizer timing, two lines
/// of 42 characters, a readable pace.</summary>
public static partial class CueBuilder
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
            int breakCost = upperTrimmed.Length > 0 && ",;:".Contains(upperTrimmed[^1]) ? 0 : 4;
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
