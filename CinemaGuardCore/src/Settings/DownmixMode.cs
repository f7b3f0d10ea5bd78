/*
 * Chooses between a plain and a center-weighted audio downmix.
 */
namespace CinemaGuard.Core.Settings;

public enum DownmixMode
{
    Plain,
    CenterWeighted
}
