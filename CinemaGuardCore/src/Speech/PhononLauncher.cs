/*
 * Builds the command line and environment for starting fermion's console entry, either through an
 * external install run directly or through the bundled interpreter with an inline bootstrap.
 * Resolve picks which of the two is available, and Spec then puts that launcher's fixed prefix
 * before the caller's arguments.
 */
using CinemaGuard.Core.Tools;

namespace CinemaGuard.Core.Speech;

/// <summary>
/// Runs fermion's console entry - the app's private interpreter, or a user's own
/// install. Models download to the app's cache folder set through FERMION_CACHE_DIR.
/// </summary>
public sealed class PhononLauncher
{
    private readonly IReadOnlyList<string> _prefix;
    /// <summary>
    /// The bundled interpreter runs this through -c; main's return value becomes the process exit
    /// code through sys.exit.
    /// </summary>
    private const string Bootstrap = "import sys; from fermion.cli import main; sys.exit(main())";

    public PhononLauncher(string fileName, IReadOnlyList<string> prefix)
    {
        this._prefix = prefix;
        this.FileName = fileName;
    }

    public string FileName { get; }

    /// <summary>
    /// An external install takes priority; null means neither it nor a complete bundled runtime
    /// exists, so callers must check for it.
    /// </summary>
    public static PhononLauncher? Resolve(ModelManager models)
    {
        var external = models.ExternalFermion;
        if (external != null) return new PhononLauncher(external, []);
        return models.IsInstalled(EnginePacks.PhononRuntime) && File.Exists(SpeechPaths.PhononPython)
            ? new PhononLauncher(SpeechPaths.PhononPython, ["-c", Bootstrap])
            : null;
    }

    public ProcessSpec Spec(IEnumerable<string> arguments, bool offline)
    {
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["FERMION_CACHE_DIR"] = SpeechPaths.PhononCache,
            ["PYTHONUTF8"] = "1",
            ["PYTHONNOUSERSITE"] = "1",
            ["HF_HUB_DISABLE_TELEMETRY"] = "1",
            ["HF_HUB_DISABLE_SYMLINKS_WARNING"] = "1",
        };
        // Offline mode keeps the Hugging Face hub off the network, so models must already sit in
        // the cache folder.
        if (offline) env["HF_HUB_OFFLINE"] = "1";
        var fullArguments = new List<string>();
        fullArguments.AddRange(this._prefix);
        fullArguments.AddRange(arguments);
        return new ProcessSpec(
            this.FileName,
            fullArguments)
        { Environment = env };
    }
}
