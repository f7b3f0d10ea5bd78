/*
 * Runs the queue page: it keeps the list's selection mirrored onto each row's IsSelected flag and
 * the selection bar, and routes toolbar, context-menu, keyboard and drag-and-drop actions to the
 * shared MainViewModel. Context-menu actions act on the row recorded by a right-click or context
 * request in _contextRow, falling back to the current selection. Handlers on the view model are
 * attached on Loaded and detached on Unloaded, so the bar only updates while the page is in the
 * tree. Steps that would cancel a running file, or censor unreviewed files, ask first. After a
 * started queue reports success, an optional power action follows a countdown.
 */
using System.ComponentModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.Input;
using Cinema_Guard.ViewModels;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Pipeline;
using CinemaGuard.Core.Speech;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Cinema_Guard.Views;

public sealed partial class QueuePage : Page
{
    /// <summary>The row last right-clicked, which the context menu acts on.</summary>
    private MediaItemViewModel? _contextRow;

    public QueuePage()
    {
        InitializeComponent();
        // Registered with handledEventsToo so the clicked row is still recorded when the list item
        // has already handled the right-tap, which a plain RightTapped subscription would miss. A
        // right-click away from any row leaves the previous value in place here.
        MediaList.AddHandler(UIElement.RightTappedEvent, new RightTappedEventHandler((_, e) =>
        {
            MediaItemViewModel? row = RowFrom(e.OriginalSource);
            if (row is not null)
            {
                _contextRow = row;
            }
        }), handledEventsToo: true);
        Loaded += (_, _) =>
        {
            // Each Loaded adds these handlers once and each Unloaded removes them once, so the
            // long-lived view model keeps no handler from a page that has left the tree.
            ViewModel.Items.CollectionChanged += Items_CollectionChanged;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            ViewModel.RefreshQueueState();
            // Called after the refresh so that counts and busy state are current when the page is
            // shown or shown again.
            UpdateSelectionBar();
        };
        Unloaded += (_, _) =>
        {
            ViewModel.Items.CollectionChanged -= Items_CollectionChanged;
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        };
    }

    /// <summary>
    /// Read once when the page is built and marked non-null, so App.MainViewModel must be set
    /// before any QueuePage exists.
    /// </summary>
    public MainViewModel ViewModel { get; } = App.MainViewModel!;

    // ---- selection ---------------------------------------------------------

    private void SelectAll_Click(object sender, RoutedEventArgs e) => MediaList.SelectAll();

    /// <summary>
    /// Clearing raises SelectionChanged, which clears every row's IsSelected and refreshes the bar.
    /// </summary>
    private void SelectNone_Click(object sender, RoutedEventArgs e) => MediaList.SelectedItems.Clear();

    /// <summary>Flip the selection: every unselected row joins it, and vice versa.</summary>
    private void InvertSelection_Click(object sender, RoutedEventArgs e)
    {
        // The snapshot must be taken before the clear, because SelectedTargets reads the live
        // selection. Example: with five rows and rows 1 and 3 selected, rows 0, 2 and 4 end up
        // selected.
        var previous = SelectedTargets().ToHashSet();
        MediaList.SelectedItems.Clear();
        foreach (MediaItemViewModel item in ViewModel.Items)
        {
            if (!previous.Contains(item))
            {
                MediaList.SelectedItems.Add(item);
            }
        }
    }

    private void MediaList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A hash set keeps each lookup constant-time, so the pass stays linear in the number of
        // rows. Every row gets its flag rewritten, not only those in the change.
        var selected = SelectedTargets().ToHashSet();
        foreach (MediaItemViewModel item in ViewModel.Items)
        {
            item.IsSelected = selected.Contains(item);
        }
        UpdateSelectionBar();
    }

    /// <summary>A row's checkbox adds or removes only its own row from the selection.</summary>
    private void SelectBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox box || box.DataContext is not MediaItemViewModel item)
        {
            return;
        }
        // IsChecked is a nullable bool, so only true counts as checked, and an indeterminate box
        // removes the row. The Contains check stops a row already in the selection from being
        // added a second time.
        if (box.IsChecked == true)
        {
            if (!MediaList.SelectedItems.Contains(item))
            {
                MediaList.SelectedItems.Add(item);
            }
        }
        else
        {
            MediaList.SelectedItems.Remove(item);
        }
    }

    /// <summary>
    /// Adding or removing rows changes the total and can change the selected count, so the bar is
    /// rebuilt on every change.
    /// </summary>
    private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => UpdateSelectionBar();

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsBusy affects the bar, so every other property change is ignored.
        if (e.PropertyName == nameof(MainViewModel.IsBusy))
        {
            UpdateSelectionBar();
        }
    }

    private void UpdateSelectionBar()
    {
        // Example: with 2 of 7 rows selected and the queue idle, the text reads "2 of 7 selected"
        // and every button is enabled. While busy, Extract, Download and Generate turn off, but
        // Remove and Clear still follow the counts.
        int selected = MediaList.SelectedItems.Count;
        int total = ViewModel.Items.Count;
        SelectionText.Text = selected == 0 ? "No files selected" : $"{selected} of {total} selected";
        RemoveSelectedButton.IsEnabled = selected > 0;
        ClearButton.IsEnabled = total > 0;
        bool canGenerate = selected > 0 && !ViewModel.IsBusy;
        ExtractButton.IsEnabled = canGenerate;
        DownloadButton.IsEnabled = canGenerate;
        GenerateButton.IsEnabled = canGenerate;
    }

    // ---- context menu ------------------------------------------------------

    private void MediaList_ContextRequested(UIElement sender, ContextRequestedEventArgs e) =>
        _contextRow = RowFrom(e.OriginalSource);

    /// <summary>The list row a pointer was over, from any element inside it — which one the context menu acts on.</summary>
    private MediaItemViewModel? RowFrom(object? source)
    {
        // Walks up from the element that raised the event through its visual parents. It stops at
        // the list itself, so a click on empty list space yields null.
        DependencyObject? node = source as DependencyObject;
        while (node is not null && node != MediaList)
        {
            // Whichever comes first on the way up wins: a list container maps back to its item,
            // and any element inside it whose DataContext is a row returns that row directly.
            if (node is ListViewItem row)
            {
                return MediaList.ItemFromContainer(row) as MediaItemViewModel;
            }
            if (node is FrameworkElement { DataContext: MediaItemViewModel item })
            {
                return item;
            }
            node = VisualTreeHelper.GetParent(node);
        }
        return null;
    }

    /// <summary>The row a right-click menu acts on: the one clicked, else the first selected.</summary>
    private MediaItemViewModel? ContextRow() => _contextRow ?? SelectedTargets().FirstOrDefault();

    /// <summary>
    /// If the clicked row is part of the selection, the whole selection is the target; otherwise
    /// that row alone is. Example: with A and B selected, right-clicking C targets [C], and
    /// right-clicking B targets [A, B]. With no recorded row, the selection is used.
    /// </summary>
    private List<MediaItemViewModel> ContextTargets()
    {
        var targets = SelectedTargets().ToList();
        if (_contextRow is not null && !targets.Contains(_contextRow))
        {
            targets = [_contextRow];
        }
        return targets;
    }

    /// <summary>Hide the idle-only items while a batch is running.</summary>
    private void ContextMenu_Opening(object sender, object e)
    {
        if (sender is not MenuFlyout menu)
        {
            return;
        }
        // Worked out each time the menu opens, so entries tagged "idle" follow the current busy
        // state. Untagged entries are never touched.
        Visibility visibility = ViewModel.IsBusy ? Visibility.Collapsed : Visibility.Visible;
        foreach (MenuFlyoutItemBase entry in menu.Items)
        {
            if (entry.Tag is "idle")
            {
                entry.Visibility = visibility;
            }
        }
    }

    private IEnumerable<MediaItemViewModel> SelectedTargets() =>
        MediaList.SelectedItems.OfType<MediaItemViewModel>().ToList();

    /// <summary>
    /// Desktop WinUI pickers must be tied to a window handle through InitializeWithWindow before
    /// they can be shown.
    /// </summary>
    private static IntPtr WindowHandle => Cinema_Guard.Services.WindowHelper.GetHandle(App.Shell);

    private async void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.VideosLibrary,
            ViewMode = Windows.Storage.Pickers.PickerViewMode.List,
        };
        foreach (string extension in FileTypes.MediaExtensions)
        {
            picker.FileTypeFilter.Add(extension);
        }
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WindowHandle);
        var files = await picker.PickMultipleFilesAsync();
        // The pattern rejects a null result and an empty one, so cancelling the picker adds
        // nothing. Picked files are added without recursion.
        if (files is { Count: > 0 })
        {
            ViewModel.AddPaths(files.Select(file => file.Path), false);
        }
    }

    private async void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder picker needs at least one filter entry to open, so "*" is supplied.
        var picker = new Windows.Storage.Pickers.FolderPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.VideosLibrary,
            FileTypeFilter = { "*" },
        };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WindowHandle);
        var folder = await picker.PickSingleFolderAsync();
        if (folder is null)
        {
            return;
        }
        // The answer is passed straight on as AddPaths' recursive flag.
        bool recursive = await Dialogs.ConfirmAsync(XamlRoot, "Include subfolders?", $"Add videos from subfolders of “{folder.Name}” too?", "Yes, all subfolders", "No, this folder only");
        ViewModel.AddPaths([folder.Path], recursive);
    }

    // ---- toolbar -----------------------------------------------------------

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a batch is running, so a pass cannot be started twice.
        if (ViewModel.IsBusy)
        {
            return;
        }
        string? missing = ViewModel.MissingSpeechModel();
        if (missing is not null)
        {
            // For a remote model, the message is shown as it is and the button only opens Models.
            // For a local model, the sentence " Open Models to download it." is cut and replaced
            // by a download offer. Either way the method navigates and returns without starting,
            // so the user has to press Start again.
            bool remote = App.Settings.Current.SpeechModel == SpeechCatalog.RemoteId;
            string message = remote
                ? missing
                : missing.Replace(" Open Models to download it.", string.Empty) + " Download it now? Start the queue again once it has finished.";
            if (!await Dialogs.ConfirmAsync(XamlRoot, "The speech model isn't ready", message, remote ? "Open Models" : "Download", "Cancel"))
            {
                return;
            }
            if (!remote)
            {
                App.Services.GetRequiredService<ModelsViewModel>().DownloadCurrentChoice();
            }
            App.Shell?.NavigateTo("models");
            return;
        }
        // Example: 1 unreviewed file reads "One file has not been reviewed: every word found in it
        // will be muted…"; 3 read "3 files have … in them …".
        int unreviewed = ViewModel.UnreviewedCount();
        if (unreviewed > 0)
        {
            string message = (unreviewed == 1 ? "One file has" : $"{unreviewed} files have")
                + " not been reviewed: every word found in " + (unreviewed == 1 ? "it" : "them")
                + " will be muted. Click a file's word count to review it first.";
            if (!await Dialogs.ConfirmAsync(XamlRoot, "Censor without reviewing?", message, "Censor anyway", "Go back"))
            {
                return;
            }
        }
        // The finished action runs only when StartAsync returns true.
        if (await ViewModel.StartAsync())
        {
            await RunFinishedActionAsync();
        }
    }

    /// <summary>After a completed pass, do what "When finished" asks, with a minute's countdown to cancel it.</summary>
    private static async Task RunFinishedActionAsync()
    {
        // Read from App, because this method is static and cannot use the instance property.
        MainViewModel? view = App.MainViewModel;
        if (view is null || view.WhenFinished == QueueFinishedAction.Nothing)
        {
            return;
        }
        // Held in a local so that the value used below is the one read before the index is reset.
        QueueFinishedAction action = view.WhenFinished;
        view.WhenFinishedIndex = 0;                          // the one-shot rule: one pass, then back to doing nothing
        // The last arm covers ShutDown and any other value.
        var (title, will, now) = action switch
        {
            QueueFinishedAction.Sleep => ("Going to sleep", "go to sleep", "Sleep now"),
            QueueFinishedAction.Hibernate => ("Hibernating", "hibernate", "Hibernate now"),
            QueueFinishedAction.Restart => ("Restarting", "restart", "Restart now"),
            _ => ("Shutting down", "shut down", "Shut down now"),
        };
        XamlRoot? root = App.Shell?.Content?.XamlRoot;
        bool proceed;
        try
        {
            // Without a XamlRoot, proceed is false and nothing runs. The label counts down from 60
            // and switches to the singular at 1, as in "in 1 second" against "in 2 seconds".
            proceed = root is not null &&
                await Dialogs.CountdownAsync(root, title, seconds => $"The queue has finished. The PC will {will} in {seconds} second{(seconds == 1 ? string.Empty : "s")}.", 60, now);
        }
        catch (Exception exception)
        {
            // If the dialog fails, the action still runs, but with a 60-second delay instead of
            // the countdown.
            CinemaGuard.Core.Logging.Log.Warn($"Could not show the countdown: {exception.Message}");
            RunFinished(action, 60);                         // Windows gives the minute the dialog would have given
            return;
        }
        if (proceed)
        {
            // Confirming, or letting the countdown run out if CountdownAsync reports that as true,
            // runs the action with no further Windows delay.
            RunFinished(action, 0);
        }
    }

    internal static void RunFinished(QueueFinishedAction action, int windowsDelaySeconds)
    {
        // Only Restart and ShutDown take the delay; Sleep and Hibernate act at once. Nothing
        // matches no case and does nothing.
        switch (action)
        {
            case QueueFinishedAction.Sleep:
                Cinema_Guard.Services.PowerActions.Sleep();
                break;
            case QueueFinishedAction.Hibernate:
                Cinema_Guard.Services.PowerActions.Hibernate();
                break;
            case QueueFinishedAction.Restart:
                Cinema_Guard.Services.PowerActions.Restart(windowsDelaySeconds);
                break;
            case QueueFinishedAction.ShutDown:
                Cinema_Guard.Services.PowerActions.ShutDown(windowsDelaySeconds);
                break;
        }
    }

    private void SpeechModel_Click(object sender, RoutedEventArgs e) => App.Shell?.NavigateTo("models");

    private void Stop_Click(object sender, RoutedEventArgs e) => ViewModel.Stop();

    /// <summary>
    /// The main part of the split button applies All to the selection, the same as the All menu
    /// entry.
    /// </summary>
    private void GenerateSplit_Click(SplitButton sender, SplitButtonClickEventArgs args) =>
        ViewModel.SetGenerateMode(GenerateMode.All, SelectedTargets());

    private void GenerateAll_Click(object sender, RoutedEventArgs e) => ViewModel.SetGenerateMode(GenerateMode.All, SelectedTargets());

    private void GenerateMissing_Click(object sender, RoutedEventArgs e) => ViewModel.SetGenerateMode(GenerateMode.Missing, SelectedTargets());

    private void GenerateNone_Click(object sender, RoutedEventArgs e) => ViewModel.SetGenerateMode(GenerateMode.None, SelectedTargets());

    /// <summary>
    /// Like the other menu entries, this uses the context-target rule rather than the plain
    /// selection.
    /// </summary>
    private void GenerateMenu_Click(object sender, RoutedEventArgs e) => ViewModel.SetGenerateMode(GenerateMode.All, ContextTargets());

    private async void Extract_Click(object sender, RoutedEventArgs e) =>
        await ViewModel.ExtractSubtitlesAsync(SelectedTargets());

    private async void Download_Click(object sender, RoutedEventArgs e) =>
        await ViewModel.DownloadSubtitlesAsync(SelectedTargets());

    /// <summary>
    /// The menu variants differ from the toolbar ones only in using ContextTargets.
    /// </summary>
    private async void ExtractMenu_Click(object sender, RoutedEventArgs e) =>
        await ViewModel.ExtractSubtitlesAsync(ContextTargets());

    private async void DownloadMenu_Click(object sender, RoutedEventArgs e) =>
        await ViewModel.DownloadSubtitlesAsync(ContextTargets());

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.Items.Count == 0)
        {
            return;
        }
        // Only the first running row is named in the warning.
        MediaItemViewModel? censoring = ViewModel.Items.FirstOrDefault(item => item.Item.Status == MediaStatus.Running);
        string message = censoring is null
            ? "Remove every file from the queue?"
            : "Remove every file from the queue? “" + censoring.FileName + "” is being censored now; it will be cancelled and its unfinished output deleted.";
        if (await Dialogs.ConfirmAsync(XamlRoot, "Clear the queue?", message, "Clear", "Cancel"))
        {
            ViewModel.Clear();
        }
    }

    private async void Remove_Click(object sender, RoutedEventArgs e) =>
        await RemoveAsync(SelectedTargets().ToList());

    private async void RemoveMenu_Click(object sender, RoutedEventArgs e) =>
        await RemoveAsync(ContextTargets());

    private async Task RemoveAsync(List<MediaItemViewModel> targets)
    {
        if (targets.Count == 0)
        {
            return;
        }
        // Removing a file being censored cancels it and deletes its unfinished output, so it asks first, as Clear does.
        MediaItemViewModel? censoring = targets.FirstOrDefault(item => item.Item.Status == MediaStatus.Running);
        if (censoring is not null)
        {
            // Example: with three targets, one of them running, the message adds "The other 2
            // files will be removed too."; with two it says "The other file"; with one it adds
            // nothing.
            int others = targets.Count - 1;
            string message = "“" + censoring.FileName + "” is being censored now. Removing it cancels it and deletes its unfinished output."
                + (others > 0 ? " The other " + (others == 1 ? "file" : $"{others} files") + " will be removed too." : string.Empty);
            if (!await Dialogs.ConfirmAsync(XamlRoot, "Cancel and remove?", message, "Cancel and remove", "Keep it"))
            {
                return;
            }
        }
        // Reached only when no target is running or the user confirmed.
        ViewModel.Remove(targets);
    }

    // ---- file actions ------------------------------------------------------

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Uses the clicked row, or else the first selected one, and does nothing when neither
        // exists.
        if (ContextRow() is { } target)
        {
            ViewModel.OpenFolder(target);
        }
    }

    private async void SelectSubtitles_Click(object sender, RoutedEventArgs e)
    {
        if (ContextRow() is not { } target)
        {
            return;
        }
        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
        };
        foreach (string extension in FileTypes.SubtitleExtensions)
        {
            picker.FileTypeFilter.Add(extension);
        }
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WindowHandle);
        var file = await picker.PickSingleFileAsync();
        // Null means the picker was cancelled, and the subtitle is left as it was.
        if (file is not null)
        {
            ViewModel.SetCustomSubtitle(target, file.Path);
        }
    }

    /// <summary>Pick which subtitle track the file uses: one inside it or the sidecar beside it.</summary>
    private async void ChooseTrack_Click(object sender, RoutedEventArgs e)
    {
        if (ContextRow() is not { } target)
        {
            return;
        }
        var (probe, error) = await ViewModel.ProbeAsync(target);
        // A null probe shows the returned error, or the fallback text when there is none.
        if (probe is null)
        {
            await Dialogs.MessageAsync(XamlRoot, "Subtitle track", error ?? "The file could not be read.");
            return;
        }
        // The automatic choice for the preferred language, the row's current stream index and the
        // sidecar's file name are all passed so the dialog can mark them. currentSidecar is null
        // when no sidecar file exists.
        MediaStreamInfo? automatic = StreamSelector.SelectSubtitle(probe, ViewModel.Settings.PreferredLanguage, out _);
        string? currentSidecar = File.Exists(target.Item.SidecarPath) ? Path.GetFileName(target.Item.SidecarPath) : null;
        var (apply, chosen) = await Dialogs.ChooseSubtitleTrackAsync(XamlRoot, target.FileName, probe, automatic?.Index, target.Item.SubtitleStreamIndex, currentSidecar);
        if (apply)
        {
            // Nothing changes unless the dialog reports that apply was chosen.
            ViewModel.SetSubtitleTrack(target, probe, chosen);
        }
    }

    /// <summary>Listen to the file's audio tracks a channel at a time; listening is cleaned up when the dialog closes.</summary>
    private async void Listen_Click(object sender, RoutedEventArgs e)
    {
        if (ContextRow() is not { } target)
        {
            return;
        }
        var (probe, error) = await ViewModel.ProbeAsync(target);
        // The fallback text appears whenever error is null, whether the probe failed or simply
        // found no audio streams.
        if (probe is null || !probe.AudioStreams.Any())
        {
            await Dialogs.MessageAsync(XamlRoot, "Listen to channels", error ?? "This file has no audio track.");
            return;
        }
        var (tracks, chosenTrack) = ViewModel.ListenTracks(probe);
        try
        {
            // For each clip request, the callback finds the track by ordinal to pass its channels,
            // using an empty array when no track matches.
            await Dialogs.ListenToChannelsAsync(XamlRoot, target.FileName, tracks, chosenTrack, probe.DurationSeconds,
                (ordinal, channel, start, token) => ViewModel.PrepareChannelClipAsync(target, ordinal, tracks.FirstOrDefault(t => t.Ordinal == ordinal)?.Channels ?? [], channel, start, token));
        }
        finally
        {
            // Runs even if the dialog throws, so listening state is always cleaned up.
            MainViewModel.CleanupListening();
        }
    }

    private async void Peek_Click(object sender, RoutedEventArgs e)
    {
        // The peek button's DataContext is its own row, so it needs no context-row lookup.
        if (sender is FrameworkElement { DataContext: MediaItemViewModel target })
        {
            await ShowPeekAsync(target);
        }
    }

    private async void PeekMenu_Click(object sender, RoutedEventArgs e)
    {
        if (ContextRow() is { } target)
        {
            await ShowPeekAsync(target);
        }
    }

    private async Task ShowPeekAsync(MediaItemViewModel target)
    {
        // A file that can be reviewed gets the word review with listening; anything else gets the plain preview.
        if (ViewModel.CanReview(target) && target.Item.Scan is { } scan)
        {
            try
            {
                // The review dialog works on the scan's occurrences and plays clips from the
                // scan's audio track with no channel list. ReviewSaved is called only when it
                // returns true.
                if (await Dialogs.ReviewWordsAsync(XamlRoot, target.FileName, scan.Occurrences,
                    (start, seconds, token) => ViewModel.PrepareListeningAsync(target, scan.Audio.Ordinal, null, start, token, seconds)))
                {
                    ViewModel.ReviewSaved(target);
                }
            }
            finally
            {
                // Runs even if the review dialog throws, as in Listen_Click.
                MainViewModel.CleanupListening();
            }
            return;
        }
        // Reached when the row cannot be reviewed or has no scan.
        PeekContent content = await ViewModel.BuildPeekAsync(target);
        await Dialogs.ShowPeekAsync(XamlRoot, content);
    }

    private async void LanguageReport_Click(object sender, RoutedEventArgs e)
    {
        if (ContextRow() is not { } target)
        {
            return;
        }
        // The spans come from the view model, and the report dialog only displays them.
        var spans = ViewModel.GetForeignSpans(target);
        await Dialogs.ShowLanguageReportAsync(XamlRoot, target.FileName, spans);
    }

    // ---- drag and drop -----------------------------------------------------

    /// <summary>Files dropped on the page or the list are added to the queue.</summary>
    private void Root_DragOver(object sender, DragEventArgs e)
    {
        // Drags without storage items leave AcceptedOperation unchanged, so they cannot be dropped
        // here.
        if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            return;
        }
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        e.DragUIOverride.Caption = "Add to the queue";
        e.DragUIOverride.IsCaptionVisible = true;
    }

    private async void Root_Drop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            return;
        }
        // Dropping one subtitle while one video is selected sets that video's subtitle, like Select subtitles.
        IReadOnlyList<Windows.Storage.IStorageItem> dropped = await e.DataView.GetStorageItemsAsync();
        // Dropped items are sorted into media, subtitles and folders. Files with any other
        // extension are ignored.
        var media = new List<string>();
        var subtitles = new List<string>();
        var folders = new List<Windows.Storage.StorageFolder>();
        foreach (var item in dropped)
        {
            if (item is Windows.Storage.StorageFile file)
            {
                if (FileTypes.IsSupportedMedia(Path.GetExtension(file.Path)))
                {
                    media.Add(file.Path);
                }
                else if (FileTypes.IsSupportedSubtitle(Path.GetExtension(file.Path)))
                {
                    subtitles.Add(file.Path);
                }
            }
            else if (item is Windows.Storage.StorageFolder folder)
            {
                folders.Add(folder);
            }
        }
        // Example: one subtitle dropped with exactly one row selected sets that row's subtitle.
        // The same subtitle dropped with two rows selected, or together with a video, falls
        // through, and the subtitle is ignored.
        if (subtitles.Count == 1 && media.Count == 0 && folders.Count == 0 && MediaList.SelectedItems.Count == 1)
        {
            ViewModel.SetCustomSubtitle((MediaItemViewModel)MediaList.SelectedItems[0], subtitles[0]);
            return;
        }
        if (media.Count > 0)
        {
            ViewModel.AddPaths(media, false);
        }
        if (folders.Count > 0)
        {
            // Asked once, and only when folders were dropped. The single answer applies to every
            // folder, and each folder is added separately.
            bool recursive = await Dialogs.ConfirmAsync(XamlRoot, "Include subfolders?", "Add videos from subfolders too?", "Yes, all subfolders", "No, only this folder");
            foreach (var folder in folders)
            {
                ViewModel.AddPaths([folder.Path], recursive);
            }
        }
    }

    /// <summary>Delete removes selected rows — the same confirmation as the buttons when one of them is censoring.</summary>
    private async void MediaList_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Other keys are left unhandled for the list's own handling.
        if (e.Key != VirtualKey.Delete)
        {
            return;
        }
        var targets = SelectedTargets().ToList();
        if (targets.Count == 0)
        {
            return;
        }
        // Set before the await, because once the handler yields the event has already finished
        // routing, and setting it later would not stop the list from also acting on Delete.
        e.Handled = true;
        await RemoveAsync(targets);
    }
}
