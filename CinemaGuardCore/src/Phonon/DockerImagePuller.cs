using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Tools;

namespace CinemaGuard.Core.Phonon;

/// <summary>
/// Downloads the optional GPU image in the background, so the first run on a computer with a graphics card does not strand the person for the
/// length of a multi-gigabyte download.
///
/// <para>
/// <c>docker pull</c> reports its progress layer by layer. Those lines are counted as they arrive and reported to the window as a
/// percentage of the layers downloaded.
/// </para>
/// </summary>
public sealed class DockerImagePuller
{
    private readonly IProcessRunner _runner;
    private readonly ToolLocator _locator;
    private readonly PhononService _phonon;
    private CancellationTokenSource? _cancellation;

    public DockerImagePuller(IProcessRunner runner, ToolLocator locator, PhononService phonon)
    {
        _runner = runner;
        _locator = locator;
        _phonon = phonon;
        IsIndeterminate = true;
        Status = string.Empty;
    }

    /// <summary>Raised whenever anything here changes.</summary>
    public event Action? Changed;

    /// <summary>True while an image is being downloaded; the window disables scanning until it ends.</summary>
    public bool IsPulling { get; private set; }

    /// <summary>0–100, only meaningful while the pull is not <see cref="IsIndeterminate"/>.</summary>
    public double Percent { get; private set; }

    /// <summary>True while waiting for Docker/manifest, when no honest percentage exists yet.</summary>
    public bool IsIndeterminate { get; private set; }

    /// <summary>A single human-readable line describing what is happening, for the window to show.</summary>
    public string Status { get; private set; }

    /// <summary>Cancels an in-flight download.</summary>
    public void Cancel()
    {
        try
        {
            _cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The download has already finished and disposed the cancellation source — there is nothing left to cancel.
        }
    }

    /// <summary>
    /// Starts Docker if needed, pulls the selected image, removes any superseded GPU image, and leaves the engine
    /// ready for the next scan. Returns a result the window reports as it sees fit — including "Docker Desktop is not installed".
    /// </summary>
    public async Task<(bool Ok, string Summary)> PullAsync(AppSettings settings)
    {
        if (IsPulling)
        {
            return (false, "The GPU image is already downloading.");
        }

        var docker = _locator.ResolveDocker(settings);
        if (docker is null)
        {
            return (false, "Docker Desktop is not installed.");
        }

        var image = settings.DockerImage;
        // A fresh source per pull; the finally block disposes it and clears the field, so Cancel
        // after completion finds null and does nothing.
        _cancellation = new CancellationTokenSource();
        var cancellation = _cancellation.Token;
        // Set before the first await so a second call arriving during the pull is refused by the
        // IsPulling check above.
        IsPulling = true;
        Percent = 0;
        Report("Checking Docker Desktop…", indeterminate: true);
        try
        {
            // The engine first, so ordinary status output from starting Docker is not mistaken for pull progress.
            if (!await _phonon.EnsureEngineAsync(docker, line => Report(line, true), cancellation).ConfigureAwait(false))
            {
                // A cancelled start is reported as a cancellation, not as a failure.
                cancellation.ThrowIfCancellationRequested();
                return (false, "Docker Desktop did not start. Start it from the Start menu, then try again.");
            }

            Report("Downloading the GPU image…", indeterminate: true);
            var progress = new DockerPullProgress();
            var pull = await _runner.RunAsync(
                new ProcessSpec(docker, ["pull", image]),
                line =>
                {
                    // Progress is reported only once Feed has seen enough to give a real
                    // percentage; lines before that leave the bar indeterminate.
                    if (progress.Feed(line) && !progress.IsIndeterminate)
                    {
                        Percent = progress.Percent;
                        Report($"Downloading the GPU image: {progress.Downloaded} of {progress.Layers} parts", indeterminate: false);
                    }
                },
                cancellationToken: cancellation).ConfigureAwait(false);

            // Checked before Success so a cancelled pull reports cancellation rather than an error
            // with whatever stderr was captured.
            if (pull.Cancelled)
            {
                return (false, "The GPU image download was cancelled.");
            }

            if (!pull.Success)
            {
                Log.Warn($"docker pull {image} failed: {pull.StdErr}");
                return (false, $"The GPU image could not be downloaded: {LocalPhononRunner.Tail(pull.StdErr, 300)}");
            }

            Log.Info($"Downloaded the Docker image {image}.");
            // Runs only after a successful pull, so a failed or cancelled download never removes
            // the version still in use.
            await RemoveSupersededAsync(docker, image).ConfigureAwait(false);
            return (true, "The GPU image is downloaded. Phonon now runs on the graphics card.");
        }
        catch (OperationCanceledException)
        {
            return (false, "The GPU image download was cancelled.");
        }
        finally
        {
            IsPulling = false;
            // Cleared before disposing, so a concurrent Cancel sees either a live source, null, or
            // a disposed one it already tolerates.
            var old = _cancellation;
            _cancellation = null;
            old?.Dispose();
            // Always resets the status and returns to indeterminate, whether the pull succeeded,
            // failed or was cancelled.
            Report(string.Empty, indeterminate: true);
        }
    }

    private async Task RemoveSupersededAsync(string docker, string image)
    {
        var (repository, tag) = DockerImages.Split(image);

        // Several previous versions can be left after repeated downloads/updates; remove every tag older than the selected one.
        var listed = await _runner.RunAsync(new ProcessSpec(docker, ["image", "ls", repository, "--format", "{{.Tag}}"])).ConfigureAwait(false);
        // Clean-up is best effort: if listing fails, the new image is still reported as
        // downloaded.
        if (!listed.Success)
        {
            return;
        }

        // Output is one tag per line; empty lines and surrounding whitespace are dropped, and
        // duplicates are removed so each tag is removed once.
        var older = listed.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                 .Where(old => DockerImages.IsOlder(old, tag)).Distinct().ToList();
        foreach (var old in older)
        {
            Report($"Removing the previous GPU image ({old})…", indeterminate: true);
            var removed = await _runner.RunAsync(new ProcessSpec(docker, ["image", "rm", $"{repository}:{old}"])).ConfigureAwait(false);
            // A failed removal, such as an image still used by a container, is only logged and
            // does not fail the download.
            if (removed.Success)
            {
                Log.Info($"Removed the superseded Docker image {repository}:{old}.");
            }
            else
            {
                Log.Warn($"Could not remove {repository}:{old}: {LocalPhononRunner.Tail(removed.StdErr, 200)}");
            }
        }
    }

    /// <summary>
    /// Status and IsIndeterminate are set before Changed fires, so a listener always reads the new
    /// values.
    /// </summary>
    private void Report(string status, bool indeterminate)
    {
        Status = status;
        IsIndeterminate = indeterminate;
        try
        {
            // A listener that throws is logged and swallowed, so a window fault cannot abort the
            // pull or skip the finally block.
            Changed?.Invoke();
        }
        catch (Exception exception)
        {
            Log.Warn($"Docker pull listener failed: {exception.Message}");
        }
    }
}
