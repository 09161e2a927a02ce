using System.Diagnostics;
using RadioAutomation.Core.Models.MidiaScheduler;

namespace RadioAutomation.Data.MidiaScheduler;

/// <summary>
/// Varre as pastas das fontes, cataloga o que é áudio nas extensões suportadas, lê a duração e
/// marca o que não abre.
/// </summary>
/// <remarks>
/// <para>Incremental (caminho + mtime + tamanho): arquivo visto outra vez e igual não é
/// reexaminado — o que é, afinal, a única parte cara da varredura.</para>
/// <para>Arquivos somem entre o que se vê e o que se toca. Cada caminho examinado passa por
/// FileInfo + TagLib envoltos em try/catch: um erro vira aviso no item, nunca a falha da
/// varredura.</para>
/// </remarks>
public class MsInventoryScanner
{
    /// <summary>Extensões tratadas como áudio (comparação sem caixa).</summary>
    public static readonly IReadOnlySet<string> AudioExtensions = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".wma", ".flac", ".ogg", ".m4a", ".aac"
    };

    private readonly MsGenerationStore _store;

    /// <summary>
    /// Leitura das tags substituível: assim os testes não carregam o TagLib e, no uso real, o mesmo
    /// delegate serve ao <see cref="ReadForEvents"/> depois da varredura.
    /// Devolve (duração ms, título, artista) — null no que a tag não traz.
    /// </summary>
    public Func<string, (int Ms, string? Title, string? Artist)> ReadTags { get; set; } = ReadTagsWithTagLib;

    public MsInventoryScanner(MsGenerationStore store)
    {
        _store = store;
    }

    public async Task<MsScanResult> ScanAsync(
        IReadOnlyList<MsSource> sources, IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var watch = Stopwatch.StartNew();
        var result = new MsScanResult();

        var known = (await _store.GetInventoryAsync())
            .ToDictionary(i => i.FilePath, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unreachable = new List<string>();
        var freshItems = new List<MsInventoryItem>();

        // Fontes costumam repetir pasta; ler duas vezes seria só o relógio.
        // Pasta que não responde não derruba as outras — vira aviso.
        foreach (var source in sources.OrderBy(s => s.Kind).ThenBy(s => s.TemplateId.HasValue).ThenBy(s => s.Position))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var folder = source.FolderPath;
            // A folder that does not exist is marked unreachable, so catalogued items under it are
            // not reported missing.
            if (!Directory.Exists(folder))
            {
                unreachable.Add(folder);
                result.Warnings.Add($"Pasta não encontrada ou sem acesso: {folder}");
                continue;
            }

            progress?.Report($"Lendo {folder}…");

            var options = new EnumerationOptions
            {
                RecurseSubdirectories = source.IncludeSubfolders,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
            };

            IEnumerable<string> files;
            try
            {
                // Materializada de uma vez: se a pasta falhar no meio da enumeração ela cai em
                // unreachable e seus itens não são tratados como sumidos.
                files = Directory.EnumerateFiles(folder, "*", options)
                    .Where(f => AudioExtensions.Contains(Path.GetExtension(f)))
                    .ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                unreachable.Add(folder);
                result.Warnings.Add($"Não consegui ler a pasta {folder}: {ex.Message}");
                continue;
            }

            var examined = 0;
            foreach (var path in files)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Sources are ordered by Kind, then general before template, then Position, so a
                // path reachable from several sources is catalogued once, under the first source
                // in that order.
                if (!seen.Add(path)) continue; // a mesma pasta já pertence a outra fonte

                // Progress is reported every 200 new paths in a folder. Duplicates skipped above
                // are not counted.
                if (++examined % 200 == 0)
                {
                    progress?.Report($"Lendo {folder}… {examined} arquivos");
                }

                FileInfo info;
                try
                {
                    info = new FileInfo(path);
                    _ = info.Length; // lê os atributos aqui: arquivo que sumiu lança dentro do try
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file that vanished after enumeration is simply skipped. It is not in seen,
                    // so it may be counted as missing below.
                    continue; // foi embora entre um e outro
                }

                // Trunca a segundos para que o mtime gravado case com o lido na próxima varredura.
                var mtime = TrimToSeconds(info.LastWriteTime);

                // Only a previously valid item with the same size, whole-second mtime and Kind
                // counts as unchanged. Invalid items are re-read on every scan, and a file that
                // moved to a source of another Kind is rewritten.
                if (known.TryGetValue(path, out var previous) && previous.IsValid
                    && previous.SizeBytes == info.Length && previous.ModifiedAt == mtime
                    && previous.Kind == source.Kind)
                {
                    result.Unchanged++;
                    continue;
                }

                var item = new MsInventoryItem
                {
                    FilePath = path, Kind = source.Kind, SizeBytes = info.Length, ModifiedAt = mtime
                };

                try
                {
                    var (ms, title, artist) = ReadTags(path);
                    item.DurationMs = ms; item.Title = title; item.Artist = artist;
                    // Duração 0 é mp3 truncado, wav de cabeçalho torto: vira "Sem duração".
                    if (ms <= 0) { item.IsValid = false; item.Warning = "Sem duração (arquivo danificado ou formato não suportado)"; }
                }
                catch (Exception ex)
                {
                    // Any exception from the tag reader marks only this item invalid. The scan
                    // continues.
                    item.IsValid = false;
                    item.Warning = $"Não abre: {ex.Message}";
                }

                FillFromFileName(item);
                if (!item.IsValid) result.Invalid++;
                // Updated versus Added depends only on whether the path was already catalogued,
                // whatever its previous validity.
                if (known.ContainsKey(path)) result.Updated++; else result.Added++;
                freshItems.Add(item);
            }
        }

        // Sumiram: nenhuma das pastas visitadas os encontrou, ou deixaram de ser áudio.
        var missing = known.Values
            .Where(i => i.IsValid && !seen.Contains(i.FilePath) &&
                        !unreachable.Any(u => IsUnder(i.FilePath, u)))
            .Select(i => i.FilePath).ToList();
        result.Missing = missing.Count;

        progress?.Report("Gravando o acervo…");
        // The new and changed items and the missing paths are written in a single call after all
        // folders have been read.
        await _store.SaveInventoryAsync(freshItems, missing);

        // The store is re-read after saving so the per-Kind totals also count the unchanged items,
        // which are not in freshItems.
        foreach (var group in (await _store.GetInventoryAsync()).Where(i => i.IsValid).GroupBy(i => i.Kind))
            result.ValidByKind[group.Key] = group.Count();

        result.Elapsed = watch.Elapsed;
        return result;
    }

    /// <summary>
    /// As pastas e os arquivos soltos dos eventos são lidos de novo a cada geração, sem esperar uma
    /// varredura. Passa pelo mesmo incremental (<paramref name="known"/>); pasta que não existe é
    /// ignorada e arquivo que não existe volta marcado como inválido.
    /// </summary>
    public MsEventContext ReadForEvents(
        IEnumerable<string> files, IEnumerable<string> folders,
        IReadOnlyList<MsInventoryItem> known, MsEventContext? into = null)
    {
        var ctx = into ?? new MsEventContext();
        // Grouping before ToDictionary keeps the first of any paths that differ only in case, so a
        // case-insensitive duplicate does not make the dictionary throw.
        var cache = known.GroupBy(i => i.FilePath, StringComparer.OrdinalIgnoreCase)
                         .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var folder in folders)
        {
            if (!Directory.Exists(folder)) continue;
            try
            {
                // Uma pasta só: subpasta não é acervo do evento.
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = false, IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
                };
                ctx.Folders[folder] = Directory.EnumerateFiles(folder, "*", options)
                    .Where(f => AudioExtensions.Contains(Path.GetExtension(f)))
                    .Select(f => ReadOne(f, cache)).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* pasta sumiu */ }
        }

        foreach (var file in files)
        {
            // A file already in the context is not read again. Folder entries, by contrast, are
            // always replaced with a fresh listing.
            if (!ctx.Files.ContainsKey(file)) ctx.Files[file] = ReadOne(file, cache);
        }
        return ctx;
    }

    /// <summary>Nome - Titulo.mp3 → artista e título quando a tag não traz.</summary>
    public static void FillFromFileName(MsInventoryItem item)
    {
        var name = Path.GetFileNameWithoutExtension(item.FilePath);
        // dash > 0 ignores a name that starts with " - ". For "Artist - Song", dash is 6, Artist
        // is "Artist" and Title starts at index 9, giving "Song". Tag values that are already set
        // are never overwritten.
        var dash = name.IndexOf(" - ", StringComparison.Ordinal);
        if (string.IsNullOrWhiteSpace(item.Artist) && dash > 0)
            item.Artist = name[..dash].Trim();
        if (string.IsNullOrWhiteSpace(item.Title))
            item.Title = dash > 0 ? name[(dash + 3)..].Trim() : name.Trim();
    }

    private MsInventoryItem ReadOne(string path,
        IReadOnlyDictionary<string, MsInventoryItem> cache)
    {
        // Everything read for events is catalogued as Campanha, whatever source it came from.
        var item = new MsInventoryItem { FilePath = path, Kind = MsSourceKind.Campanha };
        FileInfo info;
        try
        {
            info = new FileInfo(path);
            // A missing file comes back as an invalid item instead of throwing, so the caller
            // still gets an entry for each requested path.
            if (!info.Exists) { item.IsValid = false; item.Warning = "Arquivo não encontrado"; return item; }
            item.SizeBytes = info.Length;
            item.ModifiedAt = TrimToSeconds(info.LastWriteTime);
            // Mesma chave do catálogo: arquivo intacto não se reabre para ler a tag de novo.
            if (cache.TryGetValue(path, out var prev) && prev.IsValid
                && prev.SizeBytes == item.SizeBytes && prev.ModifiedAt == item.ModifiedAt)
            {
                item.DurationMs = prev.DurationMs; item.Title = prev.Title; item.Artist = prev.Artist;
            }
            else
            {
                var (ms, title, artist) = ReadTags(path);
                item.DurationMs = ms; item.Title = title; item.Artist = artist;
            }
            // This applies to cached durations too, so an item is never returned valid with zero
            // duration.
            if (item.DurationMs <= 0)
            {
                item.IsValid = false;
                item.Warning = "Sem duração (arquivo danificado ou formato não suportado)";
            }
        }
        catch (Exception ex)
        {
            item.IsValid = false;
            item.Warning = $"Não abre: {ex.Message}";
        }
        FillFromFileName(item);
        return item;
    }

    /// <summary>Item do catálogo/retrato dentro de uma pasta de acervo.</summary>
    public static bool IsUnder(string path, string folder)
    {
        var trimmed = folder.TrimEnd('\\', '/');
        // Trimming separators makes "C:\A\" and "C:\A" equivalent. "C:\AB\x" is rejected because
        // the character after the prefix is 'B', not a separator, and a path equal to the folder
        // itself is not under it.
        return path.Length > trimmed.Length
            && path.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase)
            && (path[trimmed.Length] == '\\' || path[trimmed.Length] == '/');
    }

    /// <summary>
    /// Descarta as frações de segundo: o mtime registrado passa a casar com o lido depois.
    /// </summary>
    private static DateTime TrimToSeconds(DateTime value) =>
        new(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, value.Kind);

    // Duração e tags com a mesma abertura do arquivo.
    private static (int Ms, string? Title, string? Artist) ReadTagsWithTagLib(string path)
    {
        using var file = TagLib.File.Create(path);
        var title = string.IsNullOrWhiteSpace(file.Tag.Title) ? null : file.Tag.Title.Trim();
        // Falls back to the album artist when no performer is set. Blank results become null so
        // FillFromFileName can fill them.
        var artist = file.Tag.FirstPerformer ?? file.Tag.FirstAlbumArtist;
        // Duration is truncated to whole milliseconds. Anything under 1 ms becomes 0 and is
        // flagged invalid by the caller.
        return ((int)file.Properties.Duration.TotalMilliseconds, title,
            string.IsNullOrWhiteSpace(artist) ? null : artist.Trim());
    }
}
