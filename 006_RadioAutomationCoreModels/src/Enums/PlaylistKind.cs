/*
 * Two playlist kinds; Simple is the default zero value.
 */
namespace RadioAutomation.Core.Enums;

public enum PlaylistKind
{
    Simple,
    Event,
}
