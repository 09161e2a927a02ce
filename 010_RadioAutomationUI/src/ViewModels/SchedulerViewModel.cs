/*
 * Backs the event scheduler screen. It loads the scheduler definitions, the next occurrence of
 * each event, library tracks, imported event playlists and saved recent lists. It turns the form
 * fields into a SchedulerDefinition that it creates or updates through IScheduler. Computed Show*
 * properties read FormItemType, FormCommand and FormRecurrenceType and are re-raised through
 * NotifyPropertyChangedFor, so the view switches panels as those values change. Saving validates
 * the form, fills the definition, persists it, reloads both lists and resets the form; deleting
 * follows the same reset-and-reload path.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Serilog;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Scheduler.Recurrence;
using RadioAutomation.UI.Converters;

namespace RadioAutomation.UI.ViewModels;

/// <summary>
/// ViewModel do agendador de eventos. Cada evento pode ser amarrado a uma faixa da biblioteca,
/// a uma lista importada ou a um comando do programa (ex.: iniciar/encerrar a emissão).
/// </summary>
public partial class SchedulerViewModel : ObservableObject
{
    /// <summary>
    /// Maps the numeric priority onto a radio pair: any value of 10 or below reads as high. Setting
    /// true writes 10 and setting false writes 100. For example, a priority of 5 reads as high and
    /// 50 reads as low.
    /// </summary>
    public bool FormPriorityHigh
    {
        get => FormPriority <= 10;
        set => FormPriority = value ? 10 : 100;
    }

    /// <summary>
    /// Mirror of FormPriorityHigh: a value above 10 reads as low. Setting true writes 100 and false
    /// writes 10. Both properties are re-raised by the attributes on formPriority.
    /// </summary>
    public bool FormPriorityLow
    {
        get => FormPriority > 10;
        set => FormPriority = value ? 100 : 10;
    }

    /// <summary>Opção de horário inflexível: quando o evento disparar com outra faixa no ar, aguarda ela terminar.</summary>
    public bool FormWaitCurrent
    {
        // Inverse of FormIsHardTime; its change notification comes from the
        // NotifyPropertyChangedFor on formIsHardTime.
        get => !FormIsHardTime;
        // Writes only when FormIsHardTime equals the incoming value, that is, when FormWaitCurrent
        // would actually change. A binding that echoes the current value causes no extra
        // notification.
        set { if (FormIsHardTime == value) FormIsHardTime = !value; }
    }
    private readonly IScheduler _scheduler;
    private readonly ITrackRepository _trackRepository;
    /// <summary>
    /// The settings, playlist and list-command services are optional; each null one turns off the
    /// feature that uses it.
    /// </summary>
    private readonly ISettingsStore? _settings;
    private readonly IPlaylistRepository? _playlists;
    private readonly IListCommandService? _listCommands;

    [ObservableProperty]
    private ObservableCollection<SchedulerDefinition> definitions = new();

    [ObservableProperty]
    private SchedulerDefinition? selectedDefinition;

    [ObservableProperty]
    private ObservableCollection<SchedulerOccurrence> upcomingOccurrences = new();

    [ObservableProperty]
    private string statusText = string.Empty;

    // formulário
    [ObservableProperty] private string formName = string.Empty;
    /// <summary>
    /// Every panel-visibility property that reads the item type is re-raised here, so the view
    /// re-evaluates which target section (track, playlist, command, note) it shows.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTargetTrackPanel))]
    [NotifyPropertyChangedFor(nameof(ShowUnsupportedTargetNote))]
    [NotifyPropertyChangedFor(nameof(ShowPlaylistPanel))]
    [NotifyPropertyChangedFor(nameof(ShowOwnWindowOption))]
    [NotifyPropertyChangedFor(nameof(ShowCommandPanel))]
    [NotifyPropertyChangedFor(nameof(ShowCommandMinutes))]
    [NotifyPropertyChangedFor(nameof(ShowCommandListFile))]
    private SchedulerItemType formItemType = SchedulerItemType.Track;

    /// <summary>
    /// The command only affects the minutes field and the list-file field, so only those two are
    /// re-raised.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCommandMinutes))]
    [NotifyPropertyChangedFor(nameof(ShowCommandListFile))]
    private SchedulerCommand formCommand = SchedulerCommand.StartBroadcast;

    [ObservableProperty]
    private int formCommandMinutes = 30;

    [ObservableProperty]
    private string formListPath = string.Empty;

    [RelayCommand]
    private void BrowseListFile()
    {
        // The path is stored only when the dialog returns true; cancelling leaves the previous
        // FormListPath. SaveDefinition uses this path for the LoadList command.
        var dialog = new OpenFileDialog
        {
            Title = "Lista que o evento vai carregar",
            Filter = "Listas (*.m3u8;*.m3u;*.lst;*.pls;*.seq;*.rot;*.txt)|*.m3u8;*.m3u;*.lst;*.pls;*.seq;*.rot;*.txt|Todos|*.*"
        };
        if (dialog.ShowDialog() == true)
        {
            FormListPath = dialog.FileName;
        }
    }
    /// <summary>
    /// Re-raises the three recurrence panels; Daily and any other type show none of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowWeekdaysPanel))]
    [NotifyPropertyChangedFor(nameof(ShowDayOfMonthPanel))]
    [NotifyPropertyChangedFor(nameof(ShowSpecificDatePanel))]
    private SchedulerRecurrenceType formRecurrenceType = SchedulerRecurrenceType.Daily;

    [ObservableProperty]
    private int formDayOfMonth = 1;

    [ObservableProperty]
    private DateTime formSpecificDate = DateTime.Today;

    // RW-34: expiração (o evento deixa de valer depois dessa data — o dia inteiro de validUntil conta).
    [ObservableProperty] private bool formUseExpiry;
    /// <summary>
    /// On save this is widened to the last tick of the chosen day.
    /// </summary>
    [ObservableProperty] private DateTime formExpiryDate = DateTime.Today;

    // RW-36: atraso máximo.
    [ObservableProperty] private bool formUseMaxWait;
    /// <summary>
    /// Clamped to 1..1440 on save and ignored unless FormUseMaxWait is set.
    /// </summary>
    [ObservableProperty] private int formMaxWaitMinutes = 10;

    [ObservableProperty] private bool formLockPlayerControls;
    [ObservableProperty] private string formEventGroup = "Padrão";

    /// <summary>RW-38: horas extras do dia (além de start_time) em que o evento dispara — terceiro dimensionador
    /// independente de recorrência. A lista fica vazia até o usuário marcar "Mais" e escolher horas.</summary>
    [ObservableProperty] private bool formUseOtherHours;
    /// <summary>
    /// Builds 24 options with values 0..23 and two-digit labels "00".."23". The selected ones are
    /// read only when FormUseOtherHours is true.
    /// </summary>
    public ObservableCollection<WeekdayOption> FormExtraHours { get; } = new(
        Enumerable.Range(0, 24).Select(h => new WeekdayOption(h, h.ToString("D2"))));

    /// <summary>RW-37: recorrência em minutos — o evento dispara a cada N minutos dentro do range de dias/datas.</summary>
    [ObservableProperty] private bool formUseInterval;
    /// <summary>
    /// Clamped to 1..1440 on save and ignored unless FormUseInterval is set.
    /// </summary>
    [ObservableProperty] private int formIntervalMinutes = 30;

    /// <summary>Tipos exibíveis na UI.</summary>
    public IReadOnlyList<KeyValuePair<SchedulerItemType, string>> ItemTypeOptions { get; } =
        Enum.GetValues<SchedulerItemType>().Distinct().Select(v => new KeyValuePair<SchedulerItemType, string>(v, EnumLabelConverter.Label(v))).ToList();

    /// <summary>Comandos exibíveis na UI (o sentinela Unknown do enum não é uma escolha válida).</summary>
    public IReadOnlyList<KeyValuePair<SchedulerCommand, string>> CommandOptions { get; } =
        Enum.GetValues<SchedulerCommand>().Distinct()
            .Where(c => c != SchedulerCommand.Unknown)
            .Select(c => new KeyValuePair<SchedulerCommand, string>(c, SchedulerCommandPayload.Label(c))).ToList();

    /// <summary>Tipos de recorrência exibíveis.</summary>
    public IReadOnlyList<KeyValuePair<SchedulerRecurrenceType, string>> RecurrenceTypeOptions { get; } =
        Enum.GetValues<SchedulerRecurrenceType>().Distinct().Select(v => new KeyValuePair<SchedulerRecurrenceType, string>(v, EnumLabelConverter.Label(v))).ToList();

    /// <summary>
    /// Replaced with a new collection after each search; the partial change handler for
    /// formTrackSearch starts that search.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Track> availableTracks = new();
    [ObservableProperty] private string formTrackSearch = string.Empty;

    [ObservableProperty]
    private Track? formTargetTrack;

    /// <summary>Só o evento-comando não oferece a opção de janela própria.</summary>
    public bool ShowOwnWindowOption => FormItemType != SchedulerItemType.Command;

    /// <summary>O evento-comando usa comandos do programa (iniciar/encerrar, carregar lista) em vez de uma faixa da biblioteca.</summary>
    public bool ShowCommandPanel => FormItemType == SchedulerItemType.Command;

    /// <summary>"Carregar esta lista" aceita qualquer lista (.lst/.pls/.m3u/...).</summary>
    public bool ShowCommandListFile => ShowCommandPanel && FormCommand == SchedulerCommand.LoadList;
    /// <summary>
    /// The duration field only makes sense for StartListTimed, and only inside the command panel.
    /// </summary>
    public bool ShowCommandMinutes => ShowCommandPanel && FormCommand == SchedulerCommand.StartListTimed;

    /// <summary>Só tipos de faixa (Track/Category/WaitingRoom/KeepWarm) escolhem uma faixa da biblioteca.</summary>
    public bool ShowTargetTrackPanel => FormItemType is SchedulerItemType.Track or SchedulerItemType.Category or SchedulerItemType.WaitingRoom or SchedulerItemType.KeepWarm;
    /// <summary>Tipo não suportado: o evento fica só como registro informativo.</summary>
    public bool ShowUnsupportedTargetNote => FormItemType == SchedulerItemType.Unknown;

    /// <summary>Dias da semana, horário comercial, semanal e quinzenal compartilham a mesma UI de seleção de dias da semana.</summary>
    public bool ShowWeekdaysPanel => FormRecurrenceType is SchedulerRecurrenceType.Weekdays or SchedulerRecurrenceType.BusinessHours
        or SchedulerRecurrenceType.Weekly or SchedulerRecurrenceType.Biweekly;
    /// <summary>
    /// Monthly uses a single day number, which is serialized as "day".
    /// </summary>
    public bool ShowDayOfMonthPanel => FormRecurrenceType == SchedulerRecurrenceType.Monthly;
    /// <summary>
    /// SpecificDate uses one date, which is serialized as yyyy-MM-dd.
    /// </summary>
    public bool ShowSpecificDatePanel => FormRecurrenceType == SchedulerRecurrenceType.SpecificDate;

    /// <summary>
    /// Values run from 0 for Sunday to 6 for Saturday; the values of the selected entries become
    /// the "days" array.
    /// </summary>
    public ObservableCollection<WeekdayOption> FormWeekdays { get; } = new(
    [
        new WeekdayOption(0, "Dom"), new WeekdayOption(1, "Seg"), new WeekdayOption(2, "Ter"), new WeekdayOption(3, "Qua"),
        new WeekdayOption(4, "Qui"), new WeekdayOption(5, "Sex"), new WeekdayOption(6, "Sáb")
    ]);
    /// <summary>
    /// Defaults to true, so FormWaitCurrent starts false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormWaitCurrent))]
    private bool formIsHardTime = true;

    [ObservableProperty] private bool formOwnWindow = true;
    /// <summary>
    /// Defaults to 100, so a new event starts with low priority.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormPriorityHigh))]
    [NotifyPropertyChangedFor(nameof(FormPriorityLow))]
    private int formPriority = 100;
    /// <summary>
    /// Kept as text and parsed with TimeSpan.TryParse only on save; text that does not parse blocks
    /// the save with a message.
    /// </summary>
    [ObservableProperty] private string formStartTime = "08:00:00";
    [ObservableProperty] private ObservableCollection<Playlist> eventPlaylists = new();
    [ObservableProperty] private Playlist? formPlaylist;

    /// <summary>Listas recentes guardadas nas configurações que ainda existem no disco.</summary>
    [ObservableProperty] private ObservableCollection<string> savedLists = new();

    /// <remarks>Sem <paramref name="settings"/> a lista de recentes fica vazia; sem <paramref name="listCommands"/>
    /// <see cref="ImportEventPlaylistCommand"/> não faz nada.</remarks>
    public SchedulerViewModel(IScheduler scheduler, ITrackRepository trackRepository, ISettingsStore? settings = null, IPlaylistRepository? playlists = null, IListCommandService? listCommands = null)
    {
        _settings = settings;
        _playlists = playlists;
        _listCommands = listCommands;
        _scheduler = scheduler;
        _trackRepository = trackRepository;
        // Loading is started without awaiting it. The constructor returns with empty collections,
        // and each one is replaced as its step finishes.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        // Listas de evento já importadas aparecem no formulário.
        await LoadEventPlaylistsAsync();
        if (_settings is not null)
        {
            // Recent lists are stored as one newline-separated string. Blank lines are dropped,
            // entries are trimmed and only files that still exist are kept; for example,
            // "a.m3u\n\n b.lst " yields a.m3u and b.lst if both are on disk.
            var saved = await _settings.GetAsync("lista.recentes") ?? string.Empty;
            SavedLists = new ObservableCollection<string>(saved.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(File.Exists));
        }
        await SearchTracksAsync();
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Both lists are replaced as whole collections rather than edited, so the generated
        // setters notify the bound view.
        var defs = await _scheduler.GetDefinitionsAsync();
        Definitions = new ObservableCollection<SchedulerDefinition>(defs);

        // Um evento recorrente tem várias ocorrências futuras: agrupa por evento e mostra só a próxima de cada,
        // em ordem de horário.
        var upcoming = await _scheduler.GetUpcomingOccurrencesAsync(72);
        // Sorting before GroupBy makes First the earliest occurrence per event, because GroupBy
        // keeps source order within a group. The final OrderBy then sorts those picks. For
        // example, A at 09:00 and 10:00 and B at 09:30 gives A 09:00, then B 09:30.
        var nextByEvent = upcoming.OrderBy(o => o.OccurrenceAt).GroupBy(o => o.DefinitionId).Select(g => g.First()).OrderBy(o => o.OccurrenceAt);
        UpcomingOccurrences = new ObservableCollection<SchedulerOccurrence>(nextByEvent);
    }

    private async Task SearchTracksAsync()
    {
        // A blank or whitespace search is sent as null, and at most 30 tracks are requested.
        var tracks = await _trackRepository.SearchAsync(string.IsNullOrWhiteSpace(FormTrackSearch) ? null : FormTrackSearch, null, 30);
        AvailableTracks = new ObservableCollection<Track>(tracks);
    }

    partial void OnFormTrackSearchChanged(string value)
    {
        // The search is started without awaiting it, so the setter returns at once.
        _ = SearchTracksAsync();
    }

    [RelayCommand]
    private void NewDefinition()
    {
        // Only clears the selection, so the next save creates a new definition; the form fields
        // keep their current values.
        SelectedDefinition = null;
    }

    [RelayCommand]
    private async Task SaveDefinition()
    {
        // Checks run in order: name, track, start time, playlist, then command specifics. The
        // first failure sets StatusText and returns before anything is persisted.
        if (string.IsNullOrWhiteSpace(FormName)) { StatusText = "Informe um nome para o evento."; return; }
        if (ShowTargetTrackPanel && FormTargetTrack is null) { StatusText = "Selecione uma faixa da biblioteca."; return; }

        if (!TimeSpan.TryParse(FormStartTime, out var startTime))
        {
            StatusText = "Horário inválido — use o formato HH:mm:ss.";
            return;
        }

        // An existing selection is edited in place; otherwise a fresh definition is created.
        var def = SelectedDefinition ?? new SchedulerDefinition();
        def.Name = FormName;
        def.ItemType = FormItemType;
        // Playlist and Rotation events need an imported playlist to be chosen.
        if (ShowPlaylistPanel && FormPlaylist is null)
        {
            StatusText = "Importe uma lista ou escolha uma já importada.";
            return;
        }

        // The target is the track id for track-like types and the playlist id for Playlist or
        // Rotation. It is null for Command and Unknown.
        def.TargetId = ShowTargetTrackPanel ? FormTargetTrack?.Id : ShowPlaylistPanel ? FormPlaylist?.Id : null;
        if (FormItemType == SchedulerItemType.Command)
        {
            // Only StartListTimed needs a duration of at least one minute.
            if (FormCommand == SchedulerCommand.StartListTimed && FormCommandMinutes < 1)
            {
                StatusText = "Informe por quantos minutos o satélite fica no ar.";
                return;
            }

            if (FormCommand == SchedulerCommand.LoadList)
            {
                if (string.IsNullOrWhiteSpace(FormListPath)) { StatusText = "Escolha o arquivo da lista que o evento vai carregar."; return; }
                // LoadList stores the trimmed file path in the payload; every other command gets a
                // payload built from the command and FormCommandMinutes.
                def.TargetPayload = SchedulerCommandPayload.BuildLoadList(FormListPath.Trim());
            }
            else
            {
                def.TargetPayload = SchedulerCommandPayload.Build(FormCommand, FormCommandMinutes);
            }
        }

        def.RecurrenceType = FormRecurrenceType;
        def.RecurrenceConfig = BuildRecurrenceConfig();
        def.StartTime = startTime;
        def.IsHardTime = FormIsHardTime;
        // Command events never get their own window, whatever the checkbox says.
        def.OwnWindow = FormOwnWindow && FormItemType != SchedulerItemType.Command;
        def.Priority = FormPriority;
        // An expiry of a given day becomes that day at 23:59:59.9999999, so the whole day still
        // counts.
        def.ValidUntil = FormUseExpiry ? FormExpiryDate.Date.AddDays(1).AddTicks(-1) : null;
        // The value is clamped, so 0 becomes 1 and 2000 becomes 1440.
        def.MaxDelayMinutes = FormUseMaxWait ? Math.Clamp(FormMaxWaitMinutes, 1, 1440) : null;
        // Locking player controls only applies when the event has its own window.
        def.LockPlayerControls = FormLockPlayerControls && def.OwnWindow;
        // A blank group falls back to "Padrão"; any other group name is trimmed.
        def.EventGroup = string.IsNullOrWhiteSpace(FormEventGroup) ? "Padrão" : FormEventGroup.Trim();
        // Saving always leaves the event enabled, including when an edit is saved.
        def.Enabled = true;

        // The selection decides between create and update.
        if (SelectedDefinition is null)
            await _scheduler.CreateDefinitionAsync(def);
        else
            await _scheduler.UpdateDefinitionAsync(def);

        StatusText = "Evento salvo.";
        await ReloadAsync();
        // ReloadAsync repopula Definitions com novas instâncias; limpar a seleção evita que o próximo
        // Salvar atualize o evento antigo em vez de criar um novo.
        SelectedDefinition = null;
        ClearForm();
    }

    [RelayCommand]
    private async Task DeleteDefinition()
    {
        // Does nothing when no event is selected.
        if (SelectedDefinition is null) return;
        await _scheduler.DeleteDefinitionAsync(SelectedDefinition.Id);
        StatusText = "Evento excluído.";
        // The selection is cleared before the reload, so the form no longer points at the deleted
        // definition.
        SelectedDefinition = null;
        ClearForm();
        await ReloadAsync();
    }

    [RelayCommand]
    private Task Refresh() => ReloadAsync();

    private string? BuildRecurrenceConfig()
    {
        // Weekday-based types serialize the selected day values, for example Monday and Wednesday
        // as {"days":[1,3]}. Monthly gives {"day":N} and SpecificDate gives {"date":"yyyy-MM-dd"}.
        // Daily and any other type give null.
        var config = FormRecurrenceType switch
        {
            SchedulerRecurrenceType.Weekdays or SchedulerRecurrenceType.BusinessHours
                or SchedulerRecurrenceType.Weekly or SchedulerRecurrenceType.Biweekly =>
                JsonSerializer.Serialize(new { days = FormWeekdays.Where(w => w.IsSelected).Select(w => w.Value).ToArray() }),
            SchedulerRecurrenceType.Monthly =>
                JsonSerializer.Serialize(new { day = FormDayOfMonth }),
            SchedulerRecurrenceType.SpecificDate =>
                JsonSerializer.Serialize(new { date = FormSpecificDate.ToString("yyyy-MM-dd") }),
            _ => (string?)null
        };

        // Extra hours are empty unless "other hours" is on; when it is on, only the checked hours
        // are sent.
        var extraHours = FormUseOtherHours
            ? FormExtraHours.Where(h => h.IsSelected).Select(h => h.Value).ToArray()
            : Array.Empty<int>();
        // The interval is null when not in use; otherwise it is clamped to 1..1440.
        var interval = FormUseInterval ? Math.Clamp(FormIntervalMinutes, 1, 1440) : (int?)null;

        // The base config, which may be null, is combined with the extra hours and the interval
        // into the single string stored in RecurrenceConfig.
        return RecurrenceExtras.Merge(config!, extraHours, interval);
    }

    private void ClearForm()
    {
        // Novo evento volta aos valores padrão, para não herdar nada da última edição
        // que o usuário pode ter desistido de salvar.
        FormName = string.Empty;
        // The values here match the field initializers, so a cleared form looks like a freshly
        // built one.
        FormItemType = SchedulerItemType.Track;
        FormTargetTrack = null;
        FormPlaylist = null;
        FormRecurrenceType = SchedulerRecurrenceType.Daily;
        FormStartTime = "08:00:00";
        FormIsHardTime = true;
        FormOwnWindow = true;
        FormPriority = 100;
        FormCommand = SchedulerCommand.StartBroadcast;
        FormCommandMinutes = 30;
        FormListPath = string.Empty;
        FormDayOfMonth = 1;
        FormSpecificDate = DateTime.Today;
        FormUseExpiry = false;
        FormExpiryDate = DateTime.Today;
        FormUseMaxWait = false;
        FormMaxWaitMinutes = 10;
        FormUseOtherHours = false;
        // FormExtraHours is get-only, so its options are unchecked in place rather than replaced.
        foreach (var hour in FormExtraHours) hour.IsSelected = false;
        FormUseInterval = false;
        FormIntervalMinutes = 30;
        FormLockPlayerControls = false;
        FormEventGroup = "Padrão";
        // Weekday checkboxes are also reset in place; a new event starts with no days selected.
        foreach (var w in FormWeekdays) w.IsSelected = false;
    }

    /// <summary>Listas já importadas que o usuário pode reusar em outro evento — diferente de Definitions, que misturam todo tipo de evento.</summary>
    private async Task LoadEventPlaylistsAsync()
    {
        // Without a playlist repository, EventPlaylists keeps its current contents.
        if (_playlists is null) return;
        // Only Event-kind playlists are offered, not every playlist in the repository.
        var lists = await _playlists.GetPlaylistsAsync(PlaylistKind.Event);
        EventPlaylists = new ObservableCollection<Playlist>(lists);
    }

    [RelayCommand]
    private async Task ImportEventPlaylist()
    {
        if (_listCommands is null) return;
        // A null result means the user cancelled, and nothing changes.
        var filePath = PickListFile();
        if (filePath is null) return;

        // Mostra o status logo e roda a importação fora da thread de UI.
        StatusText = "Importando a lista...";
        // The file name without its extension names the imported group, for example "manha.m3u8"
        // gives "manha". It also becomes the default event name.
        var groupName = Path.GetFileNameWithoutExtension(filePath);
        (int playlistId, int itemCount)? imported;
        try
        {
            // Progress<T> is created on the UI thread, so reports made from inside Task.Run update
            // StatusText back on that thread.
            var progress = new Progress<string>(text => StatusText = text);
            imported = await Task.Run(() => _listCommands.ImportListAsPlaylistAsync(filePath, groupName, progress));
        }
        catch (Exception ex)
        {
            // A failed import is logged and its message is shown; the form and the playlist list
            // stay as they were.
            Log.Error(ex, "Importar lista para o evento");
            StatusText = "Não foi possível importar a lista: " + ex.Message;
            return;
        }

        // A null result means the file had nothing importable.
        if (imported is null)
        {
            StatusText = "Nada para importar nessa lista: não há músicas (arquivos de áudio existentes) nem comandos como pasta aleatória.";
            return;
        }

        var (pid, count) = imported.Value;
        // The list is reloaded so the new playlist exists in EventPlaylists before it is selected
        // by its id.
        await LoadEventPlaylistsAsync();
        FormPlaylist = EventPlaylists.FirstOrDefault(p => p.Id == pid);
        // An event name the user has already typed is kept; only a blank name is filled in.
        if (string.IsNullOrWhiteSpace(FormName)) FormName = groupName;
        StatusText = $"Lista \"{groupName}\" importada e guardada: {count} itens (músicas e comandos). Agora defina o horário e clique em Salvar para criar o evento.";
    }

    /// <summary>
    /// Replaceable file picker. By default it opens a dialog and returns the path, or null on
    /// cancel; assigning another function supplies a path without showing a dialog.
    /// </summary>
    public Func<string?> PickListFile { get; set; } = () =>
    {
        var dialog = new OpenFileDialog
        {
            Title = "Importar lista para o evento",
            Filter = "Listas (*.m3u8;*.m3u;*.lst;*.pls;*.seq;*.rot;*.txt)|*.m3u8;*.m3u;*.lst;*.pls;*.seq;*.rot;*.txt|Todos|*.*"
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    };

    /// <summary>
    /// Playlist and Rotation events pick an imported playlist; this is re-raised through the
    /// attributes on formItemType.
    /// </summary>
    public bool ShowPlaylistPanel => FormItemType is SchedulerItemType.Playlist or SchedulerItemType.Rotation;
}
