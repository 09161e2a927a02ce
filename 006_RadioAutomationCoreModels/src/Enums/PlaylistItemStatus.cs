/*
 * Five item states; Waiting is an alias equal to Pending.
 */
namespace RadioAutomation.Core.Enums;

public enum PlaylistItemStatus
{
    Pending,
    Playing,
    Played,
    Skipped,
    Error,
    Waiting = Pending,
}
