/*
 * Lists three pack kinds: Phonon runtime, Whisper GPU, and Parakeet GPU.
 */
namespace CinemaGuard.Core.Speech;

public enum PackKind
{
    PhononRuntime,
    WhisperGpu,
    ParakeetGpu
}
