using CinemaGuard.Core.Phonon;

namespace CinemaGuard.Core.Intervals;

/// <summary>What the transcript stage produced: hits first, ranges derived from them.</summary>
/// <param name="Fit">The subtitle timing fit the cue hits were placed with (identity when subtitles
/// were not aligned).</param>
/// <param name="Alignment">The subtitle's words laid against the transcript's — null when the run
/// did not align subtitles.</param>
/// <param name="Trimmed">Every word the stretch pre-pass cut back.</param>
/// <param name="CaptionFit">The transcript-derived scene fit, identity when there was none.</param>
/// <param name="Dropped">The transcript hits the subtitle confirmation dismissed.</param>
public sealed record HitSet(
    List<Hit> Hits,
    List<TimeRange> Ranges,
    SyncFit Fit,
    WordAlignment? Alignment = null,
    IReadOnlyList<TrimmedWord>? Trimmed = null,
    SyncFit? CaptionFit = null,
    IReadOnlyList<SubtitleConfirmation.Dropped>? Dropped = null)
{
    public int HitCount => Hits.Count;

    /// <summary>Hit counts per label, most common first.</summary>
    public IReadOnlyList<(string Label, int Count)> Summary =>
        Hits.GroupBy(h => h.Label, StringComparer.Ordinal)
            .Select(g => (g.Key, g.Count()))
            .OrderByDescending(x => x.Item2)
            .ThenBy(x => x.Item1, StringComparer.Ordinal)
            .ToList();
}

/// <summary>Turns a phonon transcript — and, when there are cues, a subtitle — into bleep hits and
/// the merged ranges built from them.</summary>
/// <remarks>
/// <para>Each cue line with a full-list match becomes a hit at its own on-screen time, and swear
/// words inside a line get a hit of their own (exact spans where <see cref="WordAligner"/> resolves
/// them, else estimated by position within the line). A subtitle word is skipped when a transcript
/// hit for the same entry lies within <see cref="SnapWindowSeconds"/> of it.</para>
///
/// <para><b>Subtitle alignment</b> is opt-in: cue hits are then shifted onto the
/// transcript-derived fit.</para>
/// </remarks>
public static class HitCollector
{
    /// <summary>Transcript hits within this many seconds of a subtitle word are that word's own moment.</summary>
    private const double SnapWindowSeconds = 2.0;

    private const double MergeGapSeconds = 0.05;
    private const double MinimumRangeSeconds = 0.02;

    /// <summary>A subtitle-word span shorter than this is widened around its middle.</summary>
    private const double MinimumWordSeconds = 0.20;

    /// <summary>Cap on a widened subtitle-word span.</summary>
    private const double MaximumWordSeconds = 1.0;

    /// <param name="english">Transcript in <c>English</c> mode (null → absent).</param>
    /// <param name="multilingual">Second tier in <c>ForeignAddition</c>/<c>AllAudio</c> mode.</param>
    /// <param name="subtitleCues">Subtitle cues (null/empty → no subtitle evidence).</param>
    /// <param name="legacyOneWordCues">Cues matched with the one-word lexicon — the pre-fix subtitle
    /// behaviour, used only when <paramref name="english"/> is absent.</param>
    /// <param name="alignSubtitles">True → cue timing fitted to transcript scenes first.</param>
    /// <param name="partialTranscript">True → a partial transcript (a live scan, in progress): no
    /// scene fit is built, alignment is off, and transcript hits are reconciled to cue line counts.</param>
    /// <param name="trustSubtitlesOnScreen">True → transcript hits under on-screen subtitles are
    /// passed through the on-screen confirmation (complete transcripts only).</param>
    /// <param name="guidedReachSeconds">How far the line-count reconciliation of a partial
    /// transcript may reach.</param>
    /// <param name="matchSubtitleCounts">True → on a complete transcript, reconcile transcript word
    /// counts to cue lines.</param>
    public static HitSet Collect(
        HitCollectorOptions options,
        double duration,
        double audioOffset,
        PhononResult? english,
        PhononResult? multilingual,
        IReadOnlyList<Subtitles.Cue>? subtitleCues,
        IReadOnlyList<Subtitles.Cue>? legacyOneWordCues,
        bool alignSubtitles,
        bool partialTranscript = false,
        bool trustSubtitlesOnScreen = false,
        double guidedReachSeconds = 2.0,
        bool matchSubtitleCounts = false)
    {
        // A partial transcript can't support a scene fit, so alignment is forced off whatever the
        // caller asked.
        if (partialTranscript) alignSubtitles = false;
        var hits = new List<Hit>();
        var transcriptHits = new List<Hit>();

        // Transcript-derived fit, built BEFORE the trim.
        var sceneFit = !partialTranscript && english != null && subtitleCues != null && subtitleCues.Count > 0
            ? SubtitleAligner.Fit(subtitleCues, english) : SyncFit.Identity;
        var trimmedWords = new List<TrimmedWord>();
        if (english != null)
        {
            (english, var trimmed) = StretchedWords.Trim(english, HitSource.English, subtitleCues, sceneFit);
            trimmedWords.AddRange(trimmed);
            transcriptHits.AddRange(FromTranscript(english, HitSource.English, options));
        }
        if (multilingual != null)
        {
            (multilingual, var trimmed) = StretchedWords.Trim(multilingual, HitSource.Multilingual, subtitleCues, sceneFit);
            trimmedWords.AddRange(trimmed);
            transcriptHits.AddRange(FromTranscript(multilingual, HitSource.Multilingual, options));
        }
        var dismissed = new List<SubtitleConfirmation.Dropped>();
        // Confirmation needs both cue evidence and transcript hits; otherwise hits pass through
        // untouched and nothing is recorded as dismissed.
        if (subtitleCues is { Count: > 0 } && transcriptHits.Count > 0)
        {
            if (partialTranscript)
                transcriptHits = SubtitleConfirmation.MatchLineCounts(transcriptHits, subtitleCues, options,
                    guidedReachSeconds, dismissed, null, false);
            else
            {
                // On-screen confirmation runs before line-count matching, so the count
                // reconciliation only sees hits that survived it.
                if (trustSubtitlesOnScreen)
                    transcriptHits = SubtitleConfirmation.OnScreen(transcriptHits, subtitleCues, sceneFit, options, dismissed);
                if (matchSubtitleCounts)
                    transcriptHits = SubtitleConfirmation.MatchLineCounts(transcriptHits, subtitleCues, options,
                        SubtitleConfirmation.FullReachSeconds, dismissed, sceneFit, true);
            }
        }
        hits.AddRange(transcriptHits);

        var fit = SyncFit.Identity;
        WordAlignment? alignment = null;
        if (alignSubtitles && english != null && subtitleCues != null && subtitleCues.Count > 0)
        {
            // Cue hits follow the transcript fit only when alignment is on; otherwise they keep
            // their own timing via the identity fit.
            fit = sceneFit;
            alignment = WordAligner.Align(subtitleCues, english);
        }

        // Subtitle hits are built after confirmation so only surviving transcript hits can
        // suppress a subtitle word.
        if (subtitleCues is { Count: > 0 })
            hits.AddRange(FromSubtitles(subtitleCues, fit, options, transcriptHits, alignment));
        // Legacy one-word cues are used only with no English transcript, as a fallback.
        if (legacyOneWordCues is { Count: > 0 } && english == null)
            hits.AddRange(FromLegacyOneWord(legacyOneWordCues, options));

        var ranges = BuildRanges(hits, duration, audioOffset);
        return new HitSet(hits, ranges, fit, alignment, trimmedWords, sceneFit, dismissed);
    }

    // ---------------------------------------------------------------- transcript hits

    public static List<Hit> FromTranscript(PhononResult transcript, HitSource source, HitCollectorOptions options)
    {
        var hits = new List<Hit>();
        if (transcript.Words.Count == 0) return hits;

        var words = new List<(PhononWord Word, string Norm)>(transcript.Words.Count);
        foreach (var w in transcript.Words)
        {
            var norm = Subtitles.SwearMatcher.NormaliseWord(w.Text);
            // Words that normalise to nothing are dropped, so phrase matching runs over the
            // normalised words only.
            if (norm.Length > 0) words.Add((w, norm));
        }

        var fullSet = options.WordsFull.ToHashSet(StringComparer.Ordinal);
        // Drop full entries too, so a word never earns a hit under both labels at the same moment.
        var singleList = options.WordsSingle.Where(w => !fullSet.Contains(w)).ToList();
        double wordPadBefore = options.WordPadBeforeMs / 1000d;
        double wordPadAfter = options.WordPadAfterMs / 1000d;
        double linePadBefore = options.LinePadBeforeMs / 1000d;
        double linePadAfter = options.LinePadAfterMs / 1000d;

        // Each full-list entry bleeps the whole segment holding it, padded as a line.
        foreach (var entry in fullSet)
        {
            foreach (var (i, j) in FindPhrase(words.Select(w => w.Norm).ToList(), entry))
            {
                var wordStart = words[i].Word.Start;
                var wordEnd = words[j].Word.End;
                // A full entry bleeps the segment holding it — pad the segment's span.
                PhononSegment? seg = FindSegment(transcript.Segments, wordStart, wordEnd);
                // With no enclosing segment the matched words' own span stands in for it.
                double segStart = seg?.Start ?? wordStart, segEnd = seg?.End ?? wordEnd;
                hits.Add(new Hit(segStart - linePadBefore, segEnd + linePadAfter, entry, source, true));
            }
        }

        foreach (var entry in singleList)
        {
            foreach (var (i, j) in FindPhrase(words.Select(w => w.Norm).ToList(), entry))
                hits.Add(new Hit(words[i].Word.Start - wordPadBefore, words[j].Word.End + wordPadAfter, entry, source, false));
        }

        foreach (var word in transcript.Words)
        {
            // Masked text is checked on the raw word, not the normalised form, which may strip the
            // mask characters.
            if (Subtitles.SwearMatcher.HasMaskedWord(word.Text))
                hits.Add(new Hit(word.Start - wordPadBefore, word.End + wordPadAfter, Subtitles.SwearMatcher.MaskedLabel, HitSource.Masked, false));
        }

        return hits;
    }

    // ---------------------------------------------------------------- subtitle hits

    /// <summary>One hit per full-list match on a cue <i>line</i>, plus one hit per single-list or
    /// masked word inside each line. Words are located — by <paramref name="alignment"/> when the
    /// transcript resolves them, else by position within the line. Cues with no match produce nothing.</summary>
    public static List<Hit> FromSubtitles(IReadOnlyList<Subtitles.Cue> cues, SyncFit fit,
        HitCollectorOptions options, IReadOnlyList<Hit> transcriptHits, WordAlignment? alignment = null)
    {
        var hits = new List<Hit>();

        var fullSet = options.WordsFull.ToHashSet(StringComparer.Ordinal);
        // Single entries that are also full entries are removed, so the same word is not hit as
        // both a line and a word.
        var singleList = options.WordsSingle.Where(w => !fullSet.Contains(w)).ToList();
        double linePadBefore = options.LinePadBeforeMs / 1000d;
        double linePadAfter = options.LinePadAfterMs / 1000d;

        for (var i = 0; i < cues.Count; i++)
        {
            var cue = cues[i];
            // Cues of zero or negative length are skipped; they would also give a zero divisor in
            // the position estimate.
            if (cue.End.TotalSeconds - cue.Start.TotalSeconds <= 0) continue;

            // Joined onto one line so a word at a line break stays findable.
            var formatted = Subtitles.SubtitleFormatter.FormatCue(cue.Text, singleLine: true);
            // An empty formatted line is skipped, both because it can hold no match and because
            // the position estimate divides by its length.
            if (formatted.Length == 0) continue;

            var matches = Subtitles.SwearMatcher.Find(formatted, fullSet);
            foreach (var match in matches)
            {
                // Full-list matches cover the whole cue line, mapped through the fit; several
                // matches on one line produce identical overlapping hits, which range merging
                // collapses.
                double start = fit.Map(cue.Start.TotalSeconds) - linePadBefore;
                double end = fit.Map(cue.End.TotalSeconds) + linePadAfter;
                hits.Add(new Hit(start, end, match.Entry, HitSource.Subtitle, true));
            }

            foreach (var match in Subtitles.SwearMatcher.Find(formatted, singleList).Concat(Subtitles.SwearMatcher.FindMasked(formatted)))
                AddWordHit(hits, transcriptHits, fit, alignment, options, i, cue, formatted, match);
        }

        return hits;
    }

    /// <summary>Legacy one-word behaviour: one hit per matched entry spanning its cue line, padded as
    /// a line for full entries and as a word otherwise. No subtitle timing fit is applied.</summary>
    public static List<Hit> FromLegacyOneWord(IReadOnlyList<Subtitles.Cue> cues, HitCollectorOptions options)
    {
        var hits = new List<Hit>();
        double wordPadBefore = options.WordPadBeforeMs / 1000d;
        double wordPadAfter = options.WordPadAfterMs / 1000d;
        double linePadBefore = options.LinePadBeforeMs / 1000d;
        double linePadAfter = options.LinePadAfterMs / 1000d;
        var fullSet = options.WordsFull.ToHashSet(StringComparer.Ordinal);
        var allSub = options.WordsFull.Concat(options.WordsSingle).Distinct().ToList();
        foreach (var cue in cues)
        {
            var text = cue.Text.Trim();
            if (text.Length == 0) continue;
            foreach (var match in Subtitles.SwearMatcher.Find(text, allSub))
            {
                var useFull = fullSet.Contains(match.Entry);
                hits.Add(useFull
                    ? new Hit(cue.Start.TotalSeconds - linePadBefore, cue.End.TotalSeconds + linePadAfter, match.Entry, HitSource.LegacyOneWord, true)
                    : new Hit(cue.Start.TotalSeconds - wordPadBefore, cue.End.TotalSeconds + wordPadAfter, match.Entry, HitSource.LegacyOneWord, false));
            }
        }
        return hits;
    }

    /// <summary>Emit one hit for a swear word inside a cue. Placement:
    /// 1. A span from <paramref name="alignment"/>: exact spans padded like word hits, estimated
    ///    ones bounded by the gap around them.
    /// 2. Else an estimate by the word's position within the line, mapped through the fit.
    /// A span shorter than <see cref="MinimumWordSeconds"/> is widened around its middle. Nothing is
    /// added when a transcript hit for the same entry (or any transcript hit, for a masked word)
    /// starts within <see cref="SnapWindowSeconds"/> of the word's moment.</summary>
    private static void AddWordHit(List<Hit> hits, IReadOnlyList<Hit> transcriptHits, SyncFit fit, WordAlignment? alignment,
        HitCollectorOptions options, int cueIndex, Subtitles.Cue cue, string formatted, Subtitles.WordMatch match)
    {
        double wordPadBefore = options.WordPadBeforeMs / 1000d;
        double wordPadAfter = options.WordPadAfterMs / 1000d;
        double estPadBefore = options.EstimatedPadBeforeMs / 1000d;
        double estPadAfter = options.EstimatedPadAfterMs / 1000d;

        double spoken;
        double start, end;
        // The alignment is tried first; a word it cannot locate falls back to the
        // character-position estimate.
        if (alignment?.Locate(cueIndex, match.Index, match.End) is { } placed)
        {
            spoken = placed.Start;
            // An estimated placement gets the wider estimate padding, but it is never allowed past
            // the word-padded edges of the gap around it, so it cannot spill into neighbouring
            // words.
            start = placed.Exact ? placed.Start - wordPadBefore : Math.Max(placed.Start - estPadBefore, placed.GapStart - wordPadBefore);
            end = placed.Exact ? placed.End + wordPadAfter : Math.Min(placed.End + estPadAfter, placed.GapEnd + wordPadAfter);
        }
        else
        {
            var (estStart, estEnd) = EstimatedSpan(formatted, match, cue);
            spoken = fit.Map(estStart);
            start = spoken - estPadBefore;
            end = fit.Map(estEnd) + estPadAfter;
        }
        // A single-word estimate collapses to one moment, so only its padding gives it length; a
        // span still below 0.2 s is widened.
        if (end - start < MinimumWordSeconds)
        {
            // The widened length is the word's share of the cue's on-screen time, held between 0.2
            // s and 1 s. A 4-character word in a 40-character, 3-second cue gives 0.3 s, centred
            // on the old midpoint.
            var duration = Math.Clamp(match.Length / (double)formatted.Length * (cue.End.TotalSeconds - cue.Start.TotalSeconds), MinimumWordSeconds, MaximumWordSeconds);
            var mid = (start + end) / 2d;
            start = mid - duration / 2d;
            end = mid + duration / 2d;
        }

        // The transcript already carries this moment: bleep once.
        var label = match.Entry;
        // A masked word is suppressed by any nearby transcript hit whatever its label, because
        // masked text cannot be compared with an entry. The window is measured from the word's
        // spoken moment, not its padded start.
        if (transcriptHits.Any(h =>
                Math.Abs(h.Start - spoken) <= SnapWindowSeconds &&
                (string.Equals(h.Label, label, StringComparison.Ordinal) || label == Subtitles.SwearMatcher.MaskedLabel)))
            return;

        hits.Add(new Hit(start, end, label, HitSource.Subtitle, false));
    }

    /// <summary>Character-fraction estimate of a match's position on the cue. A single word collapses
    /// to the moment of its middle; a multi-word entry spans from its first to its last character.
    /// Returns film-time (unfitted) estimates.</summary>
    private static (double Start, double End) EstimatedSpan(string formatted, Subtitles.WordMatch match, Subtitles.Cue cue)
    {
        var duration = cue.End.TotalSeconds - cue.Start.TotalSeconds;
        // Character positions map linearly onto the cue's on-screen time; this assumes even speech
        // across the line.
        double At(double index) => cue.Start.TotalSeconds + index / formatted.Length * duration;
        if (!match.Entry.Contains(' '))
        {
            // A single word is treated as spoken at the middle of its characters, e.g. characters
            // 10–14 of a 40-character cue lasting 2 s starting at 5 s map to 5 + 12/40 × 2 = 5.6
            // s.
            var mid = At(match.Index + match.Length / 2d);
            return (mid, mid);
        }
        return (At(match.Index), At(match.End));
    }

    /// <summary>The segment containing the words, else the last segment containing their start.</summary>
    private static PhononSegment? FindSegment(IReadOnlyList<PhononSegment> segments, double wordStart, double wordEnd)
    {
        foreach (var s in segments)
        {
            if (s.Start <= wordStart && s.End >= wordEnd) return s;
            // Segments are assumed ordered by start; once one begins after the words end, none
            // later can contain them.
            if (s.Start > wordEnd) break;
        }
        // Fallback: the last segment that starts at or before the words and is still running at
        // their start.
        return segments.LastOrDefault(s => s.Start <= wordStart && s.End > wordStart);
    }

    /// <summary>All (i, j) positions where a phrase's words appear as a consecutive run.</summary>
    private static List<(int I, int J)> FindPhrase(IReadOnlyList<string> words, string entry)
    {
        var hits = new List<(int, int)>();
        var parts = entry.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An entry of only spaces has no parts and matches nothing.
        if (parts.Length == 0) return hits;
        // Overlapping runs are all reported; with "a a" in "a a a" both (0,1) and (1,2) match.
        for (var i = 0; i + parts.Length <= words.Count; i++)
        {
            var ok = true;
            for (var k = 0; k < parts.Length; k++)
                if (!string.Equals(words[i + k], parts[k], StringComparison.Ordinal)) { ok = false; break; }
            if (ok) hits.Add((i, i + parts.Length - 1));
        }
        return hits;
    }

    // ---------------------------------------------------------------- ranges

    /// <summary>Hits → bleep ranges: ordered, clamped, merged through small gaps, shifted by the
    /// audio offset, too-short ranges dropped.</summary>
    public static List<TimeRange> BuildRanges(IEnumerable<Hit> hits, double duration, double audioOffset)
    {
        // Inverted ranges are discarded before clamping, and again after, since clamping to zero
        // or to the duration can empty a range. A duration of zero or less means no upper clamp.
        var raw = hits.Select(h => new TimeRange(h.Start, h.End))
            .Where(r => r.End > r.Start)
            .Select(r => new TimeRange(Math.Max(0, r.Start), duration > 0 ? Math.Min(duration, r.End) : r.End))
            .Where(r => r.End > r.Start)
            .OrderBy(r => r.Start)
            .ToList();

        // Merge through small gaps; a range nested inside the previous one is absorbed.
        var merged = new List<TimeRange>(raw.Count);
        foreach (var range in raw)
        {
            if (merged.Count > 0)
            {
                var last = merged[^1];
                // Ranges closer than 50 ms join: 1.00–1.50 followed by 1.54–2.00 becomes
                // 1.00–2.00. Sorting by start beforehand is what makes comparing only with the
                // last merged range enough.
                if (range.Start <= last.End + MergeGapSeconds)
                {
                    // The incoming range lies inside the last one, so extending would shrink it;
                    // it is skipped instead.
                    if (range.End <= last.End) continue;
                    merged[^1] = new TimeRange(last.Start, range.End);
                    continue;
                }
            }
            merged.Add(range);
        }

        // The offset is applied after clamping and merging, so a shifted range may end past the
        // film's duration; only its start is held at zero, and a range pushed wholly below zero
        // vanishes.
        if (Math.Abs(audioOffset) > 1e-6)
            merged = merged.Select(r => new TimeRange(Math.Max(0, r.Start + audioOffset), r.End + audioOffset))
                .Where(r => r.End > r.Start).ToList();

        // A range that survives merging and the offset shift but lasts under 20 ms is dropped
        // here, after merging, so short neighbours can still join into one long enough range
        // first.
        return merged.Where(r => r.Duration >= MinimumRangeSeconds).ToList();
    }
}
