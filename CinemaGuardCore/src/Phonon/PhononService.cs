/*
 * Runs one transcription per call, on the GPU through Docker when the settings allow it and a
 * docker executable is found, otherwise on the CPU. The Docker path probes the engine, may launch
 * Docker Desktop and wait for it, checks the image, then runs DockerPhononRunner. Any failure
 * other than cancellation falls through to LocalPhononRunner. Reasons from the probes are kept in
 * _dockerUnavailable, so later calls skip straight to the CPU until ResetDockerCheck clears it.
 * Both runners pass through RunSerialisedAsync, which holds a named semaphore so one transcription
 * at a time runs across processes in the session.
 */
namespace CinemaGuard.Core.Phonon;

using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Tools;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// FallbackUsed is true when the CPU ran after the GPU path failed or was skipped for a remembered
/// reason; Note then holds that reason.
/// </summary>
public sealed record PhononOutcome(PhononResult Result, string RunnerName, bool FallbackUsed, string? Note);

/// <summary>
/// Chooses where Phonon runs: on the graphics processor through Docker
/// where that is allowed and available, otherwise on the CPU.
/// </summary>
public sealed class PhononService
{
	private readonly IProcessRunner _runner;
	private readonly ToolLocator _locator;
	/// <summary>
	/// Read and written without a lock; volatile so each read sees the latest write. Null means
	/// Docker should be tried.
	/// </summary>
	private volatile string? _dockerUnavailable;

	public PhononService(IProcessRunner runner, ToolLocator locator)
	{
		_runner  = runner;
		_locator = locator;
	}

	public void ResetDockerCheck() => _dockerUnavailable = null;

	public async Task<PhononOutcome> TranscribeAsync(string wavPath, string model, AppSettings settings,
		PhononLauncher? local, Action<string>? onLog, CancellationToken cancellationToken)
	{
		string? docker = _locator.ResolveDocker(settings);
		// Every runtime mode except Local permits the GPU path.
		bool gpuAllowed = settings.PhononRuntime != PhononRuntimeMode.Local;

		Exception? dockerError = null;

		// A remembered reason skips all Docker probes but still counts as a fallback in the
		// outcome.
		if (gpuAllowed && docker is not null && _dockerUnavailable is { } known)
		{
			dockerError = new PhononException(known);
			onLog?.Invoke($"GPU unavailable ({known}); using the CPU.");
		}
		else if (gpuAllowed && docker is not null)
		{
			// Set only by the three probe failures below, inside the throw expression, so the
			// value is stored before the catch runs; failures of the container run itself leave it
			// null and are retried on the next call.
			string? unavailable = null;

			try
			{
				if (!await IsEngineReadyAsync(docker, cancellationToken))
				{
					if (!settings.StartDockerDesktop)
						throw new PhononException(unavailable = "Docker Desktop is not running.");

					await StartDockerDesktopAsync(docker, onLog, cancellationToken);

					if (!await IsEngineReadyAsync(docker, cancellationToken))
						throw new PhononException(unavailable = "Docker Desktop did not start in time.");
				}

				if (!await ImageExistsAsync(docker, settings.DockerImage, cancellationToken))
					throw new PhononException(unavailable = "the GPU image is not downloaded yet; press Download image on the Tools page");

				var dockerRunner = new DockerPhononRunner(docker, settings.DockerImage, _runner);
				PhononResult result = await RunSerialisedAsync(dockerRunner, wavPath, model, settings.PhononHotwords,
					onLog, cancellationToken);
				return new PhononOutcome(result, "GPU (Docker)", false, null);
			}
			catch (OperationCanceledException) { throw; }
			catch (Exception ex)
			{
				// If the token was cancelled while a probe failed, cancellation takes precedence
				// over falling back to the CPU.
				cancellationToken.ThrowIfCancellationRequested();

				// Remember why for the rest of this run, so a batch of files
				// does not pay to start Docker Desktop for every one of them.
				if (unavailable is not null)
					_dockerUnavailable = unavailable;

				dockerError = ex;
				Log.Warn($"GPU transcription unavailable, trying the CPU: {ex.Message}");
				onLog?.Invoke($"GPU unavailable ({ex.Message.Trim()}); switching to the CPU.");
			}
		}

		// No local engine: the message depends on whether the GPU path was tried and failed.
		if (local is null)
			throw new PhononException(dockerError is null
				? "The Phonon engine is not downloaded. Open Models and download the model you picked."
				: $"GPU transcription failed ({dockerError.Message}) and Phonon is not downloaded for the CPU. Open Models to download it.");

		var localRunner = new LocalPhononRunner(local, _runner);
		PhononResult cpuResult = await RunSerialisedAsync(localRunner, wavPath, model, settings.PhononHotwords, onLog, cancellationToken);
		return new PhononOutcome(cpuResult, "CPU", dockerError is not null, dockerError?.Message);
	}

	/// <summary>
	/// WaitAny returns 0 when the semaphore is taken, 1 when the token fires, and WaitTimeout after
	/// 45 minutes; on a timeout the run goes ahead without holding the semaphore. The blocking wait
	/// runs inside Task.Run so it holds a pool thread rather than the caller's.
	/// </summary>
	private async static Task<PhononResult> RunSerialisedAsync(IPhononRunner transcriptionRunner, string wavPath, string model, string hotwords,
		Action<string>? onLog, CancellationToken cancellationToken)
	{
		bool acquired = false;

		try
		{
			// Task.Run gets CancellationToken.None so the wait always starts; cancellation reaches
			// it through the token's wait handle.
			int wait = await Task.Run(
				() => WaitHandle.WaitAny([CrossProcessSemaphore, cancellationToken.WaitHandle], TimeSpan.FromMinutes(45)),
				CancellationToken.None);
			acquired = wait == 0;
			if (!acquired && cancellationToken.IsCancellationRequested) throw new OperationCanceledException(cancellationToken);
			if (!acquired) onLog?.Invoke("Another Cinema Guard instance is transcribing; continuing anyway.");
			return await transcriptionRunner.TranscribeAsync(wavPath, model, hotwords, onLog, cancellationToken);
		}
		finally
		{
			// Only a semaphore this call acquired is released, so a run that went ahead after a
			// timeout cannot release another instance's slot.
			if (acquired)
			{
				try { CrossProcessSemaphore.Release(); }
				catch (SemaphoreFullException) { }
			}
		}
	}

	/// <summary>
	/// Created once per process. The Local\ name is shared by processes in the same session; if it
	/// cannot be created, the unnamed fallback serialises only within this process.
	/// </summary>
	private static readonly Semaphore CrossProcessSemaphore = CreateCrossProcessSemaphore();

	private static Semaphore CreateCrossProcessSemaphore()
	{
		try { return new(1, 1, "Local\\CinemaGuard.Phonon"); }
		catch (Exception ex)
		{
			Log.Warn($"Could not create the cross-process Phonon semaphore: {ex.Message}");
			return new(1, 1);
		}
	}

	public async Task<bool> IsEngineReadyAsync(string docker, CancellationToken cancellationToken)
	{
		// The Server.Version template prints the daemon's version only when the engine answers, so
		// a failure or empty output means not ready.
		ProcessResult result = await _runner.RunAsync(
			new ProcessSpec(docker, ["version", "--format", "{{.Server.Version}}"]), null, null, cancellationToken);

		return result.Success && result.StdOut.Trim().Length > 0;
	}

	public async Task<bool> ImageExistsAsync(string docker, string image, CancellationToken cancellationToken)
	{
		// "image inspect" exits non-zero when the image is not present locally.
		ProcessResult result = await _runner.RunAsync(
			new ProcessSpec(docker, ["image", "inspect", image, "--format", "{{.Id}}"]),
			null, null, cancellationToken);

		return result.Success;
	}

	/// <summary>Starts Docker Desktop if its engine is not running, and reports whether it is ready.</summary>
	public async Task<bool> EnsureEngineAsync(string docker, Action<string>? onLog, CancellationToken cancellationToken)
	{
		if (await IsEngineReadyAsync(docker, cancellationToken)) return true;

		await StartDockerDesktopAsync(docker, onLog, cancellationToken);

		return await IsEngineReadyAsync(docker, cancellationToken);
	}

	private async Task StartDockerDesktopAsync(string docker, Action<string>? onLog, CancellationToken cancellationToken)
	{
		// Returns quietly when Docker Desktop is missing or fails to launch; callers re-probe
		// afterwards to learn the outcome.
		string desktop = ToolLocator.DefaultDockerDesktopPath;
		if (!File.Exists(desktop))
		{
			onLog?.Invoke("Docker Desktop could not be found.");
			return;
		}

		onLog?.Invoke("Starting Docker Desktop...");

		try { Process.Start(new ProcessStartInfo(desktop) { UseShellExecute = true }); }
		catch (Exception ex) { Log.Warn($"Could not start Docker Desktop: {ex.Message}"); return; }

		// Polls up to 30 times, 3 seconds apart (about 90 seconds plus probe time), returning as
		// soon as the engine answers; the delay throws if the token is cancelled.
		for (int attempt = 0; attempt < 30; attempt++)
		{
			await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
			if (await IsEngineReadyAsync(docker, cancellationToken)) return;
		}
	}
}
