using System.Collections.Generic;

namespace Cinema_Guard.ViewModels;

/// <param name="Label">Track name.</param>
/// <param name="Channels">Channels this track routes audio to.</param>
public sealed record ListenTrack(int Ordinal, string Label, IReadOnlyList<string> Channels);
