namespace CinemaGuard.Core.Tools;

/// <summary>
/// How a run ended and everything it printed. The output is never null: a program that could not
/// start, or printed nothing, has empty text.
/// </summary>
public sealed record ProcessResult(int ExitCode, string StdOut, string StdErr, bool Cancelled)
{
    /// <summary>A cancelled run is never a success, whatever code the killed process left.</summary>
    public bool Success => ExitCode == 0 && !Cancelled;
}
