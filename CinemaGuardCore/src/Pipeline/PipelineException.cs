namespace CinemaGuard.Core.Pipeline;

/// <summary>A step of the pipeline failed for a reason the user can read; the message is shown as it is.</summary>
public sealed class PipelineException(string message) : Exception(message);
