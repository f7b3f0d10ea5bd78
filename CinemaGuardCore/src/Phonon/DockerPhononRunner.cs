/*
 * Runs one transcription in a throwaway container that gets every GPU. The WAV's folder is mounted
 * read-only at /work, the engine cache sits in a named volume that outlives each container, and
 * the container gets a random name so it can be removed by name on cancellation. Output and errors
 * are handled as in the CPU runner, reusing its Tail.
 */
namespace CinemaGuard.Core.Phonon;

using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Tools;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The same Phonon engine, in a container, on the graphics processor.
/// </summary>
public sealed class DockerPhononRunner : IPhononRunner
{
	private readonly string _dockerPath;
	private readonly string _image;
	private readonly IProcessRunner _runner;

	public DockerPhononRunner(string dockerPath, string image, IProcessRunner runner)
	{
		_dockerPath = dockerPath;
		_image      = image;
		_runner     = runner;
	}

	public string Name => "Phonon GPU";

	public async Task<PhononResult> TranscribeAsync(string wavPath, string model, string hotwords,
		Action<string>? onLog, CancellationToken cancellationToken)
	{
		// GetDirectoryName gives null for a root or null path, which ends the run before Docker
		// starts, since there would be nothing to mount.
		string? folder = Path.GetDirectoryName(wavPath)
			?? throw new PhononException("The work folder is missing.");

		// The file is reached through the mount, so "D:\rips\a.wav" becomes "/work/a.wav".
		string containerPath = "/work/" + Path.GetFileName(wavPath);

		// The first twelve hex digits of a new GUID, e.g. "cg-3f9a0c1b7d2e"; KillContainerAsync
		// removes the container by this name.
		string containerName = "cg-" + Guid.NewGuid().ToString("N")[..12];

		var args = new List<string>
		{
			"run", "--rm",
			"--name", containerName,
			"--gpus", "all",
			"-v", "phonon-cache:/home/phonon/.cache",
			"-v", folder + ":/work:ro",
			"--entrypoint", "python3",
			_image, "/opt/phonon/entrypoint.py", "transcribe",
			containerPath,
			"--model", model,
			"--json", "--verbose",
		};

		if (!string.IsNullOrWhiteSpace(hotwords)) { args.Add("--hotwords"); args.Add(hotwords); }

		onLog?.Invoke($"{Name}: {model} via Docker");

		try
		{
			ProcessResult result = await _runner.RunAsync(new ProcessSpec(_dockerPath, args), onLog, null,
				cancellationToken);

			// Cancellation surfaces as OperationCanceledException rather than PhononException, so
			// callers can tell it from a failure.
			if (result.Cancelled) { await KillContainerAsync(containerName); throw new OperationCanceledException(cancellationToken); }

			if (!result.Success)
				throw new PhononException($"Docker/Phonon exited {result.ExitCode}: {LocalPhononRunner.Tail(result.StdErr)}");

			return PhononResult.TryParse(result.StdOut)
				?? throw new PhononException("Phonon printed no JSON.");
		}
		finally
		{
			// Killing the command line does not kill a daemon-owned
			// container, so the cancel button has to tell Docker as well.
			if (cancellationToken.IsCancellationRequested)
				await KillContainerAsync(containerName);
		}
	}

	/// <summary>
	/// Uses CancellationToken.None because the caller's token is already cancelled here, and logs
	/// instead of throwing so cleanup cannot replace the exception already in flight.
	/// </summary>
	private async Task KillContainerAsync(string containerName)
	{
		try { await _runner.RunAsync(new ProcessSpec(_dockerPath, ["rm", "-f", containerName]), null, null, CancellationToken.None); }
		catch (Exception ex) { Log.Warn($"Could not remove the cancelled container {containerName}: {ex.Message}"); }
	}
}
