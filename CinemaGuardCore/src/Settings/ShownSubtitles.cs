/*
 * Selects which subtitles are shown: none, full, or censored.
 */
namespace CinemaGuard.Core.Settings;

public enum ShownSubtitles
{
    Off,
    Full,
    Censored
}
