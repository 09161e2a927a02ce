/*
 * Track storage: add returning an int, listing, nullable lookup by id or file path, and search. It
 * also covers soft delete, plus updates to the system mark, playback time, duration, path and
 * loudness.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface ITrackRepository
{
    Task<int> AddAsync(Track track);
    Task<IReadOnlyList<Track>> GetAllAsync();
    Task<Track?> GetByIdAsync(int id);
    Task<Track?> GetByFilePathAsync(string filePath);
    /// <summary>
    /// limit defaults to 300.
    /// </summary>
    Task<IReadOnlyList<Track>> SearchAsync(string? query, int? categoryId, int limit = 300);
    Task MarkSystemAsync(int trackId);
    Task RegisterPlaybackAsync(int trackId, DateTime playedAtUtc);
    Task SoftDeleteAsync(int id);
    Task UpdateDurationAsync(int trackId, int durationMs);
    Task UpdateFilePathAsync(int trackId, string filePath);
    Task UpdateLoudnessAsync(int trackId, double integratedLufs, double peakDb);
}
