/*
 * A saved playlist, with its numeric id, its name and its kind.
 */
using RadioAutomation.Core.Enums;

namespace RadioAutomation.Core.Models;

public class Playlist
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public PlaylistKind Kind { get; set; }
}
