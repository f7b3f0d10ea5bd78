using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Tools;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using Windows.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;

namespace Cinema_Guard.ViewModels;

/// <summary>
/// The Tools page: how each tool was found, what is missing, and the first-run setup card.
/// It uses the ToolLocator, ModelManager, SpeechService and PhononService.
/// It is where new users do the one-time download of FFmpeg and the AI model.
/// </summary>
public sealed partial class ToolsViewModel : ObservableObject
{
    /// <summary>Where to get Docker Desktop when Phonon's GPU image is wanted but Docker is not installed</summary>
    public const string DockerDownloadUrl = "https://www.docker.com/products/docker-desktop/";

    private readonly ToolLocator _tools;
    private readonly SettingsService _settings;
    private readonly SpeechService _speech;
    private readonly ModelManager _models;
    private readonly PhononService _phonon;
    private readonly DockerImagePuller _gpuImagePuller;
    private readonly DispatcherQueue _dispatcher;

    /// <summary>What the row's one button does right now when no download is running</summary>
    private DockerAction _dockerAction;

    /// <summary>True between starting Docker Desktop and reporting the outcome, so the puller
    /// finishing never flips the row to "Download image" while Docker is still starting</summary>
    private bool _startingDocker;

    public ToolsViewModel(ToolLocator locator, SettingsService settings, SpeechService speech,
        ModelManager models, PhononService phonon, DockerImagePuller puller)
    {
        _tools = locator;
        _settings = settings;
        _speech = speech;
        _models = models;
        _phonon = phonon;
        _gpuImagePuller = puller;
        // The dispatcher is taken from the thread that builds this object, so it must be built on
        // the UI thread. Puller events are sent back to that thread through it.
        _dispatcher = DispatcherQueue.GetForCurrentThread();

        // One row is made for each checked tool. DockerRow's First throws if none of them has the
        // key "docker".
        Tools = new ObservableCollection<ToolRow>(ToolLocator.CheckedTools
            .Select(tool => new ToolRow(tool.Key, tool.DisplayName)));
    }

    /// <summary>Phonon's GPU image stops being asked for the moment CPU processing is chosen</summary>
    private bool WantsGpu => _speech.UsesDockerGpu(_settings.Current);

    /// <summary>The Docker row of the table, where the GPU image's state and controls live</summary>
    private ToolRow DockerRow => Tools.First(row => row.Key == "docker");

    // === GPU image download ===

    /// <summary>
    /// Reconciles the Docker row with the puller: a GPU image download started here keeps its
    /// progress and its Cancel button when the Tools page is opened again. The event arrives
    /// on the download thread, and ObservableObject raises property changes on the thread it
    /// is used from, so the reconciling hops to the UI thread.
    /// </summary>
    public void Attach()
    {
        _gpuImagePuller.Changed += OnPullerChanged;
        ApplyPullState();
    }

    /// <summary>
    /// Until the handler is removed, the puller's event keeps a reference to this object, and
    /// puller events keep updating the row.
    /// </summary>
    public void Detach() => _gpuImagePuller.Changed -= OnPullerChanged;

    private void OnPullerChanged() => _dispatcher.TryEnqueue(ApplyPullState);

    /// <summary>Shows a running download on the Docker row and, while the setup runs, in the
    /// setup card as well.</summary>
    private void ApplyPullState()
    {
        ToolRow docker = DockerRow;

        if (_gpuImagePuller.IsPulling)
        {
            docker.IsBusy = true;
            docker.Progress = _gpuImagePuller.Percent;
            docker.IsProgressIndeterminate = _gpuImagePuller.IsIndeterminate;
            if (_gpuImagePuller.Status.Length > 0)
                docker.Status = _gpuImagePuller.Status;
            docker.ActionText = "Cancel";
            docker.ActionTip = "Stop the download. What is already downloaded is kept for the next try.";

            if (IsSettingUp)
            {
                SetupStatus = _gpuImagePuller.Status;
                SetupProgress = _gpuImagePuller.Percent;
                SetupIndeterminate = _gpuImagePuller.IsIndeterminate;
            }
        }
        else if (docker.IsBusy && !_startingDocker)
        {
            docker.IsBusy = false;
            ApplyDockerAction();
            _ = RefreshAsync();
        }
    }

    /// <summary>Gives the Docker row the button for the condition the last check found</summary>
    private void ApplyDockerAction()
    {
        ToolRow docker = DockerRow;
        (docker.ActionText, docker.ActionTip) = _dockerAction switch
        {
            DockerAction.GetDocker => (
                "Get Docker Desktop",
                "Opens Docker's download page. With Docker Desktop installed, Phonon runs on your " +
                "NVIDIA graphics card, many times faster than on the CPU. Press Check again once it is installed."),
            DockerAction.StartDocker => (
                "Start Docker Desktop",
                "Starts Docker Desktop so Cinema Guard can check for the GPU image."),
            DockerAction.DownloadImage => (
                "Download image",
                "Downloads Phonon's graphics-card image for Docker (several GB, once). Without it " +
                "Phonon runs on the CPU."),
            _ => (string.Empty, string.Empty)
        };
    }

    /// <summary>
    /// Runs the row's one button and reports the outcome when the click asked for it. It is
    /// Cancel while the image downloads, a link while there is no Docker, Start Docker when
    /// it is stopped, and Download image otherwise. A click that asked for nothing returns
    /// null.
    /// </summary>
    public async Task<(bool Succeeded, string Message)?> RunDockerActionAsync()
    {
        // Cancel takes precedence over the stored action whenever a download is running, whatever
        // the last check found.
        if (_gpuImagePuller.IsPulling)
        {
            _gpuImagePuller.Cancel();
            return null;
        }

        switch (_dockerAction)
        {
            case DockerAction.GetDocker:
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DockerDownloadUrl)
                    { UseShellExecute = true });
                }
                catch (Exception ex) { Log.Warn($"Could not open {DockerDownloadUrl}: {ex.Message}"); }
                // A failure to open the page is only logged. The click still reports nothing.
                return null;

            case DockerAction.StartDocker:
                bool started = await StartDockerAsync();
                // This refresh runs whether or not the start worked, so the row moves on to
                // Download image or stays on Start Docker.
                await RefreshAsync();
                return started
                    ? null
                    : (false, "Docker Desktop did not start. Start it from the Start menu, then press " +
                        "Check again.");

            case DockerAction.DownloadImage:
                (bool succeeded, string message) result = await _gpuImagePuller.PullAsync(_settings.Current);
                // The puller's own result is returned after the refresh, so the message reflects
                // the pull, not the check.
                await RefreshAsync();
                return result;

            default:
                return null;
        }
    }

    /// <summary>Starts Docker Desktop and waits for its daemon to answer,
    /// the same wait Phonon uses at the start of a run</summary>
    private async Task<bool> StartDockerAsync()
    {
        string? docker = _tools.ResolveDocker(_settings.Current);
        if (docker is null)
            return false;

        ToolRow row = DockerRow;
        // The flag is set before IsBusy, so a puller event that arrives while Docker Desktop
        // starts cannot take the busy row for a finished download and reset it.
        _startingDocker = true;
        row.IsBusy = true;
        row.IsProgressIndeterminate = true;
        row.Status = "Starting Docker Desktop…";
        row.ActionText = string.Empty;
        try
        {
            return await _phonon.EnsureEngineAsync(docker, null, CancellationToken.None);
        }
        finally
        {
            // Both are cleared in the finally block, so the row leaves its busy state even when
            // EnsureEngineAsync throws. The caller's RefreshAsync then picks the next button.
            _startingDocker = false;
            row.IsBusy = false;
        }
    }

    // === Checking ===

    /// <summary>False while a check is running, so the Check button cannot start two at once</summary>
    public bool CanCheck => !IsChecking;

    public ObservableCollection<ToolRow> Tools { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSetup))] private bool _gpuImageMissing;
    [ObservableProperty] private string _gpuImageState = "Not checked";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCheck))] private bool _isChecking;
    [ObservableProperty] private string _runtimeSummary = "Checking the tools…";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSetup))] private bool _ffmpegMissing;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSetup))] private bool _modelMissing;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSetup))] private bool _showSetupCard;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSetup))] private bool _isSettingUp;
    [ObservableProperty] private double _setupProgress;
    [ObservableProperty] private bool _setupIndeterminate;
    [ObservableProperty] private string _setupStatus = string.Empty;
    [ObservableProperty] private string _ffmpegState = "Not checked";
    [ObservableProperty] private string _modelState = "Not checked";

    /// <summary>
    /// Looks for FFmpeg and Phonon and checks that the AI model is in place, so the page
    /// can show what is missing with download buttons. Runs each check on a background thread.
    /// </summary>
    public async Task RefreshAsync()
    {
        // A call made while a check is running does not check again: it waits for that check, so
        // the caller (SetupAsync, the Docker row's button) reads its result.
        if (IsChecking) { while (IsChecking) await Task.Delay(100); return; }
        IsChecking = true;
        RuntimeSummary = "Checking the tools…";

        // Every row starts in the checking state, so the page shows the colour bars and
        // spinners from the moment Tools is opened instead of sitting blank until the last
        // check has finished
        foreach (ToolRow row in Tools.Where(row => !row.IsBusy))
            row.BeginCheck();

        try
        {
            // Each tool is shown the moment its check finishes, so the rows fill in one
            // after another instead of all appearing together at the end
            var progress = new Progress<ToolStatus>(tool => Tools.FirstOrDefault(
                row => row.Key == tool.Key)?.Show(tool, ReadyBrush(tool.Ready)));

            ToolSnapshot check = await _tools.CheckAsync(_settings.Current, progress);

            // Any tool the progress did not reach is shown the same way
            foreach (ToolStatus tool in check.Tools)
            {
                Tools.FirstOrDefault(row => row.Key == tool.Key)?.Show(tool, ReadyBrush(tool.Ready));
            }

            // First throws if the check returned no "ffmpeg" entry. The catch below then marks the
            // rows that are still checking as failed.
            ToolStatus ffmpeg = check.Tools.First(t => t.Key == "ffmpeg");
            FfmpegMissing = !ffmpeg.Ready;
            FfmpegState = ffmpeg.Ready ? "Ready" : ffmpeg.Problem ?? "Not installed";

            // Every model the run would use is checked, not just the primary: in Fast mode a
            // missing full model is worth a row too
            SpeechPlan plan = SpeechService.Plan(_settings.Current);
            List<SpeechPass> needed = plan.Passes
                .Where(pass => pass.Model is not null && _speech.Problem(pass, _settings.Current) is not null)
                .ToList();

            // The three states the model row tells apart
            ModelMissing = needed.Count > 0;
            // A remote primary model is judged only by whether RemoteUrl is set. Local models are
            // judged by the per-pass problems found above.
            ModelState =
                plan.Primary.Remote is not null
                    ? string.IsNullOrWhiteSpace(_settings.Current.RemoteUrl)
                        ? "Set it up on the Models page"
                        : "Ready"
                    : ModelMissing ? "Not downloaded" : "Ready";

            // Phonon's GPU Docker image, shown on the Docker row of the table with its own button
            ToolStatus docker = check.Tools.First(t => t.Key == "docker");
            // A hardware value saved in settings takes precedence over what ModelManager detected.
            bool hasNvidia = (_settings.Current.Hardware ?? _models.Hardware).HasNvidia;

            // One button does what the condition needs: install Docker first, then start it,
            // then get the image. Without Docker, only a machine with an NVIDIA card is
            // offered the download link.
            _dockerAction = !docker.Found
                ? (hasNvidia ? DockerAction.GetDocker : DockerAction.None)
                : !check.DockerEngineRunning
                    ? DockerAction.StartDocker
                    : !check.DockerImagePresent
                        ? DockerAction.DownloadImage
                        : DockerAction.None;
            ApplyDockerAction();

            // The image only counts as missing while the Docker engine runs. With Docker stopped,
            // it adds nothing to the setup card, and the row offers Start Docker instead.
            GpuImageMissing = WantsGpu && check.DockerEngineRunning && !check.DockerImagePresent;
            GpuImageState = check.DockerEngineRunning && !check.DockerImagePresent
                ? "Not downloaded"
                : check.DockerImagePresent ? "Ready" : docker.Found ? "Docker Desktop is not running" : "Docker is not installed";

            ShowSetupCard = FfmpegMissing || ModelMissing || GpuImageMissing;

            // Every pass is asked, including ones with no model, so the summary can name a problem
            // that ModelMissing does not count.
            string? firstProblem = plan.Passes.Select(pass => _speech.Problem(pass, _settings.Current)).FirstOrDefault(p => p is not null);
            RuntimeSummary = firstProblem is null
                ? $"Transcription: {_speech.Describe(_settings.Current, false)}."
                : $"Transcription: {_speech.Describe(_settings.Current, false)}. {firstProblem}";
        }
        catch (Exception ex)
        {
            Log.Error("The tool check failed", ex);
            RuntimeSummary = $"The tool check failed: {ex.Message}";
            // Only rows still in the checking state are marked failed. Rows the progress already
            // filled in keep their result.
            foreach (ToolRow row in Tools.Where(row => row.IsChecking))
            {
                row.IsChecking = false;
                row.Status = "Check failed";
            }
        }
        finally
        {
            IsChecking = false;

            // A GPU image download started from this page outlives the check it was launched
            // from, so the row that shows it keeps its own spinner back
            ApplyPullState();
        }
    }

    public bool CanSetup => ShowSetupCard && !IsSettingUp;

    /// <summary>
    /// Downloads whatever is missing: FFmpeg, then each speech model the run needs, then
    /// Phonon's GPU image.
    /// Returns true when everything is now in place.
    /// </summary>
    public async Task<bool> SetupAsync()
    {
        if (IsSettingUp) return false;
        IsSettingUp = true;
        SetupProgress = 0;
        SetupIndeterminate = false;
        SetupStatus = "Starting…";

        try
        {
            if (FfmpegMissing)
            {
                await ToolDownloader.InstallAsync(new Progress<ToolProgress>(value =>
                {
                    // The percentage is shown only when the total size is known. Otherwise the bar
                    // switches to indeterminate.
                    SetupStatus = value.Status + (value.Total > 0 ? $" ({value.Percent:0}%)" : string.Empty);
                    SetupProgress = value.Percent;
                    SetupIndeterminate = value.Total <= 0;
                }), CancellationToken.None);
                SetupStatus = "FFmpeg is ready. Next: the speech model.";
                // This refresh updates FfmpegMissing and the other flags before the models are
                // planned.
                await RefreshAsync();
            }

            // Each missing model is downloaded on its own, so Fast mode's two models both arrive
            SpeechPlan plan = SpeechService.Plan(_settings.Current);
            var jobs = new List<DownloadJob>();
            foreach (SpeechPass pass in plan.Passes)
            {
                if (pass.Model is not null && _speech.Problem(pass, _settings.Current) is not null)
                {
                    jobs.Add(_models.Download(pass.Model, pass.Variant, pass.UseGpu));
                }
            }

            if (jobs.Count > 0)
            {
                SetupStatus = "Downloading the speech model…";
                SetupIndeterminate = true;
                // This polls every 300 ms until every job is finished, whether it succeeded or
                // failed. A failure is only looked at once all of them have stopped.
                while (jobs.Any(job => !job.IsFinished))
                {
                    // Math.Max keeps the division from failing while no job knows its total yet.
                    // For example, 30 of 100 and 20 of 50 give 50 × 100 / 150 ≈ 33.3%.
                    SetupProgress = jobs.Sum(job => job.Done) * 100.0 / Math.Max(1, jobs.Sum(job => job.Total));
                    SetupIndeterminate = jobs.Any(job => job.IsIndeterminate);
                    SetupStatus = jobs.Select(job => job.Status).FirstOrDefault(status => status.Contains("Downloading", StringComparison.OrdinalIgnoreCase))
                        ?? "Downloading the speech model…";
                    await Task.Delay(300);
                }

                DownloadJob? failed = jobs.FirstOrDefault(job => !job.Succeeded);
                if (failed is not null)
                {
                    // Throwing here goes to the catch below, so the GPU image is not tried after a
                    // failed model download.
                    throw new Exception(failed.Error ?? "The speech model download stopped. Try again from the Models page.");
                }
            }

            // The GPU image, so Phonon runs on the graphics card instead of the CPU. Its
            // failure is reported on its own rather than stopping the setup.
            string? gpuProblem = null;
            // GpuImageMissing comes from the last check. An image failure is kept in gpuProblem
            // and reported, but it does not end the setup.
            if (GpuImageMissing)
            {
                SetupStatus = "Downloading the GPU image…";
                SetupIndeterminate = true;
                (bool imageOk, string imageMessage) = await _gpuImagePuller.PullAsync(_settings.Current);
                if (!imageOk)
                    gpuProblem = imageMessage;
            }

            await RefreshAsync();
            SetupStatus = gpuProblem is not null
                ? $"{gpuProblem} Phonon runs on the CPU until it is downloaded; " +
                    "try again with Download image on the Docker row."
                : ShowSetupCard
                    ? "Some downloads are still missing. Check the list below, or pick a different model."
                    : "Everything is ready. Add a film to the queue and press Censor.";
            // True only when the final refresh left nothing for the setup card to show.
            return !ShowSetupCard;
        }
        catch (Exception ex)
        {
            Log.Error("The first-run setup failed", ex);
            SetupStatus = $"Setup could not finish: {ex.Message}";
            return false;
        }
        finally
        {
            IsSettingUp = false;
        }
    }

    /// <summary>The brush a tool's status is coloured with: green when ready, red otherwise</summary>
    private static SolidColorBrush ReadyBrush(bool ready) =>
        new(ready ? Color.FromArgb(0xFF, 0x4C, 0xC3, 0x8A) : Color.FromArgb(0xFF, 0xFF, 0x81, 0x8D));
}
