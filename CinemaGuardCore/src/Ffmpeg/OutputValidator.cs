/*
 * Checks a finished output file in stages and returns at the first failure: existence, minimum
 * size, an ffprobe run, stream counts, then duration against the input. A cancelled probe is
 * reported with Cancelled set rather than as a read failure.
 */
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Tools;

namespace CinemaGuard.Core.Ffmpeg;

/// <summary>
/// Ok is true only when every check passed; Error then is null.
/// </summary>
public sealed record ValidationResult(bool Ok, string? Error, bool Cancelled);

public static class OutputValidator
{
    public static async Task<ValidationResult> ValidateAsync(
        IProcessRunner runner, string ffprobePath, string outputPath,
        MediaProbe input, int expectedAudioStreams, int expectedSubtitleStreams,
        CancellationToken cancellationToken, bool expectVideo = true)
    {
        var file = new FileInfo(outputPath);
        if (!file.Exists)
            return new ValidationResult(false, "the file was not written", false);
        // 1 MiB when video is expected, 16 KiB for audio-only output.
        int minimumBytes = expectVideo ? 1024 * 1024 : 16 * 1024;
        if (file.Length < minimumBytes)
            return new ValidationResult(false, expectVideo ? "the file is smaller than 1 MB" : "the file is smaller than 16 KB", false);

        var result = await runner.RunAsync(new ProcessSpec(ffprobePath, FfmpegCommands.Probe(outputPath)),
            cancellationToken: cancellationToken);
        if (result.Cancelled) return new ValidationResult(false, "cancelled", Cancelled: true);
        if (!result.Success || string.IsNullOrWhiteSpace(result.StdOut))
            return new ValidationResult(false, "the output file cannot be read", false);

        MediaProbe probe;
        // Any parser exception is turned into a failed result carrying its message.
        try { probe = MediaProbeParser.Parse(result.StdOut, outputPath); }
        catch (Exception e) { return new ValidationResult(false, e.Message, false); }

        if (expectVideo && !probe.VideoStreams.Any())
            return new ValidationResult(false, "the output has no video stream", false);

        int audio = probe.AudioStreams.Count();
        // Counts must match exactly, so extra streams fail as well as missing ones.
        if (audio != expectedAudioStreams)
            return new ValidationResult(false, $"expected {expectedAudioStreams} audio stream(s), found {audio}", false);

        int subtitles = probe.SubtitleStreams.Count();
        if (subtitles != expectedSubtitleStreams)
            return new ValidationResult(false, $"expected {expectedSubtitleStreams} subtitle stream(s), found {subtitles}", false);

        // An input with no known duration skips the duration check.
        if (input.DurationSeconds > 0)
        {
            // The tolerance is 0.5% with a 1 s floor: a 7200 s input allows 36 s, and a 60 s input
            // allows 1 s.
            double limit = Math.Max(1.0, input.DurationSeconds * 0.005);
            double delta = Math.Abs(probe.DurationSeconds - input.DurationSeconds);
            if (delta > limit)
                return new ValidationResult(false, $"the duration is off by {delta:0.0} s (limit {limit:0.0} s)", false);
        }

        return new ValidationResult(true, null, false);
    }
}
