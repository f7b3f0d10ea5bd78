namespace CinemaGuard.Core.Media;

/// <summary>The files Cinema Guard takes: videos, audio files and subtitle files, by extension.</summary>
public static class FileTypes
{
    private static readonly string[] VideoExtensions =
        [".mkv", ".mp4", ".m4v", ".avi", ".mov", ".webm", ".ts", ".m2ts", ".mts", ".wmv", ".mpg", ".mpeg", ".flv"];

    private static readonly string[] AudioExtensions =
        [".mp3", ".m4a", ".m4b", ".aac", ".flac", ".wav", ".ogg", ".opus", ".wma"];

    /// <summary>Videos and audio files, with the dot, for pickers.</summary>
    public static IReadOnlyList<string> MediaExtensions { get; } = [.. VideoExtensions, .. AudioExtensions];

    /// <summary>With the dot, for pickers.</summary>
    public static IReadOnlyList<string> SubtitleExtensions { get; } = [".srt", ".vtt", ".ass", ".ssa"];

    public static bool IsSupportedMedia(string extension) => Has(MediaExtensions, extension);

    public static bool IsSupportedSubtitle(string extension) => Has(SubtitleExtensions, extension);

    public static bool IsAudioFile(string path) => Has(AudioExtensions, Path.GetExtension(path));

    /// <summary>
    /// A folder's videos, subfolders included when <paramref name="recursive"/>; a folder with no
    /// videos gives its audio files instead.
    /// </summary>
    public static IReadOnlyList<string> MediaInFolder(string folder, bool recursive = true)
    {
        var files = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = recursive })
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var videos = files.Where(file => Has(VideoExtensions, Path.GetExtension(file))).ToList();
        return videos.Count > 0 ? videos : files.Where(IsAudioFile).ToList();
    }

    private static bool Has(IEnumerable<string> extensions, string? extension) =>
        extensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
}
