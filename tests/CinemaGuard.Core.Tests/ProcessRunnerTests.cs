/*
 * Runs /bin/sh scripts through ProcessRunner and checks lines streamed to callbacks and collected
 * in the result, environment variables, exit codes, cancellation that ends a whole process tree,
 * and a program that does not exist. IsRunning reads /proc, so these tests need Linux.
 */
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Tools;
using Xunit;

namespace CinemaGuard.Core.Tests;

public class ProcessRunnerTests
{
    private readonly ProcessRunner _runner = new();

    /// <summary>
    /// xUnit builds the class once per test, so each test first sets up logging in a fresh
    /// temporary folder.
    /// </summary>
    public ProcessRunnerTests() => Log.Init(TestMedia.TempFolder());

    [Fact]
    public async Task RunsAProgramStreamingItsLinesWithTheEnvironmentApplied()
    {
        var outLines = new List<string>();
        var errLines = new List<string>();
        var spec = new ProcessSpec("/bin/sh", ["-c", "echo one; echo \"$CG_RUNNER_TEST\"; echo oops >&2; exit 3"])
        {
            Environment = new Dictionary<string, string> { ["CG_RUNNER_TEST"] = "two words" },
        };

        // Each callback gets a line without its newline, while StdOut and StdErr keep the full
        // text; the value with a space arrives whole because the script quotes it.
        var result = await _runner.RunAsync(spec, outLines.Add, errLines.Add);

        Assert.Equal(["one", "two words"], outLines);
        Assert.Equal(["oops"], errLines);
        Assert.Equal("one\ntwo words\n", result.StdOut);
        Assert.Equal("oops\n", result.StdErr);
        Assert.Equal(3, result.ExitCode);
        Assert.False(result.Success);
        Assert.False(result.Cancelled);
    }

    [Fact]
    public async Task CancelKillsTheWholeTreeAndReportsCancelled()
    {
        using var cancel = new CancellationTokenSource();
        var child = 0;
        var started = DateTime.UtcNow;
        // The shell's child prints its id; without the tree kill it would hold the output open for 60 s.
        var result = await _runner.RunAsync(new ProcessSpec("/bin/sh", ["-c", "sleep 60 & echo $!; wait"]),
            line => { child = int.Parse(line); cancel.Cancel(); }, cancellationToken: cancel.Token);

        Assert.True(result.Cancelled);
        Assert.False(result.Success);
        // Well under the 60 s sleep: the run returned on cancel without waiting for the sleeping
        // child.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(20));
        Assert.NotEqual(0, child);
        // The orphaned child is reaped shortly after it dies.
        for (var i = 0; i < 50 && IsRunning(child); i++) await Task.Delay(100);
        Assert.False(IsRunning(child));
    }

    [Fact]
    public async Task AProgramThatDoesNotExistFailsWithoutThrowing()
    {
        // The path is inside a fresh temporary folder, so no program exists there.
        var result = await _runner.RunAsync(new ProcessSpec(Path.Combine(TestMedia.TempFolder(), "no-such-program"), ["-version"]));

        Assert.NotEqual(0, result.ExitCode);
        Assert.False(result.Success);
        Assert.Equal(string.Empty, result.StdOut);
        Assert.Equal(string.Empty, result.StdErr);
    }

    private static bool IsRunning(int pid)
    {
        // A dead child not yet reaped shows as a zombie ("Z") until its new parent collects it.
        try { return !File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1].StartsWith('Z'); }
        catch (IOException) { return false; }
    }
}
