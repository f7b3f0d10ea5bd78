using CinemaGuard.Core.Ffmpeg;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Tools;

namespace CinemaGuard.Core.Pipeline;

/// <summary>Where a file's output goes, or why it is skipped.</summary>
/// <param name="PartialPath">What FFmpeg writes before the output is checked; it keeps the real extension, since FFmpeg picks the muxer from it.</param>
/// <param name="Extension">Without the dot, e.g. "mp4".</param>
public sealed record OutputDecision(bool Skip, string? SkipReason, string? Error, string OutputPath, string PartialPath, string Extension);

/// <summary>Names the output beside the input: the input's name, the affix, the container's extension.</summary>
public static class OutputPathPolicy
{
    public static OutputDecision Decide(string input, AppSettings settings, MediaStreamInfo audio, List<MediaStreamInfo> otherAudio)
    {
        var folder = Path.GetDirectoryName(input) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(input);
        var affix = AppSettings.SanitiseAffix(settings.CustomAffix);
        var extension = FileTypes.IsAudioFile(input) ? AudioFileExtension(input)[1..] : VideoExtension(settings, audio, otherAudio);
        var output = Path.Combine(folder, stem + affix + "." + extension);
        var partial = Path.Combine(folder, stem + affix + ".partial." + extension);

        if (settings.SkipAlreadyProcessed)
        {
            // A file named with the affix is an output itself; censoring it again would add a second affix.
            if (stem.EndsWith(affix, StringComparison.OrdinalIgnoreCase))
            {
                return new OutputDecision(true, "this is a censored copy already", null, output, partial, extension);
            }
            if (File.Exists(output))
            {
                return new OutputDecision(true, "already processed (" + Path.GetFileName(output) + " exists)", null, output, partial, extension);
            }
        }
        var error = PathGuard.IsWritableDirectory(folder) ? null : "Cannot write to the folder " + folder + ".";
        return new OutputDecision(false, null, error, output, partial, extension);
    }

    /// <summary>An audio file's output keeps its own extension, lower-cased, with the dot.</summary>
    public static string AudioFileExtension(string path) => Path.GetExtension(path).ToLowerInvariant();

    /// <summary>
    /// MP4 when chosen and every audio track that is copied fits it; MKV otherwise. The caller
    /// passes the other tracks only when they are kept.
    /// </summary>
    private static string VideoExtension(AppSettings settings, MediaStreamInfo audio, List<MediaStreamInfo> otherAudio) =>
        settings.OutputContainer == OutputContainer.Mp4 && otherAudio.Prepend(audio).All(stream => AudioCodecPolicy.FitsMp4(stream.CodecName))
            ? "mp4"
            : "mkv";
}
