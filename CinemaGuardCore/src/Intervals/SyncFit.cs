namespace CinemaGuard.Core.Intervals;

public sealed record SyncFit(bool Accepted, double Slope, double Intercept, int Anchors, double MedianResidual)
{
    /// <summary>
    /// Identity is never accepted, so Map passes times through unchanged.
    /// </summary>
    public static SyncFit Identity { get; } = new(false, 1.0, 0.0, 0, 0.0);
    // Never remap a time that failed the fit: every interval is still built against the caption's own clock.
    public double Map(double seconds) => Accepted ? (Slope * seconds) + Intercept : seconds;
}
