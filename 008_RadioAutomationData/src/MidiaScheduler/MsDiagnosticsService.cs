/*
 * Runs a fixed series of health checks over the scheduling setup and returns them as one list of
 * MsCheck entries, each with a level, a category, a message and an optional hint. RunAsync reads
 * the settings and sources once, decides from the exchange folder whether the setup is networked,
 * then runs the folder, inventory, program and event, hora certa, exchange and backup checks in
 * that order. Every stage appends to the same list, so the result keeps that order. Clock,
 * IsMappedNetworkDrive and FreeDiskBytes are replaceable delegates behind the date, drive-letter
 * and free-space checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models.MidiaScheduler;

namespace RadioAutomation.Data.MidiaScheduler;

/// <summary>
/// Checks the whole setup and reports, in plain words, what would come to the air
/// silent or wrong today or on the following day.
/// </summary>
public class MsDiagnosticsService
{
    /// <summary>
    /// Valid music items above zero but below this count add a warning that the no-repeat rule may
    /// run out of songs. For example, 149 songs warn and 150 do not.
    /// </summary>
    public const int FewSongs = 150;

    /// <summary>
    /// 500 × 1024 × 1024 = 524,288,000 bytes. Free space below this adds a disk warning, but only
    /// when FreeDiskBytes returns a value.
    /// </summary>
    private const long LowDiskBytes = 500L * 1024 * 1024;

    /// <summary>
    /// The repository supplies settings, sources, programs and events. The generation store
    /// supplies the inventory and the generated grids, the exchange store reads the shared folder,
    /// and the backup service lists the backups.
    /// </summary>
    private readonly IMidiaSchedulerRepository _repository;
    private readonly MsGenerationStore _store;
    private readonly MsExchangeStore _exchange;
    private readonly MsBackupService _backups;

    public MsDiagnosticsService(
        IMidiaSchedulerRepository repository,
        MsGenerationStore store,
        MsExchangeStore exchange,
        MsBackupService backups)
    {
        _repository = repository;
        _store = store;
        _exchange = exchange;
        _backups = backups;
    }

    /// <summary>Injected so the date and "stopped giving notice" checks are reproducible.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.Now;

    /// <summary>
    /// Whether a letter-mapped path is a network drive on this machine. Injected so
    /// tests can cover it without depending on how the OS reports drives.
    /// </summary>
    public Func<string, bool> IsMappedNetworkDrive { get; set; } = DefaultIsMappedNetworkDrive;

    /// <summary>
    /// Free space on the data drive, in bytes; null when unknown. Injected so the
    /// low-space check can be covered without a real nearly full disk.
    /// </summary>
    public Func<long?> FreeDiskBytes { get; set; } = () => null;

    /// <summary>
    /// Reports a progress message before each stage. Cancellation is checked before the inventory,
    /// program and exchange stages, but not before the backups. Exceptions from the repository or
    /// stores other than MsExchangeException are not caught here and reach the caller.
    /// </summary>
    public async Task<List<MsCheck>> RunAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var checks = new List<MsCheck>();
        var settings = await _repository.GetSettingsAsync();
        var sources = (await _repository.GetSourcesAsync()).ToList();
        var exchangeFolder = settings.GetExchangeFolder();
        // CheckFolders uses this to decide whether local source folders deserve a warning: the
        // warning only matters when the exchange folder sits on a network share.
        var networked = IsNetworkPath(exchangeFolder);

        progress?.Report("Conferindo as pastas…");
        // Directory.Exists on an unreachable share can block for a while, so the folder checks run
        // on the thread pool. Passing the token only prevents the work from starting; it does not
        // stop it once it is running.
        await Task.Run(() => CheckFolders(checks, settings, sources, networked), cancellationToken);

        progress?.Report("Conferindo o acervo…");
        cancellationToken.ThrowIfCancellationRequested();
        var inventory = await _store.GetInventoryAsync();
        CheckInventory(checks, sources, inventory);

        progress?.Report("Conferindo programas e calendário…");
        cancellationToken.ThrowIfCancellationRequested();
        var programs = await _repository.GetProgramModelsAsync();
        var events = await _repository.GetEventsAsync();
        await Task.Run(() => CheckProgramsAndEvents(checks, programs, events), cancellationToken);
        // Needs only the settings and does no I/O, so it runs inline.
        CheckHoraCerta(checks, settings);

        progress?.Report("Conferindo a pasta de troca e o Studio…");
        cancellationToken.ThrowIfCancellationRequested();
        await CheckExchangeAsync(checks, settings, exchangeFolder);

        progress?.Report("Conferindo os backups…");
        CheckBackups(checks);

        return checks;
    }

    private void CheckFolders(
        List<MsCheck> checks, MsSettings settings, List<MsSource> sources, bool networked)
    {
        // All is true on an empty list, so with no sources both this error and the emergency
        // warning below are added, and the final Ok line is skipped.
        if (sources.All(s => s.Kind != MsSourceKind.Music))
            checks.Add(new MsCheck(MsCheckLevel.Error, "Pastas",
                "Nenhuma pasta de músicas escolhida.",
                "Em Pastas e configurações, clique em + Adicionar pasta ao lado de Músicas."));
        if (sources.All(s => s.Kind != MsSourceKind.EmergencyPlaylist))
            checks.Add(new MsCheck(MsCheckLevel.Warning, "Pastas",
                "Sem pasta de emergência: se a grade acabar, o Studio toca as pastas de músicas.",
                "Escolha uma pasta de emergência em Pastas e configurações (opcional)."));

        // Counts every source that got an error or a warning in the loop. Any nonzero count
        // suppresses the Ok summary at the end.
        var unreachable = 0;
        foreach (var source in sources)
        {
            var label = KindLabel(source.Kind);
            if (!Directory.Exists(source.FolderPath))
            {
                unreachable++;
                checks.Add(new MsCheck(MsCheckLevel.Error, "Pastas",
                    $"{label}: a pasta {source.FolderPath} não existe ou está fora do ar.",
                    IsNetworkPath(source.FolderPath)
                        ? "Confira se o computador que compartilha a pasta está ligado e se a rede está funcionando."
                        : "Escolha a pasta de novo ou ligue o disco onde ela está."));
                // A missing folder already has its error, so the drive-mapping checks are skipped
                // for it.
                continue;
            }

            // The studio PC may map the share to another drive letter, so a local
            // path would not resolve over there.
            if (networked && !MsPathMapping.Covers(source.FolderPath, settings.PathMappings))
            {
                // Outcomes when the exchange folder is on the network and no mapping covers the
                // source: M:\Musicas on a network drive gets this warning; C:\Musicas gets the
                // next one; \\SRV\Musicas gets no warning, because a UNC path reads the same on
                // both PCs.
                if (IsMappedNetworkDrive(source.FolderPath))
                {
                    unreachable++;
                    checks.Add(new MsCheck(MsCheckLevel.Warning, "Pastas",
                        $"{label}: {source.FolderPath} está numa unidade de rede com letra. O PC do ar pode não ter essa mesma letra.",
                        "Use o caminho de rede (ex.: \\\\SERVIDOR\\Musicas) ou cadastre a tradução em Pastas e configurações › Como o PC do ar enxerga as pastas."));
                }
                else if (!IsNetworkPath(source.FolderPath))
                {
                    unreachable++;
                    checks.Add(new MsCheck(MsCheckLevel.Warning, "Pastas",
                        $"{label}: {source.FolderPath} é uma pasta deste computador, e a pasta de troca está na rede. Se o Studio estiver em outro PC, ele não vai achar os arquivos.",
                        "Compartilhe a pasta e cadastre a tradução em Pastas e configurações › Como o PC do ar enxerga as pastas. Se os dois programas estão no mesmo PC, ignore."));
                }
            }
        }

        // The Ok line appears only when at least one source exists and none was flagged above.
        if (unreachable == 0 && sources.Count > 0)
            checks.Add(new MsCheck(MsCheckLevel.Ok, "Pastas",
                $"{sources.Count} pasta(s) encontradas e acessíveis."));
    }

    private static void CheckInventory(
        List<MsCheck> checks, List<MsSource> sources, List<MsInventoryItem> inventory)
    {
        // An empty inventory with no sources adds nothing, because CheckFolders has already
        // reported the missing music folder.
        if (inventory.Count == 0)
        {
            if (sources.Count > 0)
                checks.Add(new MsCheck(MsCheckLevel.Warning, "Acervo",
                    "O acervo ainda não foi lido.",
                    "No Gerador musical, clique em Atualizar acervo."));
            return;
        }

        var valid = inventory.Where(i => i.IsValid).ToList();
        var musicCount = valid.Count(i => i.Kind == MsSourceKind.Music);
        // Groups valid items by kind in enum order and uses lowercase labels, giving for example
        // "1200 músicas, 40 comerciais".
        var byKind = string.Join(", ", valid.GroupBy(i => i.Kind).OrderBy(g => g.Key)
            .Select(g => $"{g.Count()} {KindLabel(g.Key).ToLowerInvariant()}"));
        // Exactly one summary entry is added: an Error when no valid music exists, otherwise an Ok
        // that lists the per-kind counts and has no hint.
        checks.Add(new MsCheck(
            musicCount == 0 ? MsCheckLevel.Error : MsCheckLevel.Ok,
            "Acervo",
            musicCount == 0 ? "Nenhuma música válida no acervo." : $"Acervo: {byKind}.",
            musicCount == 0 ? "Confira a pasta de músicas e clique em Atualizar acervo." : null));
        if (musicCount > 0 && musicCount < FewSongs)
            checks.Add(new MsCheck(MsCheckLevel.Warning, "Acervo",
                $"Só {musicCount} músicas: gerando vários dias, a regra de não repetir pode faltar música.",
                "Acrescente mais músicas ou gere menos dias por vez."));

        var invalid = inventory.Where(i => !i.IsValid).ToList();
        if (invalid.Count > 0)
        {
            // Shows at most three sample file names. Items without a warning text are labelled
            // "não abre".
            var sample = string.Join("; ", invalid.Take(3).Select(
                i => Path.GetFileName(i.FilePath) + " (" + (i.Warning ?? "não abre") + ")"));
            checks.Add(new MsCheck(MsCheckLevel.Warning, "Acervo",
                $"{invalid.Count} arquivo(s) não são usados. Ex.: {sample}.",
                "Esses arquivos estão danificados, vazios ou num formato que não abre. " +
                "Troque-os ou tire da pasta."));
        }

        var noArtist = valid.Count(i => i.Kind == MsSourceKind.Music && string.IsNullOrWhiteSpace(i.Artist));
        // The percentage uses integer division, so it truncates. For example, 30 of 100 gives 30
        // and warns; 59 of 200 gives 29 (from 29.5) and does not warn.
        if (musicCount > 0 && noArtist * 100 / musicCount >= 30)
            checks.Add(new MsCheck(MsCheckLevel.Warning, "Acervo",
                $"{noArtist} música(s) sem artista na etiqueta: a regra de separar artista não vale para elas.",
                "Use o padrão \"Artista - Música\" no nome do arquivo ou preencha a etiqueta do MP3."));
    }

    private void CheckProgramsAndEvents(
        List<MsCheck> checks, IReadOnlyList<MsProgramModel> programs, IReadOnlyList<MsEvent> events)
    {
        var problems = 0;
        foreach (var program in programs)
        {
            // Empty slots are ignored. Only slots that name a file that is no longer on disk
            // count, and one warning covers all of a program's missing slots.
            var missing = program.Slots
                .Where(s => !s.IsEmpty && !File.Exists(s.FilePath))
                .ToList();
            if (missing.Count > 0)
            {
                problems++;
                checks.Add(new MsCheck(MsCheckLevel.Warning, "Programas e calendário",
                    $"{program.Name}: {missing.Count} cartão(ões) com arquivo que sumiu (ex.: {Path.GetFileName(missing[0].FilePath)}).",
                    "Abra o programa em Programas e programetes e escolha o arquivo de novo."));
            }

            // Checks the program's four folders. Blank entries mean the folder is not in use and
            // are skipped; each missing folder gets its own warning.
            foreach (var folder in new[]
                     {
                         program.EditionFolder, program.ProgrammeteFolder,
                         program.ComerciaisFolder, program.ChamadasFolder
                     })
            {
                if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
                {
                    problems++;
                    checks.Add(new MsCheck(MsCheckLevel.Warning, "Programas e calendário",
                        $"{program.Name}: a pasta {folder} não existe.",
                        "Escolha a pasta de novo no programa."));
                }
            }
        }

        var today = DateOnly.FromDateTime(Clock());
        // Keeps enabled events that have not ended. One-off events must also start today or later.
        // For example, a one-off event that started yesterday is dropped, while a weekly event
        // that started last month with no end date is kept.
        var upcoming = events.Where(e => e.Enabled
            && (e.EndDate == null || e.EndDate >= today)
            && (e.Recurrence != MsRecurrence.Once || e.StartDate >= today));
        foreach (var ev in upcoming)
        {
            // An audio event with a blank path or a missing file is an Error. The continue skips
            // the program check, which cannot apply to this event.
            if (ev.Kind == MsEventKind.Audio
                && (string.IsNullOrWhiteSpace(ev.FilePath) || !File.Exists(ev.FilePath)))
            {
                problems++;
                checks.Add(new MsCheck(MsCheckLevel.Error, "Programas e calendário",
                    $"Evento \"{ev.Name}\": o áudio {Path.GetFileName(ev.FilePath)} não foi encontrado.",
                    "Abra o evento no Calendário e escolha o arquivo de novo."));
                continue;
            }

            // Flags program events that have no program id, or whose id matches none of the loaded
            // programs.
            if (ev.Kind == MsEventKind.Program
                && (ev.ProgramModelId is not int programId || programs.All(p => p.Id != programId)))
            {
                problems++;
                checks.Add(new MsCheck(MsCheckLevel.Error, "Programas e calendário",
                    $"Evento \"{ev.Name}\": o programa dele foi excluído.",
                    "Exclua o evento ou escolha outro programa."));
            }
        }

        // The Ok message counts all programs and all enabled events, not only the upcoming ones
        // checked above.
        if (problems == 0)
            checks.Add(new MsCheck(MsCheckLevel.Ok, "Programas e calendário",
                $"{programs.Count} programa(s) e {events.Count(e => e.Enabled)} evento(s) ligados, todos com os arquivos no lugar."));
    }

    private static void CheckHoraCerta(List<MsCheck> checks, MsSettings settings)
    {
        // Only fixed-hours mode with an empty hour list is reported. This check never adds an Ok
        // entry.
        if (settings.HoraCertaMode == MsHoraCertaMode.FixedHours && settings.HoraCertaHours.Count == 0)
            checks.Add(new MsCheck(MsCheckLevel.Warning, "Hora certa",
                "Hora certa marcada para horários fixos, mas nenhum horário foi escolhido.",
                "Marque os horários nos quadradinhos em Pastas e configurações."));
    }

    private async Task CheckExchangeAsync(List<MsCheck> checks, MsSettings settings, string folder)
    {
        // CheckFolder returns null when the folder is usable and a message otherwise. On a
        // message, the method returns early and skips all grade and Studio checks.
        var folderProblem = await Task.Run(() => _exchange.CheckFolder(folder));
        if (folderProblem != null)
        {
            checks.Add(new MsCheck(MsCheckLevel.Error, "Ligação com o Studio", folderProblem,
                "Em Pastas e configurações › Pasta de troca, escolha uma pasta em que este PC consiga gravar."));
            return;
        }

        checks.Add(new MsCheck(MsCheckLevel.Ok, "Ligação com o Studio", $"Pasta de troca OK: {folder}"));

        var today = DateOnly.FromDateTime(Clock());
        var delivered = _exchange.ListGradeDates(folder);
        var generated = (await _store.ListGridsAsync()).Select(g => g.Date).ToHashSet();
        // Checks today and tomorrow. A delivered day adds nothing. A day that was generated but
        // not delivered is a Warning. A day never generated is an Error for today and a Warning
        // for tomorrow.
        foreach (var (date, dayLabel) in new[] { (today, "hoje"), (today.AddDays(1), "amanhã") })
        {
            if (delivered.Contains(date))
                continue;
            checks.Add(generated.Contains(date)
                ? new MsCheck(MsCheckLevel.Warning, "Ligação com o Studio",
                    $"A programação de {dayLabel} foi gerada, mas não está na pasta de troca.",
                    "Na Programação gerada, escolha o dia e clique em Entregar de novo ao Studio.")
                : new MsCheck(date == today ? MsCheckLevel.Error : MsCheckLevel.Warning, "Ligação com o Studio",
                    $"Ainda não há programação de {dayLabel}.",
                    date == today
                        ? "No Gerador musical, clique em Hoje. Até lá o Studio toca o piloto automático."
                        : "No Gerador musical, clique em Amanhã (ou Semana inteira)."));
        }

        // A read failure adds its message as a warning and leaves status null. The null check
        // below then also adds the "no signal yet" warning, so both entries appear.
        MsStudioStatus? status = null;
        try
        {
            status = await _exchange.ReadStatusAsync(folder);
        }
        catch (MsExchangeException ex)
        {
            checks.Add(new MsCheck(MsCheckLevel.Warning, "Ligação com o Studio", ex.Message));
        }

        if (status == null)
        {
            checks.Add(new MsCheck(MsCheckLevel.Warning, "Ligação com o Studio",
                "O Mídia Rádio Studio ainda não deu sinal nesta pasta.",
                "No Studio, use Ferramentas › Pasta de troca do Mídia Scheduler (a mesma pasta) e marque Tocar a programação do Mídia Scheduler."));
            return;
        }

        // Compares the Studio's last update time with the injected clock, so any gap longer than
        // StaleAfter counts as silence.
        var silence = Clock() - status.UpdatedAt;
        var station = string.IsNullOrWhiteSpace(status.Station) ? "PC do ar" : status.Station;
        if (silence > MsStudioStatus.StaleAfter)
            checks.Add(new MsCheck(MsCheckLevel.Warning, "Ligação com o Studio",
                $"O Studio ({station}) está sem dar notícia desde {status.UpdatedAt:dd/MM HH:mm}.",
                "Confira se o Mídia Rádio Studio está aberto e se a opção Tocar a programação do Mídia Scheduler está marcada."));
        else
            checks.Add(new MsCheck(MsCheckLevel.Ok, "Ligação com o Studio",
                $"Studio conectado ({station}){(status.OnAir ? ", no ar em AUTO" : "")}."));

        // Key used to look up today's imported revision in the Studio status.
        var todayKey = today.ToString("yyyy-MM-dd");
        // Compares revisions only when today's grade was delivered and the Studio is recent. A
        // null grade adds no warning. A missing entry for today, or a different revision, does add
        // one.
        if (delivered.Contains(today) && silence <= MsStudioStatus.StaleAfter)
        {
            try
            {
                var grade = await _exchange.ReadGradeAsync(folder, today);
                if (grade != null
                    && (!status.ImportedGrades.TryGetValue(todayKey, out var importedRevision)
                        || importedRevision != grade.Revision))
                    checks.Add(new MsCheck(MsCheckLevel.Warning, "Ligação com o Studio",
                        "O Studio ainda não pegou a versão mais nova da programação de hoje.",
                        "Ele confere a cada 30 segundos. Se continuar assim, confira se a opção do Mídia Scheduler está marcada no Studio."));
            }
            catch (MsExchangeException ex)
            {
                // A grade that fails to read is an Error, unlike a status read failure, which is
                // only a warning.
                checks.Add(new MsCheck(MsCheckLevel.Error, "Ligação com o Studio", ex.Message,
                    "Gere o dia de novo."));
            }
        }

        // ^1 shows the last entry of MissingFiles as the example.
        if (status.MissingFiles.Count > 0)
            checks.Add(new MsCheck(MsCheckLevel.Error, "Ligação com o Studio",
                $"O PC do ar não achou {status.MissingFiles.Count} arquivo(s) da programação. Ex.: {status.MissingFiles[^1]}",
                "Os dois computadores precisam enxergar as pastas. Use caminho de rede ou cadastre a tradução em Pastas e configurações › Como o PC do ar enxerga as pastas."));

        // Drops Studio errors whose text contains the name of any missing file (ignoring case),
        // since the entry above already covers those. Only the last three remaining errors are
        // reported.
        var otherErrors = status.Errors
            .Where(e => !status.MissingFiles.Any(f => e.Contains(FileNameOf(f), StringComparison.OrdinalIgnoreCase)))
            .TakeLast(3);
        foreach (var error in otherErrors)
            checks.Add(new MsCheck(MsCheckLevel.Warning, "Ligação com o Studio", $"O Studio avisou: {error}"));
    }

    private void CheckBackups(List<MsCheck> checks)
    {
        // Takes the first entry of the backup list as the latest one.
        var latest = _backups.List().FirstOrDefault();
        if (latest == null)
            checks.Add(new MsCheck(MsCheckLevel.Warning, "Backups",
                "Ainda não há backup das configurações.",
                "Na aba Verificar e backup, clique em Fazer backup agora."));
        else if (Clock() - latest.CreatedAt > TimeSpan.FromDays(3))
            checks.Add(new MsCheck(MsCheckLevel.Warning, "Backups",
                $"O último backup é de {latest.CreatedAt:dd/MM/yyyy}.",
                "Clique em Fazer backup agora."));
        else
            checks.Add(new MsCheck(MsCheckLevel.Ok, "Backups",
                $"Último backup: {latest.CreatedAt:dd/MM/yyyy HH:mm} ({_backups.List().Count} guardados)."));

        // The default FreeDiskBytes returns null, so this check is skipped unless a provider is
        // assigned. MB uses integer division: 400,000,000 bytes shows as 381 MB.
        if (FreeDiskBytes() is long free && free < LowDiskBytes)
            checks.Add(new MsCheck(MsCheckLevel.Warning, "Disco",
                $"Pouco espaço livre no disco ({free / (1024 * 1024)} MB).",
                "Libere espaço: com o disco cheio, as grades e os backups deixam de ser gravados."));
    }

    /// <summary>
    /// Splits on both backslash and slash whatever the OS. With no separator, LastIndexOfAny
    /// returns -1, the start becomes 0 and the whole string is returned.
    /// </summary>
    private static string FileNameOf(string path)
    {
        var start = path.LastIndexOfAny(new[] { '\\', '/' }) + 1;
        return path.Substring(start);
    }

    /// <summary>
    /// True only for UNC-style prefixes, either \\ or //. Blank paths and drive-letter paths return
    /// false, even when the letter maps to a share.
    /// </summary>
    public static bool IsNetworkPath(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && (path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal));

    /// <summary>
    /// Only a Windows path whose second character is a colon is tested. Bad letters and I/O or
    /// access failures while querying the drive count as not a network drive.
    /// </summary>
    private static bool DefaultIsMappedNetworkDrive(string path)
    {
        if (!OperatingSystem.IsWindows() || path.Length < 2 || path[1] != ':')
            return false;
        try
        {
            return new DriveInfo(path.Substring(0, 1)).DriveType == DriveType.Network;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Portuguese display labels used in the check messages. Kinds not listed fall back to the enum
    /// name.
    /// </summary>
    public static string KindLabel(MsSourceKind kind) => kind switch
    {
        MsSourceKind.Music => "Músicas",
        MsSourceKind.Commercial => "Comerciais",
        MsSourceKind.Promo => "Chamadas",
        MsSourceKind.Jingle => "Vinhetas",
        MsSourceKind.EmergencyPlaylist => "Emergência",
        _ => kind.ToString()
    };
}
