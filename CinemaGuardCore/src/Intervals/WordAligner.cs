/*
 * Turns cue text and recogniser words into two flat lists of comparison units and pairs them,
 * recording for each displayed unit the heard unit it matches and whether that pairing is trusted.
 * Align builds both lists and spreads each heard word's time evenly over its units. MatchAll then
 * anchors on runs that are unique to both sides and hands small gaps with no anchors to MatchGap's
 * scored alignment. Support then marks as trusted the matched runs that touch an anchor or contain
 * a three-unit run unique on both sides. The match and supported arrays are shared across these
 * steps, so MatchAll must run before Support.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Subtitles;

namespace CinemaGuard.Core.Intervals;

/// <summary>
/// Aligns every <b>displayed</b> subtitle word with every <b>recognised</b> word.
/// </summary>
public static class WordAligner
{
    /// <summary>
    /// Starting length, in units, of the runs used as anchors; MatchAll lowers it by one, down to
    /// 2, only for a gap that finds no anchors and is too large for MatchGap.
    /// </summary>
    private const int AnchorSize = 4;
    /// <summary>
    /// Upper bound on rows times columns for MatchGap's score matrix; a larger gap that still has
    /// no anchors at size 2 is left unmatched.
    /// </summary>
    private const long MaxCells = 750000L;
    /// <summary>
    /// Lowest Confidence that counts as a match: COLOUR against COLOR scores 1 - 1/6 + 0.05 ≈ 0.883
    /// and passes, while two four-letter words one edit apart score 0.80 and fail.
    /// </summary>
    private const double MatchConfidence = 0.88;
    /// <summary>
    /// Share of displayed units that must end up supported for Align to return a result.
    /// </summary>
    private const double MinimumShare = 0.25;

    /// <summary>
    /// Apostrophes stay inside a word so contractions reach the lookup whole, and *, # and @ keep a
    /// masked word together as one match.
    /// </summary>
    private static readonly Regex WordRegex =
        new(@"[\p{L}\p{N}'*#@]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly char[] MaskCharacters = ['*', '#', '@'];

    /// <summary>
    /// Keys are upper case with a straight apostrophe because Units looks them up after
    /// normalising, and each value is later split on its space into separate units.
    /// </summary>
    private static readonly FrozenDictionary<string, string> Contractions = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["I'M"] = "I AM", ["YOU'RE"] = "YOU ARE", ["WE'RE"] = "WE ARE", ["THEY'RE"] = "THEY ARE",
        ["HE'S"] = "HE IS", ["SHE'S"] = "SHE IS", ["IT'S"] = "IT IS", ["THAT'S"] = "THAT IS",
        ["I'VE"] = "I HAVE", ["YOU'VE"] = "YOU HAVE", ["WE'VE"] = "WE HAVE", ["THEY'VE"] = "THEY HAVE",
        ["I'LL"] = "I WILL", ["YOU'LL"] = "YOU WILL", ["HE'LL"] = "HE WILL", ["SHE'LL"] = "SHE WILL",
        ["WE'LL"] = "WE WILL", ["THEY'LL"] = "THEY WILL", ["DON'T"] = "DO NOT", ["DOESN'T"] = "DOES NOT",
        ["DIDN'T"] = "DID NOT", ["CAN'T"] = "CAN NOT", ["CANNOT"] = "CAN NOT", ["WON'T"] = "WILL NOT",
        ["ISN'T"] = "IS NOT", ["AREN'T"] = "ARE NOT", ["WASN'T"] = "WAS NOT", ["WEREN'T"] = "WERE NOT",
        ["HAVEN'T"] = "HAVE NOT", ["HASN'T"] = "HAS NOT", ["HADN'T"] = "HAD NOT", ["COULDN'T"] = "COULD NOT",
        ["WOULDN'T"] = "WOULD NOT", ["SHOULDN'T"] = "SHOULD NOT", ["GONNA"] = "GOING TO",
        ["WANNA"] = "WANT TO", ["GOTTA"] = "GOT TO", ["KINDA"] = "KIND OF",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// A subtitle word as it appears in the displayed line. A masked word such as F*** is one
    /// word whose letters are not spoken, so it occupies a single comparison unit that the
    /// recogniser cannot match.
    /// </summary>
    internal sealed record SubtitleWord(int Index, int Length, int FirstUnit, int UnitCount);

    /// <returns>null when too few displayed words could be aligned with recognised speech.</returns>
    public static WordAlignment? Align(IReadOnlyList<Cue> cues, PhononResult transcript)
    {
        // Every displayed unit across all cues in order; a SubtitleWord's FirstUnit indexes into
        // this list.
        var displayKeys = new List<string>();
        var words = new IReadOnlyList<SubtitleWord>[cues.Count];
        for (var i = 0; i < cues.Count; i++)
        {
            var cueWords = new List<SubtitleWord>();
            // Word positions are taken from the formatted text, so Index and Length refer to that
            // string and not to the raw cue text.
            var text = SubtitleFormatter.FormatCue(cues[i].Text, highlight: true);
            foreach (Match wordMatch in WordRegex.Matches(text))
            {
                var units = Units(wordMatch.Value);
                // A word with no letters or digits left, such as a lone apostrophe, yields no unit
                // and gets no SubtitleWord.
                if (units.Count == 0) continue;
                cueWords.Add(new SubtitleWord(wordMatch.Index, wordMatch.Length, displayKeys.Count, units.Count));
                displayKeys.AddRange(units);
            }
            words[i] = cueWords;
        }

        var heardKeys = new List<string>();
        var heardStarts = new List<double>();
        var heardEnds = new List<double>();
        foreach (var word in transcript.Words)
        {
            var units = Units(word.Text);
            // A heard word's span is split evenly over its units: don't from 1.0 to 1.6 gives DO
            // from 1.0 to 1.3 and NOT from 1.3 to 1.6. Max avoids dividing by zero, and with zero
            // units the loop adds nothing.
            var unitLength = (word.End - word.Start) / Math.Max(1, units.Count);
            for (var i = 0; i < units.Count; i++)
            {
                heardKeys.Add(units[i]);
                heardStarts.Add(word.Start + unitLength * i);
                heardEnds.Add(word.Start + unitLength * (i + 1));
            }
        }
        if (displayKeys.Count == 0 || heardKeys.Count == 0) return null;

        var a = displayKeys.ToArray();
        var b = heardKeys.ToArray();
        // -1 marks a displayed unit with no heard partner.
        var match = Enumerable.Repeat(-1, a.Length).ToArray();
        var supported = new bool[a.Length];
        // MatchAll fills match and marks anchored units supported; Support then adds the other
        // matched runs it can confirm.
        MatchAll(a, b, match, supported);
        Support(a, b, match, supported);

        var aligned = supported.Count(static s => s);
        // With 20 displayed units and 4 supported, the count test passes but 4/20 = 0.2 is below
        // 0.25, so the result is null; with fewer than 4 units, every unit must be supported.
        if (aligned < Math.Min(4, a.Length) || (double)aligned / a.Length < MinimumShare) return null;

        return new WordAlignment(words, a, match, supported, [.. heardStarts], [.. heardEnds]);
    }

    /// <summary>
    /// A masked subtitle word is a single empty unit. Any other word is upper-cased without
    /// accents, has its contraction expanded and is split into its parts.
    /// </summary>
    private static List<string> Units(string word)
    {
        // A masked word becomes one empty unit, which Same, Confidence and Fingerprints all refuse
        // to match.
        if (word.IndexOfAny(MaskCharacters) >= 0) return [""];

        // Curly apostrophes are folded to a straight one before the lookup, and leading or
        // trailing apostrophes are trimmed, so 'em becomes EM.
        var normalized = RemoveAccents(word).ToUpperInvariant()
            .Replace('’', '\'').Replace('ʼ', '\'').Trim().Trim('\'');
        if (Contractions.TryGetValue(normalized, out var spoken)) normalized = spoken;

        // Hyphens split a word into parts and inner apostrophes are dropped: ROCK-N-ROLL gives
        // ROCK, N and ROLL, and O'CLOCK gives OCLOCK.
        return [.. normalized
            .Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Select(static part => new string([.. part.Where(char.IsLetterOrDigit)]))
            .Where(static key => key.Length > 0)];
    }

    private static string RemoveAccents(string value)
    {
        var output = new StringBuilder(value.Length);
        // Decomposition separates base letters from combining accents, which are dropped before
        // recomposing, so café becomes cafe.
        foreach (var character in value.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                output.Append(character);
        return output.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Anchors on runs of words that occur once on both sides, then works through the gaps
    /// between anchors with shorter runs; a gap without anchors that is small enough is
    /// aligned with a scored matrix.
    /// </summary>
    private static void MatchAll(string[] a, string[] b, int[] match, bool[] supported)
    {
        // Each entry is a half-open range on both sides plus the anchor size to try there; anchors
        // cut ranges into pieces that are disjoint and ordered in both lists.
        var ranges = new Stack<(int aFrom, int aTo, int bFrom, int bTo, int size)>();
        ranges.Push((0, a.Length, 0, b.Length, AnchorSize));
        while (ranges.Count > 0)
        {
            var (aFrom, aTo, bFrom, bTo, size) = ranges.Pop();
            // A range that is empty on either side has nothing to pair, so its units stay
            // unmatched.
            if (aTo <= aFrom || bTo <= bFrom) continue;

            var anchors = Anchors(a, aFrom, aTo, b, bFrom, bTo, size);
            if (anchors.Count == 0)
            {
                var cells = (long)(aTo - aFrom) * (bTo - bFrom);
                // With no anchors, a large gap is retried with runs one unit shorter, down to 2,
                // while a gap small enough goes to MatchGap.
                if (size > 2 && cells > MaxCells)
                    ranges.Push((aFrom, aTo, bFrom, bTo, size - 1));
                else if (cells <= MaxCells) MatchGap(a, aFrom, aTo, b, bFrom, bTo, match);
                continue;
            }

            var a0 = aFrom;
            var b0 = bFrom;
            foreach (var (ai, bj, length) in anchors)
            {
                // The gaps before each anchor and after the last keep the current size; anchored
                // units are matched one to one and marked supported at once.
                ranges.Push((a0, ai, b0, bj, size));
                for (var k = 0; k < length; k++) { match[ai + k] = bj + k; supported[ai + k] = true; }
                a0 = ai + length;
                b0 = bj + length;
            }
            ranges.Push((a0, aTo, b0, bTo, size));
        }
    }

    private static List<(int ai, int bj, int length)> Anchors(
        string[] a,
        int aFrom,
        int aTo,
        string[] b,
        int bFrom,
        int bTo,
        int size)
    {
        // Windows only need to be unique within this range, so a run repeated elsewhere in the
        // lists can still anchor inside a gap.
        var aPositions = Fingerprints(a, aFrom, aTo, size);
        var bPositions = Fingerprints(b, bFrom, bTo, size);
        var pairs = new List<(int A, int B)>();
        // Only windows seen once on each side, with position not -1, become pairs, which are then
        // ordered by displayed position.
        foreach (var (key, ai) in aPositions)
            if (ai >= 0 && bPositions.TryGetValue(key, out var bj) && bj >= 0)
                pairs.Add((ai, bj));
        pairs.Sort(static (x, y) => x.A.CompareTo(y.A));

        // Longest increasing sequence on the heard side in O(n log n); the previous index
        // array is used to reconstruct it.
        var tailRows = new List<int>();
        // tailRows[k] holds the pair that ends the best increasing run of length k+1 with the
        // smallest heard index, and the binary search requires B to rise strictly. Heard indexes
        // 5, 2, 8, 6 end with tails [1, 3] and give the path of pairs 1 and 3.
        var previousRow = new int[pairs.Count];
        for (var i = 0; i < pairs.Count; i++)
        {
            var low = 0;
            var high = tailRows.Count;
            while (low < high)
            {
                var middle = (low + high) >> 1;
                if (pairs[tailRows[middle]].B < pairs[i].B) low = middle + 1;
                else high = middle;
            }
            previousRow[i] = low > 0 ? tailRows[low - 1] : -1;
            if (low == tailRows.Count) tailRows.Add(i);
            else tailRows[low] = i;
        }

        var reversedPath = new List<(int A, int B)>();
        // Walking back from the last tail and then reversing yields pairs that increase in both A
        // and B.
        for (var row = tailRows.Count > 0 ? tailRows[^1] : -1; row >= 0; row = previousRow[row])
            reversedPath.Add(pairs[row]);
        reversedPath.Reverse();

        var anchors = new List<(int, int, int)>();
        var aEdge = aFrom;
        var bEdge = bFrom;
        foreach (var (ai, bj) in reversedPath)
        {
            // A pair inside the previous anchor's extended run is skipped, which keeps anchors
            // disjoint and in order.
            if (ai < aEdge || bj < bEdge) continue;
            var aStart = ai;
            var bStart = bj;
            var length = size;
            // Each anchor grows backward to the previous anchor's end and forward to the range end
            // while units are equal, so it covers the whole run and not just the window.
            while (aStart > aEdge && bStart > bEdge && Same(a[aStart - 1], b[bStart - 1])) { aStart--; bStart--; length++; }
            while (aStart + length < aTo && bStart + length < bTo && Same(a[aStart + length], b[bStart + length])) length++;
            aEdge = aStart + length;
            bEdge = bStart + length;
            anchors.Add((aStart, bStart, length));
        }
        return anchors;
    }

    /// <summary>
    /// Empty units, that is masked words, never count as equal, not even to each other.
    /// </summary>
    private static bool Same(string x, string y) => x.Length > 0 && string.Equals(x, y, StringComparison.Ordinal);

    private static Dictionary<string, int> Fingerprints(string[] keys, int from, int to, int size)
    {
        var positions = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = from; i + size <= to; i++)
        {
            var invalid = false;
            // Windows that contain a masked unit are skipped.
            for (var k = 0; k < size && !invalid; k++) invalid = keys[i + k].Length == 0;
            if (invalid) continue;
            // A control character separates units, so the windows AB C and A BC give different
            // keys.
            var fingerprint = string.Join('\u0001', keys, i, size);
            // A key seen twice maps to -1, which callers read as not unique, and further repeats
            // keep it at -1.
            positions[fingerprint] = positions.ContainsKey(fingerprint) ? -1 : i;
        }
        return positions;
    }

    private static void MatchGap(string[] a, int aFrom, int aTo, string[] b, int bFrom, int bTo, int[] match)
    {
        var rows = aTo - aFrom;
        var columns = bTo - bFrom;
        var width = columns + 1;
        // Flat (rows+1) by (columns+1) matrices; row 0 and column 0 hold the cost of skipping
        // every unit so far, at -0.9 each.
        var score = new double[(rows + 1) * width];
        var step = new byte[(rows + 1) * width]; // 0 diagonal, 1 down, 2 right
        for (var i = 1; i <= rows; i++) { score[i * width] = i * -0.9; step[i * width] = 1; }
        for (var j = 1; j <= columns; j++) { score[j] = j * -0.9; step[j] = 2; }

        for (var i = 1; i <= rows; i++)
        {
            for (var j = 1; j <= columns; j++)
            {
                var confidence = Confidence(a[aFrom + i - 1], b[bFrom + j - 1]);
                // An exact pair adds 3.4 and a near pair adds 2.1, while any other pair costs 1.8,
                // the same as skipping one unit on each side; ties go to the diagonal, then to
                // down.
                var diagonal = score[(i - 1) * width + j - 1] + (confidence == 1 ? 3.4 : confidence >= MatchConfidence ? 2.1 : -1.8);
                var down = score[(i - 1) * width + j] - 0.9;
                var right = score[i * width + j - 1] - 0.9;
                if (diagonal >= down && diagonal >= right) { score[i * width + j] = diagonal; step[i * width + j] = 0; }
                else if (down >= right) { score[i * width + j] = down; step[i * width + j] = 1; }
                else { score[i * width + j] = right; step[i * width + j] = 2; }
            }
        }

        var x = rows;
        var y = columns;
        // Traceback runs from the bottom-right corner, and a diagonal step records a match only
        // when the pair reaches MatchConfidence, so substituted units keep -1. Gap matches are not
        // marked supported here.
        while (x > 0 || y > 0)
        {
            var direction = step[x * width + y];
            if (direction == 0 && x > 0 && y > 0)
            {
                if (Confidence(a[aFrom + x - 1], b[bFrom + y - 1]) >= MatchConfidence)
                    match[aFrom + x - 1] = bFrom + y - 1;
                x--;
                y--;
            }
            else if (direction == 1 && x > 0) x--;
            else y--;
        }
    }

    private static double Confidence(string x, string y)
    {
        if (x.Length == 0 || y.Length == 0) return 0;
        if (string.Equals(x, y, StringComparison.Ordinal)) return 1;
        // Words shorter than four letters must be identical, so any difference between them scores
        // 0.
        if (Math.Min(x.Length, y.Length) < 4) return 0;
        var longest = Math.Max(x.Length, y.Length);
        var distance = Levenshtein(x, y);
        // The edit budget is a fifth of the longer length, at least 1, with integer division:
        // words of up to 9 letters allow 1 edit, and 10 to 14 letters allow 2.
        if (distance > Math.Max(1, longest / 5)) return 0;
        // The 0.05 bonus is capped at 0.97, so only exact equality reaches 1.
        return Math.Min(0.97, 1 - (double)distance / longest + 0.05);
    }

    private static int Levenshtein(string x, string y)
    {
        // Two rolling rows hold the edit distance of each prefix of x against every prefix of y,
        // and after the last swap the final row sits in previous.
        var previous = new int[y.Length + 1];
        var current = new int[y.Length + 1];
        for (var j = 0; j <= y.Length; j++) previous[j] = j;
        for (var i = 1; i <= x.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= y.Length; j++)
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + (x[i - 1] == y[j - 1] ? 0 : 1));
            (previous, current) = (current, previous);
        }
        return previous[y.Length];
    }

    private static void Support(string[] a, string[] b, int[] match, bool[] supported)
    {
        // Three-unit windows unique across each whole list, independent of the ranges that
        // MatchAll used.
        var uniqueA = Fingerprints(a, 0, a.Length, 3);
        var uniqueB = Fingerprints(b, 0, b.Length, 3);
        var run = new List<int>();
        void Flush()
        {
            // Runs shorter than three matched units stay unsupported, though their match entries
            // remain.
            if (run.Count >= 3)
            {
                // A run that touches any anchored unit is confirmed at once; otherwise one of its
                // three-unit windows must be unique on both sides and sit exactly where match
                // points.
                var confirmed = run.Any(i => supported[i]);
                for (var k = 0; !confirmed && k + 3 <= run.Count; k++)
                {
                    var i = run[k];
                    if (a[i].Length == 0 || a[i + 1].Length == 0 || a[i + 2].Length == 0) continue;
                    var key = string.Join('\u0001', a, i, 3);
                    confirmed = uniqueA.TryGetValue(key, out var source) && source == i
                        && uniqueB.TryGetValue(key, out var target) && target == match[i];
                }
                // Gap matches 10→20, 11→21 and 12→22 followed by anchor 13→23 form one run of four
                // that holds a supported unit, so all four become supported.
                if (confirmed) foreach (var index in run) supported[index] = true;
            }
            run.Clear();
        }
        for (var i = 0; i < a.Length; i++)
        {
            if (match[i] < 0) { Flush(); continue; }
            // A run continues only while both the displayed and heard indexes rise by one; any
            // break or unmatched unit flushes it.
            if (run.Count > 0 && i == run[^1] + 1 && match[i] == match[run[^1]] + 1) run.Add(i); else { Flush(); run.Add(i); }
        }
        // Flushes the run that reaches the end of the list.
        Flush();
    }
}
