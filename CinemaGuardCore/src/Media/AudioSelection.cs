namespace CinemaGuard.Core.Media;

/// <summary>The audio track to work on, its place among the audio streams, and how late it starts.</summary>
public sealed record AudioSelection(MediaStreamInfo Stream, int Ordinal, double OffsetSeconds);
