/*
 * Backs the programming screen, which has three parts: editing clocks (ordered lists of slots),
 * editing the weekly grid of programs, and previewing or filling the playlist. Slot edits happen
 * on a working list of ClockSlotViewModel wrappers. Each structural change rebuilds that list
 * through SetSlots, which renumbers positions and marks the clock dirty. Only SaveClock writes the
 * name and items back into the selected Clock and persists them. Programs map an hour range on
 * chosen weekdays to a clock, and every program reload rebuilds the 24×7 WeekGrid. InitializeAsync
 * must run before the editor is used, because it loads categories, clocks, programs, the default
 * clock and the auto-fill flag.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.UI.ViewModels;

/// <summary>
/// Logica de programacao: monta relogios (grade de posicoes) de forma amigavel.
/// O usuario escolhe "o que toca nesta posicao" (categoria de vinhetas, pasta,
/// musica especifica, hora certa, temperatura) a partir de lista e botoes.
/// </summary>
public partial class ProgrammingViewModel : ObservableObject
{
    private readonly IProgrammingRepository _repository;
    private readonly IProgrammingService _programming;
    private readonly ICategoryRepository _categoryRepository;
    private readonly ITrackImportService _trackImportService;
    /// <summary>
    /// Set only while InitializeAsync runs, so the DefaultClock and AutoFillEnabled change handlers
    /// don't write back the values that were just read from the service.
    /// </summary>
    private bool _loading;

    public ProgrammingViewModel(IProgrammingRepository repository, IProgrammingService programming,
        ICategoryRepository categoryRepository, ITrackImportService trackImportService)
    {
        _repository = repository;
        _programming = programming;
        _categoryRepository = categoryRepository;
        _trackImportService = trackImportService;
    }

    [ObservableProperty]
    private int selectedSection;

    [ObservableProperty]
    private string statusText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<Clock> clocks = new();

    [ObservableProperty]
    private Clock? selectedClock;

    [ObservableProperty]
    private string clockName = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ClockSlotViewModel> clockSlots = new();

    [ObservableProperty]
    private ClockSlotViewModel? selectedSlot;

    [ObservableProperty]
    private ObservableCollection<Category> categories = new();

    [ObservableProperty]
    private Category? slotCategory;

    [ObservableProperty]
    private bool clockDirty;

    partial void OnSelectedClockChanged(Clock? value)
    {
        // Selecting a clock throws away unsaved slot edits. The slots are rebuilt from the stored
        // Items and numbered from 1, and a null clock gives an empty list.
        ClockName = value?.Name ?? string.Empty;
        ClockSlots = new ObservableCollection<ClockSlotViewModel>((value?.Items ?? new()).Select((item, i) => new ClockSlotViewModel(item, i + 1)));
        // Cleared last, so the ClockName assignment above can never leave the clock marked dirty.
        ClockDirty = false;
    }

    partial void OnClockNameChanged(string value)
    {
        // Only a name that differs from the stored one marks the clock dirty. Typing the original
        // name back does not clear the flag.
        if (SelectedClock is not null && value != SelectedClock.Name)
        {
            ClockDirty = true;
        }
    }

    public async Task InitializeAsync()
    {
        _loading = true;
        try
        {
            var categoryItems = await _categoryRepository.GetAllAsync();
            Categories = new ObservableCollection<Category>(categoryItems);
            // The default category for new slots is the first Vinheta category, then the first
            // category of any kind, then null when there are no categories.
            SlotCategory = Categories.FirstOrDefault(c => c.Kind == CategoryKind.Vinheta) ?? Categories.FirstOrDefault();
            await ReloadClocksAsync();
            await ReloadProgramsAsync();
            // A stored default id that matches no clock falls back to the first clock. Because
            // _loading is set, this assignment is not persisted again.
            var defaultId = await _programming.GetDefaultClockIdAsync();
            DefaultClock = Clocks.FirstOrDefault(c => c.Id == defaultId) ?? Clocks.FirstOrDefault();
            AutoFillEnabled = await _programming.GetAutoFillEnabledAsync();
            // Needs Clocks already loaded, since the blank program editor picks the first clock.
            NewProgram();
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task ReloadClocksAsync(int? selectId = null)
    {
        // An explicit id wins, then the currently selected clock's id. If neither exists any more,
        // as after a delete, the first clock is selected.
        var keep = selectId ?? SelectedClock?.Id;
        var items = await _repository.GetClocksAsync();
        Clocks = new ObservableCollection<Clock>(items);
        // Assigning SelectedClock rebuilds the slots from the stored items and so drops any
        // unsaved edits.
        SelectedClock = Clocks.FirstOrDefault(c => c.Id == keep) ?? Clocks.FirstOrDefault();
        // ProgramClock and DefaultClock are re-pointed by Id to instances in the new list.
        // ProgramClock falls back to SelectedClock, and DefaultClock keeps its old instance when
        // no clock matches.
        ProgramClock = Clocks.FirstOrDefault(c => c.Id == ProgramClock?.Id) ?? SelectedClock;
        DefaultClock = Clocks.FirstOrDefault(c => c.Id == DefaultClock?.Id) ?? DefaultClock;
    }

    private void SetSlots(IEnumerable<ClockItem> items, int? selectIndex = null)
    {
        // The whole collection is rebuilt, so positions stay contiguous (1, 2, 3…) after any
        // insert, remove or move.
        ClockSlots = new ObservableCollection<ClockSlotViewModel>(items.Select((item, i) => new ClockSlotViewModel(item, i + 1)));
        // The selection is restored only for an index inside the new list. For example, -1 after
        // removing the only slot selects nothing.
        if (selectIndex is { } idx && idx >= 0 && idx < ClockSlots.Count)
        {
            SelectedSlot = ClockSlots[idx];
        }
        ClockDirty = true;
    }

    private void AddSlot(ClockItem item)
    {
        var items = ClockSlots.Select(s => s.Model).ToList();
        // Inserts after the selected slot, or at the end when none is selected. With slots 1–3 and
        // slot 2 selected, IndexOf gives 1, the item goes in at index 2, and it becomes position 3
        // and the new selection.
        var index = SelectedSlot is null ? items.Count : ClockSlots.IndexOf(SelectedSlot) + 1;
        items.Insert(index, item);
        SetSlots(items, index);
    }

    [RelayCommand]
    private async Task NewClock()
    {
        // The suggested name comes from the clock count, so it can repeat an existing name. The
        // empty clock is saved at once and then selected by the Id it has after saving.
        var clock = new Clock { Name = $"Novo relógio {Clocks.Count + 1}" };
        await _repository.SaveClockAsync(clock);
        await ReloadClocksAsync(clock.Id);
        StatusText = "Relógio criado. Adicione as posições e clique em Salvar relógio.";
    }

    [RelayCommand]
    private async Task DuplicateClock()
    {
        if (SelectedClock is null)
        {
            return;
        }
        // The copy is built from the current slot list, so unsaved edits are included. Its name
        // comes from the stored name, not the edited ClockName.
        var copy = new Clock
        {
            Name = SelectedClock.Name + " (cópia)",
            ColorHex = SelectedClock.ColorHex,
            Items = ClockSlots.Select(s => new ClockItem
            {
                Kind = s.Model.Kind,
                CategoryId = s.Model.CategoryId,
                FolderPath = s.Model.FolderPath,
                TrackId = s.Model.TrackId,
                Label = s.Model.Label,
            }).ToList(),
        };
        await _repository.SaveClockAsync(copy);
        await ReloadClocksAsync(copy.Id);
        StatusText = "Relógio duplicado.";
    }

    [RelayCommand]
    private async Task DeleteClock()
    {
        if (SelectedClock is null)
        {
            return;
        }
        // Deletion is refused while any program in the grid points at this clock, or while it is
        // the default clock for uncovered hours.
        if (Programs.Any(p => p.ClockId == SelectedClock.Id))
        {
            StatusText = "Este relógio é usado por programas da grade — troque o relógio deles antes de excluir.";
            return;
        }
        if (DefaultClock?.Id == SelectedClock.Id)
        {
            StatusText = "Este é o relógio padrão — escolha outro relógio padrão na aba Grade antes de excluir.";
            return;
        }
        await _repository.DeleteClockAsync(SelectedClock.Id);
        await ReloadClocksAsync();
        StatusText = "Relógio excluído.";
    }

    [RelayCommand]
    private async Task SaveClock()
    {
        if (SelectedClock is null)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(ClockName))
        {
            StatusText = "Dê um nome ao relógio.";
            return;
        }
        // The edits are written into the selected Clock instance itself before it is persisted.
        SelectedClock.Name = ClockName.Trim();
        SelectedClock.Items = ClockSlots.Select(s => s.Model).ToList();
        await _repository.SaveClockAsync(SelectedClock);
        await ReloadClocksAsync(SelectedClock.Id);
        await ReloadProgramsAsync();
        // ClockName here already holds the trimmed saved name, because the reload above reselected
        // the clock and refreshed the name field.
        StatusText = $"Relógio \"{ClockName}\" salvo com {ClockSlots.Count} posições.";
    }

    [RelayCommand]
    private void AddCategorySlot()
    {
        if (SlotCategory is null)
        {
            return;
        }
        // The category's name and colour are copied onto the item, so the slot can be displayed
        // without another lookup.
        AddSlot(new ClockItem { Kind = ClockItemKind.Category, CategoryId = SlotCategory.Id, CategoryName = SlotCategory.Name, CategoryColorHex = SlotCategory.ColorHex });
    }

    [RelayCommand]
    private void AddFolderSlot()
    {
        var dialog = new OpenFolderDialog { Title = "Pasta de onde sortear (vinhetas, programetes, músicas...)" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        AddSlot(new ClockItem { Kind = ClockItemKind.Folder, FolderPath = dialog.FolderName });
    }

    [RelayCommand]
    private async Task AddFileSlot()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Arquivo que toca sempre nesta posição",
            Filter = "Arquivos de áudio|*.mp3;*.wav;*.wma;*.flac;*.ogg;*.m4a;*.aac|Todos os arquivos|*.*",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // The chosen file is imported as a track, and the slot refers to it by track Id. A null
        // result means the file couldn't be read, and no slot is added.
        var track = await _trackImportService.ImportFileAsync(dialog.FileName);
        if (track is null)
        {
            StatusText = "Não foi possível ler esse arquivo de áudio.";
            return;
        }
        AddSlot(new ClockItem { Kind = ClockItemKind.Track, TrackId = track.Id, TrackTitle = track.Title });
    }

    [RelayCommand]
    private void AddHoraCertaSlot() => AddSlot(new ClockItem { Kind = ClockItemKind.HoraCerta });

    [RelayCommand]
    private void AddTemperatureSlot() => AddSlot(new ClockItem { Kind = ClockItemKind.Temperatura });

    [RelayCommand]
    private void RemoveSlot()
    {
        if (SelectedSlot is null)
        {
            return;
        }
        var index = ClockSlots.IndexOf(SelectedSlot);
        var items = ClockSlots.Select(s => s.Model).ToList();
        items.RemoveAt(index);
        // The selection stays at the same index, or moves to the new last slot. With 3 slots and
        // the last removed, this is Min(2, 1) = 1.
        SetSlots(items, Math.Min(index, items.Count - 1));
    }

    [RelayCommand]
    private void MoveSlotUp() => MoveSlot(-1);

    [RelayCommand]
    private void MoveSlotDown() => MoveSlot(1);

    private void MoveSlot(int delta)
    {
        if (SelectedSlot is null)
        {
            return;
        }
        var index = ClockSlots.IndexOf(SelectedSlot);
        var target = index + delta;
        // Moves past either end are ignored, for example moving the first slot up.
        if (target < 0 || target >= ClockSlots.Count)
        {
            return;
        }
        var items = ClockSlots.Select(s => s.Model).ToList();
        (items[index], items[target]) = (items[target], items[index]);
        SetSlots(items, target);
    }

    // ================= Programas (grade semanal de faixas de horario) =================

    /// <summary>Horas de inicio possiveis (0–23).</summary>
    public IReadOnlyList<int> StartHours { get; } = Enumerable.Range(0, 24).ToList();

    /// <summary>Horas de termino possiveis (1–24; 24 = meia-noite, fim da faixa).</summary>
    public IReadOnlyList<int> EndHours { get; } = Enumerable.Range(1, 24).ToList();

    /// <summary>
    /// Offers the same colour palette as DashboardViewModel.CartColors.
    /// </summary>
    public IReadOnlyList<string> ProgramColors { get; } = DashboardViewModel.CartColors;

    /// <summary>Dias da semana do editor, segunda a domingo.</summary>
    public ObservableCollection<WeekdayOption> ProgramWeekdays { get; } = new()
    {
        new WeekdayOption((int)DayOfWeek.Monday, "Seg"),
        new WeekdayOption((int)DayOfWeek.Tuesday, "Ter"),
        new WeekdayOption((int)DayOfWeek.Wednesday, "Qua"),
        new WeekdayOption((int)DayOfWeek.Thursday, "Qui"),
        new WeekdayOption((int)DayOfWeek.Friday, "Sex"),
        new WeekdayOption((int)DayOfWeek.Saturday, "Sáb"),
        new WeekdayOption((int)DayOfWeek.Sunday, "Dom"),
    };

    /// <summary>Cabecalhos dos dias da grade semanal (segunda primeiro).</summary>
    public IReadOnlyList<string> WeekDayHeaders { get; } = new[] { "SEG", "TER", "QUA", "QUI", "SEX", "SÁB", "DOM" };

    [ObservableProperty]
    private ObservableCollection<RadioProgram> programs = new();

    [ObservableProperty]
    private IReadOnlyList<WeekGridRow> weekGrid = Array.Empty<WeekGridRow>();

    [ObservableProperty]
    private RadioProgram? selectedProgram;

    [ObservableProperty]
    private string programName = string.Empty;

    [ObservableProperty]
    private int programStartHour = 6;

    [ObservableProperty]
    private int programEndHour = 9;

    [ObservableProperty]
    private Clock? programClock;

    [ObservableProperty]
    private string programColor = "#2E7D32";

    [ObservableProperty]
    private Clock? defaultClock;

    [ObservableProperty]
    private bool autoFillEnabled;

    partial void OnSelectedProgramChanged(RadioProgram? value)
    {
        // A null selection, as set by NewProgram, leaves the editor fields as they are.
        if (value is null)
        {
            return;
        }
        // The values are copied into the editor fields, so edits change the program only when
        // SaveProgram runs.
        ProgramName = value.Name;
        ProgramStartHour = value.StartHour;
        ProgramEndHour = value.EndHour;
        // Becomes null if the program's clock no longer exists, and SaveProgram then asks for a
        // clock to be chosen.
        ProgramClock = Clocks.FirstOrDefault(c => c.Id == value.ClockId);
        ProgramColor = value.ColorHex;
        foreach (var day in ProgramWeekdays)
        {
            day.IsSelected = value.Weekdays.Contains((DayOfWeek)day.Value);
        }
    }

    partial void OnDefaultClockChanged(Clock? value)
    {
        if (_loading || value is null)
        {
            return;
        }
        // The service call is not awaited, because partial change handlers are synchronous.
        _ = _programming.SetDefaultClockIdAsync(value.Id);
        RebuildWeekGrid();
        StatusText = $"Horários sem programa usam agora o relógio \"{value.Name}\".";
    }

    partial void OnAutoFillEnabledChanged(bool value)
    {
        if (_loading)
        {
            return;
        }
        // The service call is not awaited here either.
        _ = _programming.SetAutoFillEnabledAsync(value);
        StatusText = value
            ? "Preenchimento automático LIGADO: em modo AUTO a playlist é abastecida pela grade."
            : "Preenchimento automático desligado.";
    }

    private async Task ReloadProgramsAsync(int? selectId = null)
    {
        var items = await _repository.GetProgramsAsync();
        Programs = new ObservableCollection<RadioProgram>(items);
        if (selectId is { } id)
        {
            // Reselecting by id copies the saved program's values back into the editor.
            SelectedProgram = Programs.FirstOrDefault(p => p.Id == id);
        }
        RebuildWeekGrid();
    }

    [RelayCommand]
    private void NewProgram()
    {
        SelectedProgram = null;
        ProgramName = string.Empty;
        ProgramStartHour = 6;
        ProgramEndHour = 9;
        ProgramClock = Clocks.FirstOrDefault();
        ProgramColor = "#2E7D32";
        foreach (var day in ProgramWeekdays)
        {
            // DayOfWeek numbers Monday as 1 through Friday as 5 and Sunday as 0, so this range
            // selects exactly the five weekdays.
            day.IsSelected = day.Value is >= (int)DayOfWeek.Monday and <= (int)DayOfWeek.Friday; // novo programa: dias uteis
        }
    }

    [RelayCommand]
    private async Task SaveProgram()
    {
        if (string.IsNullOrWhiteSpace(ProgramName))
        {
            StatusText = "Dê um nome ao programa.";
            return;
        }
        if (ProgramClock is null)
        {
            StatusText = "Escolha o relógio que o programa usa.";
            return;
        }
        // A range must end after it starts within the same day. For example, 22→24 is accepted,
        // but 22→2 across midnight is rejected.
        if (ProgramEndHour <= ProgramStartHour)
        {
            StatusText = "O horário de fim precisa ser depois do início.";
            return;
        }
        // Only the checked days are collected, as a set.
        var weekdays = ProgramWeekdays.Where(d => d.IsSelected).Select(d => (DayOfWeek)d.Value).ToHashSet();
        if (weekdays.Count == 0)
        {
            StatusText = "Marque ao menos um dia da semana.";
            return;
        }
        // An existing program is updated in place. Otherwise a new one is created and reselected
        // by the Id it has after saving.
        var program = SelectedProgram ?? new RadioProgram();
        program.Name = ProgramName.Trim();
        program.StartHour = ProgramStartHour;
        program.EndHour = ProgramEndHour;
        program.ClockId = ProgramClock.Id;
        program.ColorHex = ProgramColor;
        program.Weekdays = weekdays;
        await _repository.SaveProgramAsync(program);
        await ReloadProgramsAsync(program.Id);
        StatusText = $"Programa \"{program.Name}\" salvo ({program.WeekdaysLabel}, {program.HoursLabel}).";
    }

    [RelayCommand]
    private async Task DeleteProgram()
    {
        if (SelectedProgram is null)
        {
            return;
        }
        var name = SelectedProgram.Name;
        await _repository.DeleteProgramAsync(SelectedProgram.Id);
        await ReloadProgramsAsync();
        // After a delete the editor goes back to a blank program with weekday defaults.
        NewProgram();
        StatusText = $"Programa \"{name}\" excluído.";
    }

    [RelayCommand]
    private void SetProgramColor(string? hex)
    {
        if (!string.IsNullOrEmpty(hex))
        {
            ProgramColor = hex;
        }
    }

    /// <summary>Monta a grade de 24 horas x 7 dias com o programa que vale em cada hora; com sobreposicao vence a faixa que comeca mais tarde.</summary>
    private void RebuildWeekGrid()
    {
        // The days run Monday first, to match WeekDayHeaders.
        var daysOrder = new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };
        var builtRows = new List<WeekGridRow>();
        for (var hour = 0; hour < 24; hour++)
        {
            var cells = daysOrder.Select(day =>
            {
                // Overlapping programs are settled by the latest start, with ties going to the
                // higher Id. For example, with 06–12 and 09–11 both covering 10:00, the 09–11
                // program is shown.
                var program = Programs.Where(p => p.CoversHour(day, hour))
                    .OrderByDescending(p => p.StartHour)
                    .ThenByDescending(p => p.Id)
                    .FirstOrDefault();
                // An hour with no program gets an empty dark cell, because the default clock plays
                // there.
                return program is null
                    ? new WeekGridCell { Text = "", ColorHex = "#16161A" } // sem programa: relogio padrao
                    : new WeekGridCell { Text = program.Name, ColorHex = program.ColorHex };
            }).ToList();
            builtRows.Add(new WeekGridRow { HourLabel = $"{hour:00}:00", Cells = cells });
        }
        WeekGrid = builtRows;
    }

    [ObservableProperty]
    private ObservableCollection<PlannedItem> previewItems = new();

    [ObservableProperty]
    private int previewHours = 3;

    public IReadOnlyList<int> PreviewHourOptions { get; } = new[] { 1, 3, 6, 12, 24 };

    [RelayCommand]
    private async Task GeneratePreview()
    {
        StatusText = "Gerando prévia...";
        // The preview starts at the current time and covers PreviewHours. Planned items with a
        // null Track count as positions with no content.
        var items = await _programming.PreviewAsync(DateTime.Now, TimeSpan.FromHours(PreviewHours));
        PreviewItems = new ObservableCollection<PlannedItem>(items);
        var withoutTrack = items.Count(i => i.Track is null);
        StatusText = withoutTrack == 0
            ? $"Prévia: {items.Count} itens nas próximas {PreviewHours}h."
            : $"Prévia: {items.Count - withoutTrack} itens; {withoutTrack} posição(ões) sem conteúdo — confira categorias/pastas vazias.";
    }

    /// <summary>Fica true quando o botao ja adicionou itens a playlist.</summary>
    public bool PlaylistFilled { get; private set; }

    [RelayCommand]
    private async Task FillNextHour()
    {
        var added = await _programming.FillPlaylistAsync(TimeSpan.FromHours(1));
        // Once true, this stays true, even if later fills add nothing.
        PlaylistFilled = PlaylistFilled || added > 0;
        StatusText = added > 0
            ? $"{added} itens adicionados no fim da playlist no ar."
            : "Nada adicionado: a playlist já tem 1 hora pela frente, ou a grade não tem conteúdo.";
    }
}
