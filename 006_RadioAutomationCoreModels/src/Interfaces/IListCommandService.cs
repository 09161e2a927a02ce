/*
 * Command-item contract: builds a PlaylistItem for a playlist id, as OpenListAsync does for each
 * command line, or adds one after an optional item. It also prepares and expands items, imports a
 * list file as a playlist with its id and item count or null, and raises modification, message and
 * post-it events.
 */
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface IListCommandService
{
    Task<PlaylistItem> BuildItemAsync(ListCommand command, int playlistId);
    Task<PlaylistItem> AddToListAsync(ListCommand command, int? afterItemId = null);
    Task PrepareAsync();
    Task<int?> ExpandItemNowAsync(int commandItemId);
    Task<(int Id, int Items)?> ImportListAsPlaylistAsync(string path, string name, IProgress<string>? progress = null);
    event EventHandler? PlaylistModified;
    event EventHandler<string>? Message;
    event EventHandler<PostItRequestedEventArgs>? PostItRequested;
}
