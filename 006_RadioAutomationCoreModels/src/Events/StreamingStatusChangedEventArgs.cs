/*
 * Event payload with the new StreamingStatus and an optional detail string.
 */
using RadioAutomation.Core.Enums;

namespace RadioAutomation.Core.Events;

public class StreamingStatusChangedEventArgs : EventArgs
{
    public StreamingStatus Status { get; init; }
    public string? Detail { get; init; }
}
