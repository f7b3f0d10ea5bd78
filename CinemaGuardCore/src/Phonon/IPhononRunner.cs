/*
 * A named runner that transcribes a WAV with a model and hotwords, with optional logging.
 */
namespace CinemaGuard.Core.Phonon;

public interface IPhononRunner
{
    string Name { get; }

    Task<PhononResult> TranscribeAsync(
        string wavPath, string model, string hotwords,
        Action<string>? onLog, CancellationToken cancellationToken);
}
