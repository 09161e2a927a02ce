/*
 * Imports one file, with a nullable result, or a whole folder, each with an optional category id.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface ITrackImportService
{
    Task<Track?> ImportFileAsync(string filePath, int? categoryId = null);
    Task<IReadOnlyList<Track>> ImportFolderAsync(string folderPath, int? categoryId = null);
}
