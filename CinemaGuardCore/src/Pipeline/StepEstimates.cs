namespace CinemaGuard.Core.Pipeline;

/// <summary>
/// How long each step of a job is expected to take, in seconds. A step's share of a file's
/// progress is its estimate against the rest of the job's estimates.
/// </summary>
public static class StepEstimates
{
    /// <summary>
    /// Reading the finished file back to check it.
    /// </summary>
    public const double CheckOutput = 3d;

    /// <summary>
    /// Taking out the one track speech is worked out from, at about 250 times its running time,
    /// counting at least a minute of it.
    /// </summary>
    public static double ExtractAudio(double durationSeconds) => CheckOutput + Math.Max(60, durationSeconds) / 250d;

    /// <summary>
    /// Writing the file out, at about 150 MiB a second, plus re-encoding the audio at about 300
    /// times its running time where the audio has to be re-encoded at all.
    /// </summary>
    public static double Encode(long inputBytes, double durationSeconds, bool reencodesAudio) =>
        CheckOutput + inputBytes / (150d * 1024 * 1024) + (reencodesAudio ? Math.Max(60, durationSeconds) / 300d : 0d);
}
