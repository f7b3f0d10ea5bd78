using CinemaGuard.Core.Media;
using CinemaGuard.Core.Settings;

namespace CinemaGuard.Core.Ffmpeg;

/// <summary>The codec arguments for output a:0, the muted track.</summary>
public sealed record AudioCodecPlan(IReadOnlyList<string> Arguments);

/// <summary>How the muted track is encoded: as the source was where FFmpeg can and the container takes it, else AAC.</summary>
public static class AudioCodecPolicy
{
    // The encoder that writes each source codec again (PCM keeps its own name). DTS and TrueHD are
    // missing on purpose: FFmpeg's encoders for them are experimental.
    private static readonly Dictionary<string, string> Encoders = new(StringComparer.Ordinal)
    {
        ["aac"] = "aac", ["ac3"] = "ac3", ["eac3"] = "eac3", ["mp3"] = "libmp3lame", ["mp2"] = "mp2",
        ["flac"] = "flac", ["alac"] = "alac", ["opus"] = "libopus", ["vorbis"] = "libvorbis",
    };

    // What MP4 players take; TrueHD, PCM and Vorbis stay in MKV.
    private static readonly string[] Mp4Codecs = ["aac", "ac3", "eac3", "mp3", "mp2", "alac", "flac", "opus", "dts"];

    /// <summary>Whether a stream of this codec can go into MP4 as it is.</summary>
    public static bool FitsMp4(string codecName) => Mp4Codecs.Contains(codecName);

    public static AudioCodecPlan Plan(MediaStreamInfo stream, bool forceSameEncoding, OutputContainer container)
    {
        var encoder = forceSameEncoding ? SameEncoder(stream.CodecName) : null;
        if (encoder is null || container == OutputContainer.Mp4 && !FitsMp4(stream.CodecName))
        {
            encoder = "aac";
        }
        return For(encoder);
    }

    /// <summary>An audio file keeps its extension, so the codec is the one that extension holds.</summary>
    public static AudioCodecPlan PlanAudioFile(MediaStreamInfo stream, string extension) => For(extension.ToLowerInvariant() switch
    {
        ".mp3" => "libmp3lame",
        ".m4a" or ".m4b" => stream.CodecName == "alac" ? "alac" : "aac",
        ".aac" => "aac",
        ".flac" => "flac",
        ".wav" => stream.CodecName.StartsWith("pcm_", StringComparison.Ordinal) ? stream.CodecName : "pcm_s16le",
        ".ogg" => stream.CodecName is "opus" or "flac" ? SameEncoder(stream.CodecName)! : "libvorbis",
        ".opus" => "libopus",
        ".wma" => "wmav2",
        _ => SameEncoder(stream.CodecName) ?? "aac",
    });

    private static string? SameEncoder(string codec) =>
        codec.StartsWith("pcm_", StringComparison.Ordinal) ? codec : Encoders.GetValueOrDefault(codec);

    private static AudioCodecPlan For(string encoder) => new(["-c:a:0", encoder]);
}
