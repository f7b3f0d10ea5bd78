namespace CinemaGuard.Core.Media;

/// <summary>What ffprobe told about a file: its length and its streams by kind.</summary>
public sealed record MediaProbe
{
    public string Path { get; init; } = string.Empty;
    public double DurationSeconds { get; init; }

    /// <summary>The file's own start time; a stream may begin a little after it.</summary>
    public double StartSeconds { get; init; }

    public IReadOnlyList<MediaStreamInfo> AudioStreams { get; init; } = [];

    /// <summary>Real video only: a cover picture is <see cref="CoverArt"/>.</summary>
    public IReadOnlyList<MediaStreamInfo> VideoStreams { get; init; } = [];

    public IReadOnlyList<MediaStreamInfo> SubtitleStreams { get; init; } = [];
    public MediaStreamInfo? CoverArt { get; init; }

    /// <summary>0-based among the audio streams, as in <c>-map 0:a:N</c>; -1 when the stream is not one of them.</summary>
    public int AudioOrdinal(MediaStreamInfo stream) => IndexAmong(AudioStreams, stream);

    /// <summary>1-based among the subtitle streams, as the user counts them.</summary>
    public int SubtitleNumber(MediaStreamInfo stream) => IndexAmong(SubtitleStreams, stream) + 1;

    private static int IndexAmong(IReadOnlyList<MediaStreamInfo> streams, MediaStreamInfo stream)
    {
        for (var i = 0; i < streams.Count; i++)
        {
            if (streams[i].Index == stream.Index) return i;
        }
        return -1;
    }
}
