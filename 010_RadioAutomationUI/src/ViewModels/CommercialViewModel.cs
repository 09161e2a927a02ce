/*
 * Drives a WPF screen for advertising clients, their campaigns with weekday and time-window rules,
 * the spots that play in each campaign, and the insertion of commercial blocks into a playlist.
 * Repositories fill the observable collections. Selecting a client or campaign copies it into
 * separate form fields through the change handlers, and the client and campaign save commands
 * write those fields back, reload the lists and clear the selection. The day grid, a client's
 * commercial list and the block composition are built from the in-memory Campaigns, Clients and
 * Spots, so they are rebuilt after reloads. Playlist insertion goes through an optional
 * list-command service, and the block folder and count are stored through an optional settings
 * store.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.UI.ViewModels;

public partial class CommercialViewModel : ObservableObject
{
    /// <summary>
    /// The three repositories are used without null checks. The import service, list-command
    /// service and settings store are optional, and each feature that uses one either returns early
    /// or falls back when it is null.
    /// </summary>
    private readonly IClientRepository _clientRepository;
    private readonly ICampaignRepository _campaignRepository;
    private readonly ITrackRepository _trackRepository;
    private readonly ITrackImportService? _trackImportService;

    /// <summary>
    /// Replaced as a whole on every reload rather than edited in place; OnClientsChanged then
    /// refreshes FilteredClients.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Client> clients = new();
    /// <summary>
    /// A null selection means SaveClient creates a new client. Changing the selection copies the
    /// client into the ClientForm* fields through OnSelectedClientChanged.
    /// </summary>
    [ObservableProperty] private Client? selectedClient;
    /// <summary>
    /// These are editable copies of the selected client's fields, so typing here does not change
    /// the Client object until SaveClient writes them back.
    /// </summary>
    [ObservableProperty] private string clientFormName = string.Empty;
    [ObservableProperty] private string clientFormCompany = string.Empty;
    [ObservableProperty] private string clientFormRamo = string.Empty;
    [ObservableProperty] private string clientFormPhone = string.Empty;
    [ObservableProperty] private string clientFormWhatsapp = string.Empty;
    [ObservableProperty] private string clientFormEmail = string.Empty;
    [ObservableProperty] private string clientStatusText = string.Empty;

    [ObservableProperty] private ObservableCollection<Campaign> campaigns = new();
    /// <summary>
    /// The campaign being edited; null means SaveCampaign adds a new one. Changing it refills or
    /// resets the whole campaign form and reloads the spot list.
    /// </summary>
    [ObservableProperty] private Campaign? selectedCampaign;
    [ObservableProperty] private string campaignFormName = string.Empty;
    [ObservableProperty] private Client? campaignFormClient;
    /// <summary>
    /// ClearCampaignForm resets the form to these same defaults: a 30-day period, 30 insertions and
    /// a 20-minute interval.
    /// </summary>
    [ObservableProperty] private DateTime campaignFormStartDate = DateTime.Today;
    [ObservableProperty] private DateTime campaignFormEndDate = DateTime.Today.AddDays(30);
    [ObservableProperty] private int campaignFormMinIntervalMinutes = 20;
    [ObservableProperty] private int campaignFormInsertionsTotal = 30;
    /// <summary>
    /// Holds one of the DistributionModeOptions instances, so a selector bound to that list can
    /// show it. The constructor sets it to the first option.
    /// </summary>
    [ObservableProperty] private DistributionModeOption? campaignFormDistributionMode;
    [ObservableProperty] private string campaignStatusText = string.Empty;

    /// <summary>
    /// Each option's number is the bit position it sets in Campaign.WeekdaysMask, from 0 for Dom to
    /// 6 for Sáb. This numbering differs from SelectedDayIndex, which starts at Seg.
    /// </summary>
    public ObservableCollection<WeekdayOption> CampaignFormWeekdays { get; } = new(new[]
    {
        new WeekdayOption(0, "Dom"), new WeekdayOption(1, "Seg"), new WeekdayOption(2, "Ter"),
        new WeekdayOption(3, "Qua"), new WeekdayOption(4, "Qui"), new WeekdayOption(5, "Sex"),
        new WeekdayOption(6, "Sáb")
    });

    /// <summary>
    /// The time windows are kept as editable text rows and are only parsed into TimeSpans when the
    /// campaign is saved.
    /// </summary>
    public ObservableCollection<TimeWindowRow> CampaignFormWindows { get; } = new();

    /// <summary>
    /// Display wrappers for CommercialDistributionMode. Index 0 (FixedHour) is the fallback
    /// wherever no option matches.
    /// </summary>
    public IReadOnlyList<DistributionModeOption> DistributionModeOptions { get; } = new[]
    {
        new DistributionModeOption(CommercialDistributionMode.FixedHour, "Horário Fixo — dispara exatamente nos horários cadastrados"),
        new DistributionModeOption(CommercialDistributionMode.Rotating, "Rotativo — distribuição automática ao longo de cada janela")
    };

    /// <summary>
    /// The optional services default to null, so the view model can be built with only the three
    /// repositories.
    /// </summary>
    public CommercialViewModel(
        IClientRepository clientRepository,
        ICampaignRepository campaignRepository,
        ITrackRepository trackRepository,
        IListCommandService? listCommands = null,
        ISettingsStore? settings = null,
        ITrackImportService? trackImportService = null)
    {
        _listCommands = listCommands;
        _settings = settings;
        _clientRepository = clientRepository;
        _campaignRepository = campaignRepository;
        _trackRepository = trackRepository;
        _trackImportService = trackImportService;
        // Form defaults: the first distribution mode, with all seven weekdays ticked.
        CampaignFormDistributionMode = DistributionModeOptions[0];
        foreach (var day in CampaignFormWeekdays)
            day.IsSelected = true;
        // Both loads start without being awaited, so the constructor returns at once and the
        // collections and block settings fill in when their calls finish.
        _ = InitializeAsync();
        _ = LoadBlockSettingsAsync();
    }

    /// <summary>
    /// Clients must load before campaigns, because ReloadCampaignsAsync rebuilds the day grid,
    /// which looks up client names in Clients. If the order were swapped, the first grid would show
    /// empty client names.
    /// </summary>
    private async Task InitializeAsync()
    {
        await ReloadClientsAsync();
        await ReloadCampaignsAsync();
        await SearchSpotTracksAsync();
    }

    /// <summary>
    /// Assigning a new collection raises the Clients change, which also refreshes FilteredClients
    /// through OnClientsChanged.
    /// </summary>
    private async Task ReloadClientsAsync()
    {
        var list = await _clientRepository.GetAllAsync();
        Clients = new ObservableCollection<Client>(list);
    }

    private async Task ReloadCampaignsAsync()
    {
        var list = await _campaignRepository.GetAllAsync();
        Campaigns = new ObservableCollection<Campaign>(list);
        // The day grid is built from Campaigns, so it is rebuilt after every campaign reload.
        LoadDayBlocks();
    }

    /// <summary>
    /// Lists the distinct tracks used by a client's spots. Campaigns are taken from the in-memory
    /// list, so the result reflects the last campaign reload; spots are fetched per campaign.
    /// </summary>
    private async Task LoadClientCommercialsAsync(int? clientId)
    {
        // The list is cleared first, so a null id leaves it empty.
        ClientCommercials.Clear();
        if (clientId is null)
            return;

        var clientCampaigns = Campaigns.Where(c => c.ClientId == clientId.Value).ToList();
        // A track used by several spots or campaigns is listed once, because HashSet.Add returns
        // false for an id already seen. Spots without a loaded Track are skipped.
        var seen = new HashSet<int>();
        foreach (var campaign in clientCampaigns)
        {
            var spots = await _campaignRepository.GetSpotsAsync(campaign.Id);
            foreach (var spot in spots.Where(s => s.Track != null))
            {
                if (seen.Add(spot.Track!.Id))
                {
                    // The millisecond duration is divided by 1000 with integer division, so
                    // fractions are dropped: 95 900 ms becomes 95 s, shown as "1:35".
                    ClientCommercials.Add(new CommercialTrackEntry(
                        spot.Track,
                        FormatDuration(spot.Track.DurationMs / 1000)));
                }
            }
        }
    }

    [RelayCommand]
    private void NewClient()
    {
        // Clearing the selection runs OnSelectedClientChanged, which also blanks the form. The
        // chained assignment below sets all six fields to empty anyway, which covers the case
        // where SelectedClient was already null and no change handler ran.
        SelectedClient = null;
        ClientFormName = ClientFormCompany = ClientFormRamo = ClientFormPhone = ClientFormWhatsapp = ClientFormEmail = string.Empty;
        IsClientFormOpen = true;
    }

    [RelayCommand]
    private async Task SaveClient()
    {
        if (string.IsNullOrWhiteSpace(ClientFormName))
        {
            ClientStatusText = "Informe o nome do cliente.";
            return;
        }

        // An existing client is changed in place on the selected instance before UpdateAsync is
        // called.
        var client = SelectedClient ?? new Client();
        client.Name = ClientFormName;
        client.Company = ClientFormCompany;
        // Only Ramo is trimmed and stored as null when blank; the other fields are saved exactly
        // as typed.
        client.Ramo = string.IsNullOrWhiteSpace(ClientFormRamo) ? null : ClientFormRamo.Trim();
        client.Phone = ClientFormPhone;
        client.Whatsapp = ClientFormWhatsapp;
        client.Email = ClientFormEmail;

        if (SelectedClient is null)
            await _clientRepository.AddAsync(client);
        else
            await _clientRepository.UpdateAsync(client);

        ClientStatusText = "Cliente salvo.";
        // The reload happens before the selection is cleared. Setting SelectedClient to null then
        // runs OnSelectedClientChanged, which empties the form and the client's commercial list.
        await ReloadClientsAsync();
        SelectedClient = null;
        IsClientFormOpen = false;
    }

    [RelayCommand]
    private async Task DeleteClient()
    {
        if (SelectedClient is null) return;
        // Clients are removed with SoftDeleteAsync, whereas DeleteCampaign uses DeleteAsync.
        await _clientRepository.SoftDeleteAsync(SelectedClient.Id);
        ClientStatusText = "Cliente removido.";
        SelectedClient = null;
        await ReloadClientsAsync();
    }

    [RelayCommand]
    private void AddTimeWindow() => CampaignFormWindows.Add(new TimeWindowRow { From = "08:00", To = "09:00" });

    [RelayCommand]
    private void RemoveTimeWindow(TimeWindowRow? row)
    {
        if (row is not null)
            CampaignFormWindows.Remove(row);
    }

    /// <summary>
    /// Computed from SelectedCampaign, so OnSelectedCampaignChanged raises its change notification.
    /// </summary>
    public bool IsCampaignSelected => SelectedCampaign is not null;

    /// <summary>
    /// Spots holds every spot of the campaign, while CampaignPrincipalSpots holds only the
    /// non-temporary ones, which are the choices offered when a temporary spot names the spot it
    /// replaces. The final ClearSpotForm discards any spot edit in progress.
    /// </summary>
    private async Task ReloadSpotsAsync(int campaignId)
    {
        var list = await _campaignRepository.GetSpotsAsync(campaignId);
        Spots = new ObservableCollection<CommercialSpot>(list);
        CampaignPrincipalSpots.Clear();
        foreach (var spot in list.Where(s => !s.IsTemporary))
            CampaignPrincipalSpots.Add(spot);
        ClearSpotForm();
    }

    [RelayCommand]
    private void NewCampaign()
    {
        // The change handler runs ClearCampaignForm only when the value actually changes. If
        // SelectedCampaign was already null, only the window list is reset here and the other form
        // fields keep their values.
        SelectedCampaign = null;
        CampaignFormWindows.Clear();
        CampaignFormWindows.Add(new TimeWindowRow { From = "08:00", To = "09:00" });
        IsCampaignFormOpen = true;
    }

    [RelayCommand]
    private async Task SaveCampaign()
    {
        // Name and client are checked first, then that at least one window row exists, and only
        // then are the rows parsed.
        if (string.IsNullOrWhiteSpace(CampaignFormName) || CampaignFormClient is null)
        {
            CampaignStatusText = "Informe nome e cliente do contrato.";
            return;
        }

        if (CampaignFormWindows.Count == 0)
        {
            CampaignStatusText = "Adicione ao menos uma janela de horário.";
            return;
        }

        var windows = new List<TimeWindow>();
        foreach (var row in CampaignFormWindows)
        {
            // TimeSpan.TryParse reads "08:00" as eight hours. A single row that fails to parse
            // stops the whole save with nothing written.
            if (!TimeSpan.TryParse(row.From, out var from) || !TimeSpan.TryParse(row.To, out var to))
            {
                CampaignStatusText = $"Janela inválida: \"{row.From} – {row.To}\". Use HH:mm.";
                return;
            }

            // Rows whose end is not after their start are dropped silently, for example
            // 22:00–02:00 or 09:00–09:00. The save stops only if every row is dropped.
            if (to > from)
                windows.Add(new TimeWindow { From = from, To = to });
        }

        if (windows.Count == 0)
        {
            CampaignStatusText = "Nenhuma janela válida (o horário de fim deve ser maior que o de início).";
            return;
        }

        // Each ticked day sets its bit. Seg (1), Qua (3) and Sex (5) give 2 | 8 | 32 = 42. With no
        // day ticked the mask is 0, and the campaign never matches a day in the grid.
        var mask = CampaignFormWeekdays.Where(w => w.IsSelected).Aggregate(0, (acc, w) => acc | (1 << w.Value));
        // An existing campaign is edited in place, and its TimeWindows list is replaced by the
        // newly parsed one.
        var campaign = SelectedCampaign ?? new Campaign();
        campaign.Name = CampaignFormName;
        campaign.ClientId = CampaignFormClient.Id;
        campaign.StartDate = CampaignFormStartDate;
        campaign.EndDate = CampaignFormEndDate;
        campaign.WeekdaysMask = mask;
        campaign.TimeWindows = windows;
        campaign.InsertionsContractedTotal = CampaignFormInsertionsTotal;
        // With no mode chosen, FixedHour is stored.
        campaign.DistributionMode = CampaignFormDistributionMode?.Mode ?? CommercialDistributionMode.FixedHour;
        // An interval below 1, including 0 or a negative value, is stored as 1.
        campaign.MinIntervalMinutes = Math.Max(1, CampaignFormMinIntervalMinutes);
        // Saving always marks the campaign active, including when an inactive campaign is edited.
        campaign.Active = true;

        if (SelectedCampaign is null)
            await _campaignRepository.AddAsync(campaign);
        else
            await _campaignRepository.UpdateAsync(campaign);

        CampaignStatusText = "Contrato salvo. A sincronização com o agendador acontece em até 1h (ou reinicie o app para aplicar agora).";
        await ReloadCampaignsAsync();
        // Clearing the selection after the reload runs ClearCampaignForm through
        // OnSelectedCampaignChanged.
        SelectedCampaign = null;
        IsCampaignFormOpen = false;
    }

    [RelayCommand]
    private async Task DeleteCampaign()
    {
        if (SelectedCampaign is null) return;
        // The campaign is removed with DeleteAsync, unlike clients, which are soft-deleted.
        await _campaignRepository.DeleteAsync(SelectedCampaign.Id);
        CampaignStatusText = "Contrato excluído.";
        SelectedCampaign = null;
        await ReloadCampaignsAsync();
    }

    /// <summary>
    /// Restores the same defaults as the field initializers and the constructor. It also drops the
    /// spot lists and any spot being edited, so nothing from the previous campaign stays in the
    /// spot form.
    /// </summary>
    private void ClearCampaignForm()
    {
        CampaignFormName = string.Empty;
        CampaignFormClient = null;
        CampaignFormStartDate = DateTime.Today;
        CampaignFormEndDate = DateTime.Today.AddDays(30);
        CampaignFormInsertionsTotal = 30;
        CampaignFormMinIntervalMinutes = 20;
        CampaignFormDistributionMode = DistributionModeOptions[0];
        foreach (var day in CampaignFormWeekdays)
            day.IsSelected = true;

        CampaignFormWindows.Clear();
        CampaignFormWindows.Add(new TimeWindowRow { From = "08:00", To = "09:00" });
        Spots = new ObservableCollection<CommercialSpot>();
        CampaignPrincipalSpots.Clear();
        _editingSpot = null;
        ClearSpotForm();
    }

    [RelayCommand]
    private async Task BrowseSpotFile()
    {
        // Picks a single file. The filter offers the listed audio extensions or all files.
        var dialog = new OpenFileDialog
        {
            Title = "Selecionar arquivo de audio do comercial",
            Filter = "Audio|*.mp3;*.wav;*.wma;*.flac;*.ogg;*.m4a;*.aac|Todos|*.*",
            Multiselect = false
        };

        if (dialog.ShowDialog() != true)
            return;

        var filePath = dialog.FileName;
        // The file name without its extension is shown until a track title replaces it.
        SpotSelectedFileName = Path.GetFileNameWithoutExtension(filePath);

        // The file is imported first when the import service exists. If the service returns null,
        // the code falls through to looking up an already known track with the same path.
        if (_trackImportService is not null)
        {
            CampaignStatusText = "Importando arquivo...";
            var imported = await _trackImportService.ImportFileAsync(filePath);
            if (imported is not null)
            {
                SpotSelectedTrack = imported;
                SpotSelectedFileName = imported.Title ?? SpotSelectedFileName;
                CampaignStatusText = $"Arquivo selecionado: {SpotSelectedFileName}";
                return;
            }
        }

        var track = await _trackRepository.GetByFilePathAsync(filePath);
        if (track is not null)
        {
            SpotSelectedTrack = track;
            SpotSelectedFileName = track.Title ?? SpotSelectedFileName;
        }
        else
        {
            SpotSelectedTrack = null;
        }

        // If neither lookup found a track, SpotSelectedTrack is cleared, so a track picked
        // earlier does not stay selected, and the status message follows it.
        CampaignStatusText = SpotSelectedTrack is not null
            ? $"Arquivo selecionado: {SpotSelectedFileName}"
            : "Arquivo selecionado. Salve o contrato para importar.";
    }

    /// <summary>
    /// Removes every spot that references this track from all of the selected client's campaigns.
    /// Only DeleteSpotAsync is called, so the track itself is not deleted here.
    /// </summary>
    [RelayCommand]
    private async Task DeleteClientCommercial(CommercialTrackEntry? entry)
    {
        if (entry is null || SelectedClient is null)
            return;

        // The client's campaigns come from the in-memory Campaigns list, not from a fresh query.
        var clientCampaigns = Campaigns.Where(c => c.ClientId == SelectedClient.Id).ToList();
        foreach (var campaign in clientCampaigns)
        {
            var spots = await _campaignRepository.GetSpotsAsync(campaign.Id);
            foreach (var spot in spots.Where(s => s.TrackId == entry.Id))
                await _campaignRepository.DeleteSpotAsync(spot.Id);
        }

        // The commercial list is rebuilt from the remaining spots, and the campaigns are reloaded,
        // which also rebuilds the day grid.
        await LoadClientCommercialsAsync(SelectedClient.Id);
        await ReloadCampaignsAsync();
        ClientStatusText = $"Comercial \"{entry.Title}\" removido dos contratos do cliente.";
    }

    private async Task SearchSpotTracksAsync()
    {
        // A blank search text is passed as null instead of an empty string.
        var tracks = await _trackRepository.SearchAsync(
            string.IsNullOrWhiteSpace(SpotTrackSearch) ? null : SpotTrackSearch,
            null,
            30);
        // Each search replaces the collection, so the newest completed search decides what is
        // shown.
        AvailableSpotTracks = new ObservableCollection<Track>(tracks);
    }

    /// <summary>
    /// Loads a spot into the spot form. Setting _editingSpot makes SaveSpot update this spot
    /// instead of adding a new one.
    /// </summary>
    [RelayCommand]
    private void EditSpot(CommercialSpot? spot)
    {
        if (spot is null)
            return;

        _editingSpot = spot;
        // The instance from AvailableSpotTracks is preferred so a selector bound to that list
        // finds it by reference. If the current search results do not contain the track, the
        // spot's own Track is used.
        SpotSelectedTrack = AvailableSpotTracks.FirstOrDefault(t => t.Id == spot.TrackId) ?? spot.Track;
        SpotInsertionsPerDay = spot.InsertionsPerDay;
        SpotPriority = spot.Priority;
        SpotValidFrom = spot.ValidFrom;
        SpotValidUntil = spot.ValidUntil;
        SpotIsTemporary = spot.IsTemporary;
        // The replaced spot is looked up only among the current campaign's non-temporary spots; an
        // id not found there gives null.
        SpotReplacesSpot = spot.ReplacesSpotId.HasValue
            ? CampaignPrincipalSpots.FirstOrDefault(s => s.Id == spot.ReplacesSpotId.Value)
            : null;
        // These three properties depend on the plain _editingSpot field, which raises no
        // notification of its own.
        OnPropertyChanged(nameof(SpotFormTitle));
        OnPropertyChanged(nameof(SpotSaveButtonLabel));
        OnPropertyChanged(nameof(SpotCancelVisible));
    }

    public string SpotFormTitle => _editingSpot is null ? "ADICIONAR SPOT AO CONTRATO" : "EDITAR SPOT";

    public string SpotSaveButtonLabel => _editingSpot is null ? "Adicionar Spot" : "Salvar Alterações";

    /// <summary>
    /// Depends on SpotIsTemporary; OnSpotIsTemporaryChanged raises its notification.
    /// </summary>
    public System.Windows.Visibility SpotTemporaryPanelVisible => SpotIsTemporary
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    public System.Windows.Visibility SpotCancelVisible => _editingSpot is null
        ? System.Windows.Visibility.Collapsed
        : System.Windows.Visibility.Visible;

    [RelayCommand]
    private void CancelSpotEdit()
    {
        // Leaves edit mode without saving. The spot object itself is unchanged, since edits live
        // only in the form fields that ClearSpotForm resets.
        _editingSpot = null;
        ClearSpotForm();
    }

    [RelayCommand]
    private async Task SaveSpot()
    {
        // A spot needs a saved campaign to belong to, because a new campaign has no Id until
        // SaveCampaign has run and it has been selected again.
        if (SelectedCampaign is null || SpotSelectedTrack is null)
        {
            CampaignStatusText = "Salve o contrato e selecione uma faixa antes de adicionar um spot.";
            return;
        }

        // A temporary spot must name the principal spot it replaces.
        if (SpotIsTemporary && SpotReplacesSpot is null)
        {
            CampaignStatusText = "Informe qual spot esta mídia temporária substitui.";
            return;
        }

        if (_editingSpot is not null)
        {
            // The spot is updated in place. It is the same object held in Spots, so the list shows
            // the new values even before the reload.
            _editingSpot.TrackId = SpotSelectedTrack.Id;
            _editingSpot.InsertionsPerDay = SpotInsertionsPerDay;
            // A priority below 1 is stored as 1, both when editing and when adding.
            _editingSpot.Priority = Math.Max(1, SpotPriority);
            _editingSpot.ValidFrom = SpotValidFrom;
            _editingSpot.ValidUntil = SpotValidUntil;
            _editingSpot.IsTemporary = SpotIsTemporary;
            // A non-temporary spot never keeps a replacement link, even if one was chosen before
            // IsTemporary was unticked.
            _editingSpot.ReplacesSpotId = SpotIsTemporary ? SpotReplacesSpot?.Id : null;
            await _campaignRepository.UpdateSpotAsync(_editingSpot);
            CampaignStatusText = "Spot atualizado.";
        }
        else
        {
            var spot = new CommercialSpot
            {
                CampaignId = SelectedCampaign.Id,
                TrackId = SpotSelectedTrack.Id,
                InsertionsPerDay = SpotInsertionsPerDay,
                Priority = Math.Max(1, SpotPriority),
                ValidFrom = SpotValidFrom,
                ValidUntil = SpotValidUntil,
                IsTemporary = SpotIsTemporary,
                ReplacesSpotId = SpotIsTemporary ? SpotReplacesSpot?.Id : null
            };
            await _campaignRepository.AddSpotAsync(spot);
            CampaignStatusText = "Spot adicionado.";
        }

        // Edit mode ends before the reload. ReloadSpotsAsync then resets the form through
        // ClearSpotForm.
        _editingSpot = null;
        await ReloadSpotsAsync(SelectedCampaign.Id);
        IsSpotFormOpen = false;
    }

    [RelayCommand]
    private async Task RemoveSpot(CommercialSpot? spot)
    {
        if (spot is null || SelectedCampaign is null)
            return;
        // If the deleted spot is open in the form, edit mode is left first, so a later SaveSpot
        // adds a new spot instead of updating the deleted one.
        if (_editingSpot?.Id == spot.Id)
        {
            _editingSpot = null;
            ClearSpotForm();
        }
        await _campaignRepository.DeleteSpotAsync(spot.Id);
        await ReloadSpotsAsync(SelectedCampaign.Id);
    }

    /// <summary>
    /// Defaults are 1 insertion per day, priority 100, no validity dates and not temporary. The
    /// edit-mode properties are notified because callers may have just changed _editingSpot.
    /// </summary>
    private void ClearSpotForm()
    {
        SpotSelectedTrack = null;
        SpotSelectedFileName = string.Empty;
        SpotInsertionsPerDay = 1;
        SpotPriority = 100;
        SpotValidFrom = null;
        SpotValidUntil = null;
        SpotIsTemporary = false;
        SpotReplacesSpot = null;
        OnPropertyChanged(nameof(SpotFormTitle));
        OnPropertyChanged(nameof(SpotSaveButtonLabel));
        OnPropertyChanged(nameof(SpotCancelVisible));
    }

    /// <summary>
    /// FilteredClients is computed from Clients and ClientSearch, so both change handlers raise its
    /// notification.
    /// </summary>
    partial void OnClientsChanged(ObservableCollection<Client> value) => OnPropertyChanged(nameof(FilteredClients));

    /// <summary>
    /// Runs on every selection change, including to null; null values are copied in as empty
    /// strings.
    /// </summary>
    partial void OnSelectedClientChanged(Client? value)
    {
        ClientFormName = value?.Name ?? string.Empty;
        ClientFormCompany = value?.Company ?? string.Empty;
        ClientFormRamo = value?.Ramo ?? string.Empty;
        ClientFormPhone = value?.Phone ?? string.Empty;
        ClientFormWhatsapp = value?.Whatsapp ?? string.Empty;
        ClientFormEmail = value?.Email ?? string.Empty;
        // Not awaited, so the commercial list fills when the spot queries finish.
        _ = LoadClientCommercialsAsync(value?.Id);
        // A null selection leaves the form's open state unchanged.
        if (value is not null)
            IsClientFormOpen = true;
    }

    /// <summary>
    /// A null campaign resets the form to defaults; otherwise every form field is copied from the
    /// campaign.
    /// </summary>
    partial void OnSelectedCampaignChanged(Campaign? value)
    {
        OnPropertyChanged(nameof(IsCampaignSelected));
        if (value is null)
        {
            ClearCampaignForm();
            return;
        }
        IsCampaignFormOpen = true;

        CampaignFormName = value.Name;
        // The client and the mode are matched to the instances in Clients and
        // DistributionModeOptions so their selectors show them. A client missing from Clients
        // gives null, and SaveCampaign then refuses to save until a client is chosen.
        CampaignFormClient = Clients.FirstOrDefault(c => c.Id == value.ClientId);
        CampaignFormStartDate = value.StartDate;
        CampaignFormEndDate = value.EndDate;
        CampaignFormInsertionsTotal = value.InsertionsContractedTotal;
        CampaignFormMinIntervalMinutes = value.MinIntervalMinutes;
        CampaignFormDistributionMode = DistributionModeOptions.FirstOrDefault(o => o.Mode == value.DistributionMode) ?? DistributionModeOptions[0];

        // Decoding reverses the save. With mask 42, Qua has value 3 and 42 & 8 = 8, so it is
        // ticked; Dom (bit 0) gives 42 & 1 = 0 and stays clear.
        foreach (var day in CampaignFormWeekdays)
            day.IsSelected = (value.WeekdaysMask & (1 << day.Value)) != 0;

        CampaignFormWindows.Clear();
        // The hh\:mm format produces two-digit text that SaveCampaign parses back, for example
        // 8:05 becomes "08:05".
        foreach (var window in value.TimeWindows)
            CampaignFormWindows.Add(new TimeWindowRow { From = window.From.ToString(@"hh\:mm"), To = window.To.ToString(@"hh\:mm") });

        // A campaign with no windows still gets one default row, so the editor never starts empty.
        if (CampaignFormWindows.Count == 0)
            CampaignFormWindows.Add(new TimeWindowRow { From = "08:00", To = "09:00" });

        // Any spot edit from the previous campaign is dropped, and the new campaign's spots load
        // without being awaited.
        _editingSpot = null;
        _ = ReloadSpotsAsync(value.Id);
    }

    partial void OnClientSearchChanged(string value) => OnPropertyChanged(nameof(FilteredClients));

    /// <summary>
    /// Each change to the search text starts a new search without awaiting it.
    /// </summary>
    partial void OnSpotTrackSearchChanged(string value) => _ = SearchSpotTracksAsync();

    partial void OnSpotIsTemporaryChanged(bool value) => OnPropertyChanged(nameof(SpotTemporaryPanelVisible));

    /// <summary>
    /// BlockFolderInfo scans the folder again each time it is read.
    /// </summary>
    partial void OnBlockFolderChanged(string value) => OnPropertyChanged(nameof(BlockFolderInfo));

    /// <summary>
    /// A client matches when its name or company contains the search text, ignoring case; a null
    /// company is treated as empty.
    /// </summary>
    public IEnumerable<Client> FilteredClients =>
        string.IsNullOrWhiteSpace(ClientSearch)
            ? Clients
            : Clients.Where(c =>
                c.Name.Contains(ClientSearch, StringComparison.OrdinalIgnoreCase) ||
                (c.Company ?? "").Contains(ClientSearch, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// These seven flags number the days from Seg as 0 to Dom as 6. Setting a flag to false is
    /// ignored, so a radio-style button being cleared does not change the selected day.
    /// </summary>
    public bool IsDaySeg
    {
        get => SelectedDayIndex == 0;
        set { if (value) SelectedDayIndex = 0; }
    }

    public bool IsDayTer
    {
        get => SelectedDayIndex == 1;
        set { if (value) SelectedDayIndex = 1; }
    }

    public bool IsDayQua
    {
        get => SelectedDayIndex == 2;
        set { if (value) SelectedDayIndex = 2; }
    }

    public bool IsDayQui
    {
        get => SelectedDayIndex == 3;
        set { if (value) SelectedDayIndex = 3; }
    }

    public bool IsDaySex
    {
        get => SelectedDayIndex == 4;
        set { if (value) SelectedDayIndex = 4; }
    }

    public bool IsDaySab
    {
        get => SelectedDayIndex == 5;
        set { if (value) SelectedDayIndex = 5; }
    }

    public bool IsDayDom
    {
        get => SelectedDayIndex == 6;
        set { if (value) SelectedDayIndex = 6; }
    }

    [ObservableProperty] private string clientSearch = string.Empty;
    [ObservableProperty] private ObservableCollection<CommercialTrackEntry> clientCommercials = new();
    [ObservableProperty] private CommercialTrackEntry? selectedClientCommercial;
    /// <summary>
    /// Converts DayOfWeek, where Sunday is 0, to the Monday-first index: Wednesday (3) becomes 2,
    /// and Sunday becomes 6.
    /// </summary>
    [ObservableProperty] private int selectedDayIndex = DateTime.Today.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)DateTime.Today.DayOfWeek - 1;
    [ObservableProperty] private DateTime selectedWeekDate = DateTime.Today;
    /// <summary>
    /// Holds one entry per time window of each campaign that runs on the selected day;
    /// LoadDayBlocks rebuilds it.
    /// </summary>
    [ObservableProperty] private ObservableCollection<CommercialBlockEntry> dayBlocks = new();
    [ObservableProperty] private CommercialBlockEntry? selectedBlock;
    [ObservableProperty] private ObservableCollection<CommercialBlockSpot> blockComposition = new();
    [ObservableProperty] private string blockInfoClient = "—";
    [ObservableProperty] private string blockInfoCampaign = "—";
    [ObservableProperty] private string blockInfoPeriod = "—";
    [ObservableProperty] private string blockInfoInsertions = "—";
    [ObservableProperty] private string blockInfoStatus = "—";
    [ObservableProperty] private ObservableCollection<CommercialSpot> spots = new();
    [ObservableProperty] private string spotTrackSearch = string.Empty;
    [ObservableProperty] private ObservableCollection<Track> availableSpotTracks = new();
    [ObservableProperty] private Track? spotSelectedTrack;
    [ObservableProperty] private int spotInsertionsPerDay = 1;
    [ObservableProperty] private int spotPriority = 100;
    [ObservableProperty] private string spotSelectedFileName = string.Empty;
    [ObservableProperty] private DateTime? spotValidFrom;
    [ObservableProperty] private DateTime? spotValidUntil;
    [ObservableProperty] private bool spotIsTemporary;
    [ObservableProperty] private CommercialSpot? spotReplacesSpot;
    /// <summary>
    /// The spot currently loaded into the spot form for editing; null means SaveSpot adds a new
    /// spot. It is a plain field, so the properties that depend on it are notified by hand.
    /// </summary>
    private CommercialSpot? _editingSpot;
    [ObservableProperty] private bool isClientFormOpen;
    [ObservableProperty] private bool isCampaignFormOpen;
    [ObservableProperty] private bool isSpotFormOpen;
    /// <summary>
    /// Panel flags. The Show* commands open one panel and close all the others, and CloseForm
    /// closes them all.
    /// </summary>
    [ObservableProperty] private bool isBlocoPorPastaOpen;
    [ObservableProperty] private bool isRelatoriosOpen;
    [ObservableProperty] private bool isConfiguracoesOpen;
    private readonly IListCommandService? _listCommands;
    private readonly ISettingsStore? _settings;
    /// <summary>
    /// Keys under which the block folder and the block count are stored in the settings store.
    /// </summary>
    private const string BlockFolderKey = "commercial.block.folder";
    private const string BlockCountKey  = "commercial.block.count";

    /// <summary>
    /// Holds the non-temporary spots of the campaign in the form; ReloadSpotsAsync fills it and
    /// ClearCampaignForm empties it.
    /// </summary>
    public ObservableCollection<CommercialSpot> CampaignPrincipalSpots { get; } = new();

    /// <summary>
    /// Starts at the standard "Comerciais" media folder; a non-empty stored folder replaces it when
    /// LoadBlockSettingsAsync runs.
    /// </summary>
    [ObservableProperty] private string blockFolder = RadioAutomation.Core.Models.MediaFolders.PathOf("Comerciais");
    /// <summary>
    /// Defaults to 4. The value is clamped to 1–30 wherever it is used or stored.
    /// </summary>
    [ObservableProperty] private int blockCount = 4;
    [ObservableProperty] private string blockStatusText = string.Empty;

    [RelayCommand]
    private void CloseForm()
    {
        IsClientFormOpen = false;
        IsCampaignFormOpen = false;
        IsSpotFormOpen = false;
        IsBlocoPorPastaOpen = false;
        IsRelatoriosOpen = false;
        IsConfiguracoesOpen = false;
    }

    [RelayCommand]
    private void NewCommercial()
    {
        // Resets the spot fields to their defaults and opens the spot panel.
        ClearSpotForm();
        IsSpotFormOpen = true;
    }

    //  BLOCO POR PASTA 

    public string BlockFolderInfo => Directory.Exists(BlockFolder)
        ? $"{CountAudio(BlockFolder)} comerciais nesta pasta"
        : "Pasta não encontrada";

    /// <summary>
    /// Counts files in the folder and all its subfolders whose extension is in the list. Extensions
    /// are compared in lowercase, so ".MP3" counts. Any exception during enumeration gives 0, which
    /// callers treat as an empty folder.
    /// </summary>
    private static int CountAudio(string folder)
    {
        string[] ext = [".mp3", ".wav", ".wma", ".flac", ".ogg", ".m4a", ".aac"];
        try
        {
            return Directory.EnumerateFiles(folder, "*", new EnumerationOptions
                { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .Count(f => ext.Contains(Path.GetExtension(f).ToLowerInvariant()));
        }
        catch { return 0; }
    }

    [RelayCommand]
    private void BrowseBlockFolder()
    {
        // The dialog starts in the current folder only when that folder exists.
        var dialog = new OpenFolderDialog
        {
            Title = "Pasta dos comerciais",
            InitialDirectory = Directory.Exists(BlockFolder) ? BlockFolder : null
        };
        if (dialog.ShowDialog() == true)
        {
            BlockFolder = dialog.FolderName;
            // Saved without awaiting; this does nothing when there is no settings store.
            _ = SaveBlockSettingsAsync();
        }
    }

    [RelayCommand]
    private void UseStandardBlockFolder()
    {
        // The standard media folders are created before BlockFolder is pointed at the "Comerciais"
        // one.
        RadioAutomation.Core.Models.MediaFolders.EnsureCreated();
        BlockFolder = RadioAutomation.Core.Models.MediaFolders.PathOf("Comerciais");
        _ = SaveBlockSettingsAsync();
    }

    /// <summary>
    /// Stores the folder and the clamped count as text, so 45 is stored as "30" and 0 as "1".
    /// BlockCount itself is left unchanged.
    /// </summary>
    private async Task SaveBlockSettingsAsync()
    {
        if (_settings is null) return;
        await _settings.SetAsync(BlockFolderKey, BlockFolder);
        await _settings.SetAsync(BlockCountKey, Math.Clamp(BlockCount, 1, 30).ToString());
    }

    [RelayCommand]
    private async Task SaveConfiguracoes()
    {
        await SaveBlockSettingsAsync();
        ClientStatusText = "Configurações salvas.";
        IsConfiguracoesOpen = false;
    }

    /// <summary>
    /// Called once from the constructor. An empty stored folder keeps the default, a missing or
    /// non-numeric count keeps 4, and a stored count outside 1–30 is clamped.
    /// </summary>
    private async Task LoadBlockSettingsAsync()
    {
        if (_settings is null) return;
        RadioAutomation.Core.Models.MediaFolders.EnsureCreated();
        var folder = await _settings.GetAsync(BlockFolderKey);
        if (!string.IsNullOrEmpty(folder)) BlockFolder = folder;
        if (int.TryParse(await _settings.GetAsync(BlockCountKey), out var count))
            BlockCount = Math.Clamp(count, 1, 30);
    }

    [RelayCommand]
    private async Task InsertBlock()
    {
        // Without a list-command service the command does nothing, and the status text is not
        // changed.
        if (_listCommands is null) return;

        // The folder must exist and contain at least one file with a listed audio extension.
        if (!Directory.Exists(BlockFolder) || CountAudio(BlockFolder) == 0)
        {
            BlockStatusText = "A pasta não existe ou não tem comerciais (mp3, wav, wma...). Coloque os comerciais nela primeiro.";
            return;
        }

        // For example, a BlockCount of 4 adds four FolderWhole commands for the same folder.
        var count = Math.Clamp(BlockCount, 1, 30);
        PlaylistItem? last = null;
        for (var i = 0; i < count; i++)
        {
            // Each call passes the Id of the item returned by the previous call (null for the
            // first), so the new items are chained one after another.
            last = await _listCommands.AddToListAsync(new ListCommand(
                ListCommandKind.FolderWhole, 0, BlockFolder), last?.Id);
        }
        // The folder and count are persisted after use, so the next session starts with them.
        await SaveBlockSettingsAsync();
        // TrimEnd removes a trailing backslash, so GetFileName returns the folder's own name
        // rather than an empty string for a path like C:\Midia\Comerciais\.
        BlockStatusText = $"Bloco inserido no fim da lista: {count} comerciais sorteados de \"{Path.GetFileName(BlockFolder.TrimEnd('\\'))}\". Para repetir o bloco, copie e cole as linhas.";
    }

    [RelayCommand]
    private void SelectDay(string? param)
    {
        // The command parameter arrives as text from the view; anything that is not an integer is
        // ignored.
        if (param is null || !int.TryParse(param, out var idx)) return;
        // The IsDay* flags are computed from SelectedDayIndex, so all seven are notified after it
        // changes.
        SelectedDayIndex = idx;
        OnPropertyChanged(nameof(IsDaySeg));
        OnPropertyChanged(nameof(IsDayTer));
        OnPropertyChanged(nameof(IsDayQua));
        OnPropertyChanged(nameof(IsDayQui));
        OnPropertyChanged(nameof(IsDaySex));
        OnPropertyChanged(nameof(IsDaySab));
        OnPropertyChanged(nameof(IsDayDom));
    }

    /// <summary>
    /// Changing either the day index or the week date rebuilds the grid.
    /// </summary>
    partial void OnSelectedDayIndexChanged(int value) => LoadDayBlocks();

    partial void OnSelectedWeekDateChanged(DateTime value) => LoadDayBlocks();

    /// <summary>
    /// Rebuilds the grid for the selected weekday from the in-memory Campaigns and Clients.
    /// </summary>
    private void LoadDayBlocks()
    {
        DayBlocks.Clear();
        // Converts the Monday-first index back to the weekday bit: index 2 (Qua) becomes bit 3,
        // mask 8; index 6 (Dom) becomes bit 0, mask 1.
        var jsDow = SelectedDayIndex < 6 ? SelectedDayIndex + 1 : 0;
        var dayMask = 1 << jsDow;

        // Only active campaigns whose mask includes the day are shown, ordered by name.
        var active = Campaigns
            .Where(c => c.Active && (c.WeekdaysMask & dayMask) != 0)
            .OrderBy(c => c.Name)
            .ToList();

        foreach (var campaign in active)
        {
            var client = Clients.FirstOrDefault(cl => cl.Id == campaign.ClientId);
            foreach (var window in campaign.TimeWindows)
            {
                // One entry is added per time window. The status compares only EndDate with today
                // (today or later gives the first text, earlier the second); StartDate is not
                // consulted.
                DayBlocks.Add(new CommercialBlockEntry
                {
                    From = window.From,
                    To = window.To,
                    CampaignName = campaign.Name,
                    ClientName = client?.Name ?? "",
                    SpotCount = 0,
                    StatusText = campaign.EndDate >= DateTime.Today ? "Programado" : "Encerrado",
                    Campaign = campaign
                });
            }
        }

        // Entries are re-sorted by window start. OrderBy is stable, so blocks with the same start
        // keep campaign-name order. The collection is cleared and refilled rather than replaced,
        // so bindings to the same DayBlocks instance see the new items.
        var ordered = DayBlocks.OrderBy(b => b.From).ToList();
        DayBlocks.Clear();
        foreach (var b in ordered) DayBlocks.Add(b);
    }

    /// <summary>
    /// Fills the info fields and the composition for the selected block. A null block, or one
    /// without a campaign, resets every info field to a dash.
    /// </summary>
    partial void OnSelectedBlockChanged(CommercialBlockEntry? value)
    {
        BlockComposition.Clear();
        if (value?.Campaign is null)
        {
            BlockInfoClient = BlockInfoCampaign = BlockInfoPeriod = BlockInfoInsertions = BlockInfoStatus = "—";
            return;
        }

        var campaign = value.Campaign;
        BlockInfoClient = value.ClientName;
        BlockInfoCampaign = campaign.Name;
        BlockInfoPeriod = $"{campaign.StartDate:dd/MM/yyyy} – {campaign.EndDate:dd/MM/yyyy}";
        BlockInfoInsertions = $"{campaign.InsertionsContractedTotal}";
        // The info status requires both Active and an end date of today or later, while the grid
        // status looks only at the end date.
        BlockInfoStatus = campaign.Active && campaign.EndDate >= DateTime.Today ? "Ativo" : "Encerrado";

        // Spots holds only the spots of the campaign last loaded into the form. For a different
        // campaign the composition is loaded separately, without touching the form's spots.
        var campaignSpots = Spots.Where(s => s.CampaignId == campaign.Id).ToList();
        AddToBlockComposition(campaignSpots);

        if (!campaignSpots.Any())
            _ = LoadBlockCompositionAsync(value, campaign.Id);
    }

    /// <summary>
    /// Fetches the block's spots when the in-memory Spots list had none for its campaign.
    /// </summary>
    private async Task LoadBlockCompositionAsync(CommercialBlockEntry block, int campaignId)
    {
        var list = await _campaignRepository.GetSpotsAsync(campaignId);
        // The result is used only if this block is still selected and its composition is still
        // empty, so a late answer for a block the user has since left is dropped.
        if (ReferenceEquals(SelectedBlock, block) && BlockComposition.Count == 0)
            AddToBlockComposition(list);
    }

    /// <summary>
    /// Numbering restarts at 1 on each call. A spot without a track shows a dash as title, an empty
    /// artist and, since its seconds are null, a dash as duration.
    /// </summary>
    private void AddToBlockComposition(IEnumerable<CommercialSpot> spots)
    {
        var order = 1;
        foreach (var spot in spots)
        {
            BlockComposition.Add(new CommercialBlockSpot
            {
                Order = order++,
                Title = spot.Track?.Title ?? "—",
                Artist = spot.Track?.Artist ?? "",
                DurationText = FormatDuration(spot.Track?.DurationMs / 1000)
            });
        }
    }

    /// <summary>
    /// Reads the campaign's spots fresh from the repository and adds, for each spot, the whole
    /// folder that contains its track's file.
    /// </summary>
    [RelayCommand]
    private async Task PlayBlockNow()
    {
        if (_listCommands is null || SelectedBlock?.Campaign is null)
        {
            BlockStatusText = "Selecione um bloco na grade.";
            return;
        }
        var spotsToPlay = await _campaignRepository.GetSpotsAsync(SelectedBlock.Campaign.Id);
        PlaylistItem? last = null;
        // Spots without a track or file path are skipped, but the count in the status message
        // includes every spot fetched.
        foreach (var spot in spotsToPlay.Where(s => !string.IsNullOrEmpty(s.Track?.FilePath)))
        {
            var folder = Path.GetDirectoryName(spot.Track!.FilePath);
            if (string.IsNullOrEmpty(folder)) continue;
            // The items are chained like in InsertBlock, each passing the Id of the previously
            // added item.
            last = await _listCommands.AddToListAsync(new ListCommand(
                ListCommandKind.FolderWhole, 0, folder), last?.Id);
        }
        BlockStatusText = $"Bloco \"{SelectedBlock.CampaignName}\" inserido na lista ({spotsToPlay.Count} spots).";
    }

    [RelayCommand]
    private async Task QueueBlock()
    {
        if (_listCommands is null || SelectedBlock?.Campaign is null)
        {
            BlockStatusText = "Selecione um bloco na grade.";
            return;
        }
        // Uses the same lookup as PlayBlockNow, but each command is added without the Id of a
        // previous item.
        var spotsToQueue = await _campaignRepository.GetSpotsAsync(SelectedBlock.Campaign.Id);
        foreach (var spot in spotsToQueue.Where(s => !string.IsNullOrEmpty(s.Track?.FilePath)))
        {
            var folder = Path.GetDirectoryName(spot.Track!.FilePath);
            if (string.IsNullOrEmpty(folder)) continue;
            await _listCommands.AddToListAsync(new ListCommand(
                ListCommandKind.FolderWhole, 0, folder));
        }
        BlockStatusText = $"Bloco \"{SelectedBlock.CampaignName}\" adicionado ao fim da lista.";
    }

    [RelayCommand]
    private void EditBlock()
    {
        if (SelectedBlock?.Campaign is null) return;
        // Uses the instance from Campaigns so OnSelectedCampaignChanged fills the campaign form.
        // If the campaign is no longer in the list, the selection becomes null and the form is
        // cleared.
        SelectedCampaign = Campaigns.FirstOrDefault(c => c.Id == SelectedBlock.Campaign.Id);
    }

    [RelayCommand]
    private void CopyBlock()
    {
        BlockStatusText = "Copiar bloco disponível em breve.";
    }

    //  Navegação de formulários 

    [RelayCommand]
    private void ShowBlocoPorPasta()
    {
        // Each Show* command leaves exactly one panel open by clearing the other five flags first.
        IsClientFormOpen = false;
        IsCampaignFormOpen = false;
        IsSpotFormOpen = false;
        IsRelatoriosOpen = false;
        IsConfiguracoesOpen = false;
        IsBlocoPorPastaOpen = true;
    }

    [RelayCommand]
    private void ShowRelatorios()
    {
        IsClientFormOpen = false;
        IsCampaignFormOpen = false;
        IsSpotFormOpen = false;
        IsBlocoPorPastaOpen = false;
        IsConfiguracoesOpen = false;
        IsRelatoriosOpen = true;
    }

    [RelayCommand]
    private void ShowConfiguracoes()
    {
        IsClientFormOpen = false;
        IsCampaignFormOpen = false;
        IsSpotFormOpen = false;
        IsBlocoPorPastaOpen = false;
        IsRelatoriosOpen = false;
        IsConfiguracoesOpen = true;
    }

    [RelayCommand]
    private async Task PlaySpotPreview(CommercialTrackEntry? entry)
    {
        if (entry is null || _listCommands is null) return;
        // Adds the whole folder that contains the track's file, not the file alone; a path with no
        // directory part is ignored.
        var folder = Path.GetDirectoryName(entry.Track.FilePath);
        if (string.IsNullOrEmpty(folder)) return;
        await _listCommands.AddToListAsync(new ListCommand(
            ListCommandKind.FolderWhole, 0, folder));
        ClientStatusText = $"\"{entry.Title}\" adicionado à lista para ouvir.";
    }

    // Helpers

    private static string FormatDuration(int? seconds)
    {
        // Null and 0 both give "—". Minutes are not wrapped into hours: 45 gives "0:45", 95 gives
        // "1:35" and 3725 gives "62:05".
        if (!seconds.HasValue || seconds == 0) return "—";
        var ts = TimeSpan.FromSeconds(seconds.Value);
        return ts.TotalMinutes >= 1
            ? $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}"
            : $"0:{ts.Seconds:D2}";
    }
}
