using System;
using System.Collections.Generic;
using System.Linq;
using CinemaGuard.Core.Intervals;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Subtitles;

namespace CinemaGuard.Core.Pipeline;

/// <summary>Everything a completed audit produced, kept for review and mixing.</summary>
public sealed class ScanResult
{
    public required MediaProbe Probe { get; init; }
    public required AudioSelection Audio { get; init; }
    public required List<Cue> SubtitleCues { get; init; }
    public required List<Cue> OutputCues { get; init; }
    public required PhononResult English { get; init; }
    public required HitSet Hits { get; init; }
    public required IReadOnlyList<WordOccurrence> Occurrences { get; init; }
    public required bool Transcribed { get; init; }

    /// <summary>Where a transcription confined its work.</summary>
    public IReadOnlyList<AudioWindow> GuidedWindows { get; init; }

    public TimeSpan Elapsed { get; set; }
    public required string SettingsKey { get; init; }
    public bool Reviewed { get; set; }

    /// <summary>The ffmpeg binaries that produced this scan.</summary>
    internal string Ffmpeg { get; init; } = string.Empty;

    internal string Ffprobe { get; init; } = string.Empty;

    /// <summary>
    /// Occurrences not muted are the ones left in the audio.
    /// </summary>
    public int LeftInCount => Occurrences.Count(occurrence => !occurrence.Mute);

    /// <summary>Fingerprint of every setting the results depend on.</summary>
    public static string KeyFor(AppSettings settings) => string.Join("|",
        string.Join(",", settings.WordsFull),
        string.Join(",", settings.WordsSingle),
        settings.EstimatedPadBeforeMs,
        settings.EstimatedPadAfterMs,
        settings.WordPadBeforeMs,
        settings.WordPadAfterMs,
        settings.LinePadBeforeMs,
        settings.LinePadAfterMs,
        settings.AlignSubtitleFiles,
        settings.PreferredLanguage,
        settings.DialogueDownmix,
        settings.SubtitleGuidedSpeech,
        settings.SubtitleGuidedPadMs,
        settings.TrustSubtitlesOnScreen,
        settings.MatchSubtitleWordCounts,
        // The engines change what the transcription sees, so results from one
        // engine must never be reused once another is asked for.
        string.Join(",", SpeechService.Plan(settings).Passes.Select(pass => pass.CacheKey)));
}
