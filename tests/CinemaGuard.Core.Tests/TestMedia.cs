using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace CinemaGuard.Core.Tests;

/// <summary>Test media made with ffmpeg (FFmpeg 7.1 first on PATH, as .ci/run sets it) in a temporary folder.</summary>
public static class TestMedia
{
    /// <summary>Settings, logs, work folders and caches (all under LocalApplicationData) go to a temporary folder.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempFolder());

    public static string Ffmpeg => OnPath("ffmpeg");
    public static string Ffprobe => OnPath("ffprobe");

    /// <summary>A program's full path from PATH: ToolLocator does not search PATH on Linux.</summary>
    public static string OnPath(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(folder => Path.Combine(folder, name)).FirstOrDefault(File.Exists)
        ?? throw new InvalidOperationException($"{name} is not on PATH");

    /// <summary>A stand-in under stubs/, found from this file's place in the checkout.</summary>
    public static string Stub(string name, [CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", name));

    /// <summary>A new empty folder under the system's temporary folder.</summary>
    public static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "cg-tests", Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Runs ffmpeg with the given arguments (after -y -loglevel error), fails the test when it fails, and returns its log.</summary>
    public static string Run(params string[] arguments)
    {
        var start = new ProcessStartInfo(Ffmpeg) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { "-y", "-hide_banner", "-loglevel", "error" }.Concat(arguments)) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + error.Result);
        return error.Result;
    }
}
