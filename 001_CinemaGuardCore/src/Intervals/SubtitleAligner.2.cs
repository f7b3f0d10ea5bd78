using System;
using System.Collections.Generic;
using System.Linq;
using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Subtitles;

namespace CinemaGuard.Core.Intervals;

public sealed record SyncFit(bool Accepted, double Slope, double Intercept, int Anchors, double MedianResidual)
{
    /// <summary>
    /// Identity is never accepted, so Map passes times through unchanged.
    /// </summary>
    public static SyncFit Identity { get; } = new(false, 1.0, 0.0, 0, 0.0);
    // Never remap a time that failed the fit: every interval is still built against the caption's own clock.
    public double Map(double seconds) => Accepted ? (Slope * seconds) + Intercept : seconds;
}

public static class SubtitleAligner
{
    static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "THE", "AND", "YOU", "THAT", "THIS", "WHAT", "WITH", "HAVE", "THERE", "THEY", "THEIR", "ABOUT", "WHICH",
        "WHEN", "WHERE", "WOULD", "COULD", "SHOULD", "BECAUSE", "BEEN", "FROM", "JUST", "KNOW", "LIKE", "WELL",
        "RIGHT", "GET", "GOT", "GOING", "WANT", "YEAH", "OKAY", "WELL", "DON'T", "DIDN'T", "DOESN'T", "ISN'T", "AREN'T",
        "CAN'T", "WON'T",
    };

    const double SearchWindowSeconds = 15;
    const double OutlierResidual = 1.0;

    // A fit is accepted only with enough anchors, a small median residual and a slope close to one.
    const double AcceptMedianResidual = 0.4;
    const int MinimumAnchors = 30;
    const double SlopeTolerance = 0.05;

    public static SyncFit Fit(IReadOnlyList<Cue> cues, PhononResult transcript)
    {
        // Empty cues or an empty transcript give no anchors, so the fit is skipped outright.
        if (cues.Count == 0 || transcript.Words.Count == 0)
            return SyncFit.Identity;

        var index = BuildWordIndex(transcript);
        var anchors = new List<(double Caption, double Audio)>();

        foreach (var cue in cues)
        {
            var cueSeconds = cue.End.TotalSeconds - cue.Start.TotalSeconds;
            // Cues of 0.2 seconds or less and texts under eight characters give too little room to
            // place a word by position.
            if (cueSeconds <= 0.2) continue;
            var text = SubtitleFormatter.FormatCue(cue.Text, false);
            if (text.Length < 8) continue;

            var cursor = 0;
            foreach (var raw in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var word = raw.Trim('-', '\'', '"', '.', ',', '?', '!').ToUpperInvariant();
                // Short words and stop words recur too often to anchor to a single spoken
                // occurrence.
                if (word.Length < 5 || StopWords.Contains(word)) continue;

                // Where in the cue the word sits, so a word that recurs selects the occurrence that was said then.
                var at = text.IndexOf(raw, cursor, StringComparison.Ordinal);
                // If the trimmed word cannot be found from the cursor on, its position is taken as
                // the cursor so the estimate stays in order.
                if (at < 0) at = cursor;
                cursor = Math.Min(text.Length, at + raw.Length);

                if (!index.TryGetValue(word, out var occurrences)) continue;
                // The word's time is estimated by its character midpoint: in a 2-second cue
                // starting at 10 s, a word centred at character 20 of 40 gives 11 s.
                var estimate = cue.Start.TotalSeconds + ((at + raw.Length / 2.0) / text.Length * cueSeconds);
                var near = occurrences.Where(t => Math.Abs(t - estimate) <= SearchWindowSeconds).ToList();
                // Only a word heard exactly once within 15 seconds of the estimate becomes an
                // anchor; ambiguous matches are dropped.
                if (near.Count == 1)
                    anchors.Add((estimate, near[0]));
                // Anchor gathering stops at 6000 to bound the fitting work.
                if (anchors.Count >= 6000) break;
            }
            if (anchors.Count >= 6000) break;
        }

        if (anchors.Count < MinimumAnchors)
            return SyncFit.Identity;

        var (slope, intercept) = LeastSquares(anchors);
        for (var pass = 0; pass < 5; pass++)
        {
            // Each pass drops anchors more than a second off the current line and refits; it stops
            // once no anchor is dropped or after five passes.
            var kept = anchors.Where(a => Math.Abs(((slope * a.Caption) + intercept) - a.Audio) <= OutlierResidual).ToList();
            if (kept.Count < MinimumAnchors)
                return SyncFit.Identity;
            var converged = kept.Count == anchors.Count;
            anchors = kept;
            (slope, intercept) = LeastSquares(anchors);
            if (converged) break;
        }

        var residuals = anchors.Select(a => Math.Abs(((slope * a.Caption) + intercept) - a.Audio)).OrderBy(r => r).ToList();
        // The median is taken as the middle element of the sorted residuals, the upper one for an
        // even count.
        var median = residuals[residuals.Count / 2];
        var accepted = anchors.Count >= MinimumAnchors
            && median <= AcceptMedianResidual
            && slope is >= 1.0 - SlopeTolerance and <= 1.0 + SlopeTolerance;
        return accepted
            ? new SyncFit(true, slope, intercept, anchors.Count, median)
            : SyncFit.Identity with { Anchors = anchors.Count, MedianResidual = median };
    }

    static Dictionary<string, List<double>> BuildWordIndex(PhononResult transcript)
    {
        var index = new Dictionary<string, List<double>>(StringComparer.Ordinal);
        foreach (var word in transcript.Words)
        {
            // Keys use the same normalisation as the matcher so cue words and transcript words
            // compare alike.
            var key = SwearMatcher.NormaliseWord(word.Text);
            if (key.Length < 5) continue;
            if (!index.TryGetValue(key, out var list)) index[key] = list = new List<double>();
            list.Add(word.Start);
        }
        foreach (var list in index.Values) list.Sort();
        return index;
    }

    /// <summary> Least-squares audio = a * caption + b. </summary>
    static (double Slope, double Intercept) LeastSquares(List<(double Caption, double Audio)> points)
    {
        var meanX = points.Average(p => p.Caption);
        var meanY = points.Average(p => p.Audio);
        double num = 0, den = 0;
        foreach (var (x, y) in points)
        {
            num += (x - meanX) * (y - meanY);
            den += (x - meanX) * (x - meanX);
        }
        // When all caption times are nearly equal the slope is undefined, so it falls back to one
        // and only the offset is fitted.
        var slope = den <= 1e-9 ? 1.0 : num / den;
        return (slope, meanY - (slope * meanX));
    }
}
