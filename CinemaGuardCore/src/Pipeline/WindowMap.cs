using CinemaGuard.Core.Phonon;

namespace CinemaGuard.Core.Pipeline;

/// <summary>
/// Where each piece of a window's joined run sits: its start in the joined WAV and its start in
/// the source, so results found there map back.
/// </summary>
public sealed class WindowMap(IReadOnlyList<WindowMap.Piece> pieces, double joinedSeconds)
{
    public IReadOnlyList<Piece> Pieces { get; } = pieces;

    /// <summary>The length of the joined audio, in seconds.</summary>
    public double JoinedSeconds { get; } = joinedSeconds;

    /// <summary>The piece containing a joined-time, or -1 when it falls in flank padding.</summary>
    public int PieceAt(double joined)
    {
        // Binary search assumes the pieces are sorted by JoinedStart and do not overlap; an
        // unsorted list can miss a piece that holds the time.
        var low = 0;
        var high = Pieces.Count - 1;
        while (low <= high)
        {
            var middle = (low + high) / 2;
            var piece = Pieces[middle];
            // Both ends count as inside, so a time exactly on a shared boundary returns whichever
            // of the two pieces the search reaches first.
            if (joined < piece.JoinedStart) high = middle - 1;
            else if (joined > piece.JoinedEnd) low = middle + 1;
            else return middle;
        }
        return -1;
    }

    /// <summary>
    /// Clamping keeps a word that spills past its piece inside that piece's source span. For
    /// example, a piece at joined 10–15 with SourceStart 100 maps joined 16 to 105, not 106.
    /// </summary>
    private static double ToSource(Piece piece, double joined) =>
        piece.SourceStart + Math.Clamp(joined, piece.JoinedStart, piece.JoinedEnd) - piece.JoinedStart;

    /// <summary>
    /// Maps a joined-time result back to source time and returns just the part that falls in
    /// <paramref name="source"/>'s pieces: words are assigned by joined-time position, segments are
    /// split along the pieces they cross. A neighbouring window's results bring none.
    /// </summary>
    public PhononResult MapBack(PhononResult joined, string? source = null)
    {
        var placed = new List<(PhononWord Word, int Piece, double Joined)>();
        var own = Pieces.Where(piece => piece.Source == source).ToList();
        foreach (var word in joined.Words)
        {
            // A word belongs to the piece that holds its midpoint, so a word straddling a join
            // goes wholly to one side.
            var center = (word.Start + word.End) / 2;
            var piece = PieceAt(center);
            // Words in flank padding or in another source's pieces do not belong to this window.
            if (piece < 0 || Pieces[piece].Source != source) continue;
            placed.Add((new PhononWord
            {
                Start = ToSource(Pieces[piece], word.Start),
                End = ToSource(Pieces[piece], word.End),
                Text = word.Text
            }, piece, center));
        }
        var segments = new List<PhononSegment>();
        foreach (var segment in joined.Segments)
        {
            var crossed = new List<int>();
            for (var index = 0; index < Pieces.Count; index++)
            {
                var piece = Pieces[index];
                if (segment.Start < piece.JoinedEnd && segment.End > piece.JoinedStart)
                    crossed.Add(index);
            }
            foreach (var index in crossed)
            {
                var piece = Pieces[index];
                // Pieces of another source count as crossed, but yield nothing here.
                if (piece.Source != source) continue;
                // A segment inside one piece keeps its own text. One that crosses pieces is
                // rebuilt from the placed words of each piece, because its text cannot be split by
                // time.
                var text = crossed.Count == 1
                    ? segment.Text
                    : string.Join(" ", placed.Where(w => w.Piece == index &&
                            w.Joined >= segment.Start && w.Joined <= segment.End)
                        .Select(w => w.Word.Text.Trim()));
                // A crossed piece with no placed words in the segment yields no segment, not an
                // empty one.
                if (string.IsNullOrWhiteSpace(text)) continue;
                segments.Add(new PhononSegment
                {
                    Start = ToSource(piece, Math.Max(segment.Start, piece.JoinedStart)),
                    End = ToSource(piece, Math.Min(segment.End, piece.JoinedEnd)),
                    Text = text
                });
            }
        }
        // Words and segments are sorted by source time, because pieces from one source may not
        // come in source order in the joined run.
        var words = placed.Select(w => w.Word).OrderBy(w => w.Start).ToList();
        segments.Sort((a, b) => a.Start.CompareTo(b.Start));
        return new PhononResult
        {
            Text = string.Join(" ", segments.Select(segment => segment.Text.Trim())),
            Segments = segments,
            Words = words,
            DurationSeconds = own.Count > 0
                ? own.Max(piece => piece.SourceStart + piece.Length) : 0,
            Truncated = joined.Truncated
        };
    }

    /// <summary>
    /// One slice of the run, in joined-run time: <paramref name="JoinedStart"/> where it starts in
    /// the joined WAV, <paramref name="SourceStart"/> where it starts in its source file.
    /// <paramref name="Source"/> is the file it came from (null for a single-file run), so hits
    /// found in joined time can map back to the right source.
    /// </summary>
    public sealed record Piece(double JoinedStart, double Length, double SourceStart, string? Source = null)
    {
        public double JoinedEnd => JoinedStart + Length;
    }
}
