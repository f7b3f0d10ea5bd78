/*
 * Finds external tools by an ordered search of configured paths, app-owned folders and PATH,
 * rejecting anything under the old install folder, and checks them by running them through the
 * injected process runner. For FFmpeg it tries candidates until one reports 7.1 or newer, caching
 * answers per file timestamp. CheckAsync starts every tool check concurrently, except that the
 * FFprobe check waits for the chosen FFmpeg so both can come from one folder. It reports each
 * status as it finishes and folds them into a snapshot that also decides the effective Phonon
 * runtime mode.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Speech;
using static CinemaGuard.Core.Speech.EnginePacks;

namespace CinemaGuard.Core.Tools;

public sealed partial class ToolLocator
{
    /// <summary>
    /// Executes every probe command this class issues: FFmpeg grading, tool version checks and the
    /// docker queries.
    /// </summary>
    private IProcessRunner _runner;
    /// <summary>
    /// Holds only results that produced a version, so a binary that failed to run is probed again
    /// next time.
    /// </summary>
    private readonly ConcurrentDictionary<string, FfmpegChoice> _ffmpegChecks = new();

    public ToolLocator(IProcessRunner runner)
    {
        _runner = runner;
    }

    /// <summary>Where the Subloader installer puts itself by default; checked first,
    /// before any PATH entry that might be a stale copy.</summary>
    public static string DefaultSubloaderPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Subloader", "subloader-cli.exe");

    /// <summary>The standard Docker Desktop install location.</summary>
    public static string DefaultDockerDesktopPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Docker", "Docker", "Docker Desktop.exe");

    /// <summary>Paths inside the old "Cinema Guard (Old)" install folder are never used.</summary>
    private static bool RejectOldAppPath(string? path) =>
        path is not null && path.Contains("Cinema Guard (Old)", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike FindSupportedFfmpegAsync this runs nothing and returns the first existing file,
    /// whatever its version.
    /// </summary>
    public string? ResolveFfmpeg(AppSettings settings) =>
        // Explicit setting wins; then our own tools download; then PATH; then beside ffprobe.
        Resolve(settings.FfmpegPath, "ffmpeg.exe")
        ?? FindLocalFfmpeg()
        ?? FindOnPath("ffmpeg")
        ?? FindBesideFfprobe();

    /// <summary>Where we'd expect Cinema Guard to have put its own FFmpeg. Preferred
    /// over PATH.</summary>
    private static string? FindLocalFfmpeg()
    {
        // Installed app first, then a sibling folder next to the running process.
        if (File.Exists(ToolDownloader.FfmpegPath))
            return ToolDownloader.FfmpegPath;

        // Consulted only when the downloader's path has no file.
        var beside = Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg", "ffmpeg.exe");
        return File.Exists(beside) ? beside : null;
    }

    /// <summary>
    /// Finds an FFmpeg 7.1+ binary. Explicit setting first, then our own folder,
    /// then every copy on PATH and next to FFprobe.
    /// </summary>
    public async Task<FfmpegChoice> FindSupportedFfmpegAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        // A configured path that resolves is the sole candidate; an unset or unresolvable setting
        // falls back to the local copy, every ffmpeg on PATH, then every ffmpeg beside an ffprobe
        // on PATH.
        var configured = Resolve(settings.FfmpegPath, "ffmpeg.exe");
        IEnumerable<string?> candidates = configured is not null
            ? [configured]
            : [
                FindLocalFfmpeg(),
                .. FindAllOnPath("ffmpeg"),
                .. FindAllOnPath("ffprobe").Select(BesideProbe),
            ];

        FfmpegChoice? first = null;
        // Nulls are dropped and duplicates removed case-insensitively while keeping first-seen
        // order, so a folder reached twice is run once.
        foreach (var candidate in candidates.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var choice = await CheckFfmpegAsync(candidate, cancellationToken);
            if (choice.Problem is null)
                return choice;
            // The first failing candidate is kept, so when none qualifies the caller sees why the
            // highest-priority copy was rejected.
            first ??= choice;
        }

        // An empty candidate list gives no path, no version and "Not found".
        return first ?? new FfmpegChoice(null, null, "Not found");
    }

    /// <summary>
    /// Runs "-hide_banner -version" and grades the output; a cache hit for the same path and write
    /// time skips the process.
    /// </summary>
    private async Task<FfmpegChoice> CheckFfmpegAsync(string path, CancellationToken cancellationToken)
    {
        // The file can be replaced; a new timestamp means a new answer.
        var key = $"{path}|{File.GetLastWriteTimeUtc(path).Ticks}";
        if (_ffmpegChecks.TryGetValue(key, out var cached))
            return cached;

        var result = await _runner.RunAsync(new ProcessSpec(path, ["-hide_banner", "-version"]), cancellationToken: cancellationToken);
        // Checked after the run so a cancelled probe is neither graded nor cached.
        cancellationToken.ThrowIfCancellationRequested();
        // Stderr is used only when stdout is empty; both empty is reported as "Found but did not
        // run".
        var output = result.StdOut.Length > 0 ? result.StdOut : result.StdErr;

        string? version = null;
        string? problem;
        if (string.IsNullOrWhiteSpace(output))
            problem = "Found but did not run";
        else
            (version, problem) = ReadFfmpegVersion(output);

        var choice = new FfmpegChoice(path, version, problem);
        // A process that could not start says nothing about this build; try again.
        if (version is not null)
            _ffmpegChecks[key] = choice;
        return choice;
    }

    /// <summary>
    /// Grades the first non-blank line: a numeric release tag decides first, then a libavutil
    /// major.minor anywhere in the output, otherwise the version is unknown and reported as a
    /// problem; Problem is null only for 7.1 or newer.
    /// </summary>
    public static (string? Version, string? Problem) ReadFfmpegVersion(string output)
    {
        var firstLine = output.Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim() ?? string.Empty;
        var name = FfmpegNameRegex().Match(firstLine);
        // Display name is the token after "ffmpeg version", or the whole first line when that
        // prefix is missing.
        var full = name.Success ? name.Groups[1].Value : firstLine;

        // Release builds: "ffmpeg version 7.1" or "ffmpeg version n7.1.1".
        var release = FfmpegReleaseRegex().Match(firstLine);
        if (release.Success)
        {
            var value = release.Groups[1].Value;
            // The regex guarantees at least two numeric parts, so numbers[1] exists; "n7.0.2"
            // gives [7,0,2] and is too old, "7.1" gives [7,1] and passes.
            var numbers = value.Split('.').Select(int.Parse).ToArray();
            var tooOld = numbers[0] < 7 || (numbers[0] == 7 && numbers[1] < 1);
            return (value, tooOld ? $"FFmpeg {value} is too old: 7.1 or newer is required" : null);
        }

        // Builds without a release tag: judge the libavutil build id ("libavutil  59. 39.100").
        var build = LibavutilRegex().Match(output);
        if (build.Success)
        {
            // A libavutil older than 59.39 is taken as an FFmpeg older than 7.1.
            var major = int.Parse(build.Groups[1].Value);
            var minor = int.Parse(build.Groups[2].Value);
            // "59. 39.100" passes, while "59.  8.100" fails because 8 < 39.
            var tooOld = major < 59 || (major == 59 && minor < 39);
            return (full, tooOld ? $"FFmpeg {full} is older than 7.1, which is required" : null);
        }

        // full is empty only when the output had no non-blank line, so Version is null then.
        return (full.Length > 0 ? full : null, "Cannot tell which FFmpeg version this is: 7.1 or newer is required");
    }

    [GeneratedRegex(@"^ffmpeg version (\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex FfmpegNameRegex();
    /// <summary>
    /// The optional "n" accepts tags such as n7.1.1 and stays outside the capture.
    /// </summary>
    [GeneratedRegex(@"^ffmpeg version n?([0-9]+\.[0-9]+(?:\.[0-9]+)*)", RegexOptions.IgnoreCase)]
    private static partial Regex FfmpegReleaseRegex();
    /// <summary>
    /// Multiline lets ^ match each line, since this pattern searches the whole output while the
    /// other two see only the first line.
    /// </summary>
    [GeneratedRegex(@"^\s*libavutil\s+([0-9]+)\.\s*([0-9]+)\.", RegexOptions.Multiline)]
    private static partial Regex LibavutilRegex();

    /// <summary>
    /// Uses the path-only FFmpeg search to place FFprobe.
    /// </summary>
    public string? ResolveFfprobe(AppSettings settings) => ResolveFfprobe(settings, ResolveFfmpeg(settings));

    public string? ResolveFfprobe(AppSettings settings, string? ffmpeg)
    {
        var configured = Resolve(settings.FfprobePath, "ffprobe.exe");
        if (configured is not null)
            return configured;

        // FFprobe from the same folder as the FFmpeg we found is preferred,
        // so both come from the same build.
        if (ffmpeg is not null)
        {
            // A bare "ffmpeg.exe" has an empty directory, so this checks "ffprobe.exe" relative to
            // the current directory.
            var beside = Path.Combine(Path.GetDirectoryName(ffmpeg) ?? string.Empty, "ffprobe.exe");
            if (File.Exists(beside) && !RejectOldAppPath(beside))
                return beside;
        }

        // Reached with a configured FFmpeg whose folder has no ffprobe, so the PATH copy may come
        // from another build.
        return FindOnPath("ffprobe");
    }

    /// <summary>
    /// Only the first ffprobe on PATH is used here, unlike the candidate list that tries every one.
    /// </summary>
    private static string? FindBesideFfprobe() => BesideProbe(FindOnPath("ffprobe"));

    private static string? BesideProbe(string? probe)
    {
        if (probe is null)
            return null;
        // The probe already passed the old-folder check in FindAllOnPath, and this ffmpeg shares
        // its folder.
        var ffmpeg = Path.Combine(Path.GetDirectoryName(probe) ?? string.Empty, "ffmpeg.exe");
        return File.Exists(ffmpeg) ? ffmpeg : null;
    }

    public string? ResolveDocker(AppSettings settings) => Resolve(settings.DockerPath, "docker.exe") ?? FindOnPath("docker");

    /// <summary>
    /// Only the setting is consulted; fermion is never looked up on PATH.
    /// </summary>
    public string? ResolveFermion(AppSettings settings) => Resolve(settings.LocalFermionPath, "fermion.exe");

    public string? ResolveSubloader(AppSettings settings) =>
        Resolve(settings.SubloaderPath, "subloader-cli.exe")
        // The installer's default location is checked before PATH, where an
        // older copy may still be sitting.
        ?? (File.Exists(DefaultSubloaderPath) ? DefaultSubloaderPath : null)
        ?? FindOnPath("subloader-cli");

    /// <summary>
    /// An existing file is returned whatever its name; fileName is used only when the setting is a
    /// folder, e.g. ' "C:\Tools" ' is trimmed to C:\Tools and yields C:\Tools\ffmpeg.exe if
    /// present.
    /// </summary>
    public string? Resolve(string? configured, string fileName)
    {
        if (string.IsNullOrWhiteSpace(configured))
            return null;

        var path = configured.Trim().Trim('"');
        // An existing file under the old install folder yields null instead of falling through to
        // the folder check.
        if (File.Exists(path))
            return RejectOldAppPath(path) ? null : path;
        if (Directory.Exists(path))
        {
            var candidate = Path.Combine(path, fileName);
            if (File.Exists(candidate) && !RejectOldAppPath(candidate))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// First hit in PATH order, with extensions tried in PATHEXT order inside each directory.
    /// </summary>
    public static string? FindOnPath(string fileName) => FindAllOnPath(fileName).FirstOrDefault();

    /// <summary>Every copy on PATH, in PATH order, for each PATHEXT extension.</summary>
    public static IEnumerable<string> FindAllOnPath(string fileName)
    {
        // Lazy iterator: the environment is read when enumeration starts, and FindOnPath stops at
        // the first hit.
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Without PATHEXT, .EXE, .CMD and .BAT are tried.
        var extensions = (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT")
            .Split(';', StringSplitOptions.RemoveEmptyEntries);

        foreach (var directory in path.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            foreach (var extension in extensions)
            {
                // "ffmpeg" with .EXE becomes "ffmpeg.exe"; a name already ending in that extension
                // is not extended again.
                var candidate = Path.Combine(directory, fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? fileName : fileName + extension.ToLowerInvariant());
                if (File.Exists(candidate) && !RejectOldAppPath(candidate))
                    yield return candidate;
            }
        }
    }

    /// <summary>
    /// Reports each ToolStatus through onTool as its check completes, then returns all five in
    /// CheckedTools order regardless of finish order.
    /// </summary>
    public async Task<ToolSnapshot> CheckAsync(AppSettings settings, IProgress<ToolStatus>? onTool = null, CancellationToken cancellationToken = default)
    {
        // Runs a check on the thread pool, reports the status mapped from its result, and passes
        // the raw result through so Docker's extra flags survive.
        async Task<T> Progress<T>(Func<Task<T>> check, Func<T, ToolStatus> status)
        {
            var result = await Task.Run(check, cancellationToken);
            onTool?.Report(status(result));
            return result;
        }

        // FFmpeg and FFprobe are the app's hard requirements and one is the dependency
        // of the other, so they're checked once and sequentially; everything else can
        // race them.
        var ffmpegChoice = Task.Run(() => FindSupportedFfmpegAsync(settings, cancellationToken), cancellationToken);
        // Marks FFmpeg present whenever any candidate path exists, even one whose Problem says it
        // is too old.
        var ffmpegTask = Progress(async () =>
        {
            var choice = await ffmpegChoice;
            return new ToolStatus("ffmpeg", "FFmpeg", choice.Path is not null, true, choice.Path, choice.Version, choice.Problem);
        }, status => status);
        // Passing the chosen FFmpeg path makes FFprobe from that folder win over PATH.
        var ffprobeTask = Progress(async () =>
        {
            var choice = await ffmpegChoice;
            return await CheckVersionAsync("ffprobe", "FFprobe", ResolveFfprobe(settings, choice.Path), ["-version"], true, cancellationToken);
        }, status => status);
        // Docker's result carries engine and image flags besides its status; only the status is
        // reported.
        var docker = Progress(() => CheckDockerAsync(ResolveDocker(settings), settings, cancellationToken), result => result.Status);
        // A configured fermion executable is version-checked; otherwise readiness is just the
        // presence of the runtime marker and Python files, with no process run.
        var fermionTask = Progress(() =>
            {
                var configured = ResolveFermion(settings);
                if (configured is not null)
                    return CheckVersionAsync("fermion", "Phonon engine (your fermion.exe)", configured, ["--version"], false, cancellationToken);

                var installed = File.Exists(PhononRuntime.MarkerPath) && File.Exists(SpeechPaths.PhononPython);
                return Task.FromResult(new ToolStatus(
                    "fermion",
                    "Phonon engine",
                    installed,
                    false,
                    installed ? SpeechPaths.PhononRuntime : null,
                    installed ? "fermion " + FermionVersion : null,
                    installed ? null : "Not downloaded (Models page)"));
            },
            status => status);
        var subloaderTask = Progress(() => CheckVersionAsync("subloader", "Subloader", ResolveSubloader(settings), ["--version"], false, cancellationToken), status => status);

        var dockerStatus = await docker;
        // The tasks are already running; awaiting in sequence only fixes the list order.
        List<ToolStatus> statuses = new(5);
        statuses.Add(await ffmpegTask);
        statuses.Add(await ffprobeTask);
        statuses.Add(dockerStatus.Status);
        statuses.Add(await fermionTask);
        statuses.Add(await subloaderTask);

        // Docker counts only when the CLI is found and its server answered the version query.
        var dockerReady = dockerStatus.Status.Ready && dockerStatus.EngineReady;
        var imageReady = dockerStatus.ImageReady;
        var fermionReady = statuses.First(t => t.Key == "fermion").Ready;
        // An explicit Docker or Local setting is kept even when that runtime is unavailable; any
        // other value picks Docker when engine and image are both ready, else Local.
        PhononRuntimeMode effective = settings.PhononRuntime switch
        {
            PhononRuntimeMode.Docker => PhononRuntimeMode.Docker,
            PhononRuntimeMode.Local => PhononRuntimeMode.Local,
            _ => dockerReady && imageReady ? PhononRuntimeMode.Docker : PhononRuntimeMode.Local,
        };

        // && binds tighter than ||, so Phonon is available with a ready Docker and image, or with
        // a ready fermion.
        return new ToolSnapshot(
            statuses,
            statuses.First(t => t.Key == "ffmpeg").Ready,
            dockerReady,
            imageReady,
            dockerReady && imageReady || fermionReady,
            effective,
            DateTimeOffset.Now,
            dockerStatus.EngineReady);
    }

    /// <returns>The tool status, whether the Docker engine is running, and whether the Phonon image exists.</returns>
    private async Task<(ToolStatus Status, bool EngineReady, bool ImageReady)> CheckDockerAsync(string? docker, AppSettings settings, CancellationToken cancellationToken)
    {
        // No CLI found: status and both flags are false.
        if (docker is null)
            return (new ToolStatus("docker", "Docker (GPU)", false, false, null, null, "Not found"), false, false);

        // A running engine answers with a non-empty server version; a stopped one fails or prints
        // nothing.
        var version = await _runner.RunAsync(new ProcessSpec(docker, ["version", "--format", "{{.Server.Version}}"]), cancellationToken: cancellationToken);
        var engineReady = version.Success && version.StdOut.Trim().Length > 0;
        var imageReady = false;
        var problem = engineReady ? null : "Docker Desktop is not running";

        if (engineReady)
        {
            // Asked only when the engine answered; inspect succeeds only if the configured image
            // exists locally.
            var image = await _runner.RunAsync(new ProcessSpec(docker, ["image", "inspect", settings.DockerImage, "--format", "{{.Id}}"]), cancellationToken: cancellationToken);
            imageReady = image.Success;
            if (!imageReady)
                problem = "Image not downloaded yet";
        }

        // The status marks Docker present even with the engine down; the snapshot combines it with
        // EngineReady.
        return (new ToolStatus("docker", "Docker (GPU)", true, false, docker, engineReady ? version.StdOut.Trim() : null, problem), engineReady, imageReady);
    }

    /// <summary>
    /// Reports the first dotted number on the first non-blank output line, e.g. "tool 1.4.2 (build
    /// x)" gives "1.4.2"; with no dotted number the whole line is kept.
    /// </summary>
    private async Task<ToolStatus> CheckVersionAsync(string key, string displayName, string? path, string[] arguments, bool required, CancellationToken cancellationToken)
    {
        if (path is null || !File.Exists(path))
            return new ToolStatus(key, displayName, false, required, null, null, "Not found");

        var result = await _runner.RunAsync(new ProcessSpec(path, arguments), cancellationToken: cancellationToken);
        var text = result.StdOut.Length > 0 ? result.StdOut : result.StdErr;
        var firstLine = text.Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim();

        // A nonzero exit still counts as working when it printed something; exit 0 with no output
        // gives a ready status with a null version.
        if (result.ExitCode != 0 && string.IsNullOrEmpty(firstLine))
            return new ToolStatus(key, displayName, true, required, path, null, "Found but did not run");

        var version = VersionRegex().Match(firstLine ?? string.Empty).Value;
        return new ToolStatus(key, displayName, true, required, path, string.IsNullOrEmpty(version) ? firstLine : version, null);
    }

    /// <summary>
    /// Needs at least one dot, so a bare "7" does not match.
    /// </summary>
    [GeneratedRegex(@"[0-9]+(?:\.[0-9]+)+")]
    private static partial Regex VersionRegex();

    /// <summary>
    /// Same keys as CheckAsync, in the order it returns statuses; a configured fermion.exe reports
    /// a longer display name than the one listed here.
    /// </summary>
    public static IReadOnlyList<(string Key, string DisplayName)> CheckedTools { get; } =
    [
        ("ffmpeg", "FFmpeg"),
        ("ffprobe", "FFprobe"),
        ("docker", "Docker (GPU)"),
        ("fermion", "Phonon engine"),
        ("subloader", "Subloader"),
    ];
}
