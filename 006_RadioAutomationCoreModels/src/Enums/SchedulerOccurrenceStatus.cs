/*
 * Five occurrence states; the last four names alias earlier members, so Skipped equals
 * MissedSkipped.
 */
namespace RadioAutomation.Core.Enums;

public enum SchedulerOccurrenceStatus
{
    Pending,
    InPlaylist,
    Played,
    MissedSkipped,
    MissedFailed,
    Scheduled = Pending,
    Triggered = InPlaylist,
    Skipped = MissedSkipped,
    Failed = MissedFailed,
}
