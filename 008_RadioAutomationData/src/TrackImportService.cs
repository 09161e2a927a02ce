using System.Security.Cryptography;
using TagLib;
using File = System.IO.File;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Data;

/// <summary>
/// Imports audio files, reads ID3 tags, computes a file hash, extracts cover art and saves track info to DB.
/// </summary>
public class TrackImportService : ITrackImportService
{
    private readonly ITrackRepository _trackRepository;
    private readonly string _coverArtCacheDirectory;

    /// <summary>
    /// Supported audio file extensions to import.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".wma", ".flac", ".ogg", ".m4a", ".aac"
    };

    public TrackImportService(ITrackRepository trackRepository, string coverArtCacheDirectory)
    {
        _trackRepository = trackRepository;
        _coverArtCacheDirectory = coverArtCacheDirectory;
        Directory.CreateDirectory(_coverArtCacheDirectory);
    }

    /// <inheritdoc />
    public async Task<Track?> ImportFileAsync(string filePath, int? categoryId = null)
    {
        // Don't import the same file twice (compare by path)
        var existing = await _trackRepository.GetByFilePathAsync(filePath);
        // A path already in the library returns the stored track as is, without rehashing or
        // rereading tags, so edits to that file since its first import are not picked up.
        if (existing is not null)
            return existing;

        if (!File.Exists(filePath))
            return null;

        // Compute file hash to protect against renames in the library
        string hash;
        // The stream is closed before TagLib opens the same file below, so the two never hold it
        // at once.
        await using (var stream = File.OpenRead(filePath))
        {
            var hashBytes = await SHA1.HashDataAsync(stream);
            hash = Convert.ToHexString(hashBytes);
        }

        // The file name without extension is the fallback title, kept when tags are blank or
        // cannot be read.
        var track = new Track
        {
            FilePath = filePath,
            FileHash = hash,
            Title = Path.GetFileNameWithoutExtension(filePath),
            CategoryId = categoryId
        };

        // Read ID3 tags
        try
        {
            using var tagFile = TagLib.File.Create(filePath);

            if (!string.IsNullOrWhiteSpace(tagFile.Tag.Title))
                track.Title = tagFile.Tag.Title;

            track.Artist = string.IsNullOrWhiteSpace(tagFile.Tag.FirstPerformer) ? null : tagFile.Tag.FirstPerformer;
            track.Album = string.IsNullOrWhiteSpace(tagFile.Tag.Album) ? null : tagFile.Tag.Album;
            track.Year = tagFile.Tag.Year != 0 ? (int)tagFile.Tag.Year : null;
            track.Genre = string.IsNullOrWhiteSpace(tagFile.Tag.FirstGenre) ? null : tagFile.Tag.FirstGenre;

            // Duration is truncated to whole milliseconds and stays 0 when the format reports
            // none.
            track.DurationMs = (int)tagFile.Properties.Duration.TotalMilliseconds;
            // TagLib reports 0 for an unknown property, so zero is stored as null rather than as a
            // real value.
            track.SampleRate = tagFile.Properties.AudioSampleRate != 0 ? tagFile.Properties.AudioSampleRate : null;
            track.Channels = tagFile.Properties.AudioChannels != 0 ? tagFile.Properties.AudioChannels : null;
            track.BitrateKbps = tagFile.Properties.AudioBitrate != 0 ? tagFile.Properties.AudioBitrate : null;

            // Cover art from tags
            var picture = tagFile.Tag.Pictures.FirstOrDefault();
            if (picture is not null)
            {
                // Cache cover by file hash
                var coverFileName = $"{hash}.jpg";
                var coverPath = Path.Combine(_coverArtCacheDirectory, coverFileName);

                // An existing cover for this hash is reused and never overwritten.
                if (!File.Exists(coverPath))
                {
                    await File.WriteAllBytesAsync(coverPath, picture.Data.Data);
                }

                track.CoverArtPath = coverPath;
            }
        }
        catch (Exception)
        {
            // If tags can't be read - this is not critical, track still gets into library with file name as title
        }

        // Reached even when tag reading failed, so a track is still saved with its fallback title
        // and no metadata.
        await _trackRepository.AddAsync(track);
        return track;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Track>> ImportFolderAsync(string folderPath, int? categoryId = null)
    {
        // Walks all subfolders; the extension check ignores case.
        var files = Directory.EnumerateFiles(folderPath, "*.*", SearchOption.AllDirectories)
            .Where(f => SupportedExtensions.Contains(Path.GetExtension(f)));

        var results = new List<Track>();

        foreach (var file in files)
        {
            var track = await ImportFileAsync(file, categoryId);
            if (track is not null)
                results.Add(track);
        }

        return results;
    }
}
