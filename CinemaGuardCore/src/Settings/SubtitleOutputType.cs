/*
 * Selects the subtitle output: none, full, censored, or dual.
 */
namespace CinemaGuard.Core.Settings;

public enum SubtitleOutputType
{
    None,
    Full,
    Censored,
    Dual
}
