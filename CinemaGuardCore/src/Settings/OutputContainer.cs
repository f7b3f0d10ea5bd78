/*
 * Selects the output container, either MP4 or MKV.
 */
namespace CinemaGuard.Core.Settings;

public enum OutputContainer
{
    Mp4,
    Mkv
}
