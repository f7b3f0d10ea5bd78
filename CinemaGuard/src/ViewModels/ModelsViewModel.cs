/*
 * Drives the page where the user picks, downloads and deletes speech models and engine packs. The
 * constructor builds the sections and rows once from the catalogue; after that, every redraw
 * recomputes each row's flags from three sources: the live settings, the last background disk
 * scan, and the download jobs the model manager is running. Change events from the manager, the
 * settings and the main view model's IsRunning are collapsed by a 300 ms one-shot timer into a
 * single Refresh. Refresh redraws at once with the previous scan, then starts a new scan and a
 * disk-usage measurement. Rows report variant and GPU switch changes back through their owner,
 * which saves the settings and refreshes.
 */
using System.Collections.ObjectModel;
using CinemaGuard.Core;
using CinemaGuard.Core.Speech;
using CommunityToolkit.Mvvm.ComponentModel;
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Tools;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

namespace Cinema_Guard.ViewModels;

/// <summary>One speech-model representative on the Models page.</summary>
public sealed partial class ModelRowViewModel : ObservableObject
{
    /// <summary>
    /// The page view model that the variant and GPU setters report to; the row stores only what it
    /// displays.
    /// </summary>
    private readonly ModelsViewModel _owner;
    /// <summary>
    /// Not range-checked on write; Variant clamps it into the model's variant list whenever it is
    /// read.
    /// </summary>
    private int _variantIndex;
    private bool _useGpu;

    public ModelRowViewModel(ModelsViewModel owner, ModelRowKind kind, SpeechModelInfo model, string name)
    {
        _owner = owner;
        Kind = kind;
        Model = model;
        Name = name;
        // Labels exist only when the model has two or more variants, so a row with a null model or
        // a single variant has an empty list and HasVariants is false. Each entry reads like
        // "{label} · 1.2 GB" for a variant of 1,200,000,000 bytes.
        VariantLabels = model is not null && model.Variants is { Count: > 1 }
            ? [.. model.Variants.Select(v => $"{v.Label} · {ModelsViewModel.Size(v.DiskSize)}")]
            : [];
    }

    public ModelRowKind Kind { get; }
    public SpeechModelInfo? Model { get; }
    public string Name { get; }
    /// <summary>
    /// Rows without a model (the pair and the remote server) never count as older, so the "show
    /// more" collapsing never hides them.
    /// </summary>
    public bool Older => Model?.Older ?? false;

    /// <summary>One line per variant in the menu, in the model's order.</summary>
    public IReadOnlyList<string> VariantLabels { get; }

    /// <summary><c>true</c> when there is a choice to make — the row shows the picker.</summary>
    public bool HasVariants => VariantLabels.Count > 0;

    /// <summary>The variant the switches refer to.</summary>
    public ModelVariant? Variant => Model?.Variants[Math.Clamp(_variantIndex, 0, Model.Variants.Count - 1)];

    /// <summary>
    /// Which variant the row's switches currently refer to. Changing it notifies the page,
    /// exactly like toggling a switch.
    /// </summary>
    public int VariantIndex
    {
        get => _variantIndex;
        set
        {
            // A negative value, which a picker reports when nothing is selected, is ignored. An
            // equal value is ignored too, so a binding that echoes back what SetVariantSilently
            // just raised does not call the owner again.
            if (value < 0 || value == _variantIndex) return;
            // The previous index goes to the owner so the page can step the picker back if the
            // user declines a download.
            var old = _variantIndex;
            _variantIndex = value;
            OnPropertyChanged();
            _owner.OnVariantChanged(this, old);
        }
    }

    /// <summary>Pulls the selection back to the model's stored variant.</summary>
    internal void SetVariantSilently(int index)
    {
        // Writes the index without calling the owner, so Build and redraws can position the picker
        // without saving settings or prompting. No range check is made here.
        _variantIndex = index;
        OnPropertyChanged(nameof(VariantIndex));
    }

    /// <summary>
    /// The row's GPU switch (only for rows whose runtime has a GPU option). Changing it notifies the
    /// page, exactly like the other switches.
    /// </summary>
    public bool UseGpu
    {
        get => _useGpu;
        set
        {
            // Equal values return early, so echoes from SetGpuSilently do not reach OnGpuChanged.
            if (value == _useGpu) return;
            _useGpu = value;
            OnPropertyChanged();
            // The owner may refuse the change; its Refresh then calls SetGpuSilently and pulls the
            // switch back to the stored mode.
            _owner.OnGpuChanged(this, value);
        }
    }

    /// <summary>Pulls the GPU switch back to the model's (or the binding's) stored choice.</summary>
    internal void SetGpuSilently(bool value)
    {
        // Used on every redraw; it bypasses OnGpuChanged, so no settings are saved.
        _useGpu = value;
        OnPropertyChanged(nameof(UseGpu));
    }

    /// <summary>
    /// Display state below is rewritten by ModelsViewModel on every redraw. A value set from
    /// anywhere else lasts only until the next Refresh.
    /// </summary>
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isRecommended;
    [ObservableProperty] private bool _showGpuSwitch;
    [ObservableProperty] private bool _isInstalled;
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private bool _isProgressIndeterminate;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private bool _showDownload;
    [ObservableProperty] private bool _showDelete;
    [ObservableProperty] private bool _showSetUp;
    [ObservableProperty] private string _stateText = string.Empty;
    [ObservableProperty] private bool _hasStateText;
    /// <summary>
    /// Set by the page's filter pass, not by the row.
    /// </summary>
    [ObservableProperty] private bool _isVisible = true;
    [ObservableProperty] private string _deleteTip = "Delete";
}

/// <summary>A headed group of model rows.</summary>
public sealed partial class ModelSection : ObservableObject
{
    /// <summary>
    /// Title and subtitle are fixed. The rows are added once when the page is built.
    /// </summary>
    public ModelSection(string title, string subtitle)
    {
        Title = title;
        Subtitle = subtitle;
    }

    public string Title { get; }
    public string Subtitle { get; }
    public ObservableCollection<ModelRowViewModel> Rows { get; } = [];
    [ObservableProperty] private bool _isVisible = true;
    /// <summary>
    /// ShowOlder is flipped by ToggleOlder. HasMore and MoreText are recomputed from it by the
    /// filter pass.
    /// </summary>
    [ObservableProperty] private bool _showOlder;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private string _moreText = string.Empty;
}

/// <summary>The Models page: every choice, laid out, with downloads that never block the queue.</summary>
public sealed partial class ModelsViewModel : ObservableObject
{
    private readonly SettingsService _settings;
    private readonly ModelManager _models;
    private readonly SpeechService _speech;
    private readonly ToolLocator _locator;
    private readonly MainViewModel _main;
    /// <summary>
    /// Captured from the constructing thread, so the view model must be created on a UI thread that
    /// has a dispatcher queue. Events from other threads are marshalled back through it.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;
    private readonly DispatcherQueueTimer _refreshTimer;

    /// <summary>Registry changes arrive in bursts (every progress tick); redraw once, after the burst.</summary>
    private bool _refreshQueued;

    public ObservableCollection<ModelSection> Sections { get; } = new();

    public ObservableCollection<EngineRowViewModel> Engines { get; } = new();

    [ObservableProperty]
    private string _hardwareText = string.Empty;

    [ObservableProperty]
    private string _diskText = "Checking…";

    [ObservableProperty]
    private bool _isNoticeOpen;

    [ObservableProperty]
    private string _noticeTitle = string.Empty;

    [ObservableProperty]
    private string _noticeMessage = string.Empty;

    [ObservableProperty]
    private InfoBarSeverity _noticeSeverity;

    /// <summary>A choice made while a download is running for it; applied the moment that download succeeds.</summary>
    private ModelRowViewModel? _pending;

    /// <summary>
    /// Backing field for FilterIndex; 0 means no filter.
    /// </summary>
    private int _filterIndex;

    // The last disk scan; one scan runs at a time, and a request during it runs another afterwards.
    private DiskState? _state;
    /// <summary>
    /// _scanning guards against overlapping scans. _rescan records that another request came in
    /// while a scan was running.
    /// </summary>
    private bool _scanning;
    private bool _rescan;

    /// <summary>
    /// False until the first disk scan completes; IsChecking is its inverse for the loading
    /// indicator.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsChecking))]
    private bool _isReady;

    public ModelsViewModel(SettingsService settings, ModelManager models, SpeechService speech, ToolLocator locator, MainViewModel main)
    {
        _settings = settings;
        _models = models;
        _speech = speech;
        _locator = locator;
        _main = main;
        _dispatcher = DispatcherQueue.GetForCurrentThread();

        _refreshTimer = _dispatcher.CreateTimer();
        // One-shot timer: the first change starts it, and changes within the next 300 ms are
        // absorbed by _refreshQueued. For example, ten progress events in 100 ms produce one
        // Refresh, 300 ms after the first event.
        _refreshTimer.Interval = TimeSpan.FromMilliseconds(300);
        _refreshTimer.IsRepeating = false;
        // The flag is cleared before Refresh, so changes raised during the redraw queue a fresh
        // one.
        _refreshTimer.Tick += (_, _) => { _refreshQueued = false; Refresh(); };

        // Rows must exist before any event handler or Refresh touches AllRows.
        Build();
        // Manager and settings events may fire on worker threads; TryEnqueue moves the timer work
        // onto the UI thread.
        _models.Changed += () => _dispatcher.TryEnqueue(QueueRefresh);
        _settings.Changed += () => _dispatcher.TryEnqueue(QueueRefresh);
        // This handler calls QueueRefresh directly, without going through the dispatcher.
        _main.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.IsRunning)) QueueRefresh(); };
        // The first draw has no scan yet, so rows show neither a state nor a Download button until
        // ScanAsync answers.
        Refresh();
    }

    /// <summary>
    /// The live settings object: the methods below mutate it in place, then call Save.
    /// </summary>
    private AppSettings S => _settings.Current;
    /// <summary>
    /// Hardware stored in the settings (written by RedetectAsync) takes precedence over what the
    /// model manager detected.
    /// </summary>
    private HardwareInfo Hardware => S.Hardware ?? _models.Hardware;

    /// <summary>
    /// The page's answer to "what am I using, and what is it using": one name for the whole
    /// choice, the devices the passes really run on, where they run, and what the choice holds.
    /// </summary>
    public string CurrentChoice => _speech.Describe(S, false);

    /// <summary>
    /// Assigned by Build during construction, so the null! defaults are never seen by callers.
    /// </summary>
    public ModelRowViewModel PairRow { get; private set; } = null!;
    public ModelRowViewModel RemoteRow { get; private set; } = null!;
    public ModelSection RecommendedSection { get; private set; } = null!;
    public ModelSection ServerSection { get; private set; } = null!;

    /// <summary>0 All · 1 Installed · 2 English-only · 3 Supports other languages.</summary>
    public int FilterIndex
    {
        get => _filterIndex;
        set
        {
            // Negative or unchanged values are ignored. A change only re-runs the filter; no
            // rescan or redraw of the rows happens.
            if (value < 0 || value == _filterIndex) return;
            _filterIndex = value;
            OnPropertyChanged();
            ApplyFilter();
        }
    }

    // ------------------------------------------------------------ layout

    private void Build()
    {
        // Sections are added in a fixed order: recommended pair, the three local families, then
        // the remote server.
        RecommendedSection = new ModelSection("RECOMMENDED", string.Empty);
        // The pair row has no model, so the variant initialisation below skips it.
        PairRow = new ModelRowViewModel(this, ModelRowKind.Pair, null, "Phonon 2.5 English + Phonon 2.5");
        RecommendedSection.Rows.Add(PairRow);

        var phononSection = new ModelSection("PHONON", "best word timing · CPU, or the GPU through Docker");
        var parakeetSection = new ModelSection("PARAKEET", "fast · CPU");
        var whisperSection = new ModelSection("WHISPER",
            Hardware.WhisperUsesGpu ? "most languages · uses the graphics card" : "most languages · CPU");

        foreach (var model in SpeechCatalog.Models)
        {
            var row = new ModelRowViewModel(this, ModelRowKind.Model, model, model.Name);
            // Any family other than Phonon and Parakeet lands in the Whisper section.
            var section = model.Family switch
            {
                SpeechFamily.Phonon => phononSection,
                SpeechFamily.Parakeet => parakeetSection,
                _ => whisperSection,
            };
            section.Rows.Add(row);
        }

        ServerSection = new ModelSection("YOUR OWN SERVER",
            "Phonon in Docker on another machine, or a provider such as OpenAI or Groq");
        RemoteRow = new ModelRowViewModel(this, ModelRowKind.Remote, null, "Server URL");
        ServerSection.Rows.Add(RemoteRow);

        Sections.Add(RecommendedSection);
        Sections.Add(phononSection);
        Sections.Add(parakeetSection);
        Sections.Add(whisperSection);
        Sections.Add(ServerSection);

        foreach (var row in AllRows.Where(r => r.Model is not null))
        {
            // The starting variant is the one saved in the settings; if there is none or it is not
            // listed, it is the first installed variant; failing that, index 0. For example, with
            // no saved id and nothing installed, both searches return -1 and Math.Max gives 0.
            var variants = row.Model!.Variants.ToList();
            var saved = S.SpeechVariants.GetValueOrDefault(row.Model.Id);
            var index = variants.FindIndex(v => v.Id == saved);
            if (index < 0) index = variants.FindIndex(v => _models.IsInstalled(row.Model!, v));
            row.SetVariantSilently(Math.Max(0, index));
        }

        // Engines are built last; the decoder they offer depends on Hardware.
        BuildEngines();
    }

    private void BuildEngines()
    {
        // Cleared so RedetectAsync can rebuild the list after the hardware answer changes.
        Engines.Clear();
        // The Phonon runtime row is always listed.
        Engines.Add(new EngineRowViewModel(EnginePacks.PhononRuntime));

        // The Whisper column: at most one decoder for this machine.
        if (EnginePacks.WhisperFor(Hardware) is { } whisper)
            Engines.Add(new EngineRowViewModel(whisper));

        // Decoders no model uses any more can be reclaimed here.
        foreach (var pack in EnginePacks.Legacy.Where(_models.IsInstalled))
            Engines.Add(new EngineRowViewModel(pack));
    }

    /// <summary>
    /// Enumerated lazily in section order, so it reflects the current Sections each time it is
    /// read.
    /// </summary>
    public IEnumerable<ModelRowViewModel> AllRows => Sections.SelectMany(s => s.Rows);

    public bool IsChecking => !IsReady;

    /// <summary>Several registry changes arrive per progress tick; redraw once, after the burst.</summary>
    private void QueueRefresh()
    {
        // Only the first request in a burst starts the timer; the rest are dropped until the tick
        // clears the flag.
        if (_refreshQueued) return;
        _refreshQueued = true;
        _refreshTimer.Start();
    }

    /// <summary>The whole page redrawn from the current settings and registry answers.</summary>
    public void Refresh()
    {
        // Apply runs first with the previous scan, so a settings change shows at once. The scan
        // then redraws again with fresh disk facts.
        Apply();
        // Both tasks are fire-and-forget; each catches and logs its own exceptions.
        _ = ScanAsync();
        _ = UpdateDiskUsageAsync();
    }

    // ------------------------------------------------------------ one disk scan shared by every row

    private async Task ScanAsync()
    {
        // A request during a running scan only sets _rescan. The running loop then makes one more
        // pass, so any number of requests during one scan yields at most one extra pass.
        if (_scanning) { _rescan = true; return; }
        _scanning = true;

        try
        {
            do
            {
                // Cleared at the start of each pass, so only requests arriving during this pass's
                // await cause another.
                _rescan = false;
                // Settings live on the UI thread: the background read only touches the disk and a copy.
                var hardware = Hardware;
                var pairPass = SpeechService.Pass(SpeechCatalog.PhononEnglish, S);
                var settings = S.Clone();
                // The scan result replaces _state whole; rows read it only through Installed and
                // the other DiskState fields.
                _state = await Task.Run(() => ReadDisk(hardware, pairPass, settings));
                // Set only after a scan succeeds; if every scan throws, the page stays in its
                // checking state.
                IsReady = true;
                Apply();
            }
            while (_rescan);
        }
        catch (Exception ex)
        {
            // An exception ends the loop and keeps the previous _state. A rescan requested
            // meanwhile waits for the next Refresh.
            Log.Warn($"Could not check the downloaded models: {ex.Message}");
        }
        finally
        {
            _scanning = false;
        }
    }

    /// <summary>Which models and packs are on disk, how large the packs are, and what the pair runs on.</summary>
    private DiskState ReadDisk(HardwareInfo hardware, SpeechPass pairPass, AppSettings settings)
    {
        // Holds one ModelKey string per installed variant, compared ordinally.
        var models = new HashSet<string>(StringComparer.Ordinal);
        foreach (var model in SpeechCatalog.Models)
        foreach (var variant in model.Variants.Where(v => _models.IsInstalled(model, v)))
            models.Add(ModelManager.ModelKey(model, variant));

        var packs = new HashSet<string>(StringComparer.Ordinal);
        var sizes = new Dictionary<string, long>(StringComparer.Ordinal);
        // The packs checked here are the runtime, this machine's decoder if any, and every legacy
        // pack; sizes are recorded only for installed ones.
        var candidates = new List<EnginePack> { EnginePacks.PhononRuntime };
        if (EnginePacks.WhisperFor(hardware) is { } whisper) candidates.Add(whisper);
        candidates.AddRange(EnginePacks.Legacy);
        foreach (var pack in candidates.Where(_models.IsInstalled))
        {
            packs.Add(pack.Id);
            // The measured size on disk, not the catalogue size.
            sizes[pack.Id] = _models.InstalledSize(pack);
        }

        // Docker counts as found when the locator resolves it for the cloned settings. The pair's
        // device name comes from the English pass computed before the background read.
        return new DiskState(models, packs, sizes, _locator.ResolveDocker(settings) is not null,
            _models.ExternalFermion, _speech.DeviceName(pairPass, settings));
    }

    /// <summary>
    /// With no scan yet, this answers false, so every row reads as not installed.
    /// </summary>
    private bool Installed(SpeechModelInfo model, ModelVariant variant) =>
        _state?.InstalledModels.Contains(ModelManager.ModelKey(model, variant)) == true;

    private bool Installed(EnginePack pack) => _state?.InstalledPacks.Contains(pack.Id) == true;

    /// <summary>Redraws every row from the settings and the last disk scan.</summary>
    private void Apply()
    {
        HardwareText = Hardware.Summary;
        var plan = SpeechService.Plan(S);
        // The GPU switch needs both an NVIDIA card and Docker found by the scan; before the first
        // scan it stays hidden.
        var dockerGpu = Hardware.HasNvidia && _state?.DockerFound == true;
        var queueRunning = _main.IsRunning;

        foreach (var row in AllRows)
        {
            switch (row.Kind)
            {
                // Each row kind has its own redraw; model rows also need the plan to know whether
                // they are in use.
                case ModelRowKind.Pair: RefreshPair(row, dockerGpu, queueRunning); break;
                case ModelRowKind.Remote: RefreshRemote(row); break;
                default: RefreshModel(row, plan, dockerGpu, queueRunning); break;
            }
        }

        foreach (var engine in Engines)
            RefreshEngine(engine, plan, queueRunning);

        // The filter runs after the row flags are set, because it reads IsInstalled, IsDownloading
        // and IsSelected.
        ApplyFilter();
        // CurrentChoice is computed, so it is announced by hand after each redraw.
        OnPropertyChanged(nameof(CurrentChoice));
    }

    private void RefreshPair(ModelRowViewModel row, bool dockerGpu, bool running)
    {
        var englishModel = SpeechCatalog.PhononEnglish;
        var multiModel = SpeechCatalog.PhononMultilingual;
        // The pair counts as installed only when both models' default variants and the Phonon
        // runtime are on disk. The variants chosen on the model rows play no part.
        var installed = Installed(englishModel, englishModel.DefaultVariant) &&
                        Installed(multiModel, multiModel.DefaultVariant) &&
                        Installed(EnginePacks.PhononRuntime);
        // Looks up the jobs for both default variants; OfType drops the missing ones, so the list
        // holds zero to two jobs.
        var jobs = new[] { englishModel, multiModel }
            .Select(m => _models.Job(ModelManager.ModelKey(m, m.DefaultVariant))).OfType<DownloadJob>().ToList();

        // The device suffix appears only once a scan has named the pair's device.
        var device = _state is null ? "" : $" · {_state.PairDevice}";
        row.Description = "Two passes: English first, then multilingual to catch what it missed and spot foreign dialogue" + device;
        row.IsSelected = S.SpeechModel == SpeechCatalog.PairId;
        // The pair is marked recommended exactly when it is not the current choice.
        row.IsRecommended = !row.IsSelected;
        row.ShowGpuSwitch = dockerGpu && row.IsSelected;
        // The switch always mirrors the one shared Phonon runtime setting; any mode other than Local
        // shows as on.
        row.SetGpuSilently(S.PhononRuntime != PhononRuntimeMode.Local);
        ApplyJobState(row, installed, jobs);
        // The pair never offers Delete; each Phonon model is deleted from its own row.
        row.ShowDelete = false;
    }

    private void RefreshRemote(ModelRowViewModel row)
    {
        var configured = !string.IsNullOrWhiteSpace(S.RemoteUrl);
        row.Description = configured
            ? S.RemoteUrl + (string.IsNullOrWhiteSpace(S.RemoteModel) ? "" : " · " + S.RemoteModel)
            : "fermion serve on a GPU machine, or OpenAI / Groq with word timestamps";
        row.IsSelected = S.SpeechModel == SpeechCatalog.RemoteId;
        // Marked installed so the Download button and the Installed filter treat the remote as
        // ready.
        row.IsInstalled = true;        // Nothing to download or remove: the server does the work and keeps its own files.
        row.IsDownloading = false;
        row.ShowDownload = false;
        row.ShowDelete = false;
        // The remote row is the only one with Set up; ApplyJobState turns it off for all the
        // others.
        row.ShowSetUp = true;
        row.StateText = string.Empty;
        row.HasStateText = false;
    }

    private void RefreshModel(ModelRowViewModel row, SpeechPlan plan, bool dockerGpu, bool running)
    {
        var model = row.Model!;
        var variant = row.Variant!;
        // A Phonon model also needs the Phonon runtime pack before it counts as installed.
        var installed = Installed(model, variant) &&
                        (model.Family != SpeechFamily.Phonon || Installed(EnginePacks.PhononRuntime));
        var job = _models.Job(ModelManager.ModelKey(model, variant));

        row.Description = model.Family switch
        {
            SpeechFamily.Phonon => $"{model.Languages} · {ModelsViewModel.Size(variant.DiskSize)}",
            SpeechFamily.Whisper => $"{model.Languages} · " + (Hardware.WhisperUsesGpu
                ? "runs on the " + HardwareInfo.WhisperRuntimeName(Hardware.BestWhisperRuntime)
                : "runs on the CPU"),
            _ => model.Languages,
        };

        // Selected only when both the model id and the stored variant (the default variant if none
        // is stored) match. Browsing another variant on the active row therefore unmarks it.
        row.IsSelected = S.SpeechModel == model.Id && S.SpeechVariants.GetValueOrDefault(model.Id, model.DefaultVariant.Id) == variant.Id;
        row.ShowGpuSwitch = model.Family == SpeechFamily.Phonon && dockerGpu && row.IsSelected;
        row.SetGpuSilently(model.Family == SpeechFamily.Phonon && S.PhononRuntime != PhononRuntimeMode.Local);
        // A single job becomes a one-item list, so ApplyJobState treats model rows and the pair
        // row alike.
        ApplyJobState(row, installed, job is null ? new List<DownloadJob>() : [job]);

        // A model row is in use when any pass of the current plan runs this exact model and
        // variant.
        var inUse = plan.Passes.Any(p => p.Model?.Id == model.Id && p.Variant?.Id == variant.Id);
        // Delete is shown even for a model in use; DeleteTip explains why, and DeleteBlocked is
        // the check that applies.
        row.ShowDelete = installed && !row.IsDownloading;
        // When several reasons apply, "in use" is shown ahead of "queue running".
        row.DeleteTip = inUse ? "In use: pick another model first" : running ? "Wait for the queue to finish" : $"Delete {model.Name}";
    }

    private void ApplyJobState(ModelRowViewModel row, bool installed, List<DownloadJob> jobs)
    {
        row.IsInstalled = installed;
        row.IsDownloading = jobs.Count > 0;
        if (row.IsDownloading)
        {
            // Progress is the bytes summed over all jobs. For example, 300 of 1000 plus 100 of
            // 1000 gives 400 × 100 / 2000 = 20%. A total of zero is raised to 1 so the division
            // never fails.
            var done = jobs.Sum(j => j.Done);
            var total = Math.Max(1, jobs.Sum(j => j.Total));
            row.Progress = done * 100d / total;
            // If any one job is indeterminate, the whole row is, and its percentage text is blank.
            row.IsProgressIndeterminate = jobs.Any(j => j.IsIndeterminate);
            row.ProgressText = row.IsProgressIndeterminate ? "" : $"{row.Progress:0}%";
            // Only the first job's status is shown while several run.
            row.StateText = jobs[0].Status;
        }
        else
        {
            row.Progress = 0;
            row.IsProgressIndeterminate = false;
            row.ProgressText = "";
            row.StateText = installed ? "Downloaded" : string.Empty;
        }
        // Until the first scan has answered, a row that is not downloading shows neither a state nor a Download button.
        var known = _state is not null || row.IsDownloading;
        // While a download runs, the state text is kept but hidden.
        row.HasStateText = known && row.StateText.Length > 0 && !row.IsDownloading;
        row.ShowDownload = known && !installed && !row.IsDownloading;
        row.ShowSetUp = false;
    }

    /// <summary>
    /// Engine rows take their progress from the job's own Percent, not from summed bytes.
    /// </summary>
    private void RefreshEngine(EngineRowViewModel engine, SpeechPlan plan, bool running)
    {
        var installed = Installed(engine.Pack);
        var job = _models.Job(ModelManager.PackKey(engine.Pack));
        // An external server stands in for the runtime only when the scan reported one.
        var external = engine.Pack.Kind == PackKind.PhononRuntime && _state?.ExternalFermion is not null;
        var oldParakeet = EnginePacks.Legacy.Contains(engine.Pack);
        // The measured size is 0 until a scan has recorded it.
        var size = _state?.PackSizes.GetValueOrDefault(engine.Pack.Id) ?? 0;
        var measured = _state is not null;

        engine.IsInstalled = installed;
        engine.IsDownloading = job is not null;
        engine.IsProgressIndeterminate = job?.IsIndeterminate == true;
        engine.Progress = job?.Percent ?? 0;
        engine.ProgressText = job is { IsIndeterminate: false } ? $"{job.Percent:0}%" : "";
        // The description is chosen in this order. Before a scan it is the pack's own description.
        // A legacy pack shows the space it can reclaim. An external server is named. Otherwise it
        // adds the measured size if installed, or the catalogue size if not.
        engine.Description = !measured
            ? engine.Pack.Description
            : oldParakeet
                ? "No longer used: Parakeet runs on the CPU · " + ModelsViewModel.Size(size) + " can be reclaimed"
                : external
                    ? "Using " + _state!.ExternalFermion + " (set in Settings)"
                    : engine.Pack.Description + " · " + ModelsViewModel.Size(installed ? size : engine.Pack.DiskSize);
        engine.StateText = job is not null ? job.Status : installed ? "Installed" : "Not installed";
        // Download is never offered for a legacy pack, nor before the first scan.
        engine.ShowDownload = measured && !oldParakeet && !installed && job is null;
        // Delete is hidden while a job runs or while an external server replaces the runtime.
        engine.ShowDelete = installed && job is null && !external;
    }

    private void ApplyFilter()
    {
        foreach (var section in Sections)
        {
            var olderCount = section.Rows.Count(r => r.Older);
            foreach (var row in section.Rows)
            {
                // The pair and remote rows pass the filter switch outright. Model rows filter on
                // install state or language support, so under filter 2 a model without an
                // English-only variant is hidden.
                var pass = row.Kind is ModelRowKind.Pair or ModelRowKind.Remote || FilterIndex switch
                {
                    1 => row.IsInstalled || row.IsDownloading,
                    2 => row.Model!.HasEnglishOnly,
                    3 => row.Model!.HasMultilingual,
                    _ => true,
                };
                // Under the Installed filter, the pair follows its own install state and the
                // remote row is shown only when a URL is set.
                if (FilterIndex == 1 && row.Kind == ModelRowKind.Pair) pass = row.IsInstalled || row.IsDownloading;
                if (FilterIndex == 1 && row.Kind == ModelRowKind.Remote) pass = !string.IsNullOrWhiteSpace(S.RemoteUrl);

                // Older rows collapse only with no filter, while the section is collapsed. A row
                // that is selected, installed or downloading is never collapsed.
                var hidden = row.Older && !section.ShowOlder && !row.IsSelected && !row.IsInstalled && !row.IsDownloading && FilterIndex == 0;
                row.IsVisible = pass && !hidden;
            }

            // Counts older rows that are hidden for any reason.
            var moreHidden = section.Rows.Count(r => r.Older && !r.IsVisible);
            // The link shows with no filter when the section has older rows, either to collapse
            // them again or because some are hidden.
            section.HasMore = FilterIndex == 0 && olderCount > 0 && (section.ShowOlder || moreHidden > 0);
            // For example, two hidden older rows named A and B give "Show 2 more: A, B".
            section.MoreText = section.ShowOlder
                ? "Show fewer"
                : $"Show {moreHidden} more: {string.Join(", ", section.Rows.Where(r => r.Older && !r.IsVisible).Select(r => r.Name))}";
            // A section with no visible rows is hidden entirely.
            section.IsVisible = section.Rows.Any(r => r.IsVisible);
        }
    }

    public void ToggleOlder(ModelSection section)
    {
        // Only re-filters; the row states stay as the last redraw left them.
        section.ShowOlder = !section.ShowOlder;
        ApplyFilter();
    }

    private async Task UpdateDiskUsageAsync()
    {
        try
        {
            // Measured on a worker thread; on failure, the previous text stays.
            var bytes = await Task.Run(_models.DiskUsage);
            DiskText = bytes == 0 ? "Nothing downloaded yet"
                : "Using " + ModelsViewModel.Size(bytes);
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not measure the models folder: {ex.Message}");
        }
    }

    // ------------------------------------------------------------ pick / download / cancel / delete

    /// <summary>
    /// Picks a row when nothing has to be downloaded first; otherwise changes nothing and reports,
    /// for the card to show, what a download would cost, or why the pick is blocked.
    /// </summary>
    public SelectDecision Prepare(ModelRowViewModel row)
    {
        // A running queue blocks every pick, including the current choice.
        if (_main.IsRunning)
            return new(false, "The queue is running. Stop it or let it finish before changing the speech model.", 0);
        // Picking the current choice again succeeds without saving anything.
        if (row.IsSelected)
            return new(true);

        if (row.Kind == ModelRowKind.Remote)
        {
            // A remote has nothing to download; the choice only needs a URL to exist.
            if (string.IsNullOrWhiteSpace(S.RemoteUrl))
                return new(false);
            Apply(row);
            return new(true);
        }

        var missing = Missing(row);
        // Nothing to download: the choice is saved and applied at once.
        if (missing.Count == 0)
        {
            Apply(row);
            return new(true);
        }

        var bytes = MissingBytes(row);
        var names = missing.Select(m => m.Name + " (" + ModelsViewModel.Size(m.Bytes) + ")");
        // For a missing engine of 800,000,000 bytes and a model of 700,000,000, this reads "This
        // downloads 1.5 GB: the Phonon engine (800 MB) and …".
        var message = $"This downloads {ModelsViewModel.Size(bytes)}: {string.Join(" and ", names)}. " +
                      $"You can keep using Cinema Guard meanwhile; {_speech.Describe(S, true)} stays in use until the download finishes.";
        return new(false, Explanation: message, DownloadBytes: bytes);
    }

    private List<MissingPart> Missing(ModelRowViewModel row)
    {
        var parts = new List<MissingPart>();
        // Each pack is named once across both of the pair's models, so the shared runtime is
        // counted a single time. The model itself is added after its packs. Both call sites pass
        // gpu as false.
        void Add(SpeechModelInfo model, ModelVariant variant, bool gpu)
        {
            // Every pack the model needs and lacks, each named once, then the model itself.
            foreach (var pack in _models.PacksFor(model, gpu).Where(p => !_models.IsInstalled(p) && parts.All(x => x.Name != PackName(p))))
                parts.Add(new(PackName(pack), pack.DownloadSize));
            // The variant label is added to the name only when the model has more than one
            // variant.
            if (!_models.IsInstalled(model, variant))
                parts.Add(new(model.Name + (model.Variants.Count > 1 ? " " + variant.Label : ""), variant.DiskSize));
        }

        if (row.Kind == ModelRowKind.Pair)
        {
            Add(SpeechCatalog.PhononEnglish, SpeechCatalog.PhononEnglish.DefaultVariant, false);
            Add(SpeechCatalog.PhononMultilingual, SpeechCatalog.PhononMultilingual.DefaultVariant, false);
        }
        else if (row.Model is not null)
            Add(row.Model, row.Variant!, false);

        return parts;
    }

    /// <summary>The name the confirmation uses for a pack's download.</summary>
    private static string PackName(EnginePack pack) => pack.Kind == PackKind.PhononRuntime ? "the Phonon engine" : "the " + pack.Name;

    /// <summary>
    /// Runs Missing again and sums the bytes of the parts it lists.
    /// </summary>
    private long MissingBytes(ModelRowViewModel row) => Missing(row).Sum(p => p.Bytes);

    /// <summary>Starts the downloads; with select, the row is chosen once they succeed.</summary>
    public void DownloadAndSelect(ModelRowViewModel row, bool select)
    {
        // The jobs start before the first Refresh, so that redraw already shows their progress.
        var jobs = StartDownloads(row);
        // Only one pending choice exists. A later call replaces it, and the earlier download then
        // ends with just a "Downloaded" notice.
        if (select) _pending = row;
        Refresh();

        // WhenAll waits for every job, failed or cancelled included. ContinueWith runs off the UI
        // thread, so the result is handled through the dispatcher.
        _ = Task.WhenAll(jobs.Select(j => j.Completion)).ContinueWith(_ => _dispatcher.TryEnqueue(() =>
        {
            // The first failing job decides the outcome; a cancellation fails quietly, without a
            // notice.
            var failed = jobs.FirstOrDefault(j => !j.Succeeded);
            if (failed is not null)
            {
                if (!failed.Cancelled) Notify("Download failed", failed.Error ?? "The download stopped.", InfoBarSeverity.Error);
                // Cleared only if no other row has become pending since this download started.
                if (ReferenceEquals(_pending, row)) _pending = null;
            }
            else if (ReferenceEquals(_pending, row))
            {
                _pending = null;
                // If the queue started during the download, the choice is not switched; the user
                // is told to pick again.
                if (_main.IsRunning)
                    Notify("Downloaded", row.Name + " is ready. Pick it again once the queue has finished.", InfoBarSeverity.Success);
                else
                {
                    Apply(row);
                    Notify("Ready", "Now using " + _speech.Describe(S, false) + ".", InfoBarSeverity.Success);
                }
            }
            else
                Notify("Downloaded", row.Name + " is ready.", InfoBarSeverity.Success);

            // A final redraw picks up the finished jobs and any settings change.
            Refresh();
        }));
    }

    private List<DownloadJob> StartDownloads(ModelRowViewModel row)
    {
        // The pair always downloads both default variants without the GPU packs.
        if (row.Kind == ModelRowKind.Pair)
            return
            [
                _models.Download(SpeechCatalog.PhononEnglish, SpeechCatalog.PhononEnglish.DefaultVariant, false),
                _models.Download(SpeechCatalog.PhononMultilingual, SpeechCatalog.PhononMultilingual.DefaultVariant, false),
            ];

        // GPU packs are requested only for a Phonon model with its switch on.
        var gpu = row.UseGpu && row.Model!.Family == SpeechFamily.Phonon;
        return [_models.Download(row.Model!, row.Variant!, gpu)];
    }

    public void DownloadCurrentChoice()
    {
        // Finds the row for the saved choice. A remote choice, or one no row matches, leaves row
        // null and nothing downloads.
        var row = S.SpeechModel == SpeechCatalog.PairId
            ? PairRow
            : AllRows.FirstOrDefault(r => r.Model?.Id == S.SpeechModel &&
                r.Variant?.Id == S.SpeechVariants.GetValueOrDefault(r.Model.Id, r.Model.DefaultVariant.Id));
        // select is false because the settings already name this choice.
        if (row is not null && Missing(row).Count > 0) DownloadAndSelect(row, false);
    }

    public void Cancel(ModelRowViewModel row)
    {
        if (row.Kind == ModelRowKind.Pair)
        {
            // Cancelling the pair stops both of its model jobs.
            _models.Cancel(ModelManager.ModelKey(SpeechCatalog.PhononEnglish, SpeechCatalog.PhononEnglish.DefaultVariant));
            _models.Cancel(ModelManager.ModelKey(SpeechCatalog.PhononMultilingual, SpeechCatalog.PhononMultilingual.DefaultVariant));
        }
        else if (row.Model is not null)
            _models.Cancel(ModelManager.ModelKey(row.Model, row.Variant!));

        // Clearing the pending choice keeps a later completion from applying it.
        if (ReferenceEquals(_pending, row)) _pending = null;
    }

    /// <summary>A decoder row's own Cancel.</summary>
    public void CancelEngine(EngineRowViewModel engine) => _models.Cancel(ModelManager.PackKey(engine.Pack));

    public void DownloadEngine(EngineRowViewModel engine)
    {
        // The pack download is only started here; its completion reaches the page through the
        // manager's Changed event.
        _models.DownloadPack(engine.Pack);
        Refresh();
    }

    private void Apply(ModelRowViewModel row)
    {
        // The pair and the remote are stored under fixed catalogue ids; a model row stores its
        // model id.
        S.SpeechModel = row.Kind switch
        {
            ModelRowKind.Pair => SpeechCatalog.PairId,
            ModelRowKind.Remote => SpeechCatalog.RemoteId,
            _ => row.Model!.Id,
        };
        // The variant is stored per model, so each model keeps its own size choice.
        if (row.Model is not null)
            S.SpeechVariants[row.Model.Id] = row.Variant!.Id;
        // The choice is persisted, logged, and then redrawn.
        _settings.Save();

        Log.Info("Speech model: " + _speech.Describe(S, false));
        Refresh();
    }

    internal void OnVariantChanged(ModelRowViewModel row, int previous)
    {
        if (row.Model is null) return;

        // A row that is not the active model, or a variant already installed, has its choice
        // stored at once. For the active model with a variant not yet downloaded, the stored
        // choice stays as it is, so the running setup keeps working.
        var isActive = S.SpeechModel == row.Model.Id;
        if (!isActive || _models.IsInstalled(row.Model, row.Variant!))
        {
            // Browsing another size does not affect the active model or its downloads: remember the choice instead.
            S.SpeechVariants[row.Model.Id] = row.Variant!.Id;
            _settings.Save();
        }

        // The flag is true exactly in that last case, so the page can offer the download. The
        // previous index lets it step the picker back.
        VariantChangedOnActiveRow?.Invoke(row, isActive && !_models.IsInstalled(row.Model, row.Variant!), previous);
        Refresh();
    }

    /// <summary>The page asks back through the same guard as the button; the control steps back meanwhile.</summary>
    public event Action<ModelRowViewModel, bool, int>? VariantChangedOnActiveRow;

    internal void OnGpuChanged(ModelRowViewModel row, bool value)
    {
        // The GPU mode cannot change while the queue runs. The Refresh pulls the switch back to
        // the stored mode through SetGpuSilently.
        if (_main.IsRunning)
        {
            Notify("The queue is running", "Change the device once the queue has finished.", InfoBarSeverity.Warning);
            Refresh();
            return;
        }

        // The pair and every Phonon model share one runtime setting.
        if (row.Kind == ModelRowKind.Pair || row.Model?.Family == SpeechFamily.Phonon)
            S.PhononRuntime = value ? PhononRuntimeMode.Docker : PhononRuntimeMode.Local;

        _settings.Save();
        Refresh();
    }

    public string? DeleteBlocked(ModelRowViewModel row)
    {
        // Returns null when deletion may go ahead, otherwise the message to show.
        if (_main.IsRunning) return "The queue is running. Nothing can be deleted until it finishes.";
        // In use means some pass of the current plan runs this exact model id and variant id.
        var inUse = SpeechService.Plan(S).Passes
            .Any(p => p.Model?.Id == row.Model?.Id && p.Variant?.Id == row.Variant?.Id);
        return inUse ? row.Name + " is in use. Pick another model first, then delete this one." : null;
    }

    /// <summary>
    /// Rows without a model report 0 bytes.
    /// </summary>
    public long SizeOnDisk(ModelRowViewModel row) =>
        row.Model is null ? 0 : _models.InstalledSize(row.Model, row.Variant);

    /// <summary>Delete a model; returns a pack no model uses any more, if one can be reclaimed too.</summary>
    public EnginePack? Delete(ModelRowViewModel row)
    {
        // Expects a model row. DeleteBlocked is not checked here.
        var removedModel = row.Model!;
        _models.Delete(removedModel, row.Variant!);
        // Redraws right after the delete, before looking for packs that have become unused.
        Refresh();

        // The Phonon runtime is not offered while an external server stands in for it.
        foreach (var pack in _models.PacksFor(removedModel, true)
                                    .Where(_models.IsInstalled))
        {
            // Both the normal and the GPU packs are checked. The runtime is skipped while an
            // external server stands in for it.
            if (pack.Kind == PackKind.PhononRuntime && _models.ExternalFermion is not null) continue;
            // Returns the first installed pack no model uses any more; DeleteEngine removes it
            // only if the caller calls it.
            if (_models.ModelsUsing(pack).Count == 0) return pack;
        }
        return null;
    }

    public string? DeleteEngineBlocked(EngineRowViewModel engine)
    {
        if (_main.IsRunning) return "The queue is running. Nothing can be deleted until it finishes.";
        var plan = SpeechService.Plan(S);
        // The engine counts as used when any pass of the current plan needs the pack, with that
        // pass's own GPU flag.
        var used = plan.Passes.Any(p => p.Model is { } m && _models.PacksFor(m, p.UseGpu).Any(pack => pack.Id == engine.Pack.Id));
        return used ? "The " + engine.Name + " is used by the speech model you picked. Pick another model first." : null;
    }

    /// <summary>This engine's bytes on disk.</summary>
    public long EngineSize(EngineRowViewModel engine) => _models.InstalledSize(engine.Pack);

    public void DeleteEngine(EnginePack pack)
    {
        _models.Delete(pack);
        // The engine row stays in the list; Refresh shows it as not installed.
        Refresh();
    }

    /// <summary>Detects the hardware again, saves it and redraws.</summary>
    public async Task RedetectAsync()
    {
        // Detection runs on a worker thread; the result is saved and then overrides the manager's
        // own answer.
        var next = await Task.Run(HardwareDetector.Detect);
        S.Hardware = next;
        _settings.Save();
        // The engine list is rebuilt because the decoder offered depends on the hardware; the
        // sections keep their subtitles.
        BuildEngines();
        Refresh();
        Notify("Hardware checked", next.Summary, InfoBarSeverity.Informational);
    }

    public void OpenFolder()
    {
        try
        {
            // The models folder is created first, then SpeechPaths.Root is opened in the Windows
            // file explorer; any failure is only logged.
            Directory.CreateDirectory(SpeechPaths.Models);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{SpeechPaths.Root}\"")
            { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warn("Could not open the models folder: " + ex.Message);
        }
    }

    public RemoteSpec RemoteSpec => SpeechService.Remote(S);

    /// <summary>Saves a remote and optionally selects it; an empty URL leaves whatever else is running untouched.</summary>
    public void SaveRemote(string url, string model, string? apiKey, int maxUploadMb, bool select)
    {
        // The URL and model name are trimmed; an empty URL leaves the current choice as it is.
        S.RemoteUrl = url.Trim();
        S.RemoteModel = model.Trim();
        // A negative upload limit is stored as 0.
        S.RemoteMaxUploadMb = Math.Max(0, maxUploadMb);
        // null leaves the stored key alone.
        if (apiKey is not null)
            S.RemoteApiKeyProtected = RemoteTranscriber.Protect(apiKey);
        // The remote is selected only when asked and a URL remains after trimming.
        if (select && S.RemoteUrl.Length > 0) S.SpeechModel = SpeechCatalog.RemoteId;
        _settings.Save();
        Refresh();
    }

    /// <summary>
    /// Asks the model manager directly each time, not the last disk scan.
    /// </summary>
    public bool PairInstalled => Missing(PairRow).Count == 0;
    public long PairMissingBytes => MissingBytes(PairRow);
    public bool IsQueueRunning => _main.IsRunning;

    /// <summary>
    /// Replaces any notice already open.
    /// </summary>
    public void Notify(string title, string message, InfoBarSeverity severity)
    {
        NoticeTitle = title;
        NoticeMessage = message;
        NoticeSeverity = severity;
        IsNoticeOpen = true;
    }

    public static string Size(long bytes)
    {
        // Uses decimal units with one decimal for GB and none below. For example, 1,500,000,000
        // gives "1.5 GB", 2,400,000 gives "2 MB", and 999 gives "999 bytes".
        return bytes >= 1_000_000_000
            ? $"{bytes / 1e9:0.0} GB"
            : bytes >= 1_000_000
                ? $"{bytes / 1e6:0} MB"
                : bytes >= 1_000
                    ? $"{bytes / 1e3:0} KB"
                    : $"{bytes} bytes";
    }

    /// <summary>Everything one disk scan answers about the speech downloads.</summary>
    private sealed record DiskState(
        IReadOnlySet<string> InstalledModels,
        IReadOnlySet<string> InstalledPacks,
        IReadOnlyDictionary<string, long> PackSizes,
        bool DockerFound,
        string? ExternalFermion,
        string PairDevice);

    /// <summary>One thing a pick would still have to download.</summary>
    private sealed record MissingPart(string Name, long Bytes);
}
