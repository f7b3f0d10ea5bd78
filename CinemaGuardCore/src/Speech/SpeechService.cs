/*
 * Decides from the app settings which speech backend transcribes a wav file, and runs it. Plan
 * turns settings into one or two passes: a remote server, Phonon models, or another local model.
 * Problem checks whether a pass can run. TranscribeAsync sends remote passes to RemoteTranscriber,
 * Phonon passes to PhononService, and every other model to an EngineHostClient fed by
 * BuildHostRequest. That client is created on first use and kept in a field, and BeginSession and
 * EndSession reset PhononService's Docker check around a run.
 */
using System.Diagnostics;
using System.IO;
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Tools;

namespace CinemaGuard.Core.Speech;

/// <summary>
/// Runs speech models over one audio file, keeping a persistent helper so the model loads once.
/// </summary>
public sealed class SpeechService
{
    private readonly ModelManager models;
    private readonly PhononService phonon;
    private readonly ToolLocator locator;
    /// <summary>
    /// Null until the first transcription that reaches the engine host. EndSession calls Stop on it
    /// but does not clear the field, so later calls reuse the same client object.
    /// </summary>
    private EngineHostClient host;

    public SpeechService(ModelManager models, PhononService phonon, ToolLocator locator)
    {
        this.models = models;
        this.phonon = phonon;
        this.locator = locator;
    }

    public ModelManager Models => models;

    /// <summary>What will run, for display.</summary>
    public static SpeechPlan Plan(AppSettings settings)
    {
        // A remote pass has no model or variant, so code that reads a pass must check Remote
        // before touching Model.
        if (settings.SpeechModel == SpeechCatalog.RemoteId)
            return new SpeechPlan([new SpeechPass(null, null, false, Remote(settings))]);

        var legacyPair = settings.SpeechModel == SpeechCatalog.PairId;
        // The pair id and any id the catalog cannot find both fall back to two passes, Phonon
        // English then Phonon multilingual, so an unknown setting still yields a runnable plan.
        if (legacyPair || SpeechCatalog.Find(settings.SpeechModel) is null)
            return new SpeechPlan([
                Pass(SpeechCatalog.PhononEnglish, settings),
                Pass(SpeechCatalog.PhononMultilingual, settings),
            ]);
        return new SpeechPlan([Pass(SpeechCatalog.Find(settings.SpeechModel), settings)]);
    }

    public static SpeechPass Pass(SpeechModelInfo model, AppSettings settings)
    {
        // GetValueOrDefault passes null to Variant when no variant is saved for this model id.
        var variant = model.Variant(settings.SpeechVariants.GetValueOrDefault(model.Id));
        // This only records that a GPU is wanted. Whether Docker is actually available is checked
        // later, in DeviceName, Problem and UsesDockerGpu.
        var gpu = model.Family == SpeechFamily.Phonon && settings.PhononRuntime != PhononRuntimeMode.Local;
        return new SpeechPass(model, variant, gpu, null);
    }

    /// <summary>
    /// The stored key goes through RemoteTranscriber.Unprotect here, and the Phonon hotwords
    /// setting is reused as the server's hotwords.
    /// </summary>
    public static RemoteSpec Remote(AppSettings settings) => new(
        settings.RemoteUrl,
        settings.RemoteModel,
        RemoteTranscriber.Unprotect(settings.RemoteApiKeyProtected),
        settings.RemoteMaxUploadMb,
        settings.PhononHotwords);

    /// <summary>One line for Settings and the result: what transcribes the audio.</summary>
    public string Describe(AppSettings settings, bool shortForm = false)
    {
        if (settings.SpeechModel == SpeechCatalog.RemoteId)
            return string.IsNullOrWhiteSpace(settings.RemoteUrl)
                ? "Your server (not set up)"
                : "Server · " + HostOf(settings.RemoteUrl);

        var plan = Plan(settings);
        // A non-null Multilingual marks the two-pass plan, which gets the pair label. The device
        // shown is always taken from the primary pass.
        var label = plan.Multilingual is not null
            ? shortForm ? "Phonon 2.5 pair" : "Phonon 2.5 English + Phonon 2.5"
            : plan.Primary.Model.Name;
        return label + " · " + DeviceName(plan.Primary, settings);
    }

    public string DeviceName(SpeechPass pass, AppSettings settings)
    {
        if (pass.Remote is not null) return "server";
        return pass.Model.Family switch
        {
            SpeechFamily.Phonon => pass.UseGpu && locator.ResolveDocker(settings) is not null ? "GPU (Docker)" : "CPU",
            SpeechFamily.Whisper => HardwareInfo.WhisperRuntimeName(ActiveWhisperRuntime(settings)),
            _ => "CPU",
        };
    }

    private WhisperRuntime ActiveWhisperRuntime(AppSettings settings)
    {
        // A hardware profile in settings overrides the one ModelManager detected.
        var hardware = settings.Hardware ?? models.Hardware;
        var pack = EnginePacks.WhisperFor(hardware);
        // This must stay in step with the runtime choice in BuildHostRequest, or the displayed
        // device will differ from what actually runs.
        if (pack is not null && models.IsInstalled(pack)) return EnginePacks.RuntimeOf(pack);
        if (!hardware.Avx2) return WhisperRuntime.CpuNoAvx;
        return WhisperRuntime.Cpu;
    }

    /// <summary>Whether a Docker session is wired up by anything in the plan.</summary>
    public bool UsesDockerGpu(AppSettings settings)
    {
        // The early exit happens only when HasNvidia is exactly false. Otherwise the result is
        // true if any Phonon pass wants the GPU.
        if ((settings.Hardware ?? models.Hardware).HasNvidia is false) return false;
        return Plan(settings).Passes.Any(pass => pass.Model?.Family == SpeechFamily.Phonon && pass.UseGpu);
    }

    /// <summary>Why a pass can't run, or null when it can.</summary>
    public string? Problem(SpeechPass pass, AppSettings settings)
    {
        if (pass.Remote is { } remote)
            return string.IsNullOrWhiteSpace(remote.Url)
                ? "No server address is set. Open Models and set up Your own server."
                : null;

        var model = pass.Model;
        var variant = pass.Variant;
        if (model.Family == SpeechFamily.Phonon)
        {
            // Either route is enough: an installed model with a resolvable launcher, or a GPU pass
            // with Docker found.
            var local = models.IsInstalled(model, variant) && PhononLauncher.Resolve(models) is not null;
            var gpu = pass.UseGpu && locator.ResolveDocker(settings) is not null;
            return local || gpu ? null : $"{model.Name} isn't downloaded. Open Models to download it.";
        }
        return models.IsInstalled(model, variant) ? null : $"{model.Name} isn't downloaded. Open Models to download it.";
    }

    public async Task<SpeechOutcome> TranscribeAsync(
        SpeechPass pass, string wavPath, AppSettings settings, Action<string>? status, CancellationToken cancellationToken,
        Action<double>? progress = null)
    {
        var problem = Problem(pass, settings);
        // Every kind of pass reports an unrunnable state as a PhononException carrying the Problem
        // text.
        if (problem is not null) throw new PhononException(problem);

        if (pass.Remote is { } remote)
            return new SpeechOutcome(
                await RemoteTranscriber.TranscribeAsync(remote, wavPath, status, cancellationToken),
                "server");

        var model = pass.Model;
        var variant = pass.Variant;

        if (model.Family == SpeechFamily.Phonon)
        {
            // A null runner is passed when the model variant isn't installed locally.
            var runner = models.IsInstalled(model, variant) ? PhononLauncher.Resolve(models) : null;
            var runtime = settings;
            // A pass that doesn't want the GPU runs on a cloned copy of settings forced to Local,
            // so the caller's settings object is never changed.
            if (!pass.UseGpu && settings.PhononRuntime != PhononRuntimeMode.Local)
            {
                runtime = settings.Clone();
                runtime.PhononRuntime = PhononRuntimeMode.Local;
            }
            var outcome = await phonon.TranscribeAsync(
                wavPath, model.Phonon.Alias, runtime, runner, status, cancellationToken);
            // The note is forwarded only when PhononService reports that it used its fallback.
            return new SpeechOutcome(outcome.Result, outcome.RunnerName, outcome.FallbackUsed ? outcome.Note : null);
        }

        var request = BuildHostRequest(model, variant, wavPath, settings);
        host ??= new EngineHostClient(null, null);
        var timer = Stopwatch.StartNew();
        // A progress callback, when given, takes every value. Otherwise the value is formatted as
        // a whole percent into status, so 42.6 becomes "43%".
        var result = await host.TranscribeAsync(request, value =>
        {
            if (progress is not null) progress(value);
            else status?.Invoke($"{value:0}%");
        }, line => Log.Info(model.Name + ": " + line), cancellationToken);
        Log.Info($"{model.Name} ({variant.Label}, {request.Runtime}) took {timer.Elapsed.TotalSeconds:0.0} s.");
        return new SpeechOutcome(result, model.Name + " · " + request.Runtime);
    }

    public HostRequest BuildHostRequest(
        SpeechModelInfo model, ModelVariant variant, string wavPath, AppSettings settings)
    {
        var hardware = settings.Hardware ?? models.Hardware;
        // Uses half the logical cores, clamped to 1 through 32. For example, 12 cores give 6, 1
        // core gives 0 and is raised to 1, and 128 cores give 32. It falls back to
        // Environment.ProcessorCount when LogicalCores is zero or negative.
        var threads = Math.Clamp(hardware.LogicalCores > 0 ? hardware.LogicalCores / 2 : Environment.ProcessorCount / 2, 1, 32);

        if (model.Family == SpeechFamily.Whisper)
        {
            var pack = EnginePacks.WhisperFor(hardware);
            var packInstalled = pack is not null && models.IsInstalled(pack);
            // An installed engine pack for this hardware wins. Otherwise the CPU build is used, in
            // its no-AVX form when AVX2 is missing.
            var runtime = packInstalled ? EnginePacks.RuntimeOf(pack!) : hardware.Avx2 ? WhisperRuntime.Cpu : WhisperRuntime.CpuNoAvx;
            // The model path is the variant's first file. English-only variants force "en", and
            // others use "auto". Hotwords become a prompt with trailing periods replaced by
            // exactly one, so "names..." becomes "names.".
            return new HostRequest
            {
                Engine = "whisper",
                Model = Path.Combine(SpeechPaths.ModelFolder(model, variant), variant.Files[0].RelativePath),
                Runtime = runtime switch
                {
                    WhisperRuntime.Cuda13 => "cuda13",
                    WhisperRuntime.Cuda12 => "cuda12",
                    WhisperRuntime.Vulkan => "vulkan",
                    WhisperRuntime.CpuNoAvx => "cpu-noavx",
                    _ => "cpu",
                },
                RuntimeFolder = packInstalled ? pack!.Folder : null,
                Wav = wavPath,
                Language = variant.EnglishOnly ? "en" : "auto",
                Prompt = string.IsNullOrWhiteSpace(settings.PhononHotwords) ? null : settings.PhononHotwords.Trim().TrimEnd('.') + ".",
                HeadsPreset = HeadsPreset(model, variant),
                Threads = threads,
            };
        }

        // Only families other than Whisper and Phonon reach this point. They run on the parakeet
        // engine on CPU, using the model folder rather than a file, with no language, prompt or
        // heads preset.
        return new HostRequest
        {
            Engine = "parakeet",
            Model = SpeechPaths.ModelFolder(model, variant),
            Runtime = "cpu",
            RuntimeFolder = null,
            Wav = wavPath,
            Threads = threads,
        };
    }

    /// <summary>
    /// whisper.cpp's preset for its built-in alignment heads; "None" for models without one.
    /// </summary>
    public static string HeadsPreset(SpeechModelInfo model, ModelVariant variant) => model.Id switch
    {
        "whisper-tiny" => variant.EnglishOnly ? "TinyEn" : "Tiny",
        "whisper-base" => variant.EnglishOnly ? "BaseEn" : "Base",
        "whisper-small" => variant.EnglishOnly ? "SmallEn" : "Small",
        "whisper-medium" => variant.EnglishOnly ? "MediumEn" : "Medium",
        "whisper-large-v1" => "LargeV1",
        "whisper-large-v2" => "LargeV2",
        "whisper-large-v3" => "LargeV3",
        "whisper-large-v3-turbo" => "LargeV3Turbo",
        _ => "None",
    };

    public void BeginSession()
    {
        phonon.ResetDockerCheck();
    }

    public void EndSession()
    {
        host?.Stop();
        phonon.ResetDockerCheck();
    }

    private static string HostOf(string url)
    {
        try
        {
            // A scheme is prepended when missing so that Uri can parse a bare host and port. If
            // parsing still fails, the raw string is shown.
            return new Uri(url.Contains("://") ? url : "http://" + url).Host;
        }
        catch (UriFormatException)
        {
            return url;
        }
    }
}
