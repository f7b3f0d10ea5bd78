using CinemaGuard.Core.Subtitles;

namespace CinemaGuard.Core.Intervals;

/// <summary>Keeps a checked hit only when the subtitle says the same thing on screen at the same
/// moment. ASR spots sounds and cue text confirms meaning, so this removes sounds the subtitle
/// does not name; hits from sources that are not checked pass through untouched.</summary>
public static class SubtitleConfirmation
{
    /// <summary>A cue keeps its meaning a little past its own edges, so the lines within this
    /// distance of a hit count if they carry the word.</summary>
    public const double LeewaySeconds = 0.3;

    /// <summary>How far apart a hit and a subtitle line may sit and still be the same event.</summary>
    public const double FullReachSeconds = 1.0;

    /// <param name="transcriptHits">The hits, in cue order, with their editor adjustments
    /// already applied: they are the spans that will be cut.</param>
    /// <param name="cues">Every dialogue cue, before the matcher weeds anything out.</param>
    /// <param name="fit">The fit the clip was transcribed under, mapping subtitle time onto audio time.</param>
    /// <param name="options">The deck: its word lists and pads define both what counts as written
    /// and where the spoken word may be.</param>
    /// <param name="dropped">Receives every hit that was dropped and why, for the report.</param>
    public static List<Hit> OnScreen(IReadOnlyList<Hit> transcriptHits, IReadOnlyList<Cue> cues,
        SyncFit fit, HitCollectorOptions options, List<Dropped> dropped)
    {
        // Without an accepted fit, cue times cannot be placed on the audio, so nothing can be
        // weighed and every hit stands.
        if (!fit.Accepted || cues.Count == 0) return transcriptHits.ToList();

        // Cues whose mapped span is empty or inverted are removed, so they can neither confirm nor
        // count as near.
        var lines = cues.Select(cue => (Start: fit.Map(cue.Start.TotalSeconds), End: fit.Map(cue.End.TotalSeconds),
                Text: SubtitleFormatter.FormatCue(cue.Text, true)))
            .Where(line => line.End > line.Start)
            .OrderBy(line => line.Start)
            .ToList();

        var toSay = Entries(options);
        var kept = new List<Hit>(transcriptHits.Count);
        foreach (var hit in transcriptHits)
        {
            // Hits from sources that are not checked answer to their own layers.
            if (!Checked(hit)) { kept.Add(hit); continue; }

            var (from, to) = Spoken(hit, options);
            // A line is near when its span, widened by LeewaySeconds on each side, overlaps the
            // spoken range.
            var near = lines.Where(line => line.Start - LeewaySeconds <= to && from <= line.End + LeewaySeconds).ToList();
            // A hit with no subtitle to weigh stands: the dropping is for lines that do not name it.
            if (near.Count == 0 || near.Any(line => Has(line.Text, hit.Label, toSay))) { kept.Add(hit); continue; }
            // Only the first 80 characters of the joined lines go into the reason.
            dropped.Add(new Dropped(hit, $"the subtitle on screen says \"{Shorten(string.Join(" / ", near.Select(l => l.Text)))}\""));
        }
        return kept;
    }

    /// <summary>Keeps a checked hit only when the subtitle lines around it say the profanity at
    /// least as many times as the model heard it: each written occurrence confirms at most one hit
    /// per hit source, and each hit is confirmed at most once.</summary>
    /// <param name="reachSeconds">How far a cue may sit from a hit's spoken range and still count.</param>
    /// <param name="dropped">Receives every hit that was dropped and why.</param>
    /// <param name="fit">When given, cue times are mapped through it; an unaccepted fit leaves
    /// every hit in place.</param>
    /// <param name="keepWithoutLine">Keeps hits that no subtitle line was near at all.</param>
    public static List<Hit> MatchLineCounts(IReadOnlyList<Hit> transcriptHits, IReadOnlyList<Cue> cues,
        HitCollectorOptions options, double reachSeconds, List<Dropped> dropped,
        SyncFit? fit = null, bool keepWithoutLine = false)
    {
        // A null fit uses cue times as they are; only a fit given and rejected stops the check.
        if (fit is { Accepted: false }) return transcriptHits.ToList();

        var toSay = Entries(options);
        // Every occurrence inside a cue, with the cue's span and the moment it is spoken.
        var occurrences = new List<(double Start, double End, double At, string Word, bool Masked)>();
        foreach (var cue in cues)
        {
            var start = fit?.Map(cue.Start.TotalSeconds) ?? cue.Start.TotalSeconds;
            var end = fit?.Map(cue.End.TotalSeconds) ?? cue.End.TotalSeconds;
            // An empty or inverted span cannot place occurrences; an empty formatted text would
            // divide by zero.
            if (end <= start) continue;
            var formatted = SubtitleFormatter.FormatCue(cue.Text, true);
            if (formatted.Length == 0) continue;
            // Places the occurrence in proportion to its character midpoint within the cue: a
            // 40-character cue from 10 s to 12 s puts a match at index 18 of length 4 at 10 +
            // 20/40 × 2 = 11 s.
            double At(WordMatch match) => start + (match.Index + match.Length / 2.0) / formatted.Length * (end - start);
            foreach (var match in SwearMatcher.Find(formatted, toSay)) occurrences.Add((start, end, At(match), match.Entry, false));
            foreach (var match in SwearMatcher.FindMasked(formatted)) occurrences.Add((start, end, At(match), SwearMatcher.MaskedLabel, true));
        }

        var pairs = new List<(int Hit, int Line, double Gap, double Mid, bool Masked)>();
        for (var h = 0; h < transcriptHits.Count; h++)
        {
            var hit = transcriptHits[h];
            if (!Checked(hit)) continue;
            var (from, to) = Spoken(hit, options);
            for (var l = 0; l < occurrences.Count; l++)
            {
                var occurrence = occurrences[l];
                // Masked occurrences can confirm any label, since the written word cannot be
                // compared.
                if (!occurrence.Masked && !Related(occurrence.Word, hit.Label)) continue;
                // Zero when the spoken range overlaps the cue, otherwise the distance between the
                // nearer edges.
                var gap = Math.Max(0, Math.Max(occurrence.Start - to, from - occurrence.End));
                if (gap > reachSeconds) continue;
                pairs.Add((h, l, gap, Math.Abs((from + to) / 2 - occurrence.At), occurrence.Masked));
            }
        }

        // Every occurrence is a separate vote, spent on at most one hit per source, and each hit
        // takes at most one vote: the closest cue first, plain words before masked ones, then the
        // occurrence nearest the hit's middle.
        var spent = new HashSet<int>();
        var used = new HashSet<(HitSource Source, int Line)>();
        // Greedy assignment in this order means a hit that could take two occurrences takes the
        // closest, leaving the other free for a neighbouring hit of the same source.
        foreach (var (h, l, _, _, _) in pairs.OrderBy(p => p.Gap).ThenBy(p => p.Masked).ThenBy(p => p.Mid))
        {
            var source = transcriptHits[h].Source;
            // The vote key includes the source, so one written occurrence can confirm an English
            // hit and a multilingual hit at once, but never two hits from one model.
            if (spent.Contains(h) || used.Contains((source, l))) continue;
            spent.Add(h);
            used.Add((source, l));
        }

        // Hits with any candidate occurrence, spent or not; only these count as having had a line
        // near them.
        var counted = pairs.Select(pair => pair.Hit).ToHashSet();
        var kept = new List<Hit>(transcriptHits.Count);
        for (var h = 0; h < transcriptHits.Count; h++)
        {
            var hit = transcriptHits[h];
            // With keepWithoutLine, a hit that had no occurrence within reach stands, while one
            // that lost every vote to other hits is still dropped.
            if (!Checked(hit) || spent.Contains(h) || keepWithoutLine && !counted.Contains(h))
            {
                kept.Add(hit);
                continue;
            }
            dropped.Add(new Dropped(hit, "the subtitle lines around it have it fewer times than the model heard it"));
        }
        return kept;
    }

    /// <summary>The hit sources run under the subtitle confirmation.</summary>
    private static bool Checked(Hit hit) => hit.Source is HitSource.English or HitSource.Multilingual;

    /// <summary>The part of a hit's range where the word itself is spoken: the range without its
    /// pads, collapsed to its middle where the pads overlap.</summary>
    private static (double From, double To) Spoken(Hit hit, HitCollectorOptions options)
    {
        var before = (hit.WholeCue ? options.LinePadBeforeMs : options.WordPadBeforeMs) / 1000.0;
        var after = (hit.WholeCue ? options.LinePadAfterMs : options.WordPadAfterMs) / 1000.0;
        var from = hit.Start + before;
        var to = hit.End - after;
        // Written as a negation so a NaN bound also collapses to the middle rather than returning
        // an inverted range.
        if (!(to >= from)) return ((from + to) / 2, (from + to) / 2);
        return (from, to);
    }

    /// <summary>
    /// Duplicates across the two lists are removed so one written word is not found twice.
    /// </summary>
    private static List<string> Entries(HitCollectorOptions options) =>
        options.WordsFull.Concat(options.WordsSingle).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Whether a line carries a masked word or an entry related to the hit's label.</summary>
    private static bool Has(string text, string label, IReadOnlyCollection<string> entries) =>
        SwearMatcher.FindMasked(text).Count > 0 || SwearMatcher.Find(text, entries).Any(match => Related(match.Entry, label));

    /// <summary>
    /// Containment either way, so a label and an entry that is a longer or shorter form of it still
    /// match.
    /// </summary>
    internal static bool Related(string a, string b) =>
        a.Contains(b, StringComparison.Ordinal) || b.Contains(a, StringComparison.Ordinal);

    private static string Shorten(string text) => text.Length > 80 ? text.Substring(0, 80) + "…" : text;

    /// <summary>A hit that was dropped, with the reason for the report.</summary>
    public sealed record Dropped(Hit Hit, string Reason);
}

/// <summary>A placed span of subtitle words: <c>Start</c>/<c>End</c> is where the words sit,
/// <c>GapStart</c>/<c>GapEnd</c> the aligned bounds it was placed between, and <c>Exact</c> whether
/// the words were aligned themselves or filled the whole gap between aligned ones.</summary>
public readonly record struct AlignedSpan(double Start, double End,
    double GapStart, double GapEnd, bool Exact);

/// <summary>Aligns subtitle cues to what the model heard.</summary>
public sealed class WordAlignment
{
    // More unaligned units than this between two aligned ones give no usable bound.
    private const int MaxGapUnits = 12;
    // 1 s per unit covers silence and music the model skipped.
    private const double SecondsPerUnit = 1;
    // A cue that overstays the words it speaks gets this much extra room.
    private const double SlackSeconds = 1;

    /// <summary>Per cue, its words with their positions and unit slots.</summary>
    private readonly IReadOnlyList<WordAligner.SubtitleWord>[] _cueWords;
    private readonly string[] _keys;
    private readonly int[] _match;
    private readonly bool[] _supported;
    private readonly double[] _starts, _ends;

    /// <param name="match">Per unit: the index of the window matched, or <c>-1</c>.</param>
    internal WordAlignment(IReadOnlyList<WordAligner.SubtitleWord>[] cueWords, string[] keys, int[] match, bool[] supported, double[] starts, double[] ends)
    {
        _cueWords = cueWords;
        _keys = keys;
        _match = match;
        _supported = supported;
        _starts = starts;
        _ends = ends;
        MatchedWords = supported.Count(s => s);
    }

    public int SubtitleWords => _keys.Length;
    public int MatchedWords { get; }
    public double MatchedShare => SubtitleWords == 0 ? 0 : (double)MatchedWords / SubtitleWords;

    /// <summary>The audio range of the subtitle words <c>[from, to)</c> of <paramref name="cue"/>,
    /// or <c>null</c> where nothing in it was aligned.</summary>
    public AlignedSpan? Locate(int cue, int from, int to)
    {
        if (cue < 0 || cue >= _cueWords.Length) return null;
        int first = -1, last = -1;
        foreach (var w in _cueWords[cue])
        {
            if (w.Index >= to || w.Index + w.Length <= from) continue;
            if (first < 0) first = w.FirstUnit;
            last = w.FirstUnit + w.UnitCount - 1;
        }
        if (first < 0) return null;

        var matched = true;
        // Exact only when every unit in the range was aligned; one unheard unit sends it to
        // interpolation.
        for (var u = first; u <= last; u++) matched &= _supported[u];
        if (matched)
        {
            // Units in a range may map to windows out of order, so the span takes the least start
            // and the greatest end.
            var s = Enumerable.Range(first, last - first + 1).Min(u => _starts[_match[u]]);
            var e = Enumerable.Range(first, last - first + 1).Max(u => _ends[_match[u]]);
            return new AlignedSpan(s, e, s, e, true);
        }

        // Not every unit was heard: the nearest aligned units on either side bound where the words
        // fit, and their syllables share out the time between.
        var before = first - 1; while (before >= 0 && !_supported[before]) before--;
        var after = last + 1;   while (after < _keys.Length && !_supported[after]) after++;
        var gap = after - before - 1;
        // Needs an aligned unit on both sides; at the start or end of the subtitle there is no
        // bound.
        if (before < 0 || after >= _keys.Length || gap > MaxGapUnits) return null;

        var lo = _ends[_match[before]];
        var hi = _starts[_match[after]];
        // Overlapping bounds collapse to their midpoint, giving a zero-length gap the words are
        // placed at.
        if (hi < lo) lo = hi = (lo + hi) / 2; // the reference words were back-to-back in the model
        // A gap of 3 units allows at most 3 × 1 + 1 = 4 s between bounds; more means the words
        // were not spoken there.
        if (hi - lo > SecondsPerUnit * gap + SlackSeconds) return null; // they were not there

        double Weight(int from, int to) { double w = 0; for (var u = from; u < to; u++) w += Syllables(_keys[u]); return w; }
        var left = Weight(before + 1, first);
        var inside = Weight(first, last + 1);
        var total = Weight(before + 1, after);
        var dur = hi - lo;
        // Time is shared by syllables: with 2 syllables before, 3 inside and 5 in the whole gap
        // over 2 s, the span runs from lo + 0.8 s to lo + 2.0 s.
        var start = lo + dur * left / total;
        // Exact here means the words filled the whole unaligned gap between the two bounds.
        return new AlignedSpan(start, start + dur * inside / total, lo, hi, gap == last - first + 1);
    }

    /// <summary>Vowel-nucleus approximation of a key's syllable count; a trailing E is not counted,
    /// and every key has at least one.</summary>
    internal static int Syllables(string key)
    {
        // Keys are compared as upper-case letters; a final E is dropped first, so a key ending in
        // a silent E is not given an extra syllable.
        var text = key.EndsWith('E') ? key[..^1] : key;
        int nuclei = 0; bool inNucleus = false;
        foreach (var letter in text)
        {
            bool vowel = letter is 'A' or 'E' or 'I' or 'O' or 'U' or 'Y';
            // Consecutive vowels form one nucleus, so a run of vowels counts once.
            if (vowel && !inNucleus) nuclei++;
            inNucleus = vowel;
        }
        // At least one, so total in Locate is never zero.
        return Math.Max(1, nuclei);
    }
}
