/*
 * Scheduled events and the lookups around them: each MsEvent decides by itself whether it falls on
 * a given day, Occurrences expands a set of events over a date range into timed starts, and
 * MsEventContext.Needs collects the files and folders those events depend on, directly or through
 * their program models.
 */
namespace RadioAutomation.Core.Models.MidiaScheduler;

/// <summary>
/// CueTone and Audio are aliases of Entrada and Program of Programete, so they share the same
/// values and compare equal to them.
/// </summary>
public enum MsEventKind
{
    Entrada,
    Programete,
    CueTone = Entrada,
    Audio = Entrada,
    Program = Programete,
}

public class MsEvent
{
    public int Id { get; set; }

    public MsEventKind Kind { get; set; }

    public string FilePath { get; set; }

    public int? ProgramModelId { get; set; }

    public DateOnly StartDate { get; set; }

    public DateOnly? EndDate { get; set; }

    public int StartMinute { get; set; }

    /// <summary>
    /// StartMinute is clamped to 0..1439 before conversion, so 1500 yields 23:59 and a negative
    /// value yields 00:00 instead of throwing.
    /// </summary>
    public TimeOnly StartTime => TimeOnly.FromTimeSpan(TimeSpan.FromMinutes(Math.Clamp(StartMinute, 0, 1439)));

    public MsRecurrence Recurrence { get; set; }

    public HashSet<DayOfWeek> Weekdays { get; set; } = [];

    public string Name { get; set; } = string.Empty;

    public MsEntryTiming Timing { get; set; } = MsEntryTiming.AguardarMusica;

    public bool Enabled { get; set; } = true;

    public HashSet<DateOnly> Exceptions { get; set; } = [];

    public bool OccursOn(DateOnly day)
    {
        // These filters apply to every recurrence: disabled events, days outside
        // StartDate..EndDate (both inclusive) and excepted days never occur.
        if (!Enabled || day < StartDate || (EndDate is DateOnly end && day > end) || Exceptions.Contains(day))
            return false;

        // Monthly events fall on StartDate's day, moved to the month's last day when the month is
        // shorter: a start on the 31st occurs on the 30th in a 30-day month. Unknown recurrence
        // values never occur.
        return Recurrence switch
        {
            MsRecurrence.UmaVez => day == StartDate,
            MsRecurrence.TodoDia => true,
            MsRecurrence.DiasDaSemana => Weekdays.Contains(day.DayOfWeek),
            MsRecurrence.TodoMes => day.Day == Math.Min(StartDate.Day, DateTime.DaysInMonth(day.Year, day.Month)),
            _ => false,
        };
    }

    public DateTime StartOn(DateOnly day) => day.ToDateTime(StartTime);

    /// <summary>
    /// Weekly text lists the marked days Monday first, such as Seg, Qua, Sex; the until-date suffix
    /// is appended to every branch except one-time events.
    /// </summary>
    public string RecurrenceText => Recurrence switch
    {
        MsRecurrence.UmaVez => $"Só em {StartDate:dd/MM/yyyy}",
        MsRecurrence.TodoDia => "Todo dia",
        MsRecurrence.TodoMes => $"Todo dia {StartDate.Day} do mês",
        _ => Weekdays.Count == 0
            ? "Nenhum dia marcado"
            : string.Join(", ", WeekOrder.Where(Weekdays.Contains).Select(ShortDay)),
    } + (EndDate is DateOnly end && Recurrence != MsRecurrence.UmaVez ? $" até {end:dd/MM/yyyy}" : string.Empty);

    public static readonly DayOfWeek[] WeekOrder =
    [
        DayOfWeek.Monday,
        DayOfWeek.Tuesday,
        DayOfWeek.Wednesday,
        DayOfWeek.Thursday,
        DayOfWeek.Friday,
        DayOfWeek.Saturday,
        DayOfWeek.Sunday,
    ];

    public static string ShortDay(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "Seg",
        DayOfWeek.Tuesday => "Ter",
        DayOfWeek.Wednesday => "Qua",
        DayOfWeek.Thursday => "Qui",
        DayOfWeek.Friday => "Sex",
        DayOfWeek.Saturday => "Sáb",
        _ => "Dom",
    };

    /// <summary>
    /// Checks each event against each of the consecutive days starting at first, so zero or
    /// negative days gives an empty list; the result is ordered by start time, with Id breaking
    /// ties.
    /// </summary>
    public static List<(MsEvent Event, DateTime Start)> Occurrences(IEnumerable<MsEvent> events, DateOnly first, int days)
    {
        List<(MsEvent Event, DateTime Start)> result = [];
        foreach (MsEvent evt in events)
        {
            for (int i = 0; i < days; i++)
            {
                DateOnly day = first.AddDays(i);
                if (evt.OccursOn(day))
                    result.Add((evt, evt.StartOn(day)));
            }
        }

        return result.OrderBy(o => o.Start).ThenBy(o => o.Event.Id).ToList();
    }
}

public class MsEventContext
{
    /// <summary>
    /// Each access builds a new empty context, so a caller can fill it without affecting others.
    /// </summary>
    public static MsEventContext Empty => new();

    public static (HashSet<string> Files, HashSet<string> Folders) Needs(
        IEnumerable<MsEvent> events,
        IReadOnlyDictionary<int, MsProgramModel> programs)
    {
        HashSet<string> files = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> folders = new(StringComparer.OrdinalIgnoreCase);
        foreach (MsEvent evt in events)
        {
            if (evt.Kind == MsEventKind.Entrada)
            {
                if (!string.IsNullOrWhiteSpace(evt.FilePath))
                    files.Add(evt.FilePath);
                continue;
            }

            // Non-Entrada events without a model id, or whose id is not in programs, add nothing.
            if (evt.ProgramModelId is not int modelId || !programs.TryGetValue(modelId, out MsProgramModel? model))
                continue;

            // Folder names are trimmed but file paths are added as stored; both sets ignore case,
            // so paths differing only in case count once.
            foreach (MsProgramSlot slot in model.Slots.Where(s => !s.IsEmpty))
                files.Add(slot.FilePath);
            AddFolder(folders, model.ComerciaisFolder);
            AddFolder(folders, model.ChamadasFolder);
            AddFolder(folders, model.EditionFolder);
            if (model.Kind == MsProgramKind.Programete && model.ProgrammeteSource != MsProgrammeteSource.Definida)
                AddFolder(folders, model.ProgrammeteFolder);
        }

        return (files, folders);
    }

    private static void AddFolder(HashSet<string> folders, string? folder)
    {
        if (!string.IsNullOrWhiteSpace(folder))
            folders.Add(folder.Trim());
    }

    public List<MsEvent> Events { get; } = [];

    public Dictionary<int, MsProgramModel> Programs { get; } = [];

    public Dictionary<string, MsInventoryItem> Files { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, List<MsInventoryItem>> Folders { get; } = new(StringComparer.OrdinalIgnoreCase);
}
