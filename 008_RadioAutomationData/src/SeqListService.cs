/*
 * Manages named play-order lists. The track paths live in plain-text .seq files, and the seq_lists
 * table holds each list's name, file path and saved position. SaveAsync validates the paths,
 * writes the file, then inserts or updates the row, all under a one-slot semaphore. The read
 * methods recount entries from the file on every call instead of storing a count. TakeNextAsync
 * walks the file's paths forward from the saved position, wrapping around, imports the files that
 * exist as tracks, and stores where it stopped so the next call continues from there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Data;

/// <summary>
/// Listas de sequência: fila ordenada de músicas que toca inteira, em loop e com memória de onde
/// parou. Os endereços vivem num arquivo .seq legível na pasta de listas.
/// </summary>
public sealed class SeqListService : ISeqListService
{
    /// <summary>Teto de itens por lista — proteção contra arquivo descontrolado.</summary>
    public const int MaxItems = 20_000;

    /// <summary>
    /// The check compares the lower-cased extension, so ".MP3" also passes.
    /// </summary>
    public static readonly string[] AudioExtensions = { ".mp3", ".wav", ".wma", ".aac", ".m4a", ".ogg", ".flac" };

    private const string Columns = "id AS Id, name AS Name, file_path AS FilePath, position AS Position";

    private readonly ISqliteConnectionFactory _factory;
    private readonly ITrackImportService _import;
    /// <summary>
    /// Only SaveAsync takes this gate; reads, deletes and position updates do not wait on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SeqListService(ISqliteConnectionFactory factory, ITrackImportService import, string listsDirectory)
    {
        _factory = factory;
        _import = import;
        ListsDirectory = listsDirectory;
    }

    /// <summary>Pasta dos arquivos .seq de todas as listas.</summary>
    public string ListsDirectory { get; }

    public async Task<IReadOnlyList<SeqList>> GetAllAsync()
    {
        await using var connection = _factory.CreateOpenConnection();
        var lists = (await connection.QueryAsync<SeqList>(
            $"SELECT {Columns} FROM seq_lists ORDER BY name COLLATE NOCASE;")).ToList();
        // The count comes from the file each time and is 0 when the file is missing or unreadable.
        foreach (var list in lists) list.Count = CountLines(list.FilePath);
        return lists;
    }

    public async Task<SeqList?> GetAsync(int id)
    {
        await using var connection = _factory.CreateOpenConnection();
        var list = await connection.QuerySingleOrDefaultAsync<SeqList>(
            $"SELECT {Columns} FROM seq_lists WHERE id = @id;", new { id });
        if (list is not null) list.Count = CountLines(list.FilePath);
        return list;
    }

    public async Task<IReadOnlyList<string>> ReadPathsAsync(int id)
    {
        var list = await GetAsync(id);
        // A missing row and a missing file both produce an empty list.
        return list is not null && File.Exists(list.FilePath)
            ? ParseLines(ListFileText.ReadAllLines(list.FilePath))
            : Array.Empty<string>();
    }

    public async Task<SeqList> SaveAsync(int? id, string name, IReadOnlyList<string> paths)
    {
        // The name is cleaned before it becomes the file name; for example, "Rock/Pop" becomes
        // "RockPop", and a name made only of invalid characters is rejected.
        var clean = SanitizeName(name);
        if (clean.Length == 0) throw new ArgumentException("Dê um nome à lista.");

        // The caller's paths go through the same parsing as the file, so blank lines and lines
        // starting with '#' or ';' are dropped before counting.
        var items = ParseLines(paths);
        if (items.Count == 0) throw new ArgumentException("A lista está vazia. Arraste músicas para ela.");
        if (items.Count > MaxItems) throw new ArgumentException($"Lista grande demais (máximo {MaxItems} arquivos).");
        foreach (var p in items)
        {
            // Relative paths are rejected, so every stored line is a full path.
            if (!Path.IsPathRooted(p)) throw new ArgumentException($"Caminho inválido na lista: {p}");
            if (!AudioExtensions.Contains(Path.GetExtension(p).ToLowerInvariant()))
                throw new ArgumentException($"Só arquivos de áudio entram na lista: {Path.GetFileName(p)}");
        }

        await _gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(ListsDirectory);
            var file = Path.Combine(ListsDirectory, clean + ".seq");

            await using var connection = _factory.CreateOpenConnection();
            var byName = await connection.QuerySingleOrDefaultAsync<SeqList>(
                $"SELECT {Columns} FROM seq_lists WHERE name = @clean COLLATE NOCASE;", new { clean });
            // With an id, existing is the list being edited and byName is any list already using
            // the new name. Without an id both are the same row, so saving under an existing name
            // overwrites that list.
            var existing = id is null
                ? byName
                : await connection.QuerySingleOrDefaultAsync<SeqList>(
                    $"SELECT {Columns} FROM seq_lists WHERE id = @known;", new { known = id.Value });

            // This check fails only when an edit would rename a list onto another list's name; the
            // name lookup ignores case.
            if (existing is not null && byName is not null && byName.Id != existing.Id)
                throw new ArgumentException("Já existe outra lista com esse nome.");

            // The file is written before the row changes, so a failing database step leaves the
            // new contents on disk.
            await File.WriteAllLinesAsync(file, items, new UTF8Encoding(false));

            int listId;
            if (existing is null)
            {
                listId = await connection.ExecuteScalarAsync<int>(
                    "INSERT INTO seq_lists (name, file_path, position) VALUES (@clean, @file, 0); " +
                    "SELECT last_insert_rowid();", new { clean, file });
            }
            else
            {
                listId = existing.Id;
                // The old file is deleted only on a real rename. The comparison ignores case so a
                // case-only rename, such as "rock.seq" to "Rock.seq", does not delete the file
                // just written on a case-insensitive file system.
                if (!string.Equals(existing.FilePath, file, StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(existing.FilePath))
                    File.Delete(existing.FilePath);

                // The saved position survives only if it still fits; for example, position 7 with
                // 5 items goes back to 0.
                var position = existing.Position < items.Count ? existing.Position : 0;
                await connection.ExecuteAsync(
                    "UPDATE seq_lists SET name = @clean, file_path = @file, position = @position, " +
                    "updated_at = datetime('now') WHERE id = @listId;",
                    new { clean, file, position, listId });
            }
            // The list is re-read so the returned object carries the count taken from the new
            // file.
            return (await GetAsync(listId))!;
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteAsync(int id)
    {
        var list = await GetAsync(id);
        if (list is null) return;

        await using var connection = _factory.CreateOpenConnection();
        await connection.ExecuteAsync("DELETE FROM seq_lists WHERE id = @id;", new { id });
        // The row is deleted first; if the file is open, IOException is ignored and the file stays
        // on disk.
        try { if (File.Exists(list.FilePath)) File.Delete(list.FilePath); } catch (IOException) { /* aberto */ }
    }

    public async Task ResetPositionAsync(int id)
    {
        await using var connection = _factory.CreateOpenConnection();
        await connection.ExecuteAsync("UPDATE seq_lists SET position = 0 WHERE id = @id;", new { id });
    }

    public async Task<IReadOnlyList<Track>> TakeNextAsync(int id, int count)
    {
        var paths = await ReadPathsAsync(id);
        var result = new List<Track>();
        if (paths.Count == 0) return result;

        var list = await GetAsync(id);
        var all = count <= 0;
        // A count of 0 or less returns the whole list from the top and leaves the saved position
        // unchanged. Otherwise, with 5 paths, position 3 and count 4, the loop visits 3, 4, 0, 1
        // and stores 2.
        var pos = all ? 0 : (list?.Position ?? 0) % paths.Count;
        var want = all ? paths.Count : count;
        var scanned = 0;
        // The scanned counter stops after one full lap, so missing files or failed imports return
        // fewer tracks instead of looping forever.
        while (result.Count < want && scanned < paths.Count)
        {
            var path = paths[pos];
            pos = (pos + 1) % paths.Count;
            scanned++;
            if (File.Exists(path))
            {
                var track = await _import.ImportFileAsync(path);
                if (track is not null) result.Add(track);
            }
        }

        if (!all)
        {
            await using var connection = _factory.CreateOpenConnection();
            await connection.ExecuteAsync(
                "UPDATE seq_lists SET position = @pos WHERE id = @id;", new { pos, id });
        }
        return result;
    }

    // -------------------------------------------------------------------
    // Formato do arquivo .seq — simples e legível: uma música por linha,
    // linhas vazias e iniciadas por '#' ou ';' são ignoradas.
    // -------------------------------------------------------------------
    public static List<string> ParseLines(IEnumerable<string> lines) =>
        lines.Select(l => l.Trim().Trim('"').Trim())
             .Where(l => l.Length > 0 && !l.StartsWith('#') && !l.StartsWith(';'))
             .ToList();

    public static string SanitizeName(string? name)
    {
        var bad = Path.GetInvalidFileNameChars();
        var clean = new string((name ?? string.Empty).Where(ch => !bad.Contains(ch)).ToArray()).Trim().TrimEnd('.');
        // Spaces and trailing dots are trimmed, then the name is capped at 80 characters, with any
        // space left at the cut removed.
        return clean.Length <= 80 ? clean : clean[..80].TrimEnd();
    }

    private static int CountLines(string path)
    {
        // The line is read lazily and parsed with ParseLines; IOException gives a count of 0.
        try { return File.Exists(path) ? ParseLines(File.ReadLines(path)).Count : 0; }
        catch (IOException) { return 0; }
    }
}
