using CinemaGuard.Core.Logging;
using Velopack;

namespace Cinema_Guard.Services;

/// <summary>
/// Updates, quietly: a release is fetched in the background, and applied on a restart or when Cinema Guard
/// next closes. An environment variable can point the check at another feed.
/// </summary>
public sealed class UpdateService
{
    /// <summary>Where the release feed is served from.</summary>
    public const string FeedUrl = "https://downloads.example/software/cinemaguard";
    private const string FeedOverrideVariable = "CINEMAGUARD_UPDATE_FEED";

    private readonly UpdateManager _manager;
    private VelopackAsset? _ready;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
    private const int AnyProcess = -1;

    public bool IsInstalled => _manager.IsInstalled;

    /// <summary>The version about to be installed, in the app's naming.</summary>
    public string? ReadyVersion => _ready == null ? null : CinemaGuard.Core.CoreInfo.DisplayVersion(_ready.Version.ToString());

    public UpdateService()
    {
        var source = Environment.GetEnvironmentVariable(FeedOverrideVariable);
        // A blank or unset override falls back to the built-in feed.
        _manager = new UpdateManager(string.IsNullOrWhiteSpace(source) ? FeedUrl : source);
    }

    /// <summary>
    /// Checks the feed and downloads what is there; returns the version now ready to install, or null.
    /// Failures (no feed, no network) are logged, not thrown.
    /// </summary>
    public async Task<string?> PrepareAsync(CancellationToken cancellationToken)
    {
        // Not installed through Velopack (such as a dev build): nothing to update, so no check is
        // made.
        if (!IsInstalled) return null;

        try
        {
            // An update already downloaded in an earlier session counts as ready even if the check
            // below fails.
            _ready = _manager.UpdatePendingRestart;

            var update = await _manager.CheckForUpdatesAsync();
            // No newer release: the version already pending, if any, is still returned.
            if (update == null) return ReadyVersion;

            Log.Info($"Update {update.TargetFullRelease.Version} found; downloading.");
            await _manager.DownloadUpdatesAsync(update, null, cancellationToken);
            // _ready is set only after the download completes, so a cancelled or failed download
            // never marks a release as ready.
            _ready = update.TargetFullRelease;
            Log.Info($"Update {ReadyVersion} is ready.");
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Log.Warn("Update check failed: " + e.Message); }

        return ReadyVersion;
    }

    /// <summary>
    /// True while a headless run is in progress: applying an update closes this process, which would end the
    /// run mid-queue. So the update waits until the run has finished, then applies at the next start.
    /// </summary>
    public bool IsHeldByHeadlessRun => CinemaGuard.Core.Pipeline.HeadlessRuns.AnyActive();

    /// <summary>Applies the prepared update now: the app restarts into the new version. True when it did.</summary>
    public bool RestartAndApply()
    {
        if (_ready == null) return false;

        if (IsHeldByHeadlessRun)
        {
            Log.Info($"Update {ReadyVersion} waits: a headless run is in progress.");
            return false;
        }

        Log.Info($"Restarting to install {ReadyVersion}.");
        try
        {
            // Starts the updater, which waits for this process to exit, then installs and
            // relaunches.
            _manager.WaitExitThenApplyUpdates(_ready, silent: true, restart: true);
        }
        catch (Exception e) { Log.Warn("Could not start the update: " + e.Message); return false; }

        // Lets the relaunched copy take the foreground, since this process holds the right at this
        // moment.
        AllowSetForegroundWindow(AnyProcess);
        // The updater is already waiting for this exit; returning true is never reached in
        // practice.
        Environment.Exit(0); // Update.exe is waiting for us to go

        return true;
    }

    /// <summary>Applies a prepared update when the app next closes normally. True when one was scheduled.</summary>
    public bool ApplyOnExit()
    {
        if (_ready == null) return false;

        if (IsHeldByHeadlessRun)
        {
            Log.Info($"Update {ReadyVersion} waits for the next start: a headless run is in progress.");
            return false;
        }

        try
        {
            // restart false: the updater applies once the app exits and does not relaunch.
            _manager.WaitExitThenApplyUpdates(_ready, silent: true, restart: false);
            return true;
        }
        catch (Exception e) { Log.Warn("Could not schedule the update: " + e.Message); return false; }
    }
}
