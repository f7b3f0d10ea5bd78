using CinemaGuard.Core.Media;
using System.IO;

namespace CinemaGuard.Core.Models;

/// <summary>What the machine knows about a piece of work's size before running it, so its time can be
/// learnt per kind of work rather than taken from one fixed guess.</summary>
public sealed record StepFeatures
{
    public string Drive { get; init; } = string.Empty;
    public string DriveType { get; init; } = string.Empty;
    public long Bytes { get; init; }
    public double DurationSeconds { get; init; }
    public int VideoHeight { get; init; }
    public string AudioCodec { get; init; } = string.Empty;
    public int AudioChannels { get; init; }
    public bool Reencode { get; init; }
    public string Engine { get; init; } = string.Empty;
    public bool Transcribed { get; init; }

    /// <summary>Bits per second of source.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double BitsPerSecond => DurationSeconds > 0 ? Bytes * 8.0 / DurationSeconds : 0;

    /// <summary>About the file alone: its size and the drive it is on.</summary>
    public static StepFeatures ForFile(string path)
    {
        (string Drive, string DriveType) drive = DriveOf(path);
        long bytes = 0;
        try { bytes = new FileInfo(path).Length; } catch (Exception) { } // gone or unreadable: the size stays 0
        return new StepFeatures { Drive = drive.Drive, DriveType = drive.DriveType, Bytes = bytes };
    }

    /// <summary>The file's features plus what probing told about its duration, picture height and chosen audio.</summary>
    public static StepFeatures ForMedia(string path, MediaProbe probe, AudioSelection audio)
    {
        // Duration goes through ForFile with "with" so the size and drive are read from the disk
        // only once.
        var file = ForFile(path) with { DurationSeconds = probe.DurationSeconds };
        return new StepFeatures
        {
            Drive = file.Drive,
            DriveType = file.DriveType,
            Bytes = file.Bytes,
            DurationSeconds = file.DurationSeconds,
            VideoHeight = probe.VideoStreams.FirstOrDefault()?.Height ?? 0,
            AudioCodec = audio.Stream.CodecName,
            AudioChannels = audio.Stream.Channels ?? 0,
        };
    }

    /// <summary>The drive a path is on, as its root and kind (a network path is one drive per share).</summary>
    internal static (string Drive, string DriveType) DriveOf(string path)
    {
        try
        {
            string root = Path.GetPathRoot(Path.GetFullPath(path)) ?? string.Empty;
            // A UNC root such as \\server\share\ is trimmed and lower-cased, so each share counts
            // as one drive. DriveInfo is not asked about it.
            if (root.StartsWith(@"\\", StringComparison.Ordinal))
                return (root.TrimEnd('\\').ToLowerInvariant(), "Network");
            // The root is lower-cased so c:\ and C:\ group as one drive when times are learnt.
            return (root.ToLowerInvariant(), new DriveInfo(root).DriveType.ToString());
        }
        catch (Exception)
        {
            // If the path cannot be resolved, the drive is recorded as blank rather than failing
            // the step that wanted the features.
            return (string.Empty, string.Empty);
        }
    }
}
