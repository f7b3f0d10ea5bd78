using CinemaGuard.Core.Phonon;

namespace CinemaGuard.Core.Speech;

/// <summary>The result of a transcription, with the engine's name and a note.</summary>
public sealed record SpeechOutcome(
    PhononResult Result,
    string EngineName,
    string? Note = null
);
