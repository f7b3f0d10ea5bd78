using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Subtitles;

namespace CinemaGuard.Core.Pipeline;

public sealed partial class CensorPipeline
{
    /// <summary>
    /// The subtitles a run works from, where they came from (MediaItem.SubtitleSource) and a few
    /// words on them for the run's details. Tried in this order, the first that reads wins: the
    /// file the user selected, the track the user picked inside the video, the .srt beside the
    /// video, the best text track inside the video. Tracks are used only with Extract subtitles
    /// ticked. Null cues and "None" when there are none.
    /// </summary>
    private async Task<(List<Cue>? Cues, string Source, string? Detail)> LoadSubtitlesAsync(MediaItem item, MediaProbe probe, AppSettings settings, string ffmpeg, WorkFolder work, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(item.CustomSubtitlePath) && File.Exists(item.CustomSubtitlePath)
            && TryReadSubtitleFile(item.CustomSubtitlePath) is { } selected)
        {
            return (selected, "Selected file", $"the file you selected, {Path.GetFileName(item.CustomSubtitlePath)} ({selected.Count} cues)");
        }

        string? reason = null;
        var track = item.ExtractSubtitles ? StreamSelector.SelectSubtitle(probe, settings.PreferredLanguage, item.SubtitleStreamIndex, out reason) : null;
        // The picked track only: when it is gone SelectSubtitle falls back to its own choice, which
        // comes after the sidecar.
        var picked = track is not null && track.Index == item.SubtitleStreamIndex;
        if (picked && await ReadTrackAsync(track!) is { } chosen)
        {
            return chosen;
        }

        if (File.Exists(item.SidecarPath) && TryReadSubtitleFile(item.SidecarPath) is { } sidecar)
        {
            return (sidecar, MediaItem.SubtitleFileSource, $"{Path.GetFileName(item.SidecarPath)} beside the video ({sidecar.Count} cues)");
        }

        if (track is not null && !picked && await ReadTrackAsync(track) is { } automatic)
        {
            return automatic;
        }
        if (reason is not null)
        {
            Log.Info($"{item.Stem}: no subtitle track used: {reason}.");
        }
        return (null, "None", null);

        async Task<(List<Cue>?, string, string?)?> ReadTrackAsync(MediaStreamInfo stream)
        {
            var copy = await _extractor.ExtractAsync(ffmpeg, probe, stream, work.File($"subtitles-{stream.Index}.srt"), cancellationToken);
            var cues = copy is null ? null : TryReadSubtitleFile(copy);
            if (cues is null)
            {
                return null;
            }
            var number = probe.SubtitleNumber(stream);
            return (cues, $"Embedded #{number}",
                $"subtitle track {number} inside the video{(picked ? " (the one you chose)" : string.Empty)}: {stream.Describe()}, {cues.Count} cues");
        }
    }
}
