/*
 * Describes one encode: the source and output paths, the chosen audio, the mute ranges with their
 * filter script, added subtitle files, and extra source streams to carry. Its derived properties
 * count the audio and subtitle tracks the output will hold and pick the displayed subtitle. They
 * follow the same rules FfmpegCommands.Encode uses when it maps streams, so both must change
 * together.
 */
using System.Collections.Generic;
using System.Linq;
using CinemaGuard.Core.Intervals;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Settings;

namespace CinemaGuard.Core.Ffmpeg;

public sealed record EncodeRequest
{
    public required string InputPath { get; init; }

    public required string OutputPath { get; init; }

    public required MediaProbe Probe { get; init; }

    public required AudioSelection Audio { get; init; }

    public IReadOnlyList<TimeRange> Ranges { get; init; } = [];

    public string? FilterScriptPath { get; init; }

    public bool KeepOriginalAudio { get; init; }

    /// <summary>
    /// Passed to AudioCodecPolicy.Plan when a muted video track is re-encoded.
    /// </summary>
    public bool ForceSameAudioEncoding { get; init; } = true;

    public OutputContainer Container { get; init; } = OutputContainer.Mkv;

    public IReadOnlyList<SubtitleInput> Subtitles { get; init; } = [];

    public string Language { get; init; } = "eng";

    public string AudioTitle { get; init; } = "Cinema Guard";

    public bool AspectRatio { get; init; }

    public int AspectRatioWidth { get; init; } = 16;

    public int AspectRatioHeight { get; init; } = 9;

    /// <summary>
    /// Source streams copied after the kept audio; ignored for audio files.
    /// </summary>
    public IReadOnlyList<MediaStreamInfo> ExtraAudio { get; init; } = [];

    public IReadOnlyList<MediaStreamInfo> ExtraSubtitles { get; init; } = [];

    /// <summary>Audio-file sources carry no video, subtitles, or attachments — only the chosen audio (and its cover art).</summary>
    public string? AudioFileExtension { get; init; }

    public bool IsAudioFile => AudioFileExtension is not null;

    /// <summary>
    /// Muting needs both ranges and a script path; either alone leaves the chosen track copied
    /// unchanged, the same test Encode makes.
    /// </summary>
    bool HasRanges => Ranges.Count > 0 && !string.IsNullOrWhiteSpace(FilterScriptPath);

    /// <summary>A censored track and a clean copy play together only when they differ: with no ranges the kept audio already is clean.</summary>
    public bool AddsOriginalAudio => HasRanges && KeepOriginalAudio && !IsAudioFile;

    /// <summary>
    /// Example: a video with a kept original and two extra tracks yields 1 + 1 + 2 = 4; an audio
    /// file always yields 1.
    /// </summary>
    public int ExpectedAudioStreams => 1 + (AddsOriginalAudio ? 1 : 0) + (IsAudioFile ? 0 : ExtraAudio.Count);

    public int ExpectedSubtitleStreams => IsAudioFile ? 0 : Subtitles.Count + ExtraSubtitles.Count;

    /// <summary>
    /// Position in Subtitles of the first shown, non-forced entry, or -1 when none qualifies or the
    /// source is audio-only; forced entries get their own flag in Encode.
    /// </summary>
    public int ShownSubtitle => IsAudioFile ? -1 : Subtitles.ToList().FindIndex(subtitle => subtitle.Shown && !subtitle.Forced);
}
