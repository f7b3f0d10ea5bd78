namespace CinemaGuard.Core.Media;

/// <summary>
/// The streams we decode from: one audio track (which aligns the subtitle), one
/// subtitle track (which gives us the lines to bleep), and where the audio track
/// starts so the two timelines can be joined.
/// </summary>
public static class StreamSelector {
    /// <summary>
    /// The audio track to decode. Commentary and visually-impaired tracks are
    /// skipped unless that leaves nothing else.
    /// </summary>
    public static AudioSelection? SelectAudio(MediaProbe probe, string preferredLanguage) {
        var all = probe.AudioStreams.ToList();
        if (all.Count == 0) return null;

        var usable = all.Where(s => !s.IsComment && !s.IsVisualImpaired).ToList();
        // If every track is commentary or visually impaired, fall back to all of them so a file
        // with audio never yields null.
        if (usable.Count == 0) usable = all;

        // Language match (4) outweighs default flag (2), so a default track in another language
        // loses to a non-default match; ties go to the lowest ordinal.
        var chosen = usable
            .Select(stream => new {
                Stream = stream,
                Score = (LanguageMatches(stream.Language, preferredLanguage) ? 4 : 0)
                        + (stream.IsDefault ? 2 : 0),
                Ordinal = probe.AudioOrdinal(stream)
            })
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Ordinal)
            .First();

        // A file has no single start time - each stream begins where its own first
        // packet is. Measured from the file's start, an audio track can start a frame
        // or two late, and that gap has to be added back on: subtitle timings come
        // from the subtitle stream, but decoded audio starts at zero.
        double offset = Math.Max(0, (chosen.Stream.StartTime ?? 0.0) - probe.StartSeconds);

        return new AudioSelection(chosen.Stream, chosen.Ordinal, offset);
    }

    /// <summary>The usable (text) subtitle tracks, best first, as chosen by
    /// policy. Bitmap tracks never qualify - PGS/VobSub need OCR we don't do.</summary>
    public static IReadOnlyList<MediaStreamInfo> RankSubtitles(
        MediaProbe probe, string preferredLanguage)
        => probe.SubtitleStreams.Where(s => s.IsTextSubtitle)
            .OrderByDescending(s => LanguageMatches(s.Language, preferredLanguage) ? 8 : 0)
            .ThenByDescending(s => s.IsForced ? 0 : 4)   // full dialogue over forced-only
            .ThenByDescending(s => s.IsHearingImpaired ? 0 : 2)
            .ThenByDescending(s => s.IsDefault ? 1 : 0)
            .ThenBy(s => s.Index)
            .ToList();

    /// <summary>A manually-chosen track wins over policy when it's still
    /// available and usable; otherwise policy decides.</summary>
    public static MediaStreamInfo? SelectSubtitle(
        MediaProbe probe, string preferredLanguage, int? chosenIndex, out string? reason) {
        if (chosenIndex.HasValue) {
            int index = chosenIndex.Value;
            // The chosen index must still name a text subtitle; a bitmap track or an index no
            // longer present drops through to policy.
            var chosen = probe.SubtitleStreams
                .FirstOrDefault(s => s.Index == index && s.IsTextSubtitle);
            if (chosen is not null) { reason = null; return chosen; }
        }
        return SelectSubtitle(probe, preferredLanguage, out reason);
    }

    public static MediaStreamInfo? SelectSubtitle(
        MediaProbe probe, string preferredLanguage, out string? reason) {
        var ranked = RankSubtitles(probe, preferredLanguage);
        // Ranking succeeded, so there is no reason to report.
        if (ranked.Count > 0) { reason = null; return ranked[0]; }

        // The reason is set only when bitmap tracks exist; with no subtitles at all both the
        // result and the reason are null.
        reason = probe.SubtitleStreams.Any(s => s.IsBitmapSubtitle)
            ? "the only subtitles are image-based (PGS/VobSub), which need OCR"
            : null;
        return null;
    }

    /// <summary>ISO 639-1 / 639-2 / region-suffixed codes all mean "en". Files use a mix.</summary>
    public static bool LanguageMatches(string? tag, string preferred) {
        // A missing tag or preference never matches, so such tracks rank only on their other
        // flags.
        if (string.IsNullOrWhiteSpace(tag) || string.IsNullOrWhiteSpace(preferred)) return false;
        string a = tag.Trim().ToLowerInvariant();
        string b = preferred.Trim().ToLowerInvariant();
        if (a == b) return true;
        // Falls back to comparing the first two letters, so "eng", "en-US" and "en" all match; any
        // two tags sharing a two-letter prefix match too.
        return a.Length >= 2 && b.Length >= 2 && a[..2] == b[..2];
    }
}
