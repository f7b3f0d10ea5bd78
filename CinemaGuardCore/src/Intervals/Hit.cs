namespace CinemaGuard.Core.Intervals;

/// <summary>One match: the span to bleep and the word that triggered it.</summary>
public sealed record Hit(double Start, double End, string Label, HitSource Source, bool WholeCue) {
    /// <summary>
    /// Computed from the stored bounds, not validated, so it goes negative if End is before Start.
    /// </summary>
    public double Duration => End - Start;
}

/// <summary>A half-open span, in seconds.</summary>
public readonly record struct TimeRange(double Start, double End) {
    /// <summary>
    /// Duration can be negative when End precedes Start; nothing here enforces ordering.
    /// </summary>
    public double Duration => End - Start;
    /// <summary>
    /// Half-open: ranges that only touch, such as 1.0-2.0 and 2.0-3.0, do not overlap.
    /// </summary>
    public bool Overlaps(TimeRange other) => other.Start < End && Start < other.End;
    public override string ToString() => $"{Start:0.000}-{End:0.000}";
}

/// <summary>The tuning inputs for HitCollector, taken from the settings.</summary>
public sealed record HitCollectorOptions(
    IReadOnlyList<string> WordsFull, IReadOnlyList<string> WordsSingle,
    int EstimatedPadBeforeMs, int EstimatedPadAfterMs,
    int WordPadBeforeMs, int WordPadAfterMs,
    int LinePadBeforeMs = 0, int LinePadAfterMs = 0) {
    /// <summary>
    /// Line pads default to 0 in the constructor, but here they are always taken from the settings.
    /// </summary>
    public static HitCollectorOptions From(Settings.AppSettings settings)
        => new(settings.WordsFull, settings.WordsSingle,
            settings.EstimatedPadBeforeMs, settings.EstimatedPadAfterMs,
            settings.WordPadBeforeMs, settings.WordPadAfterMs,
            settings.LinePadBeforeMs, settings.LinePadAfterMs);
}
