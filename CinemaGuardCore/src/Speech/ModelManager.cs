using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Tools;

namespace CinemaGuard.Core.Speech;

/// <summary>Downloads and manages the speech models and the runtimes that are too big to ship inside the app.</summary>
/// <remarks>
/// The work is shared by jobs keyed by model+variant, so leaving or reopening the dialog can't start
/// the same download twice. Engine archives are unpacked into a staging folder first and moved into
/// place when complete, so an interrupted install never looks installed.
/// </remarks>
public sealed class ModelManager
{
    private readonly SettingsService _settings;
    private readonly IProcessRunner _runner;
    private readonly object _gate = new();
    private readonly Dictionary<string, DownloadJob> _jobs = new(StringComparer.Ordinal);

    // Phonon downloads a whole model tree with its own downloader, which doesn't survive running
    // for two models at once, so only one Phonon model download runs at a time.
    private readonly SemaphoreSlim _phononLock = new(1, 1);

    public ModelManager(SettingsService settings, IProcessRunner runner)
    {
        _settings = settings;
        _runner = runner;
    }

    /// <summary>Raised after progress or completion so an open dialog can repaint. May fire off the UI thread.</summary>
    public event Action? Changed;

    public static string ModelKey(SpeechModelInfo model, ModelVariant variant) => "model:" + model.Id + "/" + variant.Id;

    public static string PackKey(EnginePack pack) => "pack:" + pack.Id;

    private AppSettings S => _settings.Current;

    /// <summary>
    /// When no hardware profile has been stored, this falls back to AVX2 plus the current core
    /// count.
    /// </summary>
    public HardwareInfo Hardware => S.Hardware ?? new HardwareInfo { Avx2 = true, LogicalCores = Environment.ProcessorCount };

    public bool IsInstalled(SpeechModelInfo model, ModelVariant variant)
    {
        if (model.Phonon is { } phonon)
        {
            var folder = SpeechPaths.PhononModelFolder(phonon);
            // Any two files count as installed. Take(2) avoids listing the whole folder.
            return Directory.Exists(folder) && Directory.EnumerateFiles(folder).Take(2).Count() == 2;
        }

        var root = SpeechPaths.ModelFolder(model, variant);
        return variant.Files.All(file =>
        {
            var path = Path.Combine(root, file.RelativePath);
            // A catalogue size of zero or less means only the file's existence is checked.
            return File.Exists(path) && (file.Size <= 0 || new FileInfo(path).Length == file.Size);
        });
    }

    public bool IsInstalled(EnginePack pack)
    {
        // When the user has their own fermion, that one is used, so the pack counts as installed
        // and nobody is prompted to download a second copy.
        if (pack.Kind == PackKind.PhononRuntime && ExternalFermion is not null)
            return true;

        return File.Exists(pack.MarkerPath);
    }

    /// <summary>The user's own fermion, if one is configured and exists.</summary>
    public string? ExternalFermion =>
        string.IsNullOrWhiteSpace(S.LocalFermionPath) || !File.Exists(S.LocalFermionPath)
            ? null
            : S.LocalFermionPath;

    public DownloadJob? Job(string key)
    {
        lock (_gate)
            return _jobs.TryGetValue(key, out var job) && !job.IsFinished ? job : null;
    }

    /// <summary>The most recent job for a key, finished or not, so a card can show how it ended.</summary>
    public DownloadJob? LastJob(string key)
    {
        lock (_gate)
            return _jobs.GetValueOrDefault(key);
    }

    public bool IsBusy { get { lock (_gate) return _jobs.Values.Any(job => !job.IsFinished); } }

    /// <summary>Packs a model needs, in install order.</summary>
    public IReadOnlyList<EnginePack> PacksFor(SpeechModelInfo model, bool useGpu)
    {
        var packs = new List<EnginePack>();
        switch (model.Family)
        {
            case SpeechFamily.Phonon:
                packs.Add(EnginePacks.PhononRuntime);
                break;
            case SpeechFamily.Whisper:
                if (EnginePacks.WhisperFor(Hardware) is { } whisper)
                    packs.Add(whisper);
                break;
        }

        return packs;
    }

    /// <summary>Bytes that still have to come down for this variant to be ready to transcribe.</summary>
    public long MissingBytes(SpeechModelInfo model, ModelVariant variant, bool useGpu)
    {
        long bytes = 0;
        foreach (var pack in PacksFor(model, useGpu).Where(p => !IsInstalled(p)))
            bytes += pack.DownloadSize;

        if (!IsInstalled(model, variant))
            bytes += variant.DiskSize;

        return bytes;
    }

    /// <summary>Starts (or rejoins) everything a model needs: engine pieces first, then the model itself.</summary>
    public DownloadJob Download(SpeechModelInfo model, ModelVariant variant, bool useGpu)
    {
        var key = ModelKey(model, variant);
        // The packs are worked out outside the lock. A pack that finishes installing in between is
        // still handed to StartPackLocked, which joins it or starts a fresh job for it.
        var packs = PacksFor(model, useGpu).Where(p => !IsInstalled(p)).ToList();

        lock (_gate)
        {
            if (_jobs.TryGetValue(key, out var existing) && !existing.IsFinished)
                return existing;

            // Total is clamped to at least 1, so Percent never divides by zero even when nothing
            // is missing. MissingBytes is read here, before any pack job starts, so pack bytes
            // already installed are left out of the total.
            var job = new DownloadJob(key, model.Name, Math.Max(1, MissingBytes(model, variant, useGpu)));
            _jobs[key] = job;

            // Engine packs are shared between models, so each one gets its own job and any download
            // already running for one is joined rather than started again. The model job then waits
            // on them and goes on to fetch the model itself, skipping a phase if it was already local.
            var packJobs = packs.Select(StartPackLocked).ToList();

            // The job is stored in _jobs before its task starts, and both happen under _gate. A
            // second Download for the same key therefore finds and returns this job instead of
            // starting another one.
            job.Completion = Task.Run(() => RunModelJobAsync(job, model, variant, packJobs));
            return job;
        }
    }

    /// <summary>Installs an engine pack on its own, for the downloads dialog and for bundled builds.</summary>
    public DownloadJob DownloadPack(EnginePack pack)
    {
        lock (_gate)
            return StartPackLocked(pack);
    }

    private DownloadJob StartPackLocked(EnginePack pack)
    {
        var key = PackKey(pack);
        if (_jobs.TryGetValue(key, out var existing) && !existing.IsFinished)
            return existing;

        var job = new DownloadJob(key, pack.Name, pack.DownloadSize);
        _jobs[key] = job;
        job.Completion = Task.Run(() => RunPackJobAsync(job, pack));
        return job;
    }

    public void Cancel(string key)
    {
        lock (_gate)
        {
            if (_jobs.TryGetValue(key, out var job))
                job.Cancel();
        }
    }

    private async Task RunModelJobAsync(DownloadJob job, SpeechModelInfo model, ModelVariant variant, List<DownloadJob> packJobs)
    {
        try
        {
            // Engine pieces go first and are installed the same way everywhere, even where Phonon
            // has its own downloader: the pinned versions aren't necessarily the ones Phonon picks up.
            long packBytes = 0;
            foreach (var packJob in packJobs)
            {
                // Phonon packs get one fixed status line whatever their title says.
                job.Status = packJob.Title.StartsWith("Phonon", StringComparison.Ordinal)
                    ? "Downloading the Phonon engine"
                    : "Downloading the " + packJob.Title;
                Raise();
                while (!packJob.Completion.IsCompleted)
                {
                    job.Done = packBytes + packJob.Done;
                    Raise();
                    // Cancelling the model job cancels only the delay, which WhenAny absorbs, and
                    // the throw on the next line then ends the loop. The pack job itself keeps
                    // running, because it has its own token.
                    await Task.WhenAny(packJob.Completion, Task.Delay(500, job.Token));
                    job.Token.ThrowIfCancellationRequested();
                }

                // A pack that failed passes its own error on. A pack that has no error but did not
                // succeed was cancelled, so that message is used instead.
                if (!packJob.Succeeded)
                    throw new DownloadException(packJob.Error ?? $"The {packJob.Title} download was cancelled.");
                // The pack's full Total is added rather than its last Done, so the next phase
                // starts at the pack's whole share of the job total.
                packBytes += packJob.Total;
            }

            job.Done = packBytes;
            if (!IsInstalled(model, variant))
            {
                if (model.Phonon is { } phonon)
                    await DownloadPhononModelAsync(job, phonon, packBytes);
                else
                    await DownloadFilesAsync(job, model, variant, packBytes);
            }

            job.Done = job.Total;
            job.Status = "Downloaded";
            Log.Info($"Downloaded {model.Name} ({variant.Label}).");
        }
        catch (OperationCanceledException)
        {
            job.Cancelled = true;
            job.Status = "Cancelled";
        }
        catch (Exception ex)
        {
            job.Error = ex.Message;
            job.Status = "Failed";
            Log.Error($"Download of {model.Name} failed", ex);
        }
        finally
        {
            job.IsFinished = true;
            InvalidateDiskUsage();
            Raise();
        }
    }

    private async Task DownloadFilesAsync(DownloadJob job, SpeechModelInfo model, ModelVariant variant, long offset)
    {
        var folder = SpeechPaths.ModelFolder(model, variant);
        long baseline = offset;
        foreach (var file in variant.Files)
        {
            job.Status = "Downloading " + model.Name;
            var target = Path.Combine(folder, file.RelativePath);
            long start = baseline;
            await Downloader.DownloadAsync(file.Url, target, file.Size, file.Sha256, bytes =>
            {
                job.Done = start + bytes;
                Raise();
            }, job.Token);
            // The offset grows by the larger of the catalogue size and the size on disk. A file
            // listed with size 0 still moves progress forward by its real length, which can push
            // Done past Total.
            baseline = start + Math.Max(file.Size, new FileInfo(target).Length);
        }
    }

    /// <summary>Downloads a Phonon model into its cache, reporting progress by watching the folder grow.</summary>
    private async Task DownloadPhononModelAsync(DownloadJob job, PhononSpec phonon, long offset)
    {
        job.Status = "Waiting for the other model to finish";
        // Done only moves forward here, keeping the progress the pack phase already reported.
        job.Done = Math.Max(job.Done, offset);
        job.IsIndeterminate = true;
        Raise();
        // If the wait is cancelled, the exception comes before the try, so Release is never called
        // for a lock that was never taken.
        await _phononLock.WaitAsync(job.Token);
        try
        {
            job.Status = "Downloading the model";
            Raise();
            var launcher = PhononLauncher.Resolve(this) ?? throw new DownloadException("The Phonon engine is not installed.");
            long before = FolderSize(SpeechPaths.PhononCache);
            // The expected size is at least 1, so the 99% cap stays a usable figure even when the
            // model adds nothing to the total.
            long expected = Math.Max(1, job.Total - offset);

            // Phonon runs its transcription only after the download, so progress has to be read from
            // the cache. It counts a little high while still writing, so it's capped just short of done.
            using var poll = new CancellationTokenSource();
            var watcher = Task.Run(async () =>
            {
                while (!poll.IsCancellationRequested)
                {
                    try { await Task.Delay(250, poll.Token); }
                    catch (OperationCanceledException) { break; }

                    long grown = Math.Max(0, FolderSize(SpeechPaths.PhononCache) - before);
                    // Progress is capped at 99% of the expected bytes; with expected = 1000 the
                    // cap is 990. The Max means the bar never moves backwards when the cache
                    // shrinks while files are renamed.
                    job.Done = Math.Max(job.Done, offset + Math.Min(expected * 99 / 100, grown));
                    Raise();
                }
            });

            var result = await _runner.RunAsync(
                    launcher.Spec(["transcribe", phonon.Alias, "--download-only"], offline: false),
                    cancellationToken: job.Token);
            // The watcher is stopped and awaited before the result is inspected, so it can't write
            // to Done after this method has thrown or returned.
            poll.Cancel();
            await watcher;

            if (result.Cancelled)
                throw new OperationCanceledException(job.Token);
            if (!result.Success)
                throw new DownloadException($"Phonon could not download {phonon.Alias}: {LastLine(result.StdErr)}");

            // The staging folders are pruned only after a successful run. A failed or cancelled
            // run leaves them where they are.
            PrunePhononStaging(phonon);
        }
        finally
        {
            _phononLock.Release();
        }
    }

    /// <summary>
    /// Removes what Phonon stages around its own cache: the repository folders, the .lock files
    /// beside them and the shared blob stores.
    /// </summary>
    private static void PrunePhononStaging(PhononSpec phonon)
    {
        // Phonon renders a repository id's "--" as "__" in its folder names.
        var staging = phonon.CacheFolder.Replace("__", "--");
        string[] leftovers =
        [
            Path.Combine(SpeechPaths.PhononCache, "models--" + staging),
            Path.Combine(SpeechPaths.PhononCache, ".locks", "models--" + staging),
            Path.Combine(SpeechPaths.PhononCache, "blobs"),
            Path.Combine(SpeechPaths.PhononCache, ".xet")
        ];
        foreach (var leftover in leftovers)
            TryDeleteDirectory(leftover);
    }

    public static string DownloadsFolder => Path.Combine(SpeechPaths.Engines, "downloads");

    /// <summary>
    /// Deletes archives left behind by installs that didn't get as far as cleaning up after themselves,
    /// which is how a build grew to several gigabytes.
    /// </summary>
    public void SweepDownloads(TimeSpan maxAge)
    {
        // While any job runs, its archive may still be downloading or unpacking in this folder, so
        // nothing is swept.
        if (IsBusy)
            return;

        var folder = DownloadsFolder;
        if (!Directory.Exists(folder))
            return;

        var cutoff = DateTime.UtcNow - maxAge;
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            try
            {
                var info = new FileInfo(file);
                // Files written at or after the cutoff are kept. With TimeSpan.Zero the cutoff is
                // the current time, so every file already there goes.
                if (info.LastWriteTimeUtc >= cutoff)
                    continue;
                info.Delete();
                Log.Info("Removed the leftover download " + info.Name + ".");
            }
            catch (Exception ex)
            {
                Log.Warn("Could not delete the leftover download " + Path.GetFileName(file) + ": " + ex.Message);
            }
        }
    }

    private async Task RunPackJobAsync(DownloadJob job, EnginePack pack)
    {
        try
        {
            switch (pack.Kind)
            {
                case PackKind.PhononRuntime:
                    await PhononRuntimeInstaller.InstallAsync(pack, _runner, job, Raise);
                    break;
                default:
                    await InstallArchivePackAsync(job, pack);
                    break;
            }

            job.Done = job.Total;
            job.Status = "Installed";
            Log.Info($"Installed {pack.Name} ({pack.Description}).");
        }
        catch (OperationCanceledException)
        {
            job.Cancelled = true;
            job.Status = "Cancelled";
        }
        catch (Exception ex)
        {
            job.Error = ex.Message;
            job.Status = "Failed";
            Log.Error($"Install of {pack.Name} failed", ex);
        }
        finally
        {
            job.IsFinished = true;
            InvalidateDiskUsage();
            Raise();
            if (job.Succeeded)
                SweepDownloads(TimeSpan.Zero);
        }
    }

    private async Task InstallArchivePackAsync(DownloadJob job, EnginePack pack)
    {
        var downloads = Path.Combine(SpeechPaths.Engines, "downloads");
        var staging = pack.Folder + ".partial";
        // A staging folder left over from an interrupted install is wiped first, so files from
        // that run never mix with this one.
        TryDeleteDirectory(staging);
        Directory.CreateDirectory(staging);

        long offset = 0;
        // Archives are kept until the whole pack is ready: CPU and GPU builds of an engine ship
        // the same filenames, and ggml-org/whisper.cpp puts sources and binaries in one archive.
        var archives = new List<string>();
        foreach (var source in pack.Sources)
        {
            job.Token.ThrowIfCancellationRequested();
            long start = offset;

            var target = Path.Combine(staging, source.Target);

            if (TryCopyFromInstalledPacks(pack, source, target))
            {
                // A copied source counts its catalogue size, so progress stays in step with the
                // Total, which includes it.
                offset += source.Size;
                job.Done = offset;
                Raise();
                continue;
            }

            var name = Path.GetFileName(new Uri(source.Url).LocalPath);
            var archive = Path.Combine(downloads, name);

            job.Status = "Downloading " + name;
            Raise();
            await Downloader.DownloadAsync(source.Url, archive, source.Size, source.Sha256, bytes =>
            {
                job.Done = start + bytes;
                Raise();
            }, job.Token);

            job.Status = "Unpacking " + name;
            Raise();
            int installed = await Task.Run(() => Downloader.Extract(archive, source, target, job.Token), job.Token);
            // An archive that yielded no matching files fails the install, so no marker is written
            // and the pack never looks installed.
            if (installed == 0)
                throw new DownloadException($"{name} did not contain the expected files.");

            archives.Add(archive);
            offset = start + source.Size;
        }

        // The marker is written inside the staging folder and only goes live with the move below.
        // IsInstalled checks nothing but this marker, so a partial install can't pass.
        await File.WriteAllTextAsync(Path.Combine(staging, Path.GetFileName(pack.MarkerPath)),
            JsonSerializer.Serialize(new { pack = pack.Id, installed = DateTimeOffset.Now }), job.Token);

        // Directory.Move needs the destination not to exist, so any earlier copy of the pack is
        // removed first.
        TryDeleteDirectory(pack.Folder);
        var parent = Path.GetDirectoryName(pack.Folder)!;
        Directory.CreateDirectory(parent);
        Directory.Move(staging, pack.Folder);

        // An archive that another running pack job also lists is kept for that job.
        foreach (var archive in archives.Where(a => !SharedByRunningJob(a, job.Key)))
            TryDeleteFile(archive);
    }

    /// <summary>
    /// Whether another installed pack already has the files wanted, in which case they are
    /// copied from there instead of being downloaded.
    /// </summary>
    private bool TryCopyFromInstalledPacks(EnginePack pack, PackSource source, string target)
    {
        // A source without named files can't be matched against another pack, so it is always
        // downloaded.
        if (source.Names is not { Count: > 0 } names)
            return false;

        // The pack itself and the Phonon runtime are never used as copy sources. Only installed
        // packs that hold every named file qualify.
        foreach (var other in EnginePacks.All.Where(p => p.Id != pack.Id && p.Kind != PackKind.PhononRuntime && IsInstalled(p)))
        {
            var candidates = names.Select(n => Path.Combine(other.Folder, n)).ToList();
            if (!candidates.All(File.Exists))
                continue;

            Directory.CreateDirectory(target);
            foreach (var candidate in candidates)
                File.Copy(candidate, Path.Combine(target, Path.GetFileName(candidate)), overwrite: true);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Whether another pack installed at the same time needs this archive. Only needed for as long as
    /// its installer runs, since after that the shared file has already been given to the second pack.
    /// </summary>
    private bool SharedByRunningJob(string archive, string exceptKey)
    {
        var name = Path.GetFileName(archive);
        lock (_gate)
        {
            return _jobs.Values
                .Where(j => !j.IsFinished && j.Key != exceptKey && j.Key.StartsWith("pack:", StringComparison.Ordinal))
                .Select<DownloadJob, EnginePack?>(j => EnginePacks.Find(j.Key[5..]))
                .Any(p => p is not null && p.Sources.Any(s => s.Url.EndsWith("/" + name, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public void Delete(SpeechModelInfo model, ModelVariant variant)
    {
        // Job returns only unfinished jobs, so a finished or failed job does not block the delete.
        if (Job(ModelKey(model, variant)) is not null)
            throw new InvalidOperationException("Cancel the download first.");

        if (model.Phonon is { } phonon)
        {
            // Only the one model's cache folder goes; shared metadata (config, tokenizer,
            // preprocessor) stays in place.
            TryDeleteDirectory(Path.Combine(SpeechPaths.PhononCache, "speech", phonon.CacheFolder), throwOnError: true);
            PrunePhononStaging(phonon);
        }
        else if (model.Family == SpeechFamily.Parakeet)
        {
            // A Parakeet model is its whole weight folder; the shared parent goes too once it is empty.
            TryDeleteDirectory(SpeechPaths.ModelFolder(model, variant), throwOnError: true);
            var shared = Path.Combine(SpeechPaths.ParakeetModels, model.Id);
            // The shared parent is removed only once it is empty, so other variants of the same
            // model keep their folders.
            if (Directory.Exists(shared) && !Directory.EnumerateFileSystemEntries(shared).Any())
                TryDeleteDirectory(shared);
        }
        else
        {
            foreach (var file in variant.Files)
            {
                var path = Path.Combine(SpeechPaths.ModelFolder(model, variant), file.RelativePath);
                if (File.Exists(path))
                    File.Delete(path);
                TryDeleteFile(path + ".part");
            }
        }

        Log.Info($"Deleted {model.Name} ({variant.Label}).");
        InvalidateDiskUsage();
        Raise();
    }

    public void Delete(EnginePack pack)
    {
        if (Job(PackKey(pack)) is not null)
            throw new InvalidOperationException("Cancel the download first.");

        TryDeleteDirectory(pack.Folder, throwOnError: true);
        TryDeleteDirectory(pack.Folder + ".partial");
        Log.Info($"Deleted {pack.Name} ({pack.Description}).");
        InvalidateDiskUsage();
        Raise();
    }

    /// <summary>Installed models that would stop working if the pack were removed, shown before deleting it.</summary>
    public IReadOnlyList<SpeechModelInfo> ModelsUsing(EnginePack pack) => SpeechCatalog.Models
        .Where(m => m.Variants.Any(v => IsInstalled(m, v)))
        .Where(m => pack.Kind switch
        {
            PackKind.PhononRuntime => m.Family == SpeechFamily.Phonon,
            PackKind.WhisperGpu => m.Family == SpeechFamily.Whisper,
            _ => m.Family == SpeechFamily.Parakeet
        })
        .ToList();

    public long InstalledSize(SpeechModelInfo model, ModelVariant variant)
    {
        // Measured rather than trusted from the catalogue.
        if (model.Phonon is { } phonon)
            return FolderSize(Path.Combine(SpeechPaths.PhononCache, "speech", phonon.CacheFolder));
        if (model.Family == SpeechFamily.Parakeet)
            return FolderSize(SpeechPaths.ModelFolder(model, variant));
        return variant.Files.Sum(f =>
        {
            var path = Path.Combine(SpeechPaths.ModelFolder(model, variant), f.RelativePath);
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        });
    }

    private readonly ConcurrentDictionary<string, long> _packSizes = new(StringComparer.Ordinal);
    private long? _diskUsage;

    /// <summary>
    /// The cached size stays until InvalidateDiskUsage runs, which happens after each job and each
    /// delete.
    /// </summary>
    public long InstalledSize(EnginePack pack) => _packSizes.GetOrAdd(pack.Id, _ => FolderSize(pack.Folder));

    /// <summary>Total space used by speech models and engines, shown where someone would look for it.</summary>
    public long DiskUsage()
    {
        if (_diskUsage is { } cached)
            return cached;

        var total = FolderSize(SpeechPaths.Models) + FolderSize(SpeechPaths.Engines);
        _diskUsage = total;
        return total;
    }

    private void InvalidateDiskUsage()
    {
        _diskUsage = null;
        _packSizes.Clear();
    }

    public static long FolderSize(string folder)
    {
        try
        {
            if (!Directory.Exists(folder))
                return 0;
            var root = new DirectoryInfo(folder);
            return root.EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .Sum(f => f.Length);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private void Raise()
    {
        // A throwing listener is logged and ignored, so a repaint error can't turn a download into
        // a failure.
        try { Changed?.Invoke(); }
        catch (Exception ex) { Log.Warn("Model listener failed: " + ex.Message); }
    }

    internal static string LastLine(string text)
    {
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Trimmed empty lines are dropped, so output ending in a newline still gives its last real
        // line.
        return lines.Length > 0 ? lines[^1] : "(no output)";
    }

    internal static void TryDeleteDirectory(string path, bool throwOnError = false)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (Exception ex) when (!throwOnError)
        {
            Log.Warn("Could not delete " + path + ": " + ex.Message);
        }
        catch (Exception ex)
        {
            throw new IOException($"Could not delete {Path.GetFileName(path)}: {ex.Message} Close anything using it and try again.", ex);
        }
    }

    internal static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            Log.Warn("Could not delete " + path + ": " + ex.Message);
        }
    }
}

/// <summary>A download or install that outlives the window it was started from.</summary>
public sealed class DownloadJob
{
    private readonly CancellationTokenSource _cancellation = new();

    internal DownloadJob(string key, string title, long total)
    {
        Key = key;
        Title = title;
        Total = Math.Max(1, total);
    }

    public string Key { get; }
    public string Title { get; }

    public long Total { get; internal set; }
    public long Done { get; internal set; }
    public string Status { get; internal set; } = "Waiting";
    public string? Error { get; internal set; }
    public bool IsFinished { get; internal set; }
    /// <summary>
    /// A finished job with no error that was not cancelled counts as succeeded.
    /// </summary>
    public bool Succeeded => IsFinished && Error is null && !Cancelled;
    public bool Cancelled { get; internal set; }
    public bool IsIndeterminate { get; internal set; }

    /// <summary>
    /// Done can run ahead of Total, for example through the real file lengths in DownloadFilesAsync
    /// or the sizes of copied sources, so the result is clamped to the range 0 to 100.
    /// </summary>
    public double Percent => Math.Clamp(Done * 100.0 / Total, 0, 100);

    /// <summary>Finishes when the job does, including when it is cancelled or fails.</summary>
    public Task Completion { get; internal set; } = Task.CompletedTask;

    internal CancellationToken Token => _cancellation.Token;

    public void Cancel() => _cancellation.Cancel();
}
