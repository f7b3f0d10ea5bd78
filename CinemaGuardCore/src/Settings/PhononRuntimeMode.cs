/*
 * Chooses how the Phonon runtime is run: automatically, in Docker, or locally.
 */
namespace CinemaGuard.Core.Settings;

public enum PhononRuntimeMode
{
    Auto,
    Docker,
    Local
}
