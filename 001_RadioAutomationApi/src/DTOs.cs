/*
 * Two positional records carry playlist and schedule entry data; any nullable member may be left
 * null.
 */
using RadioAutomation.Core.Enums;

namespace RadioAutomation.Api;

/// <summary>
/// Records compare by value, so two items with equal members are equal.
/// </summary>
public record PlaylistItemDto(
    PlaylistItemType ItemType,
    int? TrackId,
    int? StreamingSourceId,
    string? CommandPayload,
    DateTime? PlannedStart,
    DateTime? PlannedEnd);

/// <summary>
/// StartTime and IsHardTime always hold a value, while Priority may be null.
/// </summary>
public record ScheduleItemDto(
    string Name,
    SchedulerItemType ItemType,
    int? TargetId,
    string? TargetPayload,
    SchedulerRecurrenceType RecurrenceType,
    string? RecurrenceConfig,
    TimeSpan StartTime,
    bool IsHardTime,
    int? Priority);
