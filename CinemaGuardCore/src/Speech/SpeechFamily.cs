/*
 * Lists the three speech recognition model families the code distinguishes.
 */
namespace CinemaGuard.Core.Speech;

public enum SpeechFamily
{
    Phonon,
    Parakeet,
    Whisper
}
