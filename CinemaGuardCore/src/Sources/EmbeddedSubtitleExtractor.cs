using CinemaGuard.Core.Ffmpeg;
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Tools;

namespace CinemaGuard.Core.Sources;

/// <summary>
/// Copies one of a video's own subtitle streams into a sidecar file with ffmpeg.
/// </summary>
public sealed class EmbeddedSubtitleExtractor
{
    private readonly IProcessRunner _runner;

    public EmbeddedSubtitleExtractor(IProcessRunner runner)
    {
        _runner = runner;
    }

    /// <returns>The written sidecar, or null if the stream could not be converted; such a failure is
    /// logged instead of failing the whole file.</returns>
    public async Task<string?> ExtractAsync(string ffmpegPath, MediaProbe probe, MediaStreamInfo stream, string targetPath, CancellationToken cancellationToken)
    {
        // A run that was cancelled mid-write can leave a partial file here.
        if (File.Exists(targetPath))
        {
            // Deletion failures are ignored; the later existence check then may accept the old
            // file.
            try { File.Delete(targetPath); }
            catch { }
        }

        var result = await _runner.RunAsync(
            new ProcessSpec(ffmpegPath, FfmpegCommands.ExtractSubtitle(probe.Path, stream.Index, targetPath)),
            cancellationToken: cancellationToken);

        if (result.Cancelled)
        {
            // A cancelled ffmpeg may leave a partial sidecar, which is removed before the
            // cancellation is rethrown.
            try { File.Delete(targetPath); }
            catch { }
            throw new OperationCanceledException(cancellationToken);
        }
        // A zero exit without an output file is treated as a failure too.
        if (!result.Success || !File.Exists(targetPath))
        {
            Log.Warn($"Could not extract subtitle stream #{stream.Index} from {Path.GetFileName(probe.Path)}: {result.StdErr.Trim()}");
            return null;
        }
        return targetPath;
    }
}
