/*
 * Builds ffprobe and ffmpeg argument lists, one token per element. Probe and MediaInfo read stream
 * layout. The 16 kHz extractors write mono PCM WAVs, and the preview builders write short stereo
 * clips from a time window. Encode assembles the final mux from an EncodeRequest. SplitGraph
 * serves the multi-output builders, labelling each chain's result [oN] so the following -map
 * arguments can pick them. Output streams are addressed by their position within their type, so
 * the order of -map arguments decides which -c, -disposition and -metadata specifier reaches which
 * track.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Settings;

namespace CinemaGuard.Core.Ffmpeg;

public static class FfmpegCommands
{
    public static IReadOnlyList<string> Probe(string inputPath) =>
    [
        "-v", "error", "-print_format", "json", "-show_format", "-show_streams", inputPath
    ];

    /// <summary>Bare input read, stream layout on stderr.</summary>
    public static IReadOnlyList<string> MediaInfo(string inputPath) => ["-hide_banner", "-i", inputPath];

    /// <summary>
    /// Picks one audio stream by its position among audio streams and writes 16 kHz mono 16-bit
    /// PCM; -progress pipe:1 with -nostats sends machine-readable progress to stdout.
    /// </summary>
    public static IReadOnlyList<string> ExtractAudio16k(string inputPath, int audioOrdinal, DownmixMode downmix, string? channelLayout, string targetPath)
    {
        var arguments = new List<string>
        {
            "-hide_banner", "-nostdin", "-y", "-progress", "pipe:1", "-nostats",
            "-i", inputPath, "-map", $"0:a:{audioOrdinal}", "-vn", "-sn", "-dn"
        };
        // Center weighting applies only when the layout has a front center; otherwise -ac 1 leaves
        // the downmix to ffmpeg.
        if (downmix == DownmixMode.CenterWeighted && ChannelLayouts.HasFrontCenter(channelLayout))
        {
            arguments.Add("-af");
            // When the layout's channel list is unknown, FC alone is assumed, giving
            // pan=mono|c0=0.6*FC.
            arguments.Add(CenterWeightedFilter(ChannelLayouts.ChannelsFor(channelLayout) ?? ["FC"]));
        }
        else
        {
            arguments.Add("-ac");
            arguments.Add("1");
        }
        arguments.AddRange(["-ar", "16000", "-c:a", "pcm_s16le", targetPath]);
        return arguments;
    }

    /// <summary>One input read feeding one 16 kHz mono WAV per channel, each scaled by the evaluation gain.</summary>
    public static IReadOnlyList<string> ExtractChannels16k(
        string inputPath, int audioOrdinal, IReadOnlyList<(string Pan, string Target)> channels, double gain)
    {
        // Invariant culture keeps a decimal point inside the filter text; gain 2 becomes "2.0".
        var volume = gain.ToString("0.0", CultureInfo.InvariantCulture);
        var arguments = new List<string>
        {
            "-hide_banner", "-nostdin", "-y", "-progress", "pipe:1", "-nostats", "-i", inputPath
        };
        arguments.Add("-filter_complex");
        // Each channel is panned to mono and then scaled; Pan "FL" with gain 2 gives
        // pan=mono|c0=FL,volume=2.0.
        arguments.Add(SplitGraph(audioOrdinal,
            channels.Select(c => $"pan=mono|c0={c.Pan},volume={volume}").ToList()));
        // Output i takes label [oi] from SplitGraph, so channels and target files stay paired by
        // index.
        for (var i = 0; i < channels.Count; i++)
        {
            arguments.AddRange(["-map", $"[o{i}]", "-ar", "16000", "-c:a", "pcm_s16le", channels[i].Target]);
        }
        return arguments;
    }

    /// <summary>One stereo WAV per channel from a window of the source, starting at <paramref name="startSeconds"/>, played back as-is.</summary>
    public static IReadOnlyList<string> ChannelPreviews(
        string inputPath, int audioOrdinal, IReadOnlyList<(string? Pan, string Target)> channels,
        double startSeconds, double seconds)
    {
        // -ss and -t before -i limit the input read itself, so every output covers the same
        // window.
        var arguments = new List<string>
        {
            "-hide_banner", "-nostdin", "-y",
            "-ss", startSeconds.ToString("0.###", CultureInfo.InvariantCulture),
            "-t", seconds.ToString("0.###", CultureInfo.InvariantCulture),
            "-i", inputPath
        };
        // A null Pan keeps the full mix as stereo; a named channel is copied to both sides.
        arguments.AddRange([
            "-filter_complex", SplitGraph(audioOrdinal,
                channels.Select(c => c.Pan is null
                    ? "aformat=channel_layouts=stereo"
                    : $"pan=stereo|c0={c.Pan}|c1={c.Pan}").ToList())
        ]);
        for (var i = 0; i < channels.Count; i++)
        {
            arguments.AddRange(["-map", $"[o{i}]", "-c:a", "pcm_s16le", channels[i].Target]);
        }
        return arguments;
    }

    /// <summary>Fans one input stream into several filter chains — the whole-file channel comparison in a single read.</summary>
    internal static string SplitGraph(int audioOrdinal, IReadOnlyList<string> filters)
    {
        // A single chain needs no asplit and reads the stream directly.
        if (filters.Count == 1)
        {
            return $"[0:a:{audioOrdinal}]{filters[0]}[o0]";
        }
        // Example: ordinal 1 with filters A and B gives
        // [0:a:1]asplit=2[s0][s1];[s0]A[o0];[s1]B[o1].
        var split = new StringBuilder($"[0:a:{audioOrdinal}]asplit={filters.Count}");
        for (var i = 0; i < filters.Count; i++)
        {
            split.Append($"[s{i}]");
        }
        for (var i = 0; i < filters.Count; i++)
        {
            split.Append($";[s{i}]{filters[i]}[o{i}]");
        }
        return split.ToString();
    }

    /// <summary>
    /// Single-output form of ChannelPreviews, mapping the stream directly and dropping video,
    /// subtitle and data streams.
    /// </summary>
    public static IReadOnlyList<string> ChannelPreview(
        string inputPath, int audioOrdinal, string? channel, double startSeconds, double seconds, string targetPath)
    {
        var arguments = new List<string>();
        arguments.AddRange(
        [
            "-hide_banner",
            "-nostdin",
            "-y",
            "-ss", startSeconds.ToString("0.###", CultureInfo.InvariantCulture),
            "-t", seconds.ToString("0.###", CultureInfo.InvariantCulture),
            "-i", inputPath,
            "-map", $"0:a:{audioOrdinal}",
            "-vn",
            "-sn",
            "-dn"
        ]);
        // A null channel converts to two channels; a named channel is copied to both sides.
        arguments.AddRange(channel is null
            ? ["-ac", "2"]
            : ["-af", $"pan=stereo|c0={channel}|c1={channel}"]);
        arguments.AddRange(["-c:a", "pcm_s16le", targetPath]);
        return [.. arguments];
    }

    /// <summary>
    /// Selects by absolute stream index (0:N, not 0:s:N) and converts the track to SRT.
    /// </summary>
    public static IReadOnlyList<string> ExtractSubtitle(string inputPath, int streamIndex, string targetPath) =>
    [
        "-hide_banner", "-nostdin", "-y", "-i", inputPath,
        "-map", $"0:{streamIndex}", "-c:s", "srt", targetPath
    ];

    /// <summary>Text subtitles round-trip into MP4 (mov_text) and MKV; image ones (PGS/VOBSUB) stay MKV-only.</summary>
    public static bool CanKeepSubtitle(MediaStreamInfo stream, OutputContainer container) =>
        stream.IsSubtitle && (container == OutputContainer.Mkv || stream.IsTextSubtitle);

    /// <summary>Extensions whose containers may carry the cover as an attached picture. Opus cannot.</summary>
    public static bool KeepsCoverArt(string audioFileExtension)
    {
        var extension = audioFileExtension.ToLowerInvariant();
        // Compared case-insensitively; any other extension drops the cover.
        return extension is ".mp3" or ".m4a" or ".m4b" or ".flac";
    }

    public static IReadOnlyList<string> Encode(EncodeRequest request)
    {
        // Same test as HasRanges on the request.
        var muted = request.Ranges.Count > 0 && !string.IsNullOrWhiteSpace(request.FilterScriptPath);
        var audioFile = request.IsAudioFile;
        var originalAudio = request.AddsOriginalAudio;
        // Audio files drop subtitles and extra streams whatever the request carries.
        IReadOnlyList<SubtitleInput> subtitles = audioFile ? [] : request.Subtitles;
        IReadOnlyList<MediaStreamInfo> extraAudio = audioFile ? [] : request.ExtraAudio;
        IReadOnlyList<MediaStreamInfo> extraSubtitles = audioFile ? [] : request.ExtraSubtitles;
        var arguments = new List<string>
        {
            "-hide_banner", "-nostdin", "-y", "-progress", "pipe:1", "-nostats",
            "-i", request.InputPath
        };
        // Subtitle file k becomes input k+1, which is why its single stream is mapped as k+1:0
        // below.
        foreach (var subtitle in subtitles)
        {
            arguments.AddRange(["-i", subtitle.Path]);
        }
        if (muted)
        {
            // The -/ prefix makes ffmpeg read the graph from the named file; that graph must
            // produce the [muted] label mapped below.
            arguments.Add("-/filter_complex");
            arguments.Add(request.FilterScriptPath!);
        }
        // Null unless the source is an audio file, its extension can hold a cover, and the probe
        // found one.
        var cover = audioFile && KeepsCoverArt(request.AudioFileExtension!) ? request.Probe.CoverArt : null;

        // Videos keep only the first video stream; an audio file's cover is mapped by absolute
        // index and so becomes v:0.
        if (!audioFile)
        {
            arguments.AddRange(["-map", "0:v:0"]);
        }
        else if (cover is not null)
        {
            arguments.AddRange(["-map", $"0:{cover.Index}"]);
        }
        // Exactly one map here, so the censored or copied track is always output a:0.
        if (muted)
        {
            arguments.AddRange(["-map", "[muted]"]);
        }
        else
        {
            arguments.AddRange(["-map", $"0:a:{request.Audio.Ordinal}"]);
        }
        // The untouched original follows as a:1, pushing extras to start at a:2.
        if (originalAudio)
        {
            arguments.AddRange(["-map", $"0:a:{request.Audio.Ordinal}"]);
        }
        foreach (var audio in extraAudio)
        {
            arguments.AddRange(["-map", $"0:{audio.Index}"]);
        }

        for (var i = 0; i < subtitles.Count; i++)
        {
            arguments.AddRange(["-map", $"{i + 1}:0"]);
        }
        foreach (var subtitle in extraSubtitles)
        {
            arguments.AddRange(["-map", $"0:{subtitle.Index}"]);
        }
        // Source attachments go along only into MKV and only with extra subtitles; the trailing ?
        // keeps their absence from being an error.
        if (extraSubtitles.Count > 0 && request.Container == OutputContainer.Mkv)
        {
            arguments.AddRange(["-map", "0:t?"]);
        }
        // Global metadata and chapters come from the main input; video is stream-copied, and so is
        // the cover picture.
        arguments.AddRange(["-map_metadata", "0", "-map_chapters", "0", "-c:v", "copy"]);
        if (muted)
        {
            // Only the filtered track is re-encoded; AudioCodecPolicy supplies its codec
            // arguments, with a separate plan for audio-file extensions.
            var plan = audioFile
                ? AudioCodecPolicy.PlanAudioFile(request.Audio.Stream, request.AudioFileExtension!)
                : AudioCodecPolicy.Plan(request.Audio.Stream, request.ForceSameAudioEncoding, request.Container);
            arguments.AddRange(plan.Arguments);
            if (originalAudio)
            {
                // The original is stream-copied, never re-encoded.
                arguments.AddRange(["-c:a:1", "copy"]);
            }
        }
        else
        {
            // Without muting, the chosen track is copied untouched.
            arguments.AddRange(["-c:a:0", "copy"]);
        }
        // With an original and two extras they become a:2 and a:3; without one, a:1 and a:2.
        var firstExtra = originalAudio ? 2 : 1;
        for (var i = 0; i < extraAudio.Count; i++)
        {
            arguments.AddRange([$"-c:a:{firstExtra + i}", "copy"]);
        }
        // Added subtitle files become mov_text for MP4 and srt otherwise.
        for (var i = 0; i < subtitles.Count; i++)
        {
            arguments.AddRange([$"-c:s:{i}", request.Container == OutputContainer.Mp4 ? "mov_text" : "srt"]);
        }
        // Source subtitles are numbered after the added ones; MKV copies them as-is, MP4 converts
        // them to mov_text.
        for (var i = 0; i < extraSubtitles.Count; i++)
        {
            arguments.AddRange([
                $"-c:s:{subtitles.Count + i}",
                request.Container == OutputContainer.Mp4 ? "mov_text" : "copy"
            ]);
        }
        // Same condition as the 0:t? map, so mapped attachments are copied.
        if (extraSubtitles.Count > 0 && request.Container == OutputContainer.Mkv)
        {
            arguments.AddRange(["-c:t", "copy"]);
        }
        // Marks the mapped cover as an attached picture instead of a playable video track.
        if (cover is not null)
        {
            arguments.AddRange(["-disposition:v:0", "attached_pic"]);
        }
        // The kept track becomes the default; the original has every disposition flag cleared.
        arguments.AddRange(["-disposition:a:0", "default"]);
        if (originalAudio)
        {
            arguments.AddRange(["-disposition:a:1", "0"]);
        }
        // A leading minus removes only the default flag and leaves any other flags the copied
        // track carries.
        for (var i = 0; i < extraAudio.Count; i++)
        {
            // Extra tracks are never the default — the kept audio keeps that role.
            arguments.AddRange([$"-disposition:a:{firstExtra + i}", "-default"]);
        }
        var mp4 = request.Container == OutputContainer.Mp4;
        // Sets a stream title; for MP4 the same text also goes into handler_name.
        void Title(string specifier, string title)
        {
            arguments.AddRange([$"-metadata:s:{specifier}", $"title={title}"]);
            if (mp4)
            {
                arguments.AddRange([$"-metadata:s:{specifier}", $"handler_name={title}"]);
            }
        }
        // Audio files get no title or language override for their track.
        if (!audioFile)
        {
            Title("a:0", request.AudioTitle);
            arguments.AddRange(["-metadata:s:a:0", $"language={request.Language}"]);
        }
        if (originalAudio)
        {
            Title("a:1", "Original");
            arguments.AddRange(["-metadata:s:a:1", $"language={request.Language}"]);
        }
        for (var i = 0; i < subtitles.Count; i++)
        {
            Title($"s:{i}", subtitles[i].Title);
            arguments.AddRange([$"-metadata:s:s:{i}", $"language={subtitles[i].Language}"]);
        }
        var shown = request.ShownSubtitle;
        // Forced entries are flagged forced, the ShownSubtitle entry becomes default, and the rest
        // are cleared; ShownSubtitle skips forced entries, so no track gets both.
        for (var i = 0; i < subtitles.Count; i++)
        {
            arguments.AddRange([$"-disposition:s:{i}", subtitles[i].Forced ? "forced" : i == shown ? "default" : "0"]);
        }
        for (var i = 0; i < extraSubtitles.Count; i++)
        {
            // Source subtitles lose only their default flag, so the default comes from an added
            // subtitle or none.
            arguments.AddRange([$"-disposition:s:{subtitles.Count + i}", "-default"]);
        }
        // Sets the display aspect with the video still copied; width 16 and height 9 give -aspect
        // 16:9.
        if (request.AspectRatio && !audioFile)
        {
            arguments.AddRange(["-aspect", $"{request.AspectRatioWidth}:{request.AspectRatioHeight}"]);
        }
        // The output path closes the list, after every output option.
        arguments.Add(request.OutputPath);
        return arguments;
    }

    /// <summary>Center dominates, Left/Right flank it.</summary>
    public static string CenterWeightedFilter(IReadOnlyList<string> channels)
    {
        // With FC, FL and FR all present this gives pan=mono|c0=0.6*FC+0.2*FL+0.2*FR, weights
        // summing to 1.0; absent channels are left out and their weight with them.
        var parts = new List<string>();
        if (channels.Contains("FC"))
        {
            parts.Add("0.6*FC");
        }
        if (channels.Contains("FL"))
        {
            parts.Add("0.2*FL");
        }
        if (channels.Contains("FR"))
        {
            parts.Add("0.2*FR");
        }
        // Falls back to an even FL/FR mix when none of the three is listed.
        return parts.Count == 0 ? "pan=mono|c0=0.5*FL+0.5*FR" : "pan=mono|c0=" + string.Join("+", parts);
    }
}
