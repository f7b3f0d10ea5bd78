/*
 * Runs the censoring pipeline over media items one at a time and summarises how they ended. Items
 * are pulled from a source function only when the previous one has finished, and each run gets a
 * token source linked to the caller's token. That token source and its item are stored under a
 * lock, so Remove can cancel only that item from another thread. The removed set, cleared at the
 * start of each run, makes removed items be skipped and left out of the returned counts.
 */
using System.Diagnostics;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Tools;

namespace CinemaGuard.Core.Pipeline;

public sealed record QueueSummary(int Succeeded, int Skipped, int Failed, int Cancelled, TimeSpan Elapsed, int Scanned = 0)
{
    public int Total => Succeeded + Skipped + Failed + Cancelled + Scanned;

    /// <summary>
    /// Skipped items still fit; only failures or cancellations spoil it.
    /// </summary>
    public bool Fits => Failed == 0 && Cancelled == 0;

    public string Describe()
    {
        List<string> parts = [];

        if (Scanned > 0)
            parts.Add($"{Scanned} ready for review");
        if (Succeeded > 0)
            parts.Add($"{Succeeded} done");
        if (Skipped > 0)
            parts.Add($"{Skipped} skipped");
        if (Failed > 0)
            parts.Add($"{Failed} failed");
        if (Cancelled > 0)
            parts.Add($"{Cancelled} cancelled");

        // Parts follow the order above, so 3 succeeded and 1 failed gives "3 done, 1 failed".
        return parts.Count == 0 ? "Nothing to do" : string.Join(", ", parts);
    }
}

/// <summary>
/// Runs the complete pipeline over a set of media items, one after another, with one command.
/// The speech model is loaded once and reused over the whole set, and the machine is kept awake
/// while anything runs.
/// </summary>
public sealed class QueueRunner(CensorPipeline pipeline, SpeechService speech)
{
    private readonly object _gate = new();
    private readonly HashSet<MediaItem> _removed = [];

    private MediaItem? _current;
    private CancellationTokenSource? _currentCancellation;

    public Task<QueueSummary> RunAsync(
        IReadOnlyList<MediaItem> items,
        AppSettings settings,
        CancellationToken cancellationToken,
        bool scanOnly = false)
    {
        // The queue hands items out one at a time and gives null once empty, which ends the loop.
        Queue<MediaItem> queue = new(items);
        return RunAsync(() => queue.TryDequeue(out MediaItem? next) ? next : null, settings, cancellationToken, scanOnly);
    }

    /// <summary>
    /// Runs until the source hands over nothing. The source is asked for the next item only when
    /// the worker is free, so whatever it can be asked later, such as whether the speech model has
    /// been replaced, really is the situation when that item starts.
    /// </summary>
    public async Task<QueueSummary> RunAsync(
        Func<MediaItem?> next,
        AppSettings settings,
        CancellationToken cancellationToken,
        bool scanOnly = false)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        List<MediaItem> ran = [];

        // Removals from an earlier run are forgotten, so an item removed then can run again now.
        lock (_gate)
            _removed.Clear();

        KeepAwake.Start();
        speech.BeginSession();

        try
        {
            while (next() is { } item)
            {
                if (IsRemoved(item))
                    continue;

                ran.Add(item);

                // After cancellation the source is still drained, each item marked cancelled
                // without running, so the summary counts them.
                if (cancellationToken.IsCancellationRequested)
                {
                    item.Status = MediaStatus.Cancelled;
                    item.StatusText = "Cancelled";
                    item.Message = "Cancelled";
                    continue;
                }

                using CancellationTokenSource itemCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                // Publishing the item with its own token source lets Remove cancel just this item
                // without cancelling the rest of the run.
                lock (_gate)
                {
                    _current = item;
                    _currentCancellation = itemCancellation;
                }

                try
                {
                    await pipeline.RunAsync(item, settings, scanOnly, itemCancellation.Token);
                }
                finally
                {
                    lock (_gate)
                    {
                        _current = null;
                        _currentCancellation = null;
                    }
                }
            }
        }
        finally
        {
            // Ended even when the pipeline throws, so the session does not outlive the run.
            speech.EndSession();
            KeepAwake.Stop();
            stopwatch.Stop();
        }

        // Items removed during or after their run are left out of every count, even though they
        // were taken.
        List<MediaItem> kept = ran.Where(item => !IsRemoved(item)).ToList();

        return new QueueSummary(
            kept.Count(i => i.Status == MediaStatus.Succeeded),
            kept.Count(i => i.Status == MediaStatus.Skipped),
            kept.Count(i => i.Status == MediaStatus.Failed),
            kept.Count(i => i.Status == MediaStatus.Cancelled),
            stopwatch.Elapsed,
            kept.Count(i => i.Status == MediaStatus.Scanned));
    }

    public void Remove(MediaItem item)
    {
        CancellationTokenSource? cancellation;

        lock (_gate)
        {
            _removed.Add(item);
            // Only the running item is cancelled; a waiting item is just marked and skipped when
            // reached.
            cancellation = ReferenceEquals(_current, item) ? _currentCancellation : null;
        }

        // The item's token source can be disposed between leaving the lock and this call once its
        // run ends; the exception is ignored because nothing is left to cancel.
        try
        {
            cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private bool IsRemoved(MediaItem item)
    {
        lock (_gate)
            return _removed.Contains(item);
    }
}
