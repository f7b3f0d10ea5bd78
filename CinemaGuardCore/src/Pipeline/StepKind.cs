/*
 * Lists the four kinds of pipeline step that are distinguished.
 */
namespace CinemaGuard.Core.Pipeline;

public enum StepKind
{
    ExtractAudio,
    Encode,
    Transcribe,
    File
}
