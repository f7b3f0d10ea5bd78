/*
 * Forms a pack can be stored in: plain file, zip, or tar.bz2.
 */
namespace CinemaGuard.Core.Speech;

public enum PackFormat
{
    File,
    Zip,
    TarBz2
}
