/*
 * Five item types; Audio aliases Track, and ListCommand aliases Command.
 */
namespace RadioAutomation.Core.Enums;

public enum PlaylistItemType
{
    Track,
    Command,
    Block,
    Event,
    Streaming,
    Audio = Track,
    ListCommand = Command,
}
