/*
 * Lists the seven states a media item's processing can report.
 */
namespace CinemaGuard.Core.Pipeline;

public enum MediaStatus
{
    Waiting,
    Running,
    Succeeded,
    Skipped,
    Failed,
    Cancelled,
    Scanned
}
