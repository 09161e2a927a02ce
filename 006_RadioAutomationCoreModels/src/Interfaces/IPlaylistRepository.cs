/*
 * Playlist storage: the on-air playlist, fetched or created; named playlists; playlists by kind;
 * and per item get, add, update, delete, track reassignment, reordering by an id list and full
 * replacement.
 */
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface IPlaylistRepository
{
    Task<Playlist> GetOrCreateOnAirPlaylistAsync();
    Task<int> GetOrCreateNamedPlaylistAsync(string name);
    Task<int> CreatePlaylistAsync(string name, PlaylistKind kind);
    Task<IReadOnlyList<Playlist>> GetPlaylistsAsync(PlaylistKind kind);
    Task<IReadOnlyList<PlaylistItem>> GetItemsAsync(int playlistId);
    Task<PlaylistItem?> GetItemAsync(int itemId);
    Task<int> AddItemAsync(PlaylistItem item);
    Task UpdateItemAsync(PlaylistItem item);
    Task DeleteItemAsync(int itemId);
    Task SetItemTrackAsync(int itemId, int? trackId);
    Task ReorderAsync(int playlistId, IReadOnlyList<int> orderedItemIds);
    /// <summary>
    /// OpenListAsync calls this with its built items, then reads them back through GetItemsAsync.
    /// </summary>
    Task ReplacePlaylistAsync(int playlistId, IReadOnlyList<PlaylistItem> items);
}
