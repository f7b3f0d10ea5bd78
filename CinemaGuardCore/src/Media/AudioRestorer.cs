using CinemaGuard.Core.Ffmpeg;
using CinemaGuard.Core.Tools;

namespace CinemaGuard.Core.Media;

public sealed record RestoreResult(bool Ok, string Message);

/// <summary>
/// Puts back the original audio of a censored file that kept it (Keep the original audio): the
/// censored track is dropped and the clean copy becomes the default, with nothing re-encoded.
/// </summary>
public static class AudioRestorer
{
    // The titles FfmpegCommands.Encode gives: the censored track "Cinema Guard" or "Cinema Guard
    // (Vocals Only)", the clean copy "Original". MP4 keeps no title, only the handler name it repeats.
    private const string OriginalTitle = "Original";
    private const string CensoredTitle = "Cinema Guard";

    /// <summary>The restored file takes the name without <paramref name="affix"/> when that name is free; otherwise it replaces the censored file.</summary>
    public static async Task<RestoreResult> RestoreAsync(IProcessRunner runner, string ffmpeg, string ffprobe, string path, string affix)
    {
        var name = Path.GetFileName(path);
        var probed = await runner.RunAsync(new ProcessSpec(ffprobe, FfmpegCommands.Probe(path)));
        if (!probed.Success)
        {
            return new RestoreResult(false, name + ": FFprobe could not read the file.");
        }
        var probe = MediaProbeParser.Parse(probed.StdOut, path);
        var original = probe.AudioStreams.FirstOrDefault(stream => TitleOf(stream) == OriginalTitle);
        if (original is null)
        {
            return new RestoreResult(false, name + ": there is no original audio track in it (Keep the original audio was off when it was censored).");
        }
        var censored = probe.AudioStreams
            .Where(stream => TitleOf(stream)?.StartsWith(CensoredTitle, StringComparison.Ordinal) == true)
            .ToList();

        var folder = Path.GetDirectoryName(path) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var partial = Path.Combine(folder, stem + ".partial" + extension);
        var arguments = new List<string> { "-hide_banner", "-nostdin", "-y", "-i", path, "-map", "0" };
        foreach (var stream in censored)
        {
            arguments.AddRange(["-map", $"-0:{stream.Index}"]);
        }
        // With the censored tracks gone the clean copy moves up to the place they left.
        var ordinal = probe.AudioOrdinal(original) - censored.Count(stream => stream.Index < original.Index);
        arguments.AddRange(["-map_metadata", "0", "-map_chapters", "0", "-c", "copy", $"-disposition:a:{ordinal}", "default", partial]);
        var encoded = await runner.RunAsync(new ProcessSpec(ffmpeg, arguments));
        if (!encoded.Success || !File.Exists(partial))
        {
            File.Delete(partial);
            var reason = encoded.StdErr.Trim().Split('\n').LastOrDefault()?.Trim();
            return new RestoreResult(false, name + ": FFmpeg could not write the restored file" + (string.IsNullOrEmpty(reason) ? "." : ": " + reason));
        }

        var target = path;
        if (affix.Length > 0 && stem.EndsWith(affix, StringComparison.OrdinalIgnoreCase))
        {
            var unaffixed = Path.Combine(folder, stem[..^affix.Length] + extension);
            if (!File.Exists(unaffixed)) target = unaffixed;
        }
        File.Move(partial, target, true);
        if (target != path)
        {
            File.Delete(path);
        }
        return new RestoreResult(true, name + ": the original audio is back" + (target == path ? "." : " in " + Path.GetFileName(target) + "."));
    }

    private static string? TitleOf(MediaStreamInfo stream) => stream.Title ?? stream.HandlerName;
}
