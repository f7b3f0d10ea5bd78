using System.Text.Json;
using CinemaGuard.Core.Logging;

namespace CinemaGuard.Core.Pipeline;

/// <summary>
/// The process exit code of a headless run: from the summary, or for a crash.
/// </summary>
public static class HeadlessExitCodes
{
    /// <summary>Every file came out, was skipped or waits for the review.</summary>
    public const int Success = 0;
    /// <summary>At least one file failed or was cancelled.</summary>
    public const int Failed = 1;
    /// <summary>The arguments named no video or audio files.</summary>
    public const int NoFiles = 2;
    /// <summary>The run itself blew up; the last word is in the log.</summary>
    public const int Crashed = 3;

    /// <summary>
    /// An empty run gives NoFiles even though Fits may hold, so Total is checked first.
    /// </summary>
    public static int For(QueueSummary summary) =>
        summary.Total > 0 && summary.Fits ? Success : summary.Total == 0 ? NoFiles : Failed;
}

/// <summary>
/// The machine-readable result of a headless run: written beside the logs so every run leaves one
/// behind, and to <c>--report</c> when asked.
/// </summary>
public static class HeadlessReport
{
    /// <summary>Under the log folder: where every headless run leaves its report.</summary>
    public static string LastRunPath => Path.Combine(Log.Directory, "last-run.json");

    /// <summary>The report as JSON: per file the input, status, message, output and hit count.</summary>
    public static string Build(IReadOnlyList<MediaItem> items, TimeSpan elapsed, string summary, int exitCode) =>
        JsonSerializer.Serialize(new
        {
            finished = DateTimeOffset.Now,
            seconds = Math.Round(elapsed.TotalSeconds, 1),
            summary,
            exitCode,
            files = items.Select(item => new
            {
                input = item.InputPath,
                status = item.Status.ToString(),
                message = item.Message,
                output = item.OutputPath,
                hits = item.HitCount
            })
        }, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Writes the report atomically, so something already holding the previous one never reads half
    /// of it.
    /// </summary>
    public static void Write(IReadOnlyList<MediaItem> items, TimeSpan elapsed, string summary, int exitCode, string? reportPath)
    {
        var json = Build(items, elapsed, summary, exitCode);
        // last-run.json is always written, and the --report path is written in addition to it.
        foreach (var path in reportPath is null ? new[] { LastRunPath } : [LastRunPath, reportPath])
        {
            try
            {
                var folder = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                // Writing to a side file and then moving it over the target means a reader sees
                // either the old report or the whole new one.
                var staged = path + ".partial";
                File.WriteAllText(staged, json);
                File.Move(staged, path, overwrite: true);
            }
            catch (Exception exception)
            {
                // A path that fails is logged and skipped, so one bad --report path does not stop
                // last-run.json from being written.
                Log.Warn($"Could not write the report {path}: {exception.Message}");
            }
        }
    }
}

/// <summary>
/// Machine-readable progress for a headless run: one JSON line per file per change of step or
/// whole percent, at most one a second, plus every status change.
/// </summary>
public sealed class HeadlessProgress
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private readonly TextWriter output;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    /// <summary>
    /// There is one entry per item and entries are never removed, so the map grows with the number
    /// of files in the run.
    /// </summary>
    private readonly Dictionary<MediaItem, (MediaStatus Status, string Step, double Percent, DateTimeOffset At)> _last = [];

    public HeadlessProgress(TextWriter output, TimeProvider? time = null)
    {
        this.output = output;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Writes one progress line for <paramref name="item"/>, unless its status is unchanged and
    /// either neither its step nor its whole percent changed or the last line is under a second
    /// old. Called from the worker threads; stdout lines never interleave.
    /// </summary>
    public void Report(MediaItem item)
    {
        var status = item.Status;
        var step = item.StatusLabel;
        // The percent is rounded to one decimal for output. "Whole percent" means a move of at
        // least 1 from the last line written, not a change of the integer part.
        var percent = Math.Round(item.Progress, 1);
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            // A status change always writes a line. Otherwise a line is written only when the step
            // changes or the percent moves by 1 or more, and at least a second has passed since
            // the last line.
            if (_last.TryGetValue(item, out var last) && last.Status == status &&
                ((last.Step == step && Math.Abs(percent - last.Percent) < 1) ||
                 now - last.At < Interval))
                return;
            // The entry is updated before the write, so a failed write still counts as a line and
            // limits the retries.
            _last[item] = (status, step, percent, now);

            // Writing while holding the lock keeps the lines from different worker threads whole
            // and in order.
            try
            {
                // One JSON object per line, so a reader can parse the stream as it grows.
                output.WriteLine(JsonSerializer.Serialize(new
                {
                    file = item.InputPath,
                    status = status.ToString(),
                    step,
                    progress = percent
                }));
                output.Flush();
            }
            catch (Exception exception)
            {
                // Progress is best effort; a closed stdout must not fail the run.
                Log.Debug($"Could not write progress: {exception.Message}");
            }
        }
    }
}

/// <summary>
/// The caller of a headless run asks it to stop by setting a named event, which cancels the run's
/// token. Disposing releases the event and the wait registration. Without a name (or when it
/// cannot be opened) it is inert.
/// </summary>
public sealed class HeadlessCancellation : IDisposable
{
    private readonly EventWaitHandle? _event;
    private readonly RegisteredWaitHandle? _wait;

    private HeadlessCancellation(EventWaitHandle? handle, RegisteredWaitHandle? wait)
    {
        _event = handle;
        _wait = wait;
    }

    /// <summary>Watches a named event (use the Local\ prefix); <paramref name="cancellation"/> is cancelled when it is signalled.</summary>
    public static HeadlessCancellation Watch(string eventName, CancellationTokenSource cancellation)
    {
        if (string.IsNullOrWhiteSpace(eventName)) return new HeadlessCancellation(null, null);
        try
        {
            // With a manual-reset event, a signal set before the watch begins stays set and still
            // triggers the callback.
            var handle = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);
            var wait = ThreadPool.RegisterWaitForSingleObject(
                handle,
                (_, _) =>
                {
                    Log.Info("Headless run: the caller asked to stop.");
                    // The token source may already be disposed when a late signal arrives, so that
                    // case is ignored.
                    try { cancellation.Cancel(); }
                    catch (ObjectDisposedException) { }
                },
                state: null, millisecondsTimeOutInterval: Timeout.Infinite, executeOnlyOnce: true);
            return new HeadlessCancellation(handle, wait);
        }
        catch (Exception exception)
        {
            Log.Warn($"Could not watch the cancel event {eventName}: {exception.Message}");
            return new HeadlessCancellation(null, null);
        }
    }

    public void Dispose()
    {
        // The wait is unregistered before the handle it watches is disposed.
        _wait?.Unregister(null);
        _event?.Dispose();
    }
}

/// <summary>
/// Marks a headless run from start to finish: the named mutex is how other instances tell one is
/// running (<c>AnyActive</c>). Dispose releases it.
/// </summary>
public static class HeadlessRuns
{
    public const string DefaultName = @"Local\CinemaGuard.Headless";

    /// <summary>The mutex name; <see cref="DefaultName"/> unless set otherwise.</summary>
    public static string Name { get; set; } = DefaultName;

    public static IDisposable Enter()
    {
        try
        {
            // Ownership is never taken; holding the mutex open is enough for TryOpenExisting in
            // another process to find it. The returned object must be disposed, which ends the
            // mark.
            return new Mutex(initiallyOwned: false, Name);
        }
        catch (Exception exception)
        {
            Log.Warn($"Could not mark the headless run: {exception.Message}");
            return new Unmarked();
        }
    }

    public static bool AnyActive()
    {
        try
        {
            // The mutex is only opened to see whether it exists and is closed at once, so this
            // check never keeps a run marked.
            if (!Mutex.TryOpenExisting(Name, out var mutex)) return false;
            mutex.Dispose();
            return true;
        }
        catch (Exception exception)
        {
            Log.Warn($"Could not check for headless runs: {exception.Message}");
            // An error counts as no run active, so a failed check never blocks the caller.
            return false;
        }
    }

    private sealed class Unmarked : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
