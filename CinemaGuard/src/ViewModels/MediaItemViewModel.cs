using CinemaGuard.Core.Pipeline;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System.IO;

namespace Cinema_Guard.ViewModels;

/// <summary>
/// A single file in the queue. Wraps the engine's <see cref="MediaItem"/> so the list
/// can bind to plain view-model properties rather than the engine object itself.
/// </summary>
public sealed partial class MediaItemViewModel : ObservableObject
{
    public MediaItemViewModel(MediaItem item)
    {
        Item = item;
        Sync();
    }

    public MediaItem Item { get; }

    /// <summary>The engine writes status, progress and hits; this copies them across.</summary>
    public void Sync()
    {
        Status = Item.StatusLabel;
        // A non-blank message wins; otherwise the status text is shown only when it adds something
        // beyond the label already in Status.
        Detail = !string.IsNullOrWhiteSpace(Item.Message) ? Item.Message
               : Item.StatusText == Status ? string.Empty
               : Item.StatusText;
        Progress = Item.Progress;
        bool running = Item.Status == MediaStatus.Running;
        // && binds tighter than ||, so this is (running and progress at most 0.1) or working; at
        // 0.05 while running the bar spins instead of showing a near-empty fill.
        IsIndeterminate = running && Item.Progress <= 0.1 || _isWorking;
        ProgressVisibility = running || _isWorking ? Visibility.Visible : Visibility.Collapsed;
        // Floor keeps the label from reaching 100% before the engine does: 99.6 shows as "99%".
        ProgressText = running && !IsIndeterminate ? $"{System.Math.Floor(Item.Progress):0}%" : string.Empty;
        // Editing is blocked while the engine runs and while the overlay is prepared, so settings
        // cannot change under either.
        CanEdit = !running && !_isWorking;

        RefreshElapsed();
        SourceBadge = string.IsNullOrWhiteSpace(Item.SubtitleSource) || Item.SubtitleSource == "None"
            ? "No subtitles" : Item.SubtitleSource;
        SourceToolTip = Item.SubtitleDetail is { } detail ? "Subtitles: " + detail
            : SourceBadge == "No subtitles" ? "No subtitle file found. A track inside the video is read when you press Censor; right-click and Choose subtitle track… to pick one."
            : "The subtitles this file uses. Right-click and Choose subtitle track… to use a track inside the video instead.";

        // Once there is a scan, its word list gives the count, so words left in show as well.
        if (Item.Scan is { } scan)
        {
            // With three words found and one left in, the text reads "2 of 3 words"; with none
            // left in, only the total is shown.
            int total = scan.Occurrences.Count, left = scan.LeftInCount;
            HitCount = total;
            HitText = left > 0 ? $"{total - left} of {total} words"
                : total == 1 ? "1 word" : $"{total} words";
            HitToolTip = "Review the words found: play each one, and untick any to leave in";
        }
        else
        {
            HitCount = Item.HitCount;
            HitText = HitCount == 1 ? "1 word" : $"{HitCount} words";
            HitToolTip = "Show the filtered words, and which subtitles, speech model and audio channels were used";
        }
        HitsVisibility = HitCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        // HasHits is computed from HitCount, so it is raised by hand after every sync even when
        // the count did not change.
        OnPropertyChanged(nameof(HasHits));

        var (glyph, brush) = Item.Status switch
        {
            MediaStatus.Scanned when Item.Scan?.Reviewed == true => ("\uE73E", RunningBrush),
            MediaStatus.Scanned => ("\uE7B3", WarningBrush),
            MediaStatus.Running => ("\uE895", RunningBrush),
            MediaStatus.Succeeded => ("\uE73E", SuccessBrush),
            MediaStatus.Skipped => ("\uE7BA", WarningBrush),
            MediaStatus.Failed => ("\uE711", ErrorBrush),
            MediaStatus.Cancelled => ("\uE711", NeutralBrush),
            _ => ("\uE823", NeutralBrush),
        };
        ResultGlyph = glyph;
        ResultBrush = brush;
    }

    /// <summary>The ticks move between stages faster than anything else, so this fetches time alone.</summary>
    public void RefreshElapsed()
    {
        ElapsedText = Item.Elapsed is { } elapsed ? MainViewModel.FormatElapsed(elapsed) : string.Empty;
        // The remaining time is shown only while running, so a stale estimate from a finished run
        // never lingers.
        RemainingText = Item.Status == MediaStatus.Running && Item.EstimatedRemaining is { } left
            ? MainViewModel.FormatRemaining(left) : string.Empty;
    }

    /// <summary>Puts a finished or failed item back to waiting.</summary>
    public void ResetForRun()
    {
        Item.Status = MediaStatus.Waiting;
        Item.StatusText = "Waiting";
        Item.Message = null;
        Item.Progress = 0;
        // Only the engine fields are cleared here; the scan itself is kept, which is why the
        // estimate below skips subtitle generation when a scan exists.
        Item.Hits = null;
        Item.StartedAt = null;
        Item.FinishedAt = null;
        // The elapsed stays blank until the file starts, so promise how long it should take now.
        Item.ExpectedSeconds = RunHistory.Default.EstimateFile(
            Item.InputPath, Item.GenerateSubtitles && Item.Scan is null);
        // Sync runs after the estimate so the card picks up the waiting state and the new expected
        // time together.
        Sync();
    }

    public string FileName => Path.GetFileName(Item.InputPath);
    public string Folder => Item.Folder;
    public string FullPath => Item.InputPath;

    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _isIndeterminate;
    [ObservableProperty] private string _status = "Waiting";
    [ObservableProperty] private string _detail = string.Empty;
    [ObservableProperty] private int _hitCount;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private Visibility _progressVisibility = Visibility.Collapsed;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _elapsedText = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRemaining))]
    private string _remainingText = string.Empty;
    public bool HasRemaining => RemainingText.Length > 0;
    [ObservableProperty] private string _sourceBadge = "No subtitles";
    [ObservableProperty] private string _sourceToolTip = string.Empty;

    /// <summary>Whether to generate subtitles for this file; changing it drops any scan.</summary>
    public bool GenerateSubtitles
    {
        get => Item.GenerateSubtitles;
        set
        {
            // The early return keeps an unchanged value from dropping a scan the user may have
            // reviewed.
            if (Item.GenerateSubtitles == value) return;
            Item.GenerateSubtitles = value;
            OnPropertyChanged();
            DropScan();
        }
    }

    /// <summary>
    /// Whether to work from a text track inside the video rather than a file.
    /// </summary>
    public bool ExtractSubtitles
    {
        get => Item.ExtractSubtitles;
        set
        {
            if (Item.ExtractSubtitles == value) return;
            Item.ExtractSubtitles = value;
            OnPropertyChanged();
            DropScan();
        }
    }

    private void DropScan()
    {
        // Without a scan there is nothing to discard, so the extra sync is skipped.
        if (Item.Scan is null) return;
        Item.DropScan();
        Sync();
    }
    [ObservableProperty] private string _hitText = string.Empty;
    [ObservableProperty] private string _hitToolTip = string.Empty;
    [ObservableProperty] private Visibility _hitsVisibility = Visibility.Collapsed;
    [ObservableProperty] private string _resultGlyph = "\uE823";
    [ObservableProperty] private Brush _resultBrush = NeutralBrush;
    [ObservableProperty] private bool _canEdit = true;

    private static readonly SolidColorBrush NeutralBrush = new(Windows.UI.Color.FromArgb(0xFF, 0x8A, 0x8A, 0x8E));
    private static readonly SolidColorBrush RunningBrush = new(Windows.UI.Color.FromArgb(0xFF, 0x60, 0xA5, 0xFA));
    private static readonly SolidColorBrush SuccessBrush = new(Windows.UI.Color.FromArgb(0xFF, 0x4C, 0xC3, 0x8A));
    private static readonly SolidColorBrush WarningBrush = new(Windows.UI.Color.FromArgb(0xFF, 0xF5, 0xD3, 0x67));
    private static readonly SolidColorBrush ErrorBrush = new(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x81, 0x8D));

    /// <summary>
    /// True while preparing the subtitle overlay. Kept as a flag rather than
    /// string-matched, so the card keeps its spinner when the message changes.
    /// </summary>
    private bool _isWorking;
    public bool IsWorking
    {
        get => _isWorking;
        set
        {
            // Setting the same value again returns early, so repeated calls do not resync the
            // whole card.
            if (_isWorking == value) return;
            _isWorking = value;
            // A full sync is needed because the flag feeds the spinner, the progress visibility
            // and CanEdit.
            Sync();
        }
    }

    public bool HasHits => HitCount > 0;
    public string? DetailToolTip => string.IsNullOrEmpty(Detail) ? null : Detail;

    /// <summary>
    /// DetailToolTip is null for an empty detail so no blank tooltip appears, and it must be raised
    /// whenever Detail changes.
    /// </summary>
    partial void OnDetailChanged(string value) => OnPropertyChanged(nameof(DetailToolTip));
}
