/*
 * Runs a described process asynchronously, passing stdout and stderr to optional callbacks, with
 * cancellation.
 */
namespace CinemaGuard.Core.Tools;

public interface IProcessRunner
{
    Task<ProcessResult> RunAsync(
        ProcessSpec spec,
        Action<string>? onStandardOutput = null,
        Action<string>? onStandardError = null,
        CancellationToken cancellationToken = default);
}
