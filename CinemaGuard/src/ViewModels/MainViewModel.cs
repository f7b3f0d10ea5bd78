using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using CinemaGuard.Core;
using CinemaGuard.Core.Ffmpeg;
using CinemaGuard.Core.Intervals;
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Pipeline;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Sources;
using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Subtitles;
using CinemaGuard.Core.Tools;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

namespace Cinema_Guard.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    // The per-channel clips for the audio shown in the Listen dialog. Kept for the
    // whole app run so the player has finished with one before the next is made.
    // Keyed by file, track and start, so that moving the start point or switching
    // track makes fresh clips instead of reusing ones that do not match.
    private static readonly Dictionary<string, Dictionary<string, string>> ChannelClips =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly QueueRunner _queueRunner;
    private readonly CensorPipeline _pipeline;
    private readonly SettingsService _settingsService;
    private readonly ToolLocator _locator;
    private readonly IProcessRunner _runner;
    private readonly SubloaderService _subloader;
    private readonly EmbeddedSubtitleExtractor _extractor;
    private readonly DispatcherQueue _dispatcher;
    private readonly DispatcherQueueTimer _clockTimer;
    private readonly Stopwatch _clock = new();
    private readonly List<MediaItem> _pending = [];
    private CancellationTokenSource? _cancellation;
    private bool _scanRound;
    private bool _reviewedRound;
    private readonly SpeechService _speech;
    private readonly PhononService _phonon;
    private readonly DockerImagePuller _puller;

    public MainViewModel(QueueRunner queueRunner, CensorPipeline pipeline,
        SettingsService settingsService, ToolLocator locator, IProcessRunner runner,
        SubloaderService subloader, EmbeddedSubtitleExtractor extractor,
        Cinema_Guard.Services.UpdateService updates,
        SpeechService speech,
        PhononService phonon,
        DockerImagePuller puller)
    {
        _updates = updates;
        _speech = speech;
        _phonon = phonon;
        _puller = puller;

        _queueRunner = queueRunner;
        _pipeline = pipeline;
        _settingsService = settingsService;
        _locator = locator;
        _runner = runner;
        _subloader = subloader;
        _extractor = extractor;
        // Taken from the thread that creates the view model. It must be built on the UI thread for
        // the enqueues and the timer to run there.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        _clockTimer = _dispatcher.CreateTimer();
        _clockTimer.Interval = TimeSpan.FromSeconds(1);
        _clockTimer.Tick += (_, _) =>
        {
            ElapsedText = Format(_clock.Elapsed);
            foreach (var item in Items.Where(item => item.Item.Status == MediaStatus.Running))
            {
                item.RefreshElapsed();
            }
            // The overall estimate is worked out from how far each file has got, and updating
            // the bar moves the minute count with it, so it is refreshed here as well as when a
            // file reports progress.
            UpdateAggregates();
        };
        _pipeline.ItemChanged += OnItemChanged;
        // Settings can change from other threads, so the refresh is queued onto the UI thread.
        // Scans are not dropped while work is running.
        _settingsService.Changed += () => _dispatcher.TryEnqueue(() =>
        {
            OnPropertyChanged(nameof(Settings));
            OnPropertyChanged(nameof(SpeechSummary));
            // Scans are not dropped while busy, because a file in progress relies on them.
            if (!IsBusy) DropStaleScans();
            UpdateAggregates();
        });
        _speech.Models.Changed += () =>
            _dispatcher.TryEnqueue(() => OnPropertyChanged(nameof(SpeechSummary)));
        _puller.Changed += OnPullerChanged;
    }

    // A summary of how the speech models will be run.
    public string SpeechSummary => _speech.Describe(Settings, true);

    // When queued files need subtitles generated and no transcript is cached yet, this
    // says what is missing for the speech passes, or null when nothing is.
    public string? MissingSpeechModel()
    {
        var plan = SpeechService.Plan(Settings);
        // Speech models only matter when some file generates subtitles and has no transcript
        // cached under the primary pass's key.
        var needsGeneration = Items.Any(item => item.GenerateSubtitles
            && !File.Exists(item.Item.CachePathFor(plan.Primary.CacheKey)));
        if (!needsGeneration) return null;
        // In auto mode the passes can use different engines, so the first problem is
        // reported from whichever pass it comes.
        return plan.Passes
            .Select(pass => _speech.Problem(pass, Settings))
            .FirstOrDefault(problem => problem != null);
    }

    public SettingsService SettingsService => _settingsService;

    public AppSettings Settings => _settingsService.Current;

    public ObservableCollection<MediaItemViewModel> Items { get; } = [];

    [ObservableProperty] private string _statusText =
        "Drop video or audio files here, or add them with the buttons above.";

    [ObservableProperty] private double _overallProgress;
    [ObservableProperty] private string _overallProgressText = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor("IsBusy")] private bool _isRunning;
    [ObservableProperty][NotifyPropertyChangedFor("IsBusy")] private bool _isSubtitleTaskRunning;
    public bool IsBusy => IsRunning || IsSubtitleTaskRunning;
    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private string _queueSummaryText = "No files queued";
    [ObservableProperty] private string _elapsedText = string.Empty;
    [ObservableProperty] private bool _isSummaryOpen;
    [ObservableProperty] private string _summaryTitle = string.Empty;
    [ObservableProperty] private string _summaryMessage = string.Empty;
    [ObservableProperty] private InfoBarSeverity _summarySeverity;
    [ObservableProperty] private int _whenFinishedIndex;
    [ObservableProperty] private bool _isGpuNoticeOpen;
    [ObservableProperty] private string _gpuNoticeTitle = string.Empty;
    [ObservableProperty] private string _gpuNoticeMessage = string.Empty;
    [ObservableProperty] private InfoBarSeverity _gpuNoticeSeverity;
    [ObservableProperty] private bool _canDownloadGpuImage;
    private bool _downloadingFromNotice;

    // The title the update button carries while an update waits, restored when a restart
    // does not go ahead.
    private const string ReadyTitle = "Update ready";
    private readonly Cinema_Guard.Services.UpdateService _updates;
    [ObservableProperty] private bool _isUpdateReady;
    [ObservableProperty] private bool _isInstallingUpdate;
    [ObservableProperty] private string _updateTitle = ReadyTitle;
    [ObservableProperty] private string _updateMessage = string.Empty;
    [ObservableProperty] private bool _isUpdateResultOpen;
    [ObservableProperty] private string _updateResultTitle = string.Empty;
    [ObservableProperty] private string _updateResultMessage = string.Empty;
    [ObservableProperty] private InfoBarSeverity _updateResultSeverity = InfoBarSeverity.Success;
    [ObservableProperty][NotifyPropertyChangedFor("HasWhatsNew")] private IReadOnlyList<ChangelogEntry> _whatsNew = [];

    public void AddPaths(IEnumerable<string> paths, bool recursive = false)
    {
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                foreach (var file in FileTypes.MediaInFolder(path, recursive))
                {
                    AddFile(file);
                }
            }
            else
            {
                AddFile(path);
            }
        }

        UpdateAggregates();
    }

    private void AddFile(string path)
    {
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(path);
        }
        catch (Exception error)
        {
            Log.Warn($"Ignoring '{path}': {error.Message}");
            return;
        }

        // Paths that fail to resolve, do not exist or have an unsupported extension are ignored
        // without a message. Only a resolve error is logged.
        if (!File.Exists(fullPath) || !FileTypes.IsSupportedMedia(Path.GetExtension(fullPath))) return;
        // The same file, compared by full path ignoring case, is never queued twice.
        if (Items.Any(item => string.Equals(item.Item.InputPath, fullPath, StringComparison.OrdinalIgnoreCase))) return;

        var audioFile = FileTypes.IsAudioFile(fullPath);
        var item = new MediaItem(fullPath);
        item.MoveLegacyFiles();
        // Audio files always generate subtitles and never extract them, since they have no
        // embedded subtitle track to use.
        item.GenerateSubtitles = Settings.GenerateSubtitlesForNewFiles || audioFile;
        item.ExtractSubtitles = Settings.ExtractSubtitlesForNewFiles && !audioFile;
        // A subtitle already in the folder is adopted the moment the file is listed, so
        // that what the queue says is going to happen is what will happen.
        item.SubtitleSource = item.SubtitleSourceOnDisk();
        // The expected time comes from earlier runs and weights the file in the overall progress.
        item.ExpectedSeconds = RunHistory.Default.EstimateFile(fullPath, item.GenerateSubtitles);

        var viewModel = new MediaItemViewModel(item);
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MediaItemViewModel.GenerateSubtitles)
                or nameof(MediaItemViewModel.ExtractSubtitles)) UpdateAggregates();
        };
        Items.Add(viewModel);
        // A file added mid-run joins the current pass only when it is a scan or plain pass. In the
        // reviewed second phase it would have no scan, and TakeNext would drop it anyway. It is
        // left for the next press of Censor instead.
        if (IsRunning && !_reviewedRound) lock (_pending) _pending.Add(item);
        Log.Info($"Queued {Path.GetFileName(fullPath)}");
    }

    // A file is offered transcription when there is nothing to adopt -- no saved
    // subtitle and no transcript already made for it.
    private static bool HasNoSubtitles(MediaItem item) => !File.Exists(item.SidecarPath)
        && !File.Exists(item.GeneratedPath) && !File.Exists(item.OneWordPath)
        && !item.HasAnyTranscriptCache;

    // Removing a file cancels it too if the queue is running, so a removed file is never
    // started after the removal and an in-progress one is stopped straight away.
    public void Remove(IEnumerable<MediaItemViewModel> items)
    {
        // Copied first, because Clear passes Items itself and the loop removes from it.
        foreach (var viewModel in items.ToList())
        {
            // While running, the file is also taken off the pending list and removed from the
            // runner, so it is neither started nor left working.
            if (IsRunning)
            {
                lock (_pending) _pending.Remove(viewModel.Item);
                _queueRunner.Remove(viewModel.Item);
            }
            Items.Remove(viewModel);
        }
        UpdateAggregates();
    }

    public void Clear() => Remove(Items.ToList());

    private MediaItem? TakeNext()
    {
        lock (_pending)
        {
            // Runs under the same lock as AddFile and Remove, since the queue runner calls this
            // from a background thread while the UI thread edits the list.
            while (_pending.Count > 0)
            {
                var next = _pending[0];
                _pending.RemoveAt(0);
                // The second phase only works on what review left in. Anything else that
                // was queued is scanned as it comes up.
                if (_reviewedRound && next.Scan is null) continue;
                return next;
            }
            return null;
        }
    }

    public void SetGenerateMode(GenerateMode mode, IEnumerable<MediaItemViewModel>? targets = null)
    {
        // Nothing changes while busy, so a run never sees its choices change part-way.
        if (IsBusy) return;

        foreach (var item in targets ?? Items)
        {
            item.GenerateSubtitles = mode switch
            {
                GenerateMode.All => true,
                GenerateMode.None => false,
                _ => HasNoSubtitles(item.Item)
            };
        }
    }

    public void SetCustomSubtitle(MediaItemViewModel item, string? path)
    {
        if (!File.Exists(path) || !FileTypes.IsSupportedSubtitle(Path.GetExtension(path))) return;
        if (IsBusy)
        {
            ShowSummary("Busy", "Wait for the files being processed to finish, or press Stop, before choosing subtitles.",
                InfoBarSeverity.Warning);
            return;
        }
        // A scan made from the previous subtitles no longer applies, so it is dropped before the
        // new file is set.
        item.Item.DropScan();
        item.Item.CustomSubtitlePath = path;
        // An embedded track chosen before no longer applies.
        item.Item.SubtitleStreamIndex = null;
        item.Item.SubtitleSource = "Selected file";
        item.Item.SubtitleDetail = $"the file you selected, {Path.GetFileName(path)}";
        item.GenerateSubtitles = false;
        item.Sync();
    }

    public async Task<(MediaProbe? Probe, string? Error)> ProbeAsync(MediaItemViewModel target)
    {
        var ffprobe = _locator.ResolveFfprobe(Settings);
        if (ffprobe is null) return (null, "FFmpeg is missing. Open Tools and press Set up to install it.");

        var result = await _runner.RunAsync(new ProcessSpec(ffprobe, FfmpegCommands.Probe(target.Item.InputPath)));
        if (!result.Success) return (null, "FFprobe could not read the file.");
        try
        {
            return (MediaProbeParser.Parse(result.StdOut, target.Item.InputPath), null);
        }
        catch (Exception error)
        {
            Log.Warn($"Could not read the tracks of {target.FileName}: {error.Message}");
            return (null, "FFprobe could not read the file.");
        }
    }

    // Choosing a different track drops any scan already made for this file, since the
    // track decides where its subtitles come from. Nothing changes while files are
    // being worked on.
    public void SetSubtitleTrack(MediaItemViewModel target, MediaProbe probe, int? streamIndex)
    {
        if (IsBusy) return;
        var item = target.Item;
        // The scan is dropped only when the track really changes. Choosing the same track again
        // keeps it.
        if (item.SubtitleStreamIndex != streamIndex) item.DropScan();
        item.SubtitleStreamIndex = streamIndex;

        if (streamIndex is not null)
        {
            // An index not found in the probe is still saved on the item, but the source shown
            // falls back to what is on disk.
            var stream = probe.SubtitleStreams.FirstOrDefault(s => s.Index == streamIndex);
            if (stream is not null)
            {
                var number = probe.SubtitleNumber(stream);
                item.CustomSubtitlePath = null;
                target.ExtractSubtitles = true;
                item.SubtitleSource = $"Embedded #{number}";
                item.SubtitleDetail =
                    $"subtitle track {number} inside the video (the one you chose): {stream.Describe()}";
                target.Sync();
                return;
            }
        }

        // No track chosen now: be honest about what is there or is about to be generated.
        item.SubtitleSource = item.SubtitleSourceOnDisk();
        item.SubtitleDetail = null;
        target.Sync();
    }

    private static string ListenFolder => Path.Combine(WorkFolder.Root, "listen");

    /// <summary>
    /// The audio tracks of a file, with how many channels each one carries, so that the
    /// Listen dialog can say plainly that there is something behind the stereo mixture.
    /// </summary>
    public (IReadOnlyList<ListenTrack> Tracks, int SelectedOrdinal) ListenTracks(MediaProbe probe)
    {
        var tracks = probe.AudioStreams
            .Select((stream, ordinal) => new ListenTrack(ordinal,
                $"Track {ordinal + 1}: {stream.Describe()}", ChannelLayouts.ChannelsOf(stream))).ToList();

        // Falls back to the first track when no audio track is selected for the preferred
        // language.
        var censored = StreamSelector.SelectAudio(probe, Settings.PreferredLanguage)?.Ordinal ?? 0;
        return (tracks, censored);
    }

    /// <summary>
    /// A short clip of one channel of a track, or of the whole track when no channel is
    /// given, for the Listen dialog.
    /// </summary>
    public async Task<string?> PrepareListeningAsync(MediaItemViewModel target, int audioOrdinal,
        string? channel, double startSeconds, CancellationToken cancellationToken, double seconds = 20d)
    {
        var ffmpeg = _locator.ResolveFfmpeg(Settings);
        if (ffmpeg is null) return null;

        Directory.CreateDirectory(ListenFolder);
        // A new name every time for the same reason: a clip still held by the player is never
        // written over.
        var path = Path.Combine(ListenFolder, $"{Guid.NewGuid():N}.wav");
        var result = await _runner.RunAsync(new ProcessSpec(ffmpeg,
            FfmpegCommands.ChannelPreview(target.Item.InputPath, audioOrdinal, channel, startSeconds, seconds, path)),
            null, null, cancellationToken);
        if (result.Success && File.Exists(path)) return path;

        // A cancelled preview is expected when the dialog changes its choice, so only real
        // failures are logged.
        if (!result.Cancelled)
        {
            Log.Warn($"Could not prepare {channel ?? "the whole track"} of {target.FileName}: {result.StdErr.Trim()}");
        }
        return null;
    }

    /// <summary>
    /// The chosen 20 seconds of each channel, each as its own small file, so the Listen
    /// dialog can solo a channel completely. All the channels and the whole track are
    /// made in one FFmpeg run and kept for the rest of the session, so switching between
    /// them never waits on FFmpeg again. If that run fails, only the clip asked for is made.
    /// </summary>
    /// <param name="channels">Which channels to prepare.</param>
    public async Task<string?> PrepareChannelClipAsync(MediaItemViewModel target,
        int audioOrdinal, IReadOnlyList<string> channels, string? channel,
        double startSeconds, CancellationToken cancellationToken)
    {
        // Keyed by the exact start (not rounded), so that two start points half a second
        // apart still make two separate sets of clips instead of colliding. The channel is
        // deliberately not part of the key: the whole set is kept together.
        var identity = string.Create(CultureInfo.InvariantCulture,
            $"{target.Item.InputPath}|{audioOrdinal}|{startSeconds}");
        var name = channel ?? string.Empty;
        // A cached path is used only while its file still exists. After CleanupListening, or if
        // the folder is emptied, the set is made again.
        if (ChannelClips.TryGetValue(identity, out var cached) && cached.TryGetValue(name, out var ready)
            && File.Exists(ready)) return ready;

        var ffmpeg = _locator.ResolveFfmpeg(Settings);
        if (ffmpeg is null) return null;

        Directory.CreateDirectory(ListenFolder);
        // The whole track is made alongside the channels, under no channel name.
        var clips = channels.Cast<string?>().Append(null)
            .Select(clip => (Channel: clip, Path: Path.Combine(ListenFolder, $"{Guid.NewGuid():N}.wav")))
            .ToList();
        // Every requested channel plus the whole track come from one FFmpeg call, with a fixed
        // length of 20 seconds.
        var result = await _runner.RunAsync(new ProcessSpec(ffmpeg,
            FfmpegCommands.ChannelPreviews(target.Item.InputPath, audioOrdinal, clips, startSeconds, 20d)),
            null, null, cancellationToken);
        // Cancellation ends the whole request here, and the single-clip fallback below is not
        // tried. Only a real failure falls back.
        if (result.Cancelled) throw new OperationCanceledException(cancellationToken);

        if (!result.Success)
        {
            Log.Warn($"Could not prepare the channels of {target.FileName} together: {result.StdErr.Trim()}");
            // The fallback makes just the one clip asked for, with PrepareListeningAsync's default
            // length, and stores nothing in ChannelClips. The next request tries the combined run
            // again.
            return await PrepareListeningAsync(target, audioOrdinal, channel, startSeconds, cancellationToken);
        }

        // Only clips FFmpeg actually wrote are kept. A channel whose file is missing returns null,
        // and the whole set is not retried for this key until it is replaced.
        var made = clips.Where(clip => File.Exists(clip.Path))
            .ToDictionary(clip => clip.Channel ?? string.Empty, clip => clip.Path, StringComparer.Ordinal);
        // Replaces any older set for the same key, so the cache keeps one set per file, track and
        // start.
        ChannelClips[identity] = made;
        return made.GetValueOrDefault(name);
    }

    /// <summary>
    /// Removes the clips the Listen dialog made.
    /// </summary>
    public static void CleanupListening()
    {
        // The clips made for the dialog are kept for the whole app run, so they are
        // tidied up here rather than after each change.
        ChannelClips.Clear();
        try
        {
            if (Directory.Exists(ListenFolder)) Directory.Delete(ListenFolder, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Could not remove the listening clips: {error.Message}");
        }
    }

    public void OpenFolder(MediaItemViewModel item)
    {
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe",
                $"/select,\"{item.Item.InputPath}\"") { UseShellExecute = true });
        }
        catch (Exception error)
        {
            Log.Warn($"Could not open the folder: {error.Message}");
        }
    }

    /// <summary>
    /// The picker index is clamped to the five defined actions, so an out-of-range index falls back
    /// to the first or last one instead of an undefined value.
    /// </summary>
    public QueueFinishedAction WhenFinished => (QueueFinishedAction)Math.Clamp(WhenFinishedIndex, 0, 4);

    public async Task<bool> StartAsync()
    {
        if (IsBusy) return false;
        if (Items.Count == 0)
        {
            ShowSummary("No media queued", "Add at least one video or audio file before starting.",
                InfoBarSeverity.Warning);
            return false;
        }

        if (Settings.WordsFull.Count == 0 && Settings.WordsSingle.Count == 0)
        {
            // Nothing to filter for means the run would have nothing to mute.
            ShowSummary("No filter applied", "Open the Filter page and select at least one word.",
                InfoBarSeverity.Warning);
            return false;
        }

        var errors = Settings.Validate();
        if (errors.Count > 0)
        {
            ShowSummary("Check the settings", string.Join(" ", errors), InfoBarSeverity.Error);
            return false;
        }

        var completed = false;
        // Stale scans are dropped before the round is planned, so a file whose filter or model
        // changed is treated as needing a scan again.
        DropStaleScans();
        var (round, scanOnly) = PlanRound();
        IsRunning = true;
        IsSummaryOpen = false;
        OverallProgress = 0;
        _scanRound = scanOnly;
        // The second phase exists only when review is on and this round censors. TakeNext then
        // drops anything without a scan.
        _reviewedRound = Settings.ReviewBeforeCensoring && !scanOnly;
        _cancellation = new CancellationTokenSource();
        _clock.Restart();
        _clockTimer.Start();
        // Only the files in this round are reset. The rest keep their status, and the bar counts
        // them as 100 unless pending or working.
        foreach (var item in round) item.ResetForRun();
        UpdateAggregates();

        try
        {
            lock (_pending)
            {
                _pending.Clear();
                _pending.AddRange(round.Select(item => item.Item));
            }
            var token = _cancellation.Token;
            // A snapshot is handed to the background run, so edits made in Settings during the run
            // do not change it part-way.
            var snapshot = Settings.Clone();
            // The token is passed to Task.Run as well, so a Stop before the run is scheduled also
            // ends in the cancelled branch.
            var summary = await Task.Run(() => _queueRunner.RunAsync(TakeNext, snapshot, token, scanOnly), token);
            StatusText = summary.Describe();
            if (scanOnly && summary.Scanned > 0)
            {
                ShowSummary("Ready for review",
                    $"{summary.Describe()} in {Format(summary.Elapsed)}. Click each file's word count to check its words and untick any to leave in, then press Censor.",
                    summary.Fits ? InfoBarSeverity.Informational : InfoBarSeverity.Warning);
            }
            else
            {
                ShowSummary(summary.Fits ? "Finished" : "Finished with problems",
                    $"{summary.Describe()} in {Format(summary.Elapsed)}.",
                    summary.Fits ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
            }
            // True only for a censoring round that ran to the end. A scan-only round or a stopped
            // one does not count as finished.
            completed = !token.IsCancellationRequested && !scanOnly;
        }
        catch (OperationCanceledException)
        {
            StatusText = "Cancelled";
            ShowSummary("Cancelled", "The queue was stopped.", InfoBarSeverity.Warning);
        }
        catch (Exception error)
        {
            // Anything that escapes the queue must reach the log file, otherwise the
            // user is left with "Failed" and no record of it.
            Log.Error("The queue failed", error);
            StatusText = "Failed";
            ShowSummary("Something went wrong", error.Message, InfoBarSeverity.Error);
        }
        finally
        {
            IsRunning = false;
            _scanRound = false;
            _reviewedRound = false;
            lock (_pending) _pending.Clear();
            _clock.Stop();
            _clockTimer.Stop();
            _cancellation?.Dispose();
            _cancellation = null;
            // Files that were scanned but never censored -- the run stopped or failed
            // first -- are kept ready to resume rather than shown as merely waiting.
            foreach (var item in Items.Where(item => item.Item.Scan is not null
                && item.Item.StartedAt is null)) ShowScanned(item);
            UpdateAggregates();
        }

        return completed;
    }

    // With review on, nothing is censored until its words have been reviewed. Files that
    // are waiting without a scan are checked first; once every file is scanned, the ones
    // with scans are censored.
    private (List<MediaItemViewModel> Round, bool ScanOnly) PlanRound()
    {
        if (!Settings.ReviewBeforeCensoring)
        {
            return (Items.ToList(), false);
        }

        // A file counts as needing a scan only when it has none and is pending or cancelled.
        // Finished or failed files are not rescanned here.
        var needsScan = Items.Where(NeedsScan).ToList();
        if (needsScan.Count > 0) return (needsScan, true);

        // Everything is scanned. Keep it on screen for review rather than going
        // straight on to censoring; an unscanned file that is added later is checked
        // with its neighbours when Censor is pressed again.
        var reviewable = Items.Where(item => item.Item.Scan is not null).ToList();
        if (reviewable.Count > 0) return (reviewable, false);

        // Nothing is left to scan or to review, so the whole queue is scanned again.
        return (Items.ToList(), true);
    }

    private static bool NeedsScan(MediaItemViewModel item) => item.Item.Scan is null
        && item.Item.Status is MediaStatus.Waiting or MediaStatus.Cancelled;

    /// <summary>
    /// Whether pressing Censor would begin with a check-only pass, so the button can
    /// say so and the review prompt can be shown without starting anything.
    /// </summary>
    public bool NextRunScans => Settings.ReviewBeforeCensoring && !IsRunning && PlanRound().ScanOnly;

    /// <summary>
    /// Checks every file for the words to be muted, without censoring anything, so
    /// that they can be reviewed and unticked before the audio is changed.
    /// </summary>
    public async Task ScanForReviewAsync()
    {
        if (IsBusy || !NextRunScans) return;
        await StartAsync();
    }

    /// <summary>How many files have been scanned but not yet reviewed.</summary>
    public int UnreviewedCount()
    {
        // While the next press would still scan, nothing is yet ready to be reviewed, so the count
        // is 0.
        if (!Settings.ReviewBeforeCensoring || NextRunScans) return 0;
        return Items.Count(item => item.Item.Scan is { Reviewed: false });
    }

    /// <summary>
    /// How many files have a fresh set of words to show -- scanned but not yet censored.
    /// </summary>
    public int HeldScanCount => Items.Count(item => item.Item.Scan is not null);

    // A set of words only holds good while the list and the speech model behind them
    // are the same. Changing either one afterwards would make Censor censor against
    // words that are no longer what the user was reviewing, so those files are put
    // back as though they had never been scanned.
    private void DropStaleScans()
    {
        var key = ScanResult.KeyFor(Settings);
        // A file being censored right now keeps its scan, even if it no longer matches, so its
        // words are not pulled out mid-run.
        foreach (var item in Items.Where(item => item.Item.Scan is { } scan
            && scan.SettingsKey != key && item.Item.Status != MediaStatus.Running))
        {
            item.Item.DropScan();
            item.Item.Message = "The filter or speech model changed after the scan, so the words are found again on the next Censor.";
            item.Sync();
        }
    }

    /// <summary>Whether a file has its words ready for review.</summary>
    public bool CanReview(MediaItemViewModel target) =>
        // A file working right now is excluded so that clicking it mid-run cannot
        // change its words while it is being censored.
        target.Item.Scan is not null && target.Item.Status != MediaStatus.Running
            && (!IsRunning || _scanRound);

    /// <summary>
    /// Records that a file's words have been reviewed and shows it on the file's row.
    /// </summary>
    public void ReviewSaved(MediaItemViewModel target)
    {
        if (target.Item.Scan is not { } scan) return;

        scan.Reviewed = true;
        // Only a pending or scanned file gets the Scanned status and message. A finished or failed
        // file keeps its own status and is just refreshed.
        if (target.Item.Status is MediaStatus.Waiting or MediaStatus.Scanned) ShowScanned(target);
        else target.Sync();
        UpdateAggregates();
    }

    /// <summary>
    /// What the file shows once its words are known: ready to be reviewed, or already
    /// reviewed and waiting for the next Censor.
    /// </summary>
    private static void ShowScanned(MediaItemViewModel target)
    {
        var item = target.Item;
        if (item.Scan is not { } scan) return;

        var count = scan.Occurrences.Count;
        var leftIn = scan.LeftInCount;
        item.Status = MediaStatus.Scanned;
        item.StatusText = item.StatusLabel;
        item.Progress = 100d;
        // The message depends on the word count and review state. For example, a reviewed scan
        // with 10 words, 3 left in, reads "3 of 10 words left in; the rest will be muted."
        item.Message = count == 0
            ? "No filtered words were found, so there is nothing to review."
            : scan.Reviewed
                ? (leftIn == 0
                    ? $"All {count} words will be muted."
                    : $"{leftIn} of {count} words left in; the rest will be muted.")
                : $"{count} word{(count == 1 ? string.Empty : "s")} to review: click the word count, untick any to leave in, then press Censor.";
        target.Sync();
    }

    public void Stop()
    {
        if (!IsBusy) return;
        StatusText = "Stopping…";
        _cancellation?.Cancel();
    }

    // Downloading and extracting subtitles are not queue runs, but they share the
    // cancellation and busy state, so Stop and the busy checks work for them too.
    private CancellationToken BeginSubtitleTask()
    {
        IsSubtitleTaskRunning = true;
        IsSummaryOpen = false;
        // Stop cancels whatever source is current, so a queue run and a subtitle task must never
        // overlap. The IsBusy checks before each caller ensure this.
        _cancellation = new CancellationTokenSource();
        return _cancellation.Token;
    }

    private void EndSubtitleTask()
    {
        // Cleared, so a later Stop has nothing to cancel once the task is over.
        _cancellation?.Dispose();
        _cancellation = null;
        IsSubtitleTaskRunning = false;
    }

    /// <summary>
    /// Saves the embedded text subtitles of the selected files as .srt files beside
    /// them and points the files at them, so the next run uses those subtitles instead
    /// of generating its own.
    /// </summary>
    public async Task ExtractSubtitlesAsync(IEnumerable<MediaItemViewModel> targets)
    {
        if (IsBusy) return;
        var ffmpeg = _locator.ResolveFfmpeg(Settings);
        var ffprobe = _locator.ResolveFfprobe(Settings);
        if (ffmpeg is null || ffprobe is null)
        {
            ShowSummary("FFmpeg is missing", "Open Tools and press Set up to install it.",
                InfoBarSeverity.Error);
            return;
        }

        var token = BeginSubtitleTask();
        int saved = 0, attempted = 0;
        var cancelled = false;
        try
        {
            foreach (var target in targets.ToList())
            {
                // Files removed from the queue after the selection was made are skipped and not
                // counted.
                if (!Items.Contains(target)) continue;
                // Checked before each file, so Stop takes effect between files even when the last
                // call did not throw.
                cancelled = token.IsCancellationRequested;
                if (cancelled) break;
                attempted++;
                var item = target.Item;
                item.StatusText = "Extracting subtitles";
                item.Message = null;
                target.IsWorking = true;
                try
                {
                    var probeResult = await _runner.RunAsync(
                        new ProcessSpec(ffprobe, FfmpegCommands.Probe(item.InputPath)), cancellationToken: token);
                    if (probeResult.Cancelled) throw new OperationCanceledException(token);
                    if (!probeResult.Success) throw new Exception("FFprobe could not read the file.");

                    var probe = MediaProbeParser.Parse(probeResult.StdOut, item.InputPath);
                    var track = StreamSelector.SelectSubtitle(
                        probe, Settings.PreferredLanguage, out var problem);
                    if (track is null) throw new Exception(problem ?? "No text subtitle track was found.");

                    // An existing subtitle is never overwritten: the extraction is
                    // saved under a new name instead.
                    var output = FreeSubtitlePath(item, track.Language);
                    var written = await _extractor.ExtractAsync(ffmpeg, probe, track, output,
                        token);
                    if (written is null) throw new Exception("FFmpeg could not extract the track.");

                    // The saved scan was made against the old subtitles, so it is dropped before
                    // the new file is pointed at.
                    item.DropScan();
                    item.CustomSubtitlePath = written;
                    item.SubtitleSource = "Embedded";
                    item.StatusText = "Subtitles saved";
                    item.Message = Path.GetFileName(written);
                    target.GenerateSubtitles = false;
                    saved++;
                }
                catch (OperationCanceledException)
                {
                    item.StatusText = "Cancelled";
                    cancelled = true;
                }
                catch (Exception error)
                {
                    item.StatusText = "Could not save the subtitles";
                    item.Message = error.Message;
                    Log.Warn($"{item.Stem}: {error.Message}");
                }
                finally
                {
                    target.IsWorking = false;
                }
                if (cancelled) break;
            }

            // Catches a Stop that arrived after the last file finished, so the summary still says
            // Cancelled.
            cancelled |= token.IsCancellationRequested;
        }
        finally
        {
            EndSubtitleTask();
        }

        if (cancelled)
        {
            StatusText = "Cancelled";
            ShowSummary("Cancelled",
                $"Saving subtitles was stopped; {saved}/{attempted} saved beside the video.",
                InfoBarSeverity.Warning);
            return;
        }

        ShowSummary("Save subtitles as .srt",
            $"{saved}/{attempted} saved beside the video.",
            saved == attempted ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
    }

    // The extraction never writes over a subtitle file that is already there: the
    // result is the standard name with the language, and a counter when that too is
    // taken.
    private static string FreeSubtitlePath(MediaItem item, string? language)
    {
        // The standard sidecar name is used only while it is free. For example, when Movie.srt
        // exists and the track has no language, the result is Movie.eng.srt, then Movie.eng.2.srt,
        // Movie.eng.3.srt and so on.
        if (!File.Exists(item.SidecarPath)) return item.SidecarPath;
        // An empty or blank language tag falls back to "eng" so the name never has an empty part.
        var tag = string.IsNullOrWhiteSpace(language) ? "eng" : language;
        var path = Path.Combine(item.Folder, $"{item.Stem}.{tag}.srt");
        for (var copy = 2; File.Exists(path); copy++)
        {
            path = Path.Combine(item.Folder, $"{item.Stem}.{tag}.{copy}.srt");
        }
        return path;
    }

    /// <summary>
    /// Downloads subtitles for the selected files through Subloader, in the preferred
    /// language, and points each file at what was downloaded. The run stops once the
    /// daily download limit is reached.
    /// </summary>
    public async Task DownloadSubtitlesAsync(IEnumerable<MediaItemViewModel> targets)
    {
        if (IsBusy) return;
        var subloader = _locator.ResolveSubloader(Settings);
        if (subloader is null)
        {
            ShowSummary("Subloader is missing", "Install subloader-cli or set its path in Settings.",
                InfoBarSeverity.Error);
            return;
        }

        var token = BeginSubtitleTask();
        int downloaded = 0, attempted = 0;
        var quota = false;
        string? quotaMessage = null;
        var cancelled = false;
        try
        {
            foreach (var target in targets.ToList())
            {
                // Once the daily limit is hit, the remaining files are left untouched rather than
                // each failing in turn.
                if (quota) break;
                if (!Items.Contains(target)) continue;
                cancelled = token.IsCancellationRequested;
                if (cancelled) break;
                attempted++;
                var item = target.Item;
                item.StatusText = "Downloading subtitles";
                item.Message = null;
                target.IsWorking = true;
                try
                {
                    var result = await _subloader.DownloadAsync(
                        subloader, item.InputPath, Settings.PreferredLanguage, token);
                    quota = result.QuotaReached;
                    if (quota) quotaMessage = result.Message;
                    if (quota)
                    {
                        item.StatusText = "Daily download limit reached";
                        item.Message = result.Message;
                        // Skips straight to the next turn of the loop, where the quota check ends
                        // it. The quota file is counted as attempted but not as downloaded.
                        continue;
                    }

                    if (result is { Success: true, SubtitlePath: not null })
                    {
                        item.DropScan();
                        item.CustomSubtitlePath = result.SubtitlePath;
                        item.SubtitleSource = "Downloaded";
                        target.GenerateSubtitles = false;
                        item.StatusText = "Subtitles downloaded";
                        item.Message = Path.GetFileName(result.SubtitlePath);
                        downloaded++;
                    }
                    else
                    {
                        item.StatusText = "Download failed";
                        item.Message = result.Message;
                    }
                }
                catch (OperationCanceledException)
                {
                    item.StatusText = "Cancelled";
                    cancelled = true;
                }
                catch (Exception error)
                {
                    // A failed download affects only this file; the rest carry on.
                    item.StatusText = "Download failed";
                    item.Message = error.Message;
                    Log.Warn($"{item.Stem}: {error.Message}");
                }
                finally
                {
                    target.IsWorking = false;
                }
                if (cancelled) break;
            }

            // Same as for extraction: a Stop after the last file still counts as cancelled.
            cancelled |= token.IsCancellationRequested;
        }
        finally
        {
            EndSubtitleTask();
        }

        if (cancelled)
        {
            StatusText = "Cancelled";
            ShowSummary("Cancelled",
                $"Downloading subtitles was stopped; {downloaded}/{attempted} downloaded.",
                InfoBarSeverity.Warning);
            return;
        }

        ShowSummary(quota ? "OpenSubtitles download limit reached" : "Download subtitles",
            quota
                ? $"{quotaMessage} {downloaded}/{attempted} downloaded before that; the rest were left alone."
                : $"{downloaded}/{attempted} downloaded successfully.",
            quota || downloaded < attempted ? InfoBarSeverity.Warning : InfoBarSeverity.Success);
    }

    public Task<PeekContent> BuildPeekAsync(MediaItemViewModel target) => Task.Run(() =>
    {
        var item = target.Item;
        if (item.Hits is not null) return BuildPeek(item, item.Hits);

        // No run in front of this file yet: show what the subtitles alone contain. The same
        // collector the run uses is used, so what is shown here is what the subtitles give.
        var options = HitCollectorOptions.From(Settings);
        List<Cue>? subtitle = null;
        // Subtitle sources are tried in this order, and the first file that exists and reads
        // without error wins. An unreadable one is logged and the next is tried.
        foreach (var subtitlePath in new[]
            {
                item.CustomSubtitlePath, item.SidecarPath, item.GeneratedPath, item.OneWordPath
            })
        {
            if (string.IsNullOrWhiteSpace(subtitlePath) || !File.Exists(subtitlePath)) continue;
            try
            {
                subtitle = SubtitleReader.ReadFile(subtitlePath).Cues;
                break;
            }
            catch (Exception error)
            {
                Log.Warn($"Could not read {subtitlePath}: {error.Message}");
            }
        }

        // There are no speech results before a run, so only the subtitles are collected.
        var set = HitCollector.Collect(options,
            item.Probe?.DurationSeconds ?? 0, 0, null, null, subtitle, null,
            false);
        return BuildPeek(item, set);
    });

    private static PeekContent BuildPeek(MediaItem item, HitSet set)
    {
        // One row per matched word, the most frequent first, with the first few times it
        // is heard, so that a long list of hits stays a short scroll.
        var rows = set.Hits
            .GroupBy(hit => hit.Label)
            .OrderByDescending(group => group.Count())
            .Select(group =>
            {
                // The six earliest times of each word are listed. Any more are shown only as an
                // ellipsis.
                var times = string.Join(", ", group.OrderBy(hit => hit.Start).Take(6)
                    .Select(hit => TimeSpan.FromSeconds(Math.Max(0, hit.Start)).ToString(@"hh\:mm\:ss\.fff")));
                if (group.Count() > 6) times += ", …";
                return new PeekRow(group.Key, group.Count(), times);
            }).ToList();

        var counts = $"{Count(set.Hits.Count, "hit")} · {Count(set.Ranges.Count, "mute range")}";
        if (set.Fit.Accepted)
        {
            // Shown as percent and seconds. For example, slope 1.012 and intercept -0.4 read "+1.2
            // %, -0.40 s".
            counts += $" · subtitles retimed ({(set.Fit.Slope - 1d) * 100d:+0.0;-0.0} %, {set.Fit.Intercept:+0.00;-0.00} s)";
        }

        // How many of the subtitle words were matched to the speech.
        if (set.Alignment is { } alignment)
        {
            counts += $" · {alignment.MatchedShare * 100d:0} % of subtitle words matched";
        }

        // Before a run there is nothing to show for speech or audio channels, so that is
        // said plainly instead.
        var details = set == item.Hits ? item.RunDetails.ToList() : ["Not censored yet: these are the words in the subtitles alone. Press Censor to see which subtitles, speech model and audio channels the run uses."];
        return new PeekContent(item.Stem, counts, rows, details);
    }

    internal static string Count(int count, string noun) => count == 1 ? $"1 {noun}" : $"{count} {noun}s";

    /// <summary>
    /// The stretches of speech in another language found in a file, read from its saved
    /// language report when the file has none in memory.
    /// </summary>
    public IReadOnlyList<ForeignSpanDto> GetForeignSpans(MediaItemViewModel target)
    {
        var spans = target.Item.ForeignSpans;
        // The saved report is read only when nothing is held in memory. A missing or unreadable
        // report leaves the list empty.
        if (spans.Count == 0 && File.Exists(target.Item.LanguageReportPath))
        {
            try
            {
                var saved = JsonSerializer.Deserialize<List<ForeignSpan>>(
                    File.ReadAllText(target.Item.LanguageReportPath),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (saved is not null) spans = saved;
            }
            catch (Exception error)
            {
                Log.Warn($"Could not read the language report: {error.Message}");
            }
        }

        return spans.Select(span => new ForeignSpanDto(span.Range,
            $"{span.LanguageName} ({span.LanguageCode})", span.Segments.ToString(), span.Text,
            string.IsNullOrWhiteSpace(span.EnglishText) ? "—" : span.EnglishText)).ToList();
    }

    // The queue runner reports from background threads, so the interface is updated on
    // the UI thread. The row is found by reference rather than by cached index, since
    // the queue can change while a file is being worked on.
    private void OnItemChanged(MediaItem item) => _dispatcher.TryEnqueue(() =>
    {
        // Looked up by reference, so a file removed while it was reporting simply finds no row and
        // only the totals are refreshed.
        var viewModel = Items.FirstOrDefault(candidate => ReferenceEquals(candidate.Item, item));
        viewModel?.Sync();
        UpdateAggregates();
    });

    /// <summary>Drops scans the settings no longer match and updates the queue totals.</summary>
    public void RefreshQueueState()
    {
        if (!IsBusy) DropStaleScans();
        UpdateAggregates();
    }

    public string StartText => NextRunScans ? "Scan" : "Censor";

    public string StartToolTip => NextRunScans
        ? "Find the words in each file not scanned yet, without changing anything. Then review them and press Censor."
        : Settings.ReviewBeforeCensoring
            ? "Censor the scanned files, leaving in the words you unticked. Each gets a muted copy beside it."
            : "Censor every file in the queue, one after another. Each gets a muted copy beside it.";

    private void UpdateAggregates()
    {
        IsEmpty = Items.Count == 0;
        OnPropertyChanged(nameof(StartText));
        OnPropertyChanged(nameof(StartToolTip));
        if (Items.Count == 0)
        {
            OverallProgress = 0;
            OverallProgressText = string.Empty;
            QueueSummaryText = "No files queued";
            return;
        }

        var finished = Items.Count(item => item.Item.IsFinished);
        var scanned = Items.Count(item => item.Item.Status == MediaStatus.Scanned);
        // Every file counts for at least a second, so a run of fast files still moves
        // the bar instead of leaving it frozen on the first large one.
        var total = Items.Sum(item => Math.Max(1d, item.Item.ExpectedSeconds));
        // Each file weighs its expected seconds, at least 1, times its percent, and the sum is
        // divided by the total weight. A file that is pending or working adds its own progress;
        // any other status counts as 100. For example, a 100 s file at 50% and a pending file with
        // no history give (100 × 50 + 1 × 0) / 101 ≈ 49.5.
        var done = Items.Sum(item => Math.Max(1d, item.Item.ExpectedSeconds)
            * (item.Item.Status is MediaStatus.Waiting or MediaStatus.Running
                ? item.Item.Progress : 100d)) / total;
        OverallProgress = done;
        QueueSummaryText = $"{Items.Count} file{(Items.Count == 1 ? string.Empty : "s")} · {finished} finished"
            + (scanned > 0 ? $" · {scanned} ready for review" : string.Empty);

        OverallProgressText = string.Empty;
        if (!IsRunning) return;

        // Floored, so 99.6 shows as 99% and the bar never reads 100% while a file is still
        // working.
        OverallProgressText = $"{Math.Floor(done):0}% overall";
        var current = Items.FirstOrDefault(item => item.Item.Status == MediaStatus.Running);
        if (current is not null) OverallProgressText += $" · file {Items.IndexOf(current) + 1} of {Items.Count}";
        // Files with no estimate add 0. When the sum is 0 the time-left part is left off rather
        // than shown as zero.
        var remaining = Items.Sum(item => item.Item.EstimatedRemaining?.TotalSeconds ?? 0);
        if (remaining > 0) OverallProgressText += " · " + FormatRemaining(TimeSpan.FromSeconds(remaining));
    }

    private void ShowSummary(string title, string message, InfoBarSeverity severity)
    {
        SummaryTitle = title;
        SummaryMessage = message;
        SummarySeverity = severity;
        IsSummaryOpen = true;
        Log.Info($"{title}: {message}");
    }

    private static string Format(TimeSpan time) => FormatElapsed(time);

    internal static string FormatElapsed(TimeSpan time)
    {
        // Uses the whole hours rather than the hour component, so 26 hours shows as 26:00:00
        // instead of wrapping to 02:00:00.
        return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
    }

    internal static string FormatRemaining(TimeSpan time)
    {
        // No negative or "0 min left": when the work is done the counter is gone.
        if (time.TotalSeconds < 60) return "less than a minute left";
        // Rounded up, so 61.2 minutes reads "about 1 h 2 min left" and 90 seconds reads "about 2
        // min left".
        var minutes = (int)Math.Ceiling(time.TotalMinutes);
        if (minutes >= 60) return $"about {minutes / 60} h {minutes % 60} min left";
        return $"about {minutes} min left";
    }

    /// <summary>
    /// Asks once whether the GPU image is already there. If it needs downloading, the user
    /// starts that through the notice rather than only finding out when Phonon runs but
    /// still uses the CPU. Skipped when Phonon is on the CPU, or while a download started
    /// elsewhere is already going.
    /// </summary>
    public async Task CheckGpuImageAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Waits for the window to open first.
            await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);

            // Nothing is asked when Phonon is not set to the Docker GPU or a download is already
            // under way.
            if (!_speech.UsesDockerGpu(Settings) || _puller.IsPulling) return;

            var docker = _locator.ResolveDocker(Settings);
            if (docker is null) return;
            var image = Settings.DockerImage;

            // Both Docker queries run off the UI thread. The notice appears only when the engine
            // answers and the image is absent; an engine that is not running shows nothing.
            var needed = await Task.Run(async () =>
                await _phonon.IsEngineReadyAsync(docker, cancellationToken)
                && !await _phonon.ImageExistsAsync(docker, image, cancellationToken),
                cancellationToken);
            if (!needed) return;

            var (_, tag) = DockerImages.Split(image);
            // Posted to the UI thread, because the await may resume on a worker thread.
            _dispatcher.TryEnqueue(() => ShowGpuNotice("GPU image needed",
                $"Phonon is set to use your graphics card, but its GPU image ({tag}) is not downloaded yet, so it runs on the CPU. It is several GB and downloads once. To stay on the CPU, turn Phonon's GPU switch off on the Models page.",
                InfoBarSeverity.Informational, canDownload: true));
        }
        catch (OperationCanceledException)
        {
            // Shutting down; nothing to report.
        }
        catch (Exception error)
        {
            Log.Warn($"Could not check the GPU image: {error.Message}");
        }
    }

    public async Task DownloadGpuImageAsync()
    {
        // The button is turned off at once, so a second click cannot start a second download.
        CanDownloadGpuImage = false;
        GpuNoticeTitle = "Downloading the GPU image";
        // Set while this download runs, so OnPullerChanged leaves the notice open for the result
        // shown below.
        _downloadingFromNotice = true;
        var (ok, message) = await _puller.PullAsync(Settings);
        _downloadingFromNotice = false;
        ShowGpuNotice(ok ? "GPU image ready" : "GPU image not downloaded", message,
            ok ? InfoBarSeverity.Success : InfoBarSeverity.Warning, canDownload: !ok);
    }

    /// <summary>
    /// Mirrors a download started elsewhere into the same notice, so one piece of
    /// wording covers every place it can start, and the progress can be watched.
    /// </summary>
    private void OnPullerChanged() => _dispatcher.TryEnqueue(() =>
    {
        if (!_puller.IsPulling)
        {
            // A download the notice started reports its own result, so only a download
            // started elsewhere closes the notice here.
            if (!_downloadingFromNotice && GpuNoticeTitle == "Downloading the GPU image")
                IsGpuNoticeOpen = false;
            return;
        }
        // Progress with no status text yet is not shown, so the notice never opens empty.
        if (_puller.Status.Length == 0) return;

        IsGpuNoticeOpen = true;
        GpuNoticeSeverity = InfoBarSeverity.Informational;
        GpuNoticeTitle = "Downloading the GPU image";
        GpuNoticeMessage = _puller.IsIndeterminate
            ? _puller.Status
            : $"{_puller.Status} ({_puller.Percent:0}%)";
        CanDownloadGpuImage = false;
    });

    private void ShowGpuNotice(string title, string message, InfoBarSeverity severity, bool canDownload)
    {
        GpuNoticeTitle = title;
        GpuNoticeMessage = message;
        GpuNoticeSeverity = severity;
        CanDownloadGpuImage = canDownload;
        IsGpuNoticeOpen = true;
    }

    public bool HasWhatsNew => WhatsNew.Count > 0;

    /// <summary>
    /// Restart is offered only when an update is waiting, nothing is being processed and no install
    /// is already under way.
    /// </summary>
    public bool CanRestartToUpdate => IsUpdateReady && !IsBusy && !IsInstallingUpdate;

    partial void OnIsRunningChanged(bool value) => OnBusyChanged();

    partial void OnIsSubtitleTaskRunningChanged(bool value) => OnBusyChanged();

    partial void OnIsUpdateReadyChanged(bool value) => OnPropertyChanged(nameof(CanRestartToUpdate));

    partial void OnIsInstallingUpdateChanged(bool value) => OnPropertyChanged(nameof(CanRestartToUpdate));

    // Restarting while files are being processed would abandon the work, so the restart
    // button and its wording follow the busy state.
    private void OnBusyChanged()
    {
        OnPropertyChanged(nameof(CanRestartToUpdate));
        // The wording is refreshed when work starts or stops, so it says whether the update can be
        // installed now.
        if (IsUpdateReady && !IsInstallingUpdate) UpdateMessage = DescribeUpdate();
    }

    /// <summary>
    /// Asks whether a newer version is out and puts it in the button below the page,
    /// ready to be installed on a restart.
    /// </summary>
    public async Task CheckForUpdatesAsync(CancellationToken cancellationToken)
    {
        // Only an installed copy can update itself, so a copy that is not installed never checks.
        if (!_updates.IsInstalled) return;

        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Checked and downloaded off the UI thread, so a slow connection never holds up the app.
        var ready = await Task.Run(() => _updates.PrepareAsync(cancellationToken), cancellationToken);
        // Null means there is no update or it could not be prepared. The button stays hidden.
        if (ready is null) return;

        // PrepareAsync ran on a worker thread, so the bound properties are set back on the UI
        // thread.
        _dispatcher.TryEnqueue(() =>
        {
            IsUpdateReady = true;
            UpdateMessage = DescribeUpdate();
        });
    }

    /// <summary>
    /// Puts the new version in and starts it again.
    /// </summary>
    public async Task RestartToUpdateAsync()
    {
        if (!CanRestartToUpdate) return;

        // Stops before any waiting or saving when another process is holding the update.
        if (_updates.IsHeldByHeadlessRun)
        {
            UpdateMessage = HeldByHeadlessRun();
            return;
        }

        var version = _updates.ReadyVersion;
        IsInstallingUpdate = true;
        UpdateTitle = "Installing the update";
        UpdateMessage = $"Cinema Guard closes now and opens again in a few seconds, as version {version}.";
        // Long enough to be read before the window closes.
        await Task.Delay(TimeSpan.FromSeconds(2));

        // Anything that started in the last two seconds is part of the work that
        // would be abandoned: back off and let the user decide about a waiting update.
        if (!IsBusy)
        {
            // Written before the restart, so that the start-up that comes back can say what
            // happened, and undone when the restart does not happen.
            ExpectUpdate(version);
            // Returning here leaves IsInstallingUpdate set, since the app is closing.
            if (_updates.RestartAndApply()) return;
            ExpectUpdate(null);
        }

        IsInstallingUpdate = false;
        UpdateTitle = ReadyTitle;
        UpdateMessage = _updates.IsHeldByHeadlessRun ? HeldByHeadlessRun() : DescribeUpdate();
    }

    /// <summary>
    /// Installs a waiting version when the window is closed instead of restarted.
    /// </summary>
    public void ApplyUpdateOnExit()
    {
        var version = _updates.ReadyVersion;
        if (version is null) return;

        ExpectUpdate(version);
        // Cleared again when nothing will be applied on exit, so the next start does not report a
        // failed update.
        if (!_updates.ApplyOnExit()) ExpectUpdate(null);
    }

    /// <summary>
    /// Says what happened to an update that was waiting when this copy started: that it
    /// got in, or that it did not. Without it a failure would look the same as no update.
    /// </summary>
    public bool ReportUpdateResult()
    {
        var expected = Settings.PendingUpdateVersion;
        if (string.IsNullOrEmpty(expected)) return false;
        // Cleared before reporting, so the result is shown only once, on the first start after the
        // attempt.
        ExpectUpdate(null);

        // Success is judged only by the running version matching the one that was expected.
        if (expected == CoreInfo.Version)
        {
            UpdateResultTitle = "Updated";
            UpdateResultMessage = $"Cinema Guard is now version {CoreInfo.Version}.";
            UpdateResultSeverity = InfoBarSeverity.Success;
        }
        else
        {
            Log.Warn($"Update {expected} did not install; still {CoreInfo.Version}.");
            UpdateResultTitle = "The update didn't install";
            UpdateResultMessage = $"Version {expected} could not be installed, so this is still version {CoreInfo.Version}. " +
                "It is offered again shortly. The details are in Velopack's log under %LocalAppData%\\velopack.";
            UpdateResultSeverity = InfoBarSeverity.Error;
        }

        IsUpdateResultOpen = true;
        return true;
    }

    /// <summary>
    /// Lists what changed since the version that ran last. A first start shows nothing
    /// unless it came from an update.
    /// </summary>
    public void TakeWhatsNew()
    {
        var previous = Settings.LastRunVersion;
        // Unchanged version: nothing new to show, and nothing is saved.
        if (previous == CoreInfo.Version) return;

        // Read before LastRunVersion is overwritten and saved. It decides whether a first start
        // came from an update.
        var installed = Settings.PendingUpdateVersion == CoreInfo.Version;
        Settings.LastRunVersion = CoreInfo.Version;
        _settingsService.Save();

        // A genuine first install has no earlier version to compare, so no changelog is shown.
        if (previous is null && !installed) return;
        WhatsNew = Changelog.Since(previous, CoreInfo.Version, null);
    }

    private void ExpectUpdate(string? version)
    {
        Settings.PendingUpdateVersion = version;
        _settingsService.Save();
    }

    private string HeldByHeadlessRun() =>
        $"Version {_updates.ReadyVersion} is ready. Another program is using Cinema Guard in the background; restart once it is done.";

    private string DescribeUpdate() => IsBusy
        ? $"Version {_updates.ReadyVersion} is ready. It installs when the files being processed are done and you restart, or when you close Cinema Guard."
        : $"Version {_updates.ReadyVersion} is ready. Restart to install it, or it installs when you close Cinema Guard.";
}
