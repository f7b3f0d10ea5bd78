/*
 * Runs the engine as a local process built by PhononLauncher, passing the model and WAV path as
 * positional arguments with JSON and verbose output requested. The process result becomes a
 * PhononResult, a PhononException carrying the tail of stderr, or an OperationCanceledException on
 * cancel. Tail is also used by the Docker runner.
 */
namespace CinemaGuard.Core.Phonon;

using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Tools;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Phonon running on the PC's own processor, driven through its launcher.
/// </summary>
public sealed class LocalPhononRunner : IPhononRunner
{
	private readonly PhononLauncher _launcher;
	private readonly IProcessRunner _runner;

	public LocalPhononRunner(PhononLauncher launcher, IProcessRunner runner)
	{
		_launcher = launcher;
		_runner   = runner;
	}

	public string Name => "Phonon CPU";

	public async Task<PhononResult> TranscribeAsync(string wavPath, string model, string hotwords,
		Action<string>? onLog, CancellationToken cancellationToken)
	{
		var args = new List<string> { "transcribe", model, wavPath, "--json", "--verbose" };

		// Hotwords are sent only when they contain non-whitespace text.
		if (!string.IsNullOrWhiteSpace(hotwords)) { args.Add("--hotwords"); args.Add(hotwords); }

		onLog?.Invoke($"{Name}: {model} on {Path.GetFileName(wavPath)}");

		ProcessResult result = await _runner.RunAsync(_launcher.Spec(args, true), onLog, null, cancellationToken);
		if (result.Cancelled) throw new OperationCanceledException(cancellationToken);

		if (!result.Success)
			throw new PhononException($"Phonon exited {result.ExitCode}: {Tail(result.StdErr)}");

		return PhononResult.TryParse(result.StdOut)
			?? throw new PhononException("Phonon printed no JSON.");
	}

	/// <summary>
	/// Trims the text and keeps only its last 600 characters behind "...", so 1,000 trimmed
	/// characters give "..." plus the final 600. Blank or null text gives "(no output)".
	/// </summary>
	internal static string Tail(string? text, int length = 600) =>
		string.IsNullOrWhiteSpace(text) ? "(no output)" : text.Trim().Length > length ? "..." + text.Trim()[^length..] : text.Trim();
}
