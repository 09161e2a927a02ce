/*
 * Builds one grade per requested day by moving a clock along the day and stamping each placed item
 * with it. Generate creates a single Run that keeps the pool cycles, the artist history and the
 * random source across all the days. Each day, BuildDay resets the day's state and loops over
 * blocks, and AddStep turns each step into draws from a pool. Before each placement, FlushDue puts
 * in the events and time checks that are due. Draw and Refill keep per-pool cycle state, which is
 * returned in the result for the caller to save.
 */
using RadioAutomation.Core.Models.MidiaScheduler;

namespace RadioAutomation.Core.Services.MidiaScheduler;

/// <summary>
/// Monta a grade de cada dia pedido. A janela diária é preenchida com blocos do modelo que vale para o dia
/// da semana e a hora; cada passo sorteia do seu pool sem repetir antes de o ciclo do pool acabar, mantendo
/// o artista separado em músicas e em minutos (contando o histórico). Os eventos do calendário entram no
/// horário: os de horário fixo exatamente nele, os demais no primeiro fim de música a partir do horário
/// menos a tolerância. A hora certa entra como o modo da configuração manda. O mesmo Seed dá a mesma grade.
/// </summary>
public class MsGenerator
{
    /// <summary>
    /// Days are built in order with one shared Run, so a song drawn on the first day counts for
    /// cycles and artist separation on the next ones.
    /// </summary>
    public MsGenerationResult Generate(MsGenerationRequest request, MsSettings settings,
        IReadOnlyList<MsBlockTemplate> templates, MsPools pools, List<MsCycleState> cycles,
        List<MsMusicHistoryEntry> history, MsEventContext events)
    {
        var run = new Run(request, settings, templates, pools, cycles, history, events);
        var result = new MsGenerationResult();
        // Same period the caller reads the calendar for: 1 to 62 days.
        var days = Math.Clamp(request.Days, 1, 62);
        for (var i = 0; i < days; i++)
        {
            // Day i is FirstDay plus i days; with Days 0 or below, only FirstDay is built.
            var day = request.FirstDay.AddDays(i);
            var grade = run.BuildDay(day);
            result.Grades.Add(grade);
            // Each day's warnings are copied to the overall list, prefixed with the day in
            // dd/MM/yyyy form.
            result.Warnings.AddRange(grade.Warnings.Select(w => $"{day:dd/MM/yyyy}: {w}"));
        }

        // Holds the copied input cycles as updated, plus any cycle that Draw started for a new
        // pool key.
        result.Cycles.AddRange(run.Cycles.Values);
        return result;
    }

    private sealed class Run
    {
        private readonly MsGenerationRequest _request;
        private readonly MsSettings _settings;
        private readonly IReadOnlyList<MsBlockTemplate> _templates;
        private readonly MsPools _pools;
        private readonly MsEventContext _events;
        /// <summary>
        /// With a seed, the shuffles in Refill repeat exactly, which is what makes the same Seed
        /// give the same grade.
        /// </summary>
        private readonly Random _random;

        /// <summary>Músicas já planejadas (histórico e o que esta geração pôs), em ordem de início.</summary>
        private readonly List<(string? ArtistKey, DateTime Start)> _music;

        /// <summary>
        /// Keyed by pool key, case-insensitive; if two input cycles share a key, the later one
        /// overwrites the earlier.
        /// </summary>
        public Dictionary<string, MsCycleState> Cycles { get; } = new(StringComparer.OrdinalIgnoreCase);

        // Estado do dia em montagem.
        private List<MsGradeEntry> _items = [];
        private List<string> _warnings = [];
        /// <summary>
        /// The day's clock: Add moves it forward by each item's duration, and SkipTo and PlaceEvent
        /// move it to set times.
        /// </summary>
        private DateTime _t;
        /// <summary>
        /// Counts the blocks started in the day; every entry, event pieces included, is stamped
        /// with the current count.
        /// </summary>
        private int _block;
        /// <summary>
        /// Holds hour plus day-of-year times 24 for the last time check placed; -1 means none yet
        /// today.
        /// </summary>
        private int _lastHoraCertaHour;
        /// <summary>
        /// The clock after the last event placed, so a fixed event never starts before the previous
        /// event ends.
        /// </summary>
        private DateTime _lastEventEnd;
        /// <summary>
        /// The day's time-check marks in ascending order; FlushDue consumes them.
        /// </summary>
        private Queue<DateTime> _horaCerta = new();
        /// <summary>
        /// Events of the day not yet placed; FlushDue and SkipTo only look at the first one, so
        /// this order decides which goes in first.
        /// </summary>
        private List<(MsEvent Event, DateTime Start)> _pending = [];

        public Run(MsGenerationRequest request, MsSettings settings, IReadOnlyList<MsBlockTemplate> templates,
            MsPools pools, List<MsCycleState> cycles, List<MsMusicHistoryEntry> history, MsEventContext events)
        {
            _request = request;
            _settings = settings;
            _templates = templates;
            _pools = pools;
            _events = events;
            // Without a seed, every run shuffles differently.
            _random = request.Seed is int seed ? new Random(seed) : new Random();
            // Works on copies: the caller's cycles only change when it saves the result.
            foreach (var cycle in cycles)
            {
                // The Remaining and Recent lists are copied, so draws in this run never change the
                // caller's lists.
                Cycles[cycle.PoolKey] = new MsCycleState
                {
                    PoolKey = cycle.PoolKey,
                    Remaining = [.. cycle.Remaining],
                    Recent = [.. cycle.Recent],
                    CycleNumber = cycle.CycleNumber,
                };
            }

            // ArtistAllowed walks this list from its end, so it depends on the entries being in
            // start order.
            _music = history.OrderBy(h => h.Start).Select(h => ((string?)h.ArtistKey, h.Start)).ToList();
        }

        /// <summary>
        /// Resets the per-day state, then fills the window block by block, and finally places any
        /// events left over.
        /// </summary>
        public MsGradeFile BuildDay(DateOnly day)
        {
            _items = [];
            _warnings = [];
            _block = 0;
            _lastHoraCertaHour = -1;
            var midnight = day.ToDateTime(TimeOnly.MinValue);
            // The start is kept within 0..1439; for example, a DailyStartMinute of 360 gives
            // 06:00.
            var windowStart = midnight.AddMinutes(Math.Clamp(_settings.DailyStartMinute, 0, 24 * 60 - 1));
            // The end is at least one minute after the start and at most midnight; with a start of
            // 360 and an end of 300, the end becomes 361, i.e. 06:01.
            var end = midnight.AddMinutes(Math.Clamp(_settings.DailyEndMinute, _settings.DailyStartMinute + 1, 24 * 60));
            _t = windowStart;
            _lastEventEnd = windowStart;

            _pending = [];
            // Occurrences that fall outside the window are dropped with a warning; the rest wait
            // in _pending.
            foreach (var (evt, start) in MsEvent.Occurrences(_events.Events, day, 1))
            {
                if (start < windowStart || start >= end)
                    _warnings.Add($"Evento \"{evt.Name}\" às {start:HH:mm} fica fora do horário da grade e não entrou.");
                else
                    _pending.Add((evt, start));
            }

            // Turns each hour h into midnight plus h hours; with a 06:00–22:00 window and
            // EveryHour, the marks are 06:00 through 21:00, sixteen in all.
            _horaCerta = new Queue<DateTime>(HoraCertaHours()
                .Select(h => midnight.AddHours(h))
                .Where(h => h >= windowStart && h < end));

            // A forced template is used for the whole day, whatever the weekday or hour; an
            // unknown id falls back to per-hour picking.
            MsBlockTemplate? forced = null;
            if (_request.ForcedTemplateId is int forcedId)
            {
                forced = _templates.FirstOrDefault(t => t.Id == forcedId);
                if (forced is null)
                    _warnings.Add("O modelo escolhido não existe mais; a grade seguiu os modelos de cada horário.");
            }

            if (_templates.Count == 0)
                _warnings.Add("Nenhum modelo de bloco cadastrado.");

            var used = new List<string>();
            // Each pass runs one full block of the chosen template, then picks a template again at
            // the new clock time.
            while (_t < end)
            {
                // Minutes since midnight, compared against each template's StartMinute and
                // EndMinute.
                var minute = (int)(_t - midnight).TotalMinutes;
                var template = forced ?? PickTemplate(day.DayOfWeek, minute);
                if (template is null)
                {
                    // With no template for this time, the clock jumps to the next template start
                    // or end; SkipTo still places the events that fall in the gap.
                    var next = NextBoundary(day.DayOfWeek, minute, midnight, end);
                    _warnings.Add($"{_t:HH:mm}–{next:HH:mm} ficou sem programação: nenhum modelo vale para esse horário.");
                    SkipTo(next);
                    continue;
                }

                // Template names are kept in first-use order, then joined with " + " into
                // TemplateName.
                if (!used.Contains(template.Name))
                    used.Add(template.Name);
                // A new block number is taken before the steps, so every entry of this block
                // carries it.
                _block++;
                // Kept so the block can tell afterwards whether the clock moved at all.
                var before = _t;
                foreach (var step in template.Steps.Where(s => s.Enabled && s.Quantity > 0))
                {
                    // Each step is repeated Quantity times but stops once the clock reaches the
                    // end, so the last block can be cut short.
                    for (var q = 0; q < step.Quantity && _t < end; q++)
                        AddStep(template, step.Kind);
                }

                // A block that could not advance the clock (every pool empty) would repeat forever.
                if (_t == before)
                {
                    // A forced template has nothing to hand over to, so the rest of the day is
                    // skipped.
                    var next = forced is null ? NextBoundary(day.DayOfWeek, minute, midnight, end) : end;
                    _warnings.Add($"{_t:HH:mm}–{next:HH:mm} ficou sem programação: o modelo \"{template.Name}\" não tem o que tocar.");
                    SkipTo(next);
                }
            }

            // What is still due before the end of the window goes in after the last item.
            while (_pending.Count > 0)
                PlaceEvent(_pending[0]);

            // GeneratedAt is local time; TemplateName is null when no template ran.
            return new MsGradeFile
            {
                Date = day,
                GeneratedAt = DateTime.Now,
                TemplateName = used.Count == 0 ? null : string.Join(" + ", used),
                Items = _items,
                Warnings = _warnings,
            };
        }

        /// <summary>
        /// FixedHours drops hours outside 0..23 and sorts the rest, because the queue built from
        /// them must be in ascending order; Off yields none.
        /// </summary>
        private IEnumerable<int> HoraCertaHours() => _settings.HoraCertaMode switch
        {
            MsHoraCertaMode.EveryHour => Enumerable.Range(0, 24),
            MsHoraCertaMode.FixedHours => _settings.HoraCertaHours.Where(h => h is >= 0 and <= 23).Order(),
            _ => [],
        };

        /// <summary>
        /// A template with no enabled step of quantity above zero could never advance the clock, so
        /// it is never picked.
        /// </summary>
        private static bool Usable(MsBlockTemplate template) => template.Steps.Any(s => s.Enabled && s.Quantity > 0);

        /// <summary>
        /// The narrowest template covering the weekday and minute wins over wider ones and over the default;
        /// with none covering, the default template fills the hour.
        /// </summary>
        private MsBlockTemplate? PickTemplate(DayOfWeek weekday, int minute) =>
            _templates
                .Where(t => Usable(t) && (t.Weekdays.Count == 0 || t.Weekdays.Contains(weekday))
                            && t.StartMinute <= minute && minute < t.EndMinute)
                .OrderBy(t => t.IsDefault)
                .ThenBy(t => t.EndMinute - t.StartMinute)
                .ThenBy(t => t.Weekdays.Count == 0)
                .ThenBy(t => t.Id)
                .FirstOrDefault()
            ?? _templates.Where(Usable).OrderByDescending(t => t.IsDefault).ThenBy(t => t.Id)
                .FirstOrDefault(t => t.IsDefault);

        /// <summary>
        /// Returns the smallest start or end minute after the current one, over all templates valid
        /// for the weekday; with minute 300 and templates at 360–720 and 720–1440, it returns
        /// 06:00. The result never goes past the end.
        /// </summary>
        private DateTime NextBoundary(DayOfWeek weekday, int minute, DateTime midnight, DateTime end)
        {
            var next = _templates
                .Where(t => t.Weekdays.Count == 0 || t.Weekdays.Contains(weekday))
                .SelectMany(t => new[] { t.StartMinute, t.EndMinute })
                .Where(m => m > minute)
                .DefaultIfEmpty(int.MaxValue)
                .Min();
            // A boundary of 1440 lands on the next midnight and is then held at the end.
            var at = next == int.MaxValue ? end : midnight.AddMinutes(next);
            return at < end ? at : end;
        }

        /// <summary>Advances the clock over an empty stretch, still placing the events and time checks due in it.</summary>
        private void SkipTo(DateTime target)
        {
            // Only the first pending event is considered; each pass places it, so the loop ends
            // once no pending event starts before the target.
            while (true)
            {
                // The first pending event, if it starts before the target; otherwise null.
                var due = _pending.Count > 0 && _pending[0].Start < target ? _pending[0].Start : (DateTime?)null;
                if (due is null)
                    break;
                // The clock is never moved backwards here.
                if (_t < due.Value)
                    _t = due.Value;
                // With the clock at or past the event's start, FlushDue always treats it as due
                // and places it, together with any time-check mark already reached.
                FlushDue();
            }

            // If an event already ran past the target, the clock stays where the event left it.
            if (_t < target)
                _t = target;
        }

        /// <summary>
        /// Turns one template step into at most two entries, or into a time check.
        /// </summary>
        private void AddStep(MsBlockTemplate template, MsStepKind kind)
        {
            // A time-check step adds one only when the current hour is a configured hour;
            // AddHoraCerta still adds at most one per hour.
            if (kind == MsStepKind.HoraCerta)
            {
                FlushDue();
                if (_settings.HoraCertaMode != MsHoraCertaMode.Off && HoraCertaHours().Contains(_t.Hour))
                    AddHoraCerta();
                return;
            }

            // Step kinds not listed here draw from the institutional pool.
            var source = kind switch
            {
                MsStepKind.Musica or MsStepKind.DuploAleatorio => MsSourceKind.Music,
                MsStepKind.Comercial => MsSourceKind.Commercial,
                MsStepKind.Chamada => MsSourceKind.Call,
                MsStepKind.Programete => MsSourceKind.Programete,
                MsStepKind.VinhetaArte => MsSourceKind.Art,
                _ => MsSourceKind.Institutional,
            };
            // The label returned here also serves as the cycle key in Draw.
            var (label, pool) = _pools.Resolve(template, source);
            if (pool.Count == 0)
            {
                Warn($"Modelo \"{template.Name}\": nenhum arquivo válido em {label}; o passo {kind} ficou de fora.");
                return;
            }

            // Due events and time checks go in before the drawn item, so the item starts after
            // them, and the artist check uses the clock as it is after them.
            FlushDue();
            // Only music draws check artist separation.
            var music = source == MsSourceKind.Music;
            var item = Draw(label, pool, music);
            if (item is null)
                return;
            // Drawn items wait for the item before them to finish.
            Add(EntryKind(source), item, MsEntryTiming.AguardarMusica, label);

            // A double first tries for a second song by the same artist from what is left in the
            // cycle, without applying separation; if that fails, it makes a normal draw.
            if (kind == MsStepKind.DuploAleatorio)
            {
                // Double: a second song by the same artist, right after the first.
                FlushDue();
                var second = (item.ArtistKey is string artist ? Draw(label, pool, music, artist) : null)
                             ?? Draw(label, pool, music);
                if (second is not null)
                    Add(EntryKind(source), second, MsEntryTiming.AguardarMusica, label);
            }
        }

        /// <summary>
        /// Maps a pool kind to the entry kind written in the grade; unmapped kinds become
        /// Desconhecido.
        /// </summary>
        private static MsGradeEntryKind EntryKind(MsSourceKind source) => source switch
        {
            MsSourceKind.Music or MsSourceKind.Fallback => MsGradeEntryKind.Musica,
            MsSourceKind.Commercial or MsSourceKind.Entry => MsGradeEntryKind.Comercial,
            MsSourceKind.Call => MsGradeEntryKind.Chamada,
            MsSourceKind.Programete or MsSourceKind.Show => MsGradeEntryKind.Programete,
            MsSourceKind.Art => MsGradeEntryKind.Vinheta,
            MsSourceKind.Institutional => MsGradeEntryKind.Institucional,
            MsSourceKind.Bumper => MsGradeEntryKind.Bumper,
            _ => MsGradeEntryKind.Desconhecido,
        };

        // ------------------------------------------------------------ eventos e hora certa

        /// <summary>Places the time check and the events that are due at the current clock.</summary>
        private void FlushDue()
        {
            // Loops until nothing is due: first every due event, then at most one time check for
            // the marks reached.
            while (true)
            {
                // Events first: a fixed event whose time passed during the last song goes in at that time,
                // before anything placed now.
                if (_pending.Count > 0)
                {
                    var (evt, start) = _pending[0];
                    // A fixed event is due only at or after its time; the others may go in up to
                    // the tolerance early. With a 10-minute tolerance, a 14:00 event is due at a
                    // clock of 13:52 and goes in at 13:52.
                    var due = evt.Timing == MsEntryTiming.Absolute
                        ? _t >= start
                        : _t >= start.AddMinutes(-_settings.EventToleranceMinutes);
                    if (due)
                    {
                        PlaceEvent(_pending[0]);
                        continue;
                    }
                }

                // Stops when no time-check mark has been reached yet.
                if (_horaCerta.Count == 0 || _horaCerta.Peek() > _t)
                    return;
                // Every mark already passed is dropped, so with marks at 07:00 and 08:00 and a
                // clock of 08:10, one time check goes in at 08:10.
                while (_horaCerta.Count > 0 && _horaCerta.Peek() <= _t)
                    _horaCerta.Dequeue();
                AddHoraCerta();
            }
        }

        /// <summary>
        /// A time check has no file and no duration, so the clock does not move.
        /// </summary>
        private void AddHoraCerta(string reference = "hora_certa")
        {
            // Once per clock hour, whoever asks (the hour mark, a template step or a programme break).
            if (_lastHoraCertaHour == _t.Hour + _t.DayOfYear * 24)
                return;
            // For example, 08:xx on day-of-year 40 gives 8 + 960 = 968.
            _lastHoraCertaHour = _t.Hour + _t.DayOfYear * 24;
            _items.Add(new MsGradeEntry
            {
                Seq = _items.Count + 1,
                Start = _t,
                Kind = MsGradeEntryKind.HoraCerta,
                Timing = MsEntryTiming.AguardarMusica,
                FilePath = string.Empty,
                Title = "Hora certa",
                Block = _block,
                Reference = reference,
            });
        }

        /// <summary>
        /// Removing the occurrence first keeps the FlushDue and end-of-day loops moving even when
        /// the event has nothing to play.
        /// </summary>
        private void PlaceEvent((MsEvent Event, DateTime Start) occurrence)
        {
            _pending.Remove(occurrence);
            var (evt, start) = occurrence;
            // An empty list means the warnings are already written; the event ends up without
            // entries.
            var pieces = EventPieces(evt);
            if (pieces.Count == 0)
                return;

            // A fixed event keeps its time even if the song before it runs over (the Studio cuts it);
            // it never starts before the end of the previous event.
            var at = evt.Timing == MsEntryTiming.Absolute
                ? (start > _lastEventEnd ? start : _lastEventEnd)
                : _t;
            // Negative when the event goes in early, which never warns; for example, 10:00 placed
            // at 10:14 with a 10-minute tolerance warns with 14 min.
            var late = at - start;
            if (late > TimeSpan.FromMinutes(_settings.EventToleranceMinutes))
                _warnings.Add($"Evento \"{evt.Name}\" entrou às {at:HH:mm}, {(int)late.TotalMinutes} min depois do horário ({start:HH:mm}).");

            // For a fixed event whose time passed during the previous song, this sets the clock
            // back to that time.
            _t = at;
            var reference = $"evento:{evt.Id}";
            for (var i = 0; i < pieces.Count; i++)
            {
                // A null item stands for a time check; only the first piece carries the event's
                // own timing.
                var (kind, item) = pieces[i];
                if (item is null)
                    AddHoraCerta(reference);
                else
                    Add(kind, item, i == 0 ? evt.Timing : MsEntryTiming.AguardarMusica, reference);
            }

            // Recorded so the next fixed event waits for this one to end.
            _lastEventEnd = _t;
        }

        /// <summary>What an event puts on the air, in order; a null item is the time check.</summary>
        private List<(MsGradeEntryKind Kind, MsInventoryItem? Item)> EventPieces(MsEvent evt)
        {
            // Builds the ordered list of what the event plays; missing audio adds a warning and
            // its piece is skipped.
            List<(MsGradeEntryKind, MsInventoryItem?)> pieces = [];
            // An Entrada event plays its single audio file, marked as a commercial.
            if (evt.Kind == MsEventKind.Entrada)
            {
                if (File(evt.FilePath, $"Evento \"{evt.Name}\"") is { } audio)
                    pieces.Add((MsGradeEntryKind.Comercial, audio));
                return pieces;
            }

            // Without a known program model, nothing is placed.
            if (evt.ProgramModelId is not int modelId || !_events.Programs.TryGetValue(modelId, out var model))
            {
                _warnings.Add($"Evento \"{evt.Name}\": o programa dele não existe mais.");
                return pieces;
            }

            var owner = $"Programa \"{model.Name}\"";
            if (model.Kind == MsProgramKind.Programete)
            {
                // Picks one edition. MaisRecenteDaPasta takes the newest file by modification
                // date, breaking ties by the highest natural file name. AleatorioSemRepetir uses a
                // cycle keyed by the lowercased folder, the same key that AddBreak uses for that
                // folder. Otherwise, only the filled slot with the lowest Position is tried.
                var edition = model.ProgrammeteSource switch
                {
                    MsProgrammeteSource.MaisRecenteDaPasta => Folder(model.ProgrammeteFolder, owner)
                        .OrderByDescending(i => i.ModifiedAt)
                        .ThenByDescending(i => Path.GetFileName(i.FilePath), MsNaturalComparer.Instance)
                        .FirstOrDefault(),
                    MsProgrammeteSource.AleatorioSemRepetir => Folder(model.ProgrammeteFolder, owner) is { Count: > 0 } editions
                        ? Draw("pasta:" + model.ProgrammeteFolder!.Trim().ToLowerInvariant(), editions, music: false)
                        : null,
                    _ => model.Slots.Where(s => !s.IsEmpty).OrderBy(s => s.Position)
                        .Select(s => File(s.FilePath, owner)).FirstOrDefault(),
                };
                if (edition is null)
                    _warnings.Add($"{owner}: não há edição para tocar.");
                else
                    pieces.Add((MsGradeEntryKind.Programete, edition));
                return pieces;
            }

            // Blocks are the files of the edition folder in natural name order, or otherwise the
            // filled Bloco slots by Position, with missing files dropped.
            var blocks = !string.IsNullOrWhiteSpace(model.EditionFolder)
                ? Folder(model.EditionFolder, owner)
                    .OrderBy(i => Path.GetFileName(i.FilePath), MsNaturalComparer.Instance).ToList()
                : model.Slots.Where(s => s.Role == MsSlotRole.Bloco && !s.IsEmpty).OrderBy(s => s.Position)
                    .Select(s => File(s.FilePath, owner)).OfType<MsInventoryItem>().ToList();
            if (blocks.Count == 0)
            {
                _warnings.Add($"{owner}: nenhum bloco para tocar.");
                return pieces;
            }

            // Takes the first filled slot of the role in list order; if its file is missing, the
            // result is null.
            MsInventoryItem? Slot(MsSlotRole role) => model.Slots.Where(s => s.Role == role && !s.IsEmpty)
                .Select(s => File(s.FilePath, owner)).FirstOrDefault();

            var opening = Slot(MsSlotRole.Abertura);
            var blockOut = Slot(MsSlotRole.SaidaBloco);
            var blockReturn = Slot(MsSlotRole.VoltaBloco);
            var closing = Slot(MsSlotRole.Encerramento);
            if (opening is not null)
                pieces.Add((MsGradeEntryKind.Abertura, opening));
            // With three blocks and BreakAfterLastBlock false, the order is: opening, B1, break,
            // B2, break, B3, closing. Each break is block-out, commercials, calls, time check,
            // block-return, with no block-return after the last block.
            for (var b = 0; b < blocks.Count; b++)
            {
                pieces.Add((MsGradeEntryKind.Programete, blocks[b]));
                var last = b == blocks.Count - 1;
                if (last && !model.BreakAfterLastBlock)
                    break;

                if (blockOut is not null)
                    pieces.Add((MsGradeEntryKind.Vinheta, blockOut));
                AddBreak(pieces, model.BreakCommercials, model.ComerciaisFolder, MsSourceKind.Commercial, owner);
                AddBreak(pieces, model.BreakChamadas, model.ChamadasFolder, MsSourceKind.Call, owner);
                if (model.BreakHoraCerta)
                    pieces.Add((MsGradeEntryKind.HoraCerta, null));
                if (!last && blockReturn is not null)
                    pieces.Add((MsGradeEntryKind.Vinheta, blockReturn));
            }

            if (closing is not null)
                pieces.Add((MsGradeEntryKind.Encerramento, closing));
            return pieces;
        }

        /// <summary>A programme break: from the programme's own folder, or the general pool of the kind without one.</summary>
        private void AddBreak(List<(MsGradeEntryKind, MsInventoryItem?)> pieces, int count, string? folder,
            MsSourceKind kind, string owner)
        {
            // Draws count items from the program's folder, or from the general pool of the kind; a
            // missing folder gives an empty pool and adds nothing.
            if (count <= 0)
                return;
            IReadOnlyList<MsInventoryItem> pool = string.IsNullOrWhiteSpace(folder)
                ? _pools.General.GetValueOrDefault(kind) ?? []
                : Folder(folder, owner);
            // The general pool's key is the kind's name in lowercase, e.g. "commercial"; a
            // folder's key is "pasta:" plus the trimmed, lowercased folder.
            var key = string.IsNullOrWhiteSpace(folder)
                ? kind.ToString().ToLowerInvariant()
                : "pasta:" + folder.Trim().ToLowerInvariant();
            // Non-music draws take the head of the cycle, so a non-empty pool gives exactly count
            // items.
            for (var i = 0; i < count && pool.Count > 0; i++)
            {
                if (Draw(key, pool, music: false) is { } item)
                    pieces.Add((EntryKind(kind), item));
            }
        }

        /// <summary>
        /// Returns the inventory item only if it is known and valid; otherwise it warns with the
        /// file name.
        /// </summary>
        private MsInventoryItem? File(string? path, string owner)
        {
            if (!string.IsNullOrWhiteSpace(path) && _events.Files.TryGetValue(path, out var item) && item.IsValid)
                return item;
            _warnings.Add($"{owner}: o áudio {Path.GetFileName(path)} não foi encontrado.");
            return null;
        }

        /// <summary>
        /// Only valid items count; a folder with none warns and returns an empty list.
        /// </summary>
        private List<MsInventoryItem> Folder(string? folder, string owner)
        {
            if (!string.IsNullOrWhiteSpace(folder) && _events.Folders.TryGetValue(folder.Trim(), out var items))
            {
                var valid = items.Where(i => i.IsValid).ToList();
                if (valid.Count > 0)
                    return valid;
            }

            _warnings.Add($"{owner}: a pasta {folder} não tem áudios válidos.");
            return [];
        }

        // ------------------------------------------------------------ sorteio com ciclo

        /// <summary>
        /// Next item of the pool's cycle: nothing repeats until every item of the pool went once. Songs skip
        /// over those whose artist played too recently; with every remaining song blocked the first one goes
        /// anyway, with a warning. <paramref name="sameArtist"/> asks for a song by that artist only.
        /// </summary>
        private MsInventoryItem? Draw(string key, IReadOnlyList<MsInventoryItem> pool, bool music, string? sameArtist = null)
        {
            // Paths are deduplicated case-insensitively, and the first item with a given path
            // wins.
            var byPath = new Dictionary<string, MsInventoryItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in pool)
                byPath.TryAdd(item.FilePath, item);
            if (byPath.Count == 0)
                return null;

            // A pool seen for the first time starts a cycle at once.
            if (!Cycles.TryGetValue(key, out var cycle))
            {
                cycle = new MsCycleState { PoolKey = key };
                Cycles[key] = cycle;
                Refill(cycle, byPath);
            }

            // Files that left the pool since the cycle started are dropped from it.
            cycle.Remaining.RemoveAll(p => !byPath.ContainsKey(p));
            // A same-artist request gives up instead of starting a new cycle; otherwise the cycle
            // number goes up and the cycle is refilled.
            if (cycle.Remaining.Count == 0)
            {
                if (sameArtist is not null)
                    return null;
                cycle.CycleNumber++;
                Refill(cycle, byPath);
            }

            // For a same-artist request, it takes the first remaining song by that artist; for
            // music, the first song whose artist is allowed; otherwise, the head of the cycle.
            var index = sameArtist is not null
                ? cycle.Remaining.FindIndex(p => byPath[p].ArtistKey == sameArtist)
                : music ? cycle.Remaining.FindIndex(p => ArtistAllowed(byPath[p].ArtistKey)) : 0;
            // When no song passes the check, the head is taken and the warning is added once per
            // day.
            if (index < 0)
            {
                if (sameArtist is not null)
                    return null;
                Warn("Não deu para manter a separação de artistas em todas as músicas: o acervo tem poucos artistas.");
                index = 0;
            }

            // Draws take items from Remaining; Recent keeps the latest draws, oldest first.
            var path = cycle.Remaining[index];
            cycle.Remaining.RemoveAt(index);
            cycle.Recent.Remove(path);
            cycle.Recent.Add(path);
            // The number of recent draws kept is half the pool, at most 100: a pool of 30 keeps
            // 15, a pool of 500 keeps 100, and a pool of 1 keeps none.
            var keep = Math.Min(byPath.Count / 2, 100);
            if (cycle.Recent.Count > keep)
                cycle.Recent.RemoveRange(0, cycle.Recent.Count - keep);
            return byPath[path];
        }

        /// <summary>A new cycle in shuffled order; the last played of the previous cycle go to its end.</summary>
        private void Refill(MsCycleState cycle, Dictionary<string, MsInventoryItem> byPath)
        {
            // Fisher–Yates shuffle of every path in the pool.
            var order = byPath.Keys.ToList();
            for (var i = order.Count - 1; i > 0; i--)
            {
                var j = _random.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }

            // The recent paths still in the pool move to the end, oldest first; with pool A–E and
            // Recent [C, E], the new order is the shuffled A, B, D, then C, E.
            var recent = cycle.Recent.Where(byPath.ContainsKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
            cycle.Remaining = [.. order.Where(p => !recent.Contains(p)), .. cycle.Recent.Where(recent.Contains)];
        }

        /// <summary>
        /// Songs with no artist key always pass.
        /// </summary>
        private bool ArtistAllowed(string? artistKey)
        {
            if (artistKey is null)
                return true;
            var songs = _settings.ArtistSeparationSongs;
            // Blocks the artist if it is in the last ArtistSeparationSongs entries; with 5, only
            // the five latest songs are checked.
            for (var i = _music.Count - 1; i >= 0 && i >= _music.Count - songs; i--)
            {
                if (_music[i].ArtistKey == artistKey)
                    return false;
            }

            // Also blocks the artist if it played after clock minus ArtistSeparationMinutes and
            // not after the clock; at 10:00 with 30 minutes, that means after 09:30.
            var since = _t.AddMinutes(-_settings.ArtistSeparationMinutes);
            for (var i = _music.Count - 1; i >= 0 && _music[i].Start > since; i--)
            {
                if (_music[i].ArtistKey == artistKey && _music[i].Start <= _t)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Seq is 1-based, and the title falls back to the file name without its extension.
        /// </summary>
        private void Add(MsGradeEntryKind kind, MsInventoryItem item, MsEntryTiming timing, string? reference)
        {
            _items.Add(new MsGradeEntry
            {
                Seq = _items.Count + 1,
                Start = _t,
                Kind = kind,
                Timing = timing,
                FilePath = item.FilePath,
                Title = item.DisplayTitle ?? Path.GetFileNameWithoutExtension(item.FilePath),
                Artist = item.Artist,
                DurationMs = item.DurationMs,
                Block = _block,
                Reference = reference,
            });
            // Only songs feed the artist history that ArtistAllowed reads.
            if (kind == MsGradeEntryKind.Musica)
                _music.Add((item.ArtistKey, _t));
            // The next item starts when this one ends.
            _t = _t.AddMilliseconds(item.DurationMs);
        }

        /// <summary>
        /// Identical warnings are kept once per day; warnings added straight to _warnings are not
        /// checked.
        /// </summary>
        private void Warn(string warning)
        {
            if (!_warnings.Contains(warning))
                _warnings.Add(warning);
        }
    }
}
