/*
 * Four link states; Offline aliases Stopped and Online aliases Connected.
 */
namespace RadioAutomation.Core.Enums;

public enum StreamingStatus
{
    Stopped,
    Connecting,
    Connected,
    Reconnecting,
    Offline = Stopped,
    Online = Connected,
}
