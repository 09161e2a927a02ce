using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models.MidiaScheduler;
using RadioAutomation.Core.Services.MidiaScheduler;
namespace RadioAutomation.Data.MidiaScheduler;

/// <summary>Orquestra inventário → geração → gravação → exportação.</summary>
public class MsGenerationService
{
    private readonly IMidiaSchedulerRepository _repository;
    private readonly MsGenerationStore _store;
    private readonly MsInventoryScanner _scanner;
    private readonly MsExchangeStore _exchange;
    private readonly MsGenerator _generator = new();

    public MsGenerationService(IMidiaSchedulerRepository repository, MsGenerationStore store,
        MsInventoryScanner scanner, MsExchangeStore exchange)
    {
        _repository = repository;
        _store = store;
        _scanner = scanner;
        _exchange = exchange;
    }

    /* ---------------- Inventário ---------------- */

    public async Task<List<MsSource>> GetAllSourcesAsync()
    {
        // General sources first, then each template's own sources, so a folder listed in both
        // comes back twice.
        var sources = new List<MsSource>(await _repository.GetSourcesAsync());
        foreach (MsBlockTemplate t in await _repository.GetTemplatesAsync())
            sources.AddRange(await _repository.GetSourcesAsync(t.Id));
        return sources;
    }

    /// <summary>Lê as pastas e atualiza o inventário. Demorado: roda fora da interface.</summary>
    public async Task<MsScanResult> RefreshInventoryAsync(IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        List<MsSource> sources = await GetAllSourcesAsync();
        return await Task.Run(() => _scanner.ScanAsync(sources, progress, cancellationToken), cancellationToken);
    }

    /// <summary>Totais do inventário por tipo, para a tela de geração.</summary>
    public async Task<Dictionary<MsSourceKind, int>> CountInventoryAsync()
    {
        IReadOnlyList<MsInventoryItem> inv = await _store.GetInventoryAsync();
        return inv.Where(i => i.IsValid).GroupBy(i => i.Kind).ToDictionary(g => g.Key, g => g.Count());
    }

    /* ---------------- Geração ---------------- */

    public async Task<MsGenerationOutcome> GenerateAsync(MsGenerationRequest request, bool export = true,
        IProgress<string>? progress = null)
    {
        progress?.Report("Preparando o acervo…");
        MsSettings settings        = await _repository.GetSettingsAsync();
        IReadOnlyList<MsBlockTemplate> templates = await _repository.GetTemplatesAsync();
        List<MsSource> sources     = await GetAllSourcesAsync();
        List<MsInventoryItem> inventory = await _store.GetInventoryAsync();
        MsPools pools              = BuildPools(sources, inventory);
        List<MsCycleState> cycles  = await _store.GetCyclesAsync();
        // History is read from the first day with a depth of 2, so rotation can avoid repeating
        // recent music.
        List<MsMusicHistoryEntry> history = await _store.GetMusicHistoryAsync(request.FirstDay, 2);
        // The period is clamped to 1..62 days for reading the calendar, so a request of 0 days
        // still looks at the first day and one of 100 looks at only 62.
        MsEventContext events      = await BuildEventContextAsync(request.FirstDay,
            Math.Clamp(request.Days, 1, 62), inventory, progress);

        progress?.Report("Montando a programação…");
        MsGenerationResult result = await Task.Run(() =>
            _generator.Generate(request, settings, templates, pools, cycles, history, events));

        var outcome = new MsGenerationOutcome();
        outcome.Warnings.AddRange(result.Warnings);
        // With no grades there is nothing to save: cycles stay untouched and only the warnings go
        // back.
        if (result.Grades.Count == 0)
            return outcome;

        progress?.Report("Gravando…");
        foreach (MsGradeFile grade in result.Grades)
        {
            // Each grade is saved as approved before any delivery, so a failing exchange folder
            // never loses a generated schedule; ExportAsync can resend it later from the store.
            await _store.SaveGridAsync(grade, "aprovada");
        }

        // O cursor de ciclo só anda quando já foi escrito no banco: assim nada fica empurrado a troco de nada.
        await _store.SaveCyclesAsync(result.Cycles);
        outcome.Grades.AddRange(result.Grades);

        if (export)
        {
            progress?.Report("Entregando ao Mídia Rádio Studio…");
            // O automático sai junto, intacto, a cada entrega: nunca fica mais velho que a grade que acompanha.
            await ExportAutopilotAsync();
            // The exchange folder is read once per generation; every grade of this run goes to the
            // same place even if settings change mid-export.
            string folder = settings.GetExchangeFolder();
            foreach (MsGradeFile grade in result.Grades)
            {
                try
                {
                    // The Studio gets a copy with translated paths; the stored grade keeps the
                    // local paths.
                    await _exchange.WriteGradeAsync(folder, ForStudio(grade, settings.PathMappings));
                    outcome.Exported++;
                }
                catch (MsExchangeException ex)
                {
                    outcome.ExportError = ex.Message + " A grade ficou gravada aqui; use Entregar de novo quando a pasta voltar.";
                    // Stops at the first delivery failure: later grades are left undelivered
                    // rather than retried, and Exported tells the caller how many made it before
                    // the break.
                    break;
                }
            }
        }

        return outcome;
    }

    /// <summary>O contexto do calendário para gerar o período: eventos, modelos e áudios abertos.</summary>
    /// <param name="inventory">Se o chamador já leu o acervo, para não ler duas vezes; sem ele, lê agora.</param>
    public async Task<MsEventContext> BuildEventContextAsync(DateOnly firstDay, int days,
        IReadOnlyList<MsInventoryItem>? inventory = null, IProgress<string>? progress = null)
    {
        var context = new MsEventContext();
        // An event is kept only if it occurs at least once inside the period; the rest of the work
        // runs only for these.
        var inPeriod = (await _repository.GetEventsAsync())
            .Where(e => MsEvent.Occurrences([e], firstDay, days).Count > 0)
            .ToList();
        if (inPeriod.Count == 0)
            return context;

        context.Events.AddRange(inPeriod);
        foreach (MsProgramModel model in await _repository.GetProgramModelsAsync())
            context.Programs[model.Id] = model;

        progress?.Report($"Lendo os áudios de {inPeriod.Count} evento(s) do calendário…");
        (HashSet<string> files, HashSet<string> folders) = MsEventContext.Needs(inPeriod, context.Programs);
        // Reuses the caller's inventory when given, so GenerateAsync reads the store once for both
        // pools and events.
        inventory ??= await _store.GetInventoryAsync();
        await Task.Run(() => _scanner.ReadForEvents(files, folders, inventory, context));
        return context;
    }

    /// <summary>Entrega o automático sob demanda, na mesma pasta da grade.
    /// Devolve o motivo da falha para o chamador mostrar, ou nulo quando entregou.</summary>
    public async Task<string?> ExportAutopilotAsync()
    {
        MsSettings settings = await _repository.GetSettingsAsync();
        // Only the general sources are read here, not the ones tied to templates, so the fallback
        // folders come from general emergency and music sources alone.
        IReadOnlyList<MsSource> sources = await _repository.GetSourcesAsync();
        // Automático não tem plano e segue o sistema inteiro: quem toca é o que está no banco, nunca o que foi gerado há dias.
        var file = new MsAutopilotFile
        {
            EmergencyFolders = sources.Where(s => s.Kind == MsSourceKind.Emergencia)
                .Select(s => MsPathMapping.Apply(s.FolderPath, settings.PathMappings)).ToList(),
            MusicFolders = sources.Where(s => s.Kind == MsSourceKind.Musica)
                .Select(s => MsPathMapping.Apply(s.FolderPath, settings.PathMappings)).ToList(),
        };
        try
        {
            await _exchange.WriteAutopilotAsync(settings.GetExchangeFolder(), file);
            return null;
        }
        catch (MsExchangeException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Reentrega grades já geradas. Devolve quantas foram entregues e, se parou, o motivo.</summary>
    public async Task<(int Exported, string? Error)> ExportAsync(IEnumerable<DateOnly> days)
    {
        MsSettings settings = await _repository.GetSettingsAsync();
        string folder = settings.GetExchangeFolder();
        int exported = 0;
        foreach (DateOnly day in days)
        {
            MsGradeFile? grade = await _store.GetGridAsync(day);
            // Days without a saved grade are skipped silently and do not count as exported.
            if (grade is null)
                continue;
            try
            {
                await _exchange.WriteGradeAsync(folder, ForStudio(grade, settings.PathMappings));
                exported++;
            }
            catch (MsExchangeException ex)
            {
                // Returns at the first failure with the count so far; later days are not
                // attempted.
                return (exported, ex.Message);
            }
        }
        return (exported, null);
    }

    /// <summary>A cópia que vai para o Studio, com os caminhos do Mídia Rádio.</summary>
    public static MsGradeFile ForStudio(MsGradeFile grade, IReadOnlyList<MsPathMapping> mappings)
    {
        // With no valid mapping the same instance is returned, not a copy; callers must not change
        // it expecting the stored grade to stay intact.
        if (mappings is null || !mappings.Any(m => m.IsValid))
            return grade;
        return new MsGradeFile
        {
            FormatVersion = grade.FormatVersion,
            Generator = grade.Generator,
            GeneratedAt = grade.GeneratedAt,
            Date = grade.Date,
            Revision = grade.Revision,
            TemplateName = grade.TemplateName,
            Warnings = [.. grade.Warnings],
            Items = [.. grade.Items.Select(i => new MsGradeEntry
            {
                Seq = i.Seq, Start = i.Start, Kind = i.Kind, Timing = i.Timing,
                FilePath = MsPathMapping.Apply(i.FilePath, mappings),
                Title = i.Title, Artist = i.Artist, DurationMs = i.DurationMs,
                Block = i.Block, Reference = i.Reference,
            })],
        };
    }

    /* ---------------- Consultas ---------------- */

    public Task<List<MsGridSummary>> ListGridsAsync() => _store.ListGridsAsync();

    public Task<MsGradeFile?> GetGridAsync(DateOnly day) => _store.GetGridAsync(day);

    /* ---------------- Áudios e prefixos ---------------- */

    /// <summary>Divide o acervo nos grupos que a grade usa, a partir das regras das fontes cadastradas.</summary>
    public static MsPools BuildPools(IReadOnlyList<MsSource> sources, IReadOnlyList<MsInventoryItem> inventory)
    {
        var pools = new MsPools();

        /* Fontes sem modelo específico formam o grupo geral de cada tipo. */
        var validInventory = inventory.Where(i => i.IsValid).ToList();
        foreach (MsSourceKind kind in Enum.GetValues<MsSourceKind>())
        {
            var general = sources.Where(s => s.Kind == kind && s.TemplateId is null).Select(s => s.FolderPath).ToList();
            // An item belongs to the general pool of its kind when it lies under any folder of a
            // general source of that kind; a kind with no such source gets an empty list.
            pools.General[kind] = validInventory.Where(i => i.Kind == kind && general.Any(f => InFolder(i.FilePath, f))).ToList();
        }

        foreach (IGrouping<(int Template, MsSourceKind Kind), MsSource> group in
                 sources.Where(s => s.TemplateId is not null).GroupBy(s => (s.TemplateId!.Value, s.Kind)))
        {
            var folders = group.Select(s => s.FolderPath).ToList();
            // Template pools filter by kind and by folder, so only items of the group's kind under
            // these folders land in this group.
            pools.ByTemplate[group.Key] = validInventory.Where(i => i.Kind == group.Key.Kind && folders.Any(f => InFolder(i.FilePath, f))).ToList();
        }
        return pools;
    }

    private static bool InFolder(string path, string folder) => MsInventoryScanner.IsUnder(path, folder);
}
