/*
 * Builds Phonon's runtime in a sibling ".partial" folder and swaps it into the pack folder only
 * after every step succeeds. The steps are: extract the Python archive, enable site-packages,
 * bootstrap pip, pip-install the pinned torch and fermion-research, confirm the import, then write
 * a version marker. While they run, a background poll turns the partial folder's size into
 * progress; it is stopped in the finally block before the move.
 */
using System.Text.Json;
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Tools;

namespace CinemaGuard.Core.Speech;

/// <summary>
/// Phonon's private CPU stack: the embeddable CPython, pip, then the pinned CPU torch
/// and fermion-research wheels.
/// </summary>
internal static class PhononRuntimeInstaller
{
    public static async Task InstallAsync(EnginePack pack, IProcessRunner runner, DownloadJob job, Action raise)
    {
        // Clears what an interrupted earlier run left behind, so stale files never mix into this
        // install.
        var work = pack.Folder + ".partial";
        ModelManager.TryDeleteDirectory(work, throwOnError: false);
        Directory.CreateDirectory(work);
        var token = job.Token;
        // Sources are read by position: index 0 is the Python archive and index 1 is the pip
        // bootstrap script.
        var python = pack.Sources[0];
        var pip = pack.Sources[1];

        using var poll = new CancellationTokenSource();
        var watcher = Task.Run(async () =>
        {
            while (!poll.IsCancellationRequested)
            {
                try { await Task.Delay(1000, poll.Token); }
                catch (OperationCanceledException) { break; }
                var size = ModelManager.FolderSize(work);
                // Progress is the folder size scaled against DiskSize, capped at 98% and never
                // moving backwards. For example, with Total 1000 and DiskSize 2 GB, a 1 GB folder
                // gives 500, while a 3 GB folder gives min(980, 1500) = 980.
                job.Done = Math.Max(job.Done, Math.Min(job.Total * 98 / 100, size * job.Total / pack.DiskSize));
                raise();
            }
        });
        try
        {
            job.Status = "Downloading Python";
            raise();
            var zip = Path.Combine(SpeechPaths.Engines, "downloads", Path.GetFileName(new Uri(python.Url).LocalPath));
            await Downloader.DownloadAsync(python.Url, zip, python.Size, python.Sha256, null, token);
            var pythonFolder = Path.Combine(work, python.Target);
            Downloader.Extract(zip, python, pythonFolder, token);
            EnableSitePackages(pythonFolder);

            var getPip = Path.Combine(work, pip.Target);
            // Unlike the Python archive, this script is fetched with no expected size or hash.
            await Downloader.DownloadAsync(pip.Url, getPip, 0, null, null, token);
            var interpreter = Path.Combine(pythonFolder, "python.exe");

            job.Status = "Setting up pip";
            raise();
            await RunAsync(runner, interpreter, [getPip, "--no-warn-script-location"], token, "pip");

            job.Status = "Downloading PyTorch (about 250 MB)";
            raise();
            await RunAsync(runner, interpreter, ["-m", "pip", "install", "--no-warn-script-location",
                "torch==" + EnginePacks.TorchVersion, "--index-url", "https://download.pytorch.org/whl/cpu"], token, "PyTorch");

            job.Status = "Downloading the Phonon engine";
            raise();
            await RunAsync(runner, interpreter, ["-m", "pip", "install", "--no-warn-script-location",
                "fermion-research==" + EnginePacks.FermionVersion], token, "the Phonon engine");

            job.Status = "Checking the engine";
            raise();
            // Importing fermion.cli proves the installed packages load before the pack is marked
            // as installed.
            await RunAsync(runner, interpreter, ["-c", "import fermion.cli"], token, "the engine check");

            ModelManager.TryDeleteFile(getPip);
            ModelManager.TryDeleteFile(zip);
            // The marker is written inside the partial folder, so it only appears in the pack
            // folder through the final move.
            await File.WriteAllTextAsync(Path.Combine(work, Path.GetFileName(pack.MarkerPath)),
                JsonSerializer.Serialize(new
                {
                    id = pack.Id,
                    python = EnginePacks.PythonVersion,
                    torch = EnginePacks.TorchVersion,
                    fermion = EnginePacks.FermionVersion,
                    installedAt = DateTimeOffset.Now
                }), token);
        }
        finally
        {
            // The watcher must stop before the move, so it never measures a folder that has been
            // renamed.
            poll.Cancel();
            await watcher;
        }
        // This point is only reached when every step succeeded; on failure the partial folder
        // stays until the next run deletes it. throwOnError makes a locked old folder abort the
        // swap.
        ModelManager.TryDeleteDirectory(pack.Folder, throwOnError: true);
        Directory.Move(work, pack.Folder);
    }

    /// <summary>
    /// The embeddable Python ignores site-packages until ._pth enables it.
    /// </summary>
    private static void EnableSitePackages(string pythonFolder)
    {
        var pth = Directory.EnumerateFiles(pythonFolder, "python3*._pth").FirstOrDefault()
                  ?? throw new DownloadException("The Python download is missing its ._pth file.");
        // Uncomments any "# ... import site" line, so the interpreter processes site-packages.
        var lines = File.ReadAllLines(pth).Select(line =>
            line.TrimStart().StartsWith("#", StringComparison.Ordinal) && line.Contains("import site", StringComparison.Ordinal)
                ? "import site" : line).ToList();
        // The entry is relative to the ._pth file's folder and is only added once.
        if (!lines.Contains("Lib\\site-packages")) lines.Add("Lib\\site-packages");
        File.WriteAllLines(pth, lines);
    }

    private static async Task RunAsync(IProcessRunner runner, string python,
        IReadOnlyList<string> arguments, CancellationToken token, string what)
    {
        var spec = new ProcessSpec(python, arguments)
        {
            Environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["PYTHONNOUSERSITE"] = "1",
                ["PYTHONUTF8"] = "1",
                ["PIP_DISABLE_PIP_VERSION_CHECK"] = "1",
                ["PIP_NO_CACHE_DIR"] = "1",
                ["PIP_NO_INPUT"] = "1",
            }
        };
        var result = await runner.RunAsync(spec, cancellationToken: token);
        // Cancellation surfaces as OperationCanceledException rather than as a setup failure.
        if (result.Cancelled) throw new OperationCanceledException(token);
        if (!result.Success)
        {
            Log.Warn($"Phonon engine setup ({what}) failed:\n{result.StdErr}\n{result.StdOut}");
            // The full output goes to the log, while the message shows only the last line,
            // preferring stderr when it has any text.
            throw new DownloadException("Installing " + what + " failed: "
                                                        + ModelManager.LastLine(result.StdErr.Length > 0 ? result.StdErr : result.StdOut));
        }
    }
}
