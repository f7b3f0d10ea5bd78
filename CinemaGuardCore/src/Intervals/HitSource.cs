/*
 * Lists the five sources a detected hit can be attributed to.
 */
namespace CinemaGuard.Core.Intervals;

public enum HitSource
{
    English,
    Multilingual,
    Subtitle,
    LegacyOneWord,
    Masked
}
