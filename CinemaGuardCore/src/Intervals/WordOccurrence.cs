/*
 * Holds a time span built from one or more hits, muted by default, whose label and sources merge
 * those of its hits.
 */
namespace CinemaGuard.Core.Intervals;

public sealed class WordOccurrence
{
    public required double Start { get; init; }
    public required double End { get; init; }
    public bool Mute { get; set; } = true;
    public required IReadOnlyList<Hit> Hits { get; init; }
    public bool WholeCue => Hits[0].WholeCue;
    public string Label => string.Join(" / ", Hits.Select(static hit => hit.Label).Distinct(StringComparer.Ordinal));
    public IReadOnlyList<HitSource> Sources => [.. Hits.Select(static hit => hit.Source).Distinct()];

    public string? SubtitleText { get; set; }

    public string? HeardText { get; set; }

    /// <summary>
    /// Spans that only touch do not overlap, and hits of the other WholeCue kind never do.
    /// </summary>
    public bool Overlaps(Hit hit) => hit.WholeCue == WholeCue && hit.Start < End && Start < hit.End;
}
