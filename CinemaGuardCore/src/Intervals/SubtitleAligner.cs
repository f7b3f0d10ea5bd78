using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Subtitles;

namespace CinemaGuard.Core.Intervals;

/// <summary>
/// Finds the linear map from subtitle time to audio time: <c>projected = slope × t + intercept</c>.
///
/// A title with the wrong frame rate (published 25 fps, delivered 24 fps) drifts over its length, so a
/// single offset is wrong by the end of the film while the middle fits.
///
/// The dialogue is already transcribed with word timestamps, so the mapping is pinned down directly:
/// match caption words to recognised words of the same name, keep anchors that agree with one line, and
/// accept the fit only when there are enough of them, their median residual is small and the slope is
/// close to 1.
/// </summary>
public static class SubtitleAligner
{
    // A caption is only matched against recognised words within this distance of its own time.
    const double SearchWindowSeconds = 15.0;
    // Anchors further than this from the fitted line are dropped as outliers.
    const double OutlierResidual = 1.0;
    // The largest median residual an accepted fit may have.
    const double AcceptMedianResidual = 0.4;
    // Fewer agreeing anchors than this and no fit is accepted.
    const int MinimumAnchors = 30;
    /// <summary>
    /// The slope is checked before FitForSync multiplies in the frame-rate ratio. It therefore
    /// bounds only the drift left after that conversion, to within 0.95 to 1.05.
    /// </summary>
    const double SlopeTolerance = 0.05;
    // Less drift than this over the anchored span and the fit is treated as a pure offset.
    const double NoDriftSeconds = 0.25;
    /// <summary>
    /// RoughOffset only counts transcript words within this many seconds of a keyword's estimate.
    /// </summary>
    public const double LongestOffsetSeconds = 300.0;
    // Offsets round to this grid; half a slot is the accuracy a rough offset needs, because the line
    // fit removes the residual afterwards.
    const double OffsetBinSeconds = 0.5;
    /// <summary>
    /// Each keyword casts at most one vote in total. So the winning bin and its two neighbours need
    /// at least ten keywords' worth of agreement.
    /// </summary>
    const double LeastOffsetVotes = 10.0;

    // Frame-rate conversions the captions may have been timed against, in both directions:
    // 23.976 and 25 fps, 29.97 and 30 fps, 24 and 25 fps.
    static readonly double[] FrameRateRatios = { 1.0, 25.0 / 23.976, 23.976 / 25.0, 30.0 / 29.97, 29.97 / 30.0, 25.0 / 24.0, 24.0 / 25.0 };

    /// <summary>
    /// Tokens are uppercased before this lookup, and tokens shorter than five characters are
    /// skipped before it is consulted.
    /// </summary>
    static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "THE", "AND", "YOU", "THAT", "THIS", "WHAT", "WITH", "HAVE", "THERE", "THEY",
        "THEIR", "ABOUT", "WHICH", "WHEN", "WHERE", "WOULD", "COULD", "SHOULD", "BECAUSE", "BEEN",
        "FROM", "JUST", "KNOW", "LIKE", "WELL", "RIGHT", "GET", "GOT", "GOING", "WANT",
        "YEAH", "OKAY", "WELL", "DON'T", "DIDN'T", "DOESN'T", "ISN'T", "AREN'T", "CAN'T", "WON'T"
    };

    public static SyncFit Fit(IReadOnlyList<Cue> cues, PhononResult transcript)
    {
        // Without captions or transcript words there is nothing to anchor, so the identity map is
        // returned.
        if (cues.Count == 0 || transcript.Words.Count == 0)
        {
            return SyncFit.Identity;
        }

        var words = BuildWordIndex(transcript);
        var anchors = new List<(double Estimate, double Match)>();
        foreach (var (estimate, token) in Tokens(cues))
        {
            if (!words.TryGetValue(token, out var times))
            {
                continue;
            }

            // A word heard more than 15 s from its estimate is never matched here. Larger shifts
            // are found by RoughOffset.
            var near = times.Where(t => Math.Abs(t - estimate) <= SearchWindowSeconds).ToList();
            // The word near the estimate is the match only when it stands alone. Two audible copies of the
            // word near the estimate mean the caption cannot be placed.
            if (near.Count == 1)
            {
                anchors.Add((estimate, near[0]));
            }

            // Ample: the fit below needs only its own bounds, but an unbounded list lets one long recording
            // with a repetitive transcript match every caption against many words and stall.
            if (anchors.Count >= 6000)
            {
                break;
            }
        }

        return Solve(anchors);
    }

    // Anchors each caption's start on the one place near it where its first three words are heard
    // in a row.
    public static SyncFit FitLineStarts(IReadOnlyList<Cue> cues, PhononResult transcript)
    {
        if (cues.Count == 0 || transcript.Words.Count == 0)
        {
            return SyncFit.Identity;
        }

        // Words that normalise to empty are removed, so they cannot split a three-word run. The
        // list is sorted for the binary search below.
        var heard = transcript.Words
            .Select(word => (Start: word.Start, Word: SwearMatcher.NormaliseWord(word.Text)))
            .Where(word => word.Word.Length > 0)
            .OrderBy(word => word.Start)
            .ToList();
        var starts = heard.Select(word => word.Start).ToList();
        var anchors = new List<(double Estimate, double Match)>();
        foreach (var cue in cues)
        {
            // Caption words go through the same NormaliseWord as the transcript, so the
            // comparisons are between like strings.
            var words = SubtitleFormatter.FormatCue(cue.Text, false)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(SwearMatcher.NormaliseWord)
                .Where(word => word.Length > 0)
                .Take(3)
                .ToArray();
            if (words.Length < 3)
            {
                continue;
            }

            var estimate = cue.Start.TotalSeconds;
            // BinarySearch relies on starts being in ascending order, which the OrderBy above
            // provides. A miss returns the complement of the insertion index.
            var from = starts.BinarySearch(estimate - SearchWindowSeconds);
            if (from < 0)
            {
                from = ~from;
            }

            var matched = -1;
            var occurrences = 0;
            // The i + 2 bound keeps all three words of the run inside the list.
            for (var i = from; i + 2 < heard.Count && starts[i] <= estimate + SearchWindowSeconds; i++)
            {
                if (heard[i].Word == words[0] && heard[i + 1].Word == words[1] && heard[i + 2].Word == words[2])
                {
                    matched = i;
                    occurrences++;
                }
            }

            // A unique three-word run locates a caption; one that occurs twice can equally be two
            // utterances that merely resemble each other.
            if (occurrences == 1)
            {
                // Exactly one occurrence means matched holds that run's index.
                anchors.Add((estimate, starts[matched]));
            }
        }

        var fit = Solve(anchors);
        if (!fit.Accepted)
        {
            return fit;
        }

        // Where the slope moves the anchors by at least NoDriftSeconds over their span, the drift is
        // kept. The span comes from the matched anchors, not the caption list.
        var span = anchors.Max(a => a.Estimate) - anchors.Min(a => a.Estimate);
        // A slope of 1.0001 over a 3600 s span moves the anchors 0.36 s, which is enough to keep
        // the drift.
        if (Math.Abs(fit.Slope - 1.0) * span >= NoDriftSeconds)
        {
            return fit;
        }

        // Otherwise the title is taken as a pure offset: the median gap of the anchors that agree
        // with the fit.
        var gaps = anchors
            .Where(a => Math.Abs(fit.Map(a.Estimate) - a.Match) <= OutlierResidual)
            .Select(a => a.Match - a.Estimate)
            .OrderBy(gap => gap)
            .ToList();
        // Index Count / 2 takes the upper median when the count is even.
        return fit with { Slope = 1.0, Intercept = gaps[gaps.Count / 2] };
    }

    // Fits a line through the anchors, dropping outliers for up to five rounds, and accepts it only
    // with enough anchors, a small median residual and a slope close to 1.
    static SyncFit Solve(List<(double Estimate, double Match)> anchors)
    {
        if (anchors.Count < MinimumAnchors)
        {
            return SyncFit.Identity;
        }

        var (slope, intercept) = LeastSquares(anchors);
        for (var iteration = 0; iteration < 5; iteration++)
        {
            var consistent = anchors.Where(a => Math.Abs(slope * a.Estimate + intercept - a.Match) <= OutlierResidual)
                .ToList();
            if (consistent.Count < MinimumAnchors)
            {
                return SyncFit.Identity;
            }
            // No anchor was dropped, so the refit gives the same line and the loop can stop.
            var converged = consistent.Count == anchors.Count;
            anchors = consistent;
            (slope, intercept) = LeastSquares(anchors);
            if (converged)
                break;
        }

        var residuals = anchors.Select(a => Math.Abs(slope * a.Estimate + intercept - a.Match)).OrderBy(r => r).ToList();
        // The upper median is used, as in FitLineStarts.
        var median = residuals[residuals.Count / 2];
        if (anchors.Count >= MinimumAnchors && median <= AcceptMedianResidual && slope >= 1.0 - SlopeTolerance && slope <= 1.0 + SlopeTolerance)
        {
            return new SyncFit(true, slope, intercept, anchors.Count, median);
        }
        // Carried out for diagnosis, so an undetected title shows how many anchors there were and
        // how well they agreed.
        return SyncFit.Identity with { Anchors = anchors.Count, MedianResidual = median };
    }

    // Chooses the frame-rate ratio together with the fit, rather than taking the first accepted one.
    // The unit ratio wins when it has at least nine tenths of the best anchor count; absent that, the
    // accepted fit with the most anchors is the one whose timebase the captions were written against.
    public static SyncFit FitForSync(IReadOnlyList<Cue> cues, PhononResult transcript, double longestOffset = LongestOffsetSeconds)
    {
        var entries = FrameRateRatios
            .Select(ratio =>
            {
                // The unit ratio reuses the cues as they are rather than copying them.
                var scaled = ratio == 1.0 ? cues : Moved(cues, ratio, 0.0);
                var fit = FitAnyOffset(scaled, transcript, longestOffset);
                // Scaled times are ratio·t, so the map becomes (s·ratio)·t + i. With ratio 25/24
                // and s = 1.0 the slope is about 1.0417. The intercept is unchanged because Moved
                // adds no offset here.
                return (Ratio: ratio, Fit: fit with { Slope = fit.Slope * ratio });
            })
            .Where(entry => entry.Fit.Accepted)
            .ToList();
        if (entries.Count == 0)
        {
            return SyncFit.Identity;
        }

        var best = entries.MaxBy(entry => entry.Fit.Anchors);
        var unit = entries.FirstOrDefault(entry => entry.Ratio == 1.0);
        // With no unit entry, FirstOrDefault yields a default tuple whose Fit is null. As an
        // example, a best count of 200 lets the unit ratio win with 180 anchors or more.
        return unit.Fit != null && unit.Fit.Anchors >= best.Fit.Anchors * 0.9
            ? unit.Fit
            : best.Fit;
    }

    static List<Cue> Moved(IReadOnlyList<Cue> cues, double scale, double offset) =>
        cues.Select(cue => new Cue
        {
            Start = TimeSpan.FromSeconds(cue.Start.TotalSeconds * scale + offset),
            End = TimeSpan.FromSeconds(cue.End.TotalSeconds * scale + offset),
            Text = cue.Text
        }).ToList();

    // Anchors are searched in a 15 second window, so a caption is only matched at an offset within
    // about that of its estimate. The captions are fitted as they are first; when RoughOffset finds an
    // offset of five seconds or more, they are fitted again moved by it, and the moved fit is used
    // when it is accepted with more anchors than the direct one.
    static SyncFit FitAnyOffset(IReadOnlyList<Cue> cues, PhononResult transcript, double longestOffset)
    {
        var direct = FitLineStarts(cues, transcript);
        var rough = RoughOffset(cues, transcript, longestOffset);
        // Offsets under five seconds already fall inside the 15 second search window of the direct
        // fit.
        if (rough == null || Math.Abs(rough.Value) < 5.0)
        {
            return direct;
        }

        var moved = FitLineStarts(cues.Select(cue => new Cue
        {
            Start = cue.Start + TimeSpan.FromSeconds(rough.Value),
            End = cue.End + TimeSpan.FromSeconds(rough.Value),
            Text = cue.Text
        }).ToList(), transcript);
        // On equal anchor counts the direct fit is kept.
        if (!moved.Accepted || (direct.Accepted && direct.Anchors >= moved.Anchors))
        {
            return direct;
        }
        // The cues were shifted by the rough offset r before fitting, so s·(t + r) + i = s·t +
        // (s·r + i). For example, r = 40, s = 1.001 and i = 0.2 give an intercept of 40.24.
        return moved with { Intercept = moved.Slope * rough.Value + moved.Intercept };
    }

    // The most common offset between caption keywords and the same words in the transcript.
    //
    // Offsets are voted on rather than the matches consulted directly, because the word nearest an
    // estimate is not necessarily the word spoken then. A spuriously placed match agrees with no
    // neighbours, while correctly placed ones agree with each other.
    public static double? RoughOffset(IReadOnlyList<Cue> cues, PhononResult transcript, double longestOffset = LongestOffsetSeconds)
    {
        if (cues.Count == 0 || transcript.Words.Count == 0)
        {
            return null;
        }

        var words = BuildWordIndex(transcript);
        var votes = new Dictionary<int, double>();
        foreach (var (estimate, word) in Tokens(cues))
        {
            if (!words.TryGetValue(word, out var times))
            {
                continue;
            }

            var near = times.Where(t => Math.Abs(t - estimate) <= longestOffset).ToList();
            if (near.Count == 0)
            {
                continue;
            }

            // A word's vote is split across its occurrences, so a word heard dozens of times speaks
            // for as much as one heard once.
            foreach (var time in near)
            {
                // Math.Round rounds halves to even, so a gap of 12.3 s becomes slot 25 (12.5 s)
                // and 12.25 s becomes slot 24.
                var slot = (int)Math.Round((time - estimate) / OffsetBinSeconds);
                votes[slot] = votes.GetValueOrDefault(slot) + 1.0 / near.Count;
            }
        }

        if (votes.Count == 0)
        {
            return null;
        }

        // Each bin borrows the support of its two neighbours, so an offset that falls on a bin
        // boundary still pools its votes.
        var (bin, support) = votes.Keys.Select(bin => (
            Bin: bin,
            Summed: votes.GetValueOrDefault(bin - 1) + votes[bin] + votes.GetValueOrDefault(bin + 1)))
            .MaxBy(entry => entry.Summed);
        if (support < LeastOffsetVotes)
        {
            return null;
        }

        // The slot index is converted back to seconds, so 25 becomes 12.5 s.
        return bin * OffsetBinSeconds;
    }

    #region Helpers

    /// <summary>
    /// Yields each keyword of every caption with the time, in seconds, it is estimated to be spoken at.
    /// </summary>
    static IEnumerable<(double Estimate, string Token)> Tokens(IReadOnlyList<Cue> cues)
    {
        foreach (var cue in cues)
        {
            var duration = cue.End.TotalSeconds - cue.Start.TotalSeconds;
            // Very short captions give too little room to place a word by interpolation.
            if (duration <= 0.2)
            {
                continue;
            }

            var formatted = SubtitleFormatter.FormatCue(cue.Text, false);
            // A non-zero length also keeps the division below defined.
            if (formatted.Length < 8)
            {
                continue;
            }

            var searchFrom = 0;
            foreach (var raw in formatted.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var token = raw.Trim('-', '\'', '"', '.', ',', '?', '!').ToUpperInvariant();
                if (token.Length < 5 || StopWords.Contains(token))
                {
                    continue;
                }

                // Searching from the end of the previous word gives a repeated word its own later
                // position.
                var index = formatted.IndexOf(raw, searchFrom, StringComparison.Ordinal);
                if (index < 0)
                {
                    index = searchFrom;
                }
                searchFrom = Math.Min(formatted.Length, index + raw.Length);
                // The word's time is interpolated across the caption by the position of its middle.
                yield return (cue.Start.TotalSeconds + ((index + raw.Length / 2.0) / formatted.Length) * duration, token);
            }
        }
    }

    static Dictionary<string, List<double>> BuildWordIndex(PhononResult transcript)
    {
        var index = new Dictionary<string, List<double>>(StringComparer.Ordinal);
        foreach (var word in transcript.Words)
        {
            var token = SwearMatcher.NormaliseWord(word.Text);
            // This is the same five-character minimum that Tokens applies, so both sides index the
            // same words.
            if (token.Length < 5)
            {
                continue;
            }

            if (!index.TryGetValue(token, out var times))
            {
                times = new List<double>();
                index[token] = times;
            }
            times.Add(word.Start);
        }

        foreach (var times in index.Values)
        {
            times.Sort();
        }

        return index;
    }

    // Ordinary least squares; a degenerate spread of estimates falls back to a slope of 1.
    static (double Slope, double Intercept) LeastSquares(List<(double X, double Y)> points)
    {
        var meanX = points.Average(p => p.X);
        var meanY = points.Average(p => p.Y);
        var covariance = 0.0;
        var variance = 0.0;
        foreach (var (x, y) in points)
        {
            covariance += (x - meanX) * (y - meanY);
            variance += (x - meanX) * (x - meanX);
        }

        // When all estimates coincide the slope is undefined, so 1 is used and the intercept
        // becomes the mean gap.
        var slope = variance <= 1e-9 ? 1.0 : covariance / variance;
        return (slope, meanY - slope * meanX);
    }

    #endregion
}
