/*
 * Five list modes, no aliases, numbered 0 to 4 by order.
 */
namespace RadioAutomation.Core.Enums;

public enum ListMode
{
    Playlist,
    Repeat,
    Stop,
    TelevisionTail,
    TelevisionServices,
}
