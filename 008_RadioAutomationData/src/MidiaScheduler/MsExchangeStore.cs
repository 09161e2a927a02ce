/*
 * Reads and writes the JSON and CSV files of a shared exchange folder. Grade, status and autopilot
 * files are written whole through WriteAtomicAsync, which writes a temporary file and then moves
 * it over the target. Every read goes through ReadSharedAsync, which returns null for a missing
 * file, and file operations are retried on IOException by RetryAsync. Grades are checked for
 * format version and date and sorted by Seq, while a bad status or autopilot file is read as null.
 * The played log is appended one CSV line at a time and read back skipping bad lines.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RadioAutomation.Core.Models.MidiaScheduler;

namespace RadioAutomation.Data.MidiaScheduler;

/// <summary>
/// Carries a message ready for display, plus the IO or JSON exception behind it when there is one.
/// </summary>
public class MsExchangeException : Exception
{
    public MsExchangeException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// A pasta de troca entre o Studio e o Scheduler: o Scheduler escreve grades e status,
/// o Studio escreve a execução do dia. Toda escrita de arquivo inteiro é atômica (temporário + move),
/// e toda leitura aceita o arquivo sendo trocado no meio.
/// </summary>
public class MsExchangeStore
{
    /// <summary>
    /// Shared by all the JSON files; enums are written by member name, so renaming an enum member
    /// stops older files from being read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    // ----- grades -----

    /// <summary>Grava a grade do dia: grade_AAAA-MM-DD.json, escrita atômica.</summary>
    public Task WriteGradeAsync(string folder, MsGradeFile grade)
    {
        // Always overwrites whatever version the caller set, so a file written here never exceeds
        // the version ReadGradeAsync accepts.
        grade.FormatVersion = MsGradeFile.CurrentFormatVersion;
        // A default value counts as unset; a timestamp the caller filled in is kept.
        if (grade.GeneratedAt == default) grade.GeneratedAt = DateTime.Now;
        return WriteAtomicAsync(folder, MsGradeFile.FileName(grade.Date), JsonSerializer.Serialize(grade, Json));
    }

    /// <summary>Grade de um dia, ou null se o Scheduler não exportou esse dia.</summary>
    public async Task<MsGradeFile?> ReadGradeAsync(string folder, DateOnly date)
    {
        // A missing file returns null, while a damaged one throws, so callers can tell "not
        // exported" from "broken".
        var content = await ReadSharedAsync(Path.Combine(folder, MsGradeFile.FileName(date)));
        if (content is null) return null;
        MsGradeFile? grade;
        try
        {
            grade = JsonSerializer.Deserialize<MsGradeFile>(content, Json);
        }
        catch (JsonException ex)
        {
            throw new MsExchangeException($"A grade de {date:dd/MM/yyyy} está danificada e não foi lida.", ex);
        }
        // Deserialize returns null when the whole JSON text is the literal null.
        if (grade is null) throw new MsExchangeException($"A grade de {date:dd/MM/yyyy} está vazia.");
        if (grade.FormatVersion > MsGradeFile.CurrentFormatVersion)
            throw new MsExchangeException(
                $"A grade de {date:dd/MM/yyyy} foi feita por uma versão mais nova do Mídia Scheduler. Atualize o Mídia Rádio Studio.");
        // When the file name and the date inside disagree, it throws instead of trusting either
        // one.
        if (grade.Date != date)
            throw new MsExchangeException(
                $"O arquivo da grade de {date:dd/MM/yyyy} tem outra data dentro ({grade.Date:dd/MM/yyyy}).");
        // OrderBy is a stable sort, so items with equal Seq keep their order from the file.
        grade.Items = grade.Items.OrderBy(i => i.Seq).ToList();
        return grade;
    }

    /// <summary>
    /// Datas que têm grade exportada, mais antigas para mais novas. O nome do arquivo manda:
    /// se o conteúdo divergir, <see cref="ReadGradeAsync"/> é quem diz qual data vale.
    /// </summary>
    public IReadOnlyList<DateOnly> ListGradeDates(string folder)
    {
        if (!Directory.Exists(folder)) return Array.Empty<DateOnly>();
        var dates = new List<DateOnly>();
        foreach (var file in Directory.EnumerateFiles(folder, "grade_*.json"))
        {
            // os temporários da escrita atômica são .{nome}.{guid}.tmp, nunca grade_*.json
            var stem = Path.GetFileNameWithoutExtension(file);
            // Removes the six-character prefix, and the rest must match yyyy-MM-dd exactly, so a
            // name like grade_copia.json is skipped without error.
            if (DateOnly.TryParseExact(stem[GradePrefix.Length..], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                dates.Add(date);
        }
        dates.Sort();
        return dates;
    }

    private const string GradePrefix = "grade_";

    // ----- status -----

    /// <summary>Grava o status() do Studio. "Está vivo" é UpdatedAt dentro do arquivo, não o mtime.</summary>
    public Task WriteStatusAsync(string folder, MsStudioStatus status)
    {
        // Only fills UpdatedAt when it is unset; WriteAutopilotAsync instead always replaces its
        // timestamp.
        if (status.UpdatedAt == default) status.UpdatedAt = DateTime.Now;
        return WriteAtomicAsync(folder, MsStudioStatus.FileName, JsonSerializer.Serialize(status, Json));
    }

    public async Task<MsStudioStatus?> ReadStatusAsync(string folder)
    {
        var content = await ReadSharedAsync(Path.Combine(folder, MsStudioStatus.FileName));
        if (content is null) return null;
        // Malformed JSON is reported the same way as a missing file: null.
        try { return JsonSerializer.Deserialize<MsStudioStatus>(content, Json); }
        catch (JsonException) { return null; } // status é descartável: a próxima escrita corrige
    }

    // ----- piloto automático -----

    /// <summary>Grava a instrução do piloto automático; a gravação é atômica.</summary>
    public Task WriteAutopilotAsync(string folder, MsAutopilotFile autopilot)
    {
        autopilot.UpdatedAt = DateTime.Now;
        return WriteAtomicAsync(folder, MsAutopilotFile.FileName, JsonSerializer.Serialize(autopilot, Json));
    }

    public async Task<MsAutopilotFile?> ReadAutopilotAsync(string folder)
    {
        var content = await ReadSharedAsync(Path.Combine(folder, MsAutopilotFile.FileName));
        if (content is null) return null;
        try { return JsonSerializer.Deserialize<MsAutopilotFile>(content, Json); }
        catch (JsonException) { return null; }
    }

    // ----- execução do dia (Studio) -----

    /// <summary>Anexa uma linha de tocado em tocado_em_AAAA-MM-DD.csv.</summary>
    public async Task AppendPlayedAsync(string folder, MsPlayedEntry entry)
    {
        // Creates the folder first so that FileMode.Append can create the file inside it.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, MsPlayedEntry.FileName(entry.GradeDate));
        // The field order must match CsvHeader and the indexes f[0]..f[5] in ReadPlayedAsync; the
        // result is lowercased here and parsed ignoring case there.
        var line = string.Join(';',
            entry.PlayedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            entry.GradeDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            entry.Seq.ToString(CultureInfo.InvariantCulture),
            entry.Result.ToString().ToLowerInvariant(),
            Csv(entry.FilePath), Csv(entry.Note));
        await RetryAsync(async () =>
        {
            // Checked again on every retry; the header line and the UTF-8 BOM go only into a file
            // that did not exist yet.
            var newFile = !File.Exists(path);
            // FileShare.Read lets the other side read the log while this line is being appended.
            await using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
            await using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: newFile));
            if (newFile) await writer.WriteLineAsync(CsvHeader);
            await writer.WriteLineAsync(line);
        });
    }

    /// <summary>Linhas registradas em tocado_em_AAAA-MM-DD.csv; uma linha ruim não pode derrubar a grade.</summary>
    public async Task<IReadOnlyList<MsPlayedEntry>> ReadPlayedAsync(string folder, DateOnly gradeDate)
    {
        var content = await ReadSharedAsync(Path.Combine(folder, MsPlayedEntry.FileName(gradeDate)));
        if (content is null) return Array.Empty<MsPlayedEntry>();
        var entries = new List<MsPlayedEntry>();
        // Skip(1) drops the header. The final newline leaves an empty last piece, which becomes a
        // single empty field and fails the Count < 4 test.
        foreach (var raw in content.Split('\n').Skip(1))
        {
            // Strips the carriage return that CRLF line endings leave on each piece.
            var f = SplitCsv(raw.TrimEnd('\r'));
            // A line with any unparseable field is skipped silently, so one bad record does not
            // stop the rest from loading.
            if (f.Count < 4
                || !DateTime.TryParseExact(f[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var playedAt)
                || !DateOnly.TryParseExact(f[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var grade)
                || !int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seq)
                || !Enum.TryParse<MsPlayedResult>(f[3], ignoreCase: true, out var result))
                continue;
            entries.Add(new MsPlayedEntry
            {
                PlayedAt = playedAt,
                GradeDate = grade,
                Seq = seq,
                Result = result,
                FilePath = f.Count > 4 && f[4].Length > 0 ? f[4] : null,
                Note = f.Count > 5 && f[5].Length > 0 ? f[5] : null
            });
        }
        return entries;
    }

    // ----- arquivo -----

    private static async Task WriteAtomicAsync(string folder, string fileName, string content)
    {
        try { Directory.CreateDirectory(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new MsExchangeException($"Não consegui abrir a pasta de troca {folder}.", ex); }
        var target = Path.Combine(folder, fileName);
        // The leading dot and .tmp suffix keep it out of the grade_*.json listing, and the GUID
        // keeps concurrent writers from sharing a temporary file; it sits in the same folder as
        // the target.
        var temp = Path.Combine(folder, $".{fileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temp, content, new UTF8Encoding(false));
            await RetryAsync(() =>
            {
                // Replaces the target in one move, so a reader gets either the old file or the new
                // one, never half a write.
                File.Move(temp, target, overwrite: true);
                return Task.CompletedTask;
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the delete also fails, the temporary file stays on disk.
            TryDelete(temp);
            throw new MsExchangeException($"Não consegui gravar {fileName} na pasta de troca {folder}.", ex);
        }
    }

    /// <summary>
    /// Lê com compartilhamento do outro lado: a outra máquina pode estar gravando neste instante.
    /// Arquivo ausente devolve null — ausência é estado válido aqui, não erro.
    /// </summary>
    private static async Task<string?> ReadSharedAsync(string path)
    {
        // If the file disappears between this check and the open, the FileNotFoundException catch
        // below still returns null.
        if (!File.Exists(path)) return null;
        string? text = null;
        try
        {
            await RetryAsync(async () =>
            {
                // ReadWrite and Delete sharing let the other machine keep writing, replacing or
                // deleting the file while it is read.
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // BOM detection lets the CSV log, which starts with a BOM, decode without a stray
                // character.
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                text = await reader.ReadToEndAsync();
            });
        }
        catch (FileNotFoundException) { return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new MsExchangeException($"Não consegui ler {Path.GetFileName(path)} da pasta de troca.", ex);
        }
        return text;
    }

    private static async Task RetryAsync(Func<Task> action)
    {
        // With 4 attempts, three failures wait 150, 300 and 450 ms (900 ms in total) and the
        // fourth failure propagates. Only IOException and its subclasses are retried.
        const int attempts = 4;
        for (var attempt = 1; ; attempt++)
        {
            try { await action(); return; }
            catch (IOException) when (attempt < attempts) { await Task.Delay(150 * attempt); }
        }
    }

    private static void TryDelete(string path)
    {
        // Every exception is swallowed because this runs while another error is already being
        // thrown.
        try { File.Delete(path); } catch { /* temporário fica para o diagnóstico */ }
    }

    // ----- CSV -----

    private const string CsvHeader = "tocou_em;dia_grade;seq;resultado;arquivo;obs";

    private static string Csv(string? value)
    {
        // Null and empty both become an empty field.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Replacing line breaks keeps one record per line, so only ';' and '"' can still trigger
        // quoting below.
        value = value.Replace('\r', ' ').Replace('\n', ' '); // log de uma linha por registro
        // For example, a;b is written as "a;b", and say "x" as "say ""x""".
        if (value.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0) return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Reverses Csv. A quote toggles quoted mode, a doubled quote inside quotes yields one quote,
    /// and ';' outside quotes ends a field: "a;b";c gives [a;b, c].
    /// </summary>
    private static List<string> SplitCsv(string line)
    {
        var fields = new List<string>();
        var cur = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cur.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ';') { fields.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        // The last field is added after the loop, so n unquoted semicolons give n + 1 fields, and
        // an empty line gives one empty field.
        fields.Add(cur.ToString());
        return fields;
    }

    /// <summary>Existe e dá para gravar? Texto pronto para mostrar na tela, ou null se está tudo certo.</summary>
    public string? CheckFolder(string folder)
    {
        // A blank path is reported before anything touches the disk.
        if (string.IsNullOrWhiteSpace(folder)) return "Nenhuma pasta de troca escolhida.";
        try
        {
            Directory.CreateDirectory(folder);
            // Writing and deleting a real file tests write permission, not just that the folder
            // exists.
            var probe = Path.Combine(folder, $".teste_{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return null;
        }
        catch (UnauthorizedAccessException) { return $"Sem permissão para gravar em {folder}."; }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException)
        { return $"Não consegui usar a pasta {folder}: {ex.Message}"; }
    }
}
