/*
 * This view model drives the on-air dashboard of a WPF radio automation program. The constructor
 * stores the injected services, subscribes to events from the audio engine, cart controller,
 * scheduler, update checker, line input and license, and builds a one-second clock timer. The
 * window must call LoadAsync once it has loaded. LoadAsync starts the timer, loads the on-air
 * playlist and cart banks, reads the saved preferences and may start playback automatically. Demo
 * mode limits what the operator can do when no license is active. Music is lowered while carts
 * play and restored when the last of those carts ends.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Core.Services;
using RadioAutomation.Reporting;
using RadioAutomation.Licensing;
using RadioAutomation.UI.Views;
using System.Windows;
using System.Windows.Threading;

namespace RadioAutomation.UI.ViewModels;

/// <summary>
/// Main dashboard view model.
/// Integrates all core functionality: playback, playlist, carts, and UI.
/// </summary>
public partial class DashboardViewModel : ObservableObject
{
    private readonly IAudioEngine _audioEngine;
    private readonly ICartPlaybackController _cartController;
    private readonly IPlaylistRepository _playlistRepository;
    private readonly ITrackRepository _trackRepository;
    private readonly ICartRepository _cartRepository;
    private readonly ITrackImportService _trackImportService;
    private readonly IScheduler _scheduler;
    private readonly IUpdateCheckService _updateCheckService;
    private readonly IServiceProvider _serviceProvider;
    private readonly IPreviewPlayer _previewPlayer;
    private readonly ILineInputService _lineInput;
    private readonly ILiveMicService _liveMic;
    private readonly IWebRadioService _webRadio;
    /// <summary>
    /// Created in the constructor but started only in LoadAsync, so no tick handlers run before the
    /// dashboard has loaded.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _clockTimer;
    /// <summary>
    /// True only while the duck on the engine was requested by BeginCartDuck. EndCartDuck releases
    /// the duck only in that case, so a duck applied by another path is not lifted when a cart
    /// ends.
    /// </summary>
    private bool _cartDuckOwnsDuck;
    /// <summary>
    /// Settings keys read by LoadCartDuckAsync. The percent is accepted only from 0 to 90, and fade
    /// times only when positive; otherwise the current values stay.
    /// </summary>
    private const string CartDuckSetting = "cart.duck_percent";
    private const string CartDuckFadeDownSetting = "cart.duck_fade_down_ms";
    private const string CartDuckFadeUpSetting = "cart.duck_fade_up_ms";
    private const string DuckHotkeySetting = "duck.hotkey";

    [ObservableProperty]
    private bool isPreviewing;

    [ObservableProperty]
    private bool isSatelliteOn;

    [ObservableProperty]
    private bool isMicOn;

    
    [ObservableProperty]
    private string? onAirCoverPath;

    /// <summary>
    /// Null until LoadAsync assigns the on-air playlist returned by GetOrCreateOnAirPlaylistAsync.
    /// </summary>
    private Playlist? _playlist;

    
    [ObservableProperty]
    private double onAirPositionSeconds;

    [ObservableProperty]
    private bool hasNext;

    [ObservableProperty]
    private bool isPlaying;

    
    [ObservableProperty]
    private bool isEndingSoon;

    private TimeSpan _onAirPosition;

    
    
    [ObservableProperty]
    private bool isLoopEnabled;

    [ObservableProperty]
    private bool isStopAfterCurrentEnabled;
    


    
    

    
    [ObservableProperty]
    private bool isAutoVinheta;

    

    

    // URL de download do último release (preenchida durante CheckUpdates).
    private string? _updateDownloadUrl;

    

    // ---- Cart categories per bank (Mídia Studio "Páginas") ----
    public const int CartSlotsPerBank = 40;
    /// <summary>
    /// Ten hex color strings available for cart categories.
    /// </summary>
    private static readonly string[] CartPalette =
    {
        "#4CAF50", "#E53935", "#FB8C00", "#1E88E5", "#8E24AA",
        "#00897B", "#F06292", "#5D4037", "#FDD835", "#00ACC1"
    };


    // Demo limits
    public const int DemoMaxPlaylistTracks = 10;
    /// <summary>
    /// Shown with DemoMaxPlaylistTracks in the demo warning text that UpdateLicenseState builds.
    /// </summary>
    public const int DemoMaxCarts = 5;

    /// <summary>
    /// Null when no license service was injected, and IsDemo is then always true.
    /// </summary>
    private ILicenseService? _license;
public static readonly string[] AudioExtensions = { ".mp3", ".wav", ".aac", ".m4a", ".wma" };
    bool _browserHooked = false;

    private static readonly TimeSpan OutgoingShowTime = TimeSpan.FromSeconds(4);
    private string? _deckItemKey;


    /// <summary>
    /// Default for _eventAlertMinutes.
    /// </summary>
    private const int EventAlertMinutes = 5;
    private DateTime? _nextEventAt;
    private int? _nextEventDefId;
    private double? _generalFadeRestore;
    private System.Windows.Threading.DispatcherTimer? _generalFadeTimer;
    private const int HistoryMax = 300;

    // ------------------------------------------------------------------
    // Atalhos de uma tecla
    // ------------------------------------------------------------------
    /// <summary>Chave da configuração: atalhos de uma tecla só.</summary>
    public const string SingleKeyShortcutsKey = "hotkeys.single_keys";
    // Persisted view toggles

    // ------------------------------------------------------------------
    // Explorer (file browser) visibility + last folder (Mídia Studio prefs)
    // ------------------------------------------------------------------
    private const string ShowExplorerSetting = "ui.show_explorer";
    private const string ShowCartWallSetting = "ui.show_cartwall";
    private const string ExplorerRootSetting = "explorer.root";
    bool _layoutLoaded;

    // ------------------------------------------------------------------
    // Jingles wall (9 fixed slots x 10 pages)
    // ------------------------------------------------------------------
    public const int JingleCount = 9;
    public const int MaxJinglePages = 10;
    private DispatcherTimer? _upcomingTimer;



    private int _clipHold; // sustain de clip em ticks de UI

    // -------------------- VU medidor real (DSP) ------------------------







    private DispatcherTimer? _vuTimer;
    private int _holdLeft, _holdRight;
    const double VuFloorDb = -38.0;      // barra = 0 até aqui
    const double VuAttack = 0.80;         // subida rápida (PPM real, instantâneo)
    const double VuRelease = 0.18;        // queda mais devagar (pico sustentado)

    // "Hora Certa" state
    private const string TimeHotkeySetting = "time.hotkey";
    private const string DuckVolumeSetting = "duck.volume";
    private bool _speakingTime;



    // ------------------------------------------------------------------
    // Eventos cronológicos (agendados por horário — Mídia Studio style)
    // ------------------------------------------------------------------
    private DispatcherTimer? _eventsTimer;
    private const string ShowEventsSetting = "ui.show_events";
    private static readonly string[] DayNames = new[]
        { "Seg", "Ter", "Qua", "Qui", "Sex", "Sáb", "Dom" };

    #region Carts (categorias / páginas)

    private const int MaxCartCategories = 30;

    /// <summary>Canal oficial do WhatsApp.</summary>
    public const string WhatsAppChannelUrl =
        "https://whatsapp.com/channel/EXAMPLE_CHANNEL_ID";

    private const string ListModeSetting = "lista.modo";
    private const string AutoDeleteSetting = "lista.autoapagar";
    private const string DoubleClickSetting = "lista.duploclique_toca";
    private const string RecentListsSetting = "lista.recentes";
    private const string ViewSettingPrefix = "lista.ver.";

    /// <summary>Formato proprietário para itens de lista (Ctrl+C / Ctrl+V).</summary>
    private const string ClipboardFormat = "MidiaRadioStudio.ListItems";

    private IListCommandService _commands = null!;
    private string? _currentListPath;


    #endregion

    #region Mídia Studio: formatos de lista, automação, compressão, abas

    #region Dashboard companion state (playback)





    private string _savedSignature = "";

    /// <summary>
    /// File dialog filter made of description|pattern pairs joined by '|', with seven list formats;
    /// M3U8 is listed first.
    /// </summary>
    private const string ListSaveFilter =
        "Lista M3U8 - Unicode (*.m3u8)|*.m3u8|" +
        "Lista M3U (*.m3u)|*.m3u|" +
        "Lista PLS (*.pls)|*.pls|" +
        "Lista LST (*.lst)|*.lst|" +
        "Lista sequencial (*.seq)|*.seq|" +
        "Lista de rotação (*.rot)|*.rot|" +
        "Texto, um arquivo por linha (*.txt)|*.txt";

    #endregion

    

    private const string MicDuckPercentSetting = "locucao.duck_percent";
    private const string MicDuckFadeDownSetting = "locucao.fade_down_ms";
    private const string MicDuckFadeUpSetting = "locucao.fade_up_ms";
    private bool _micDuckOwnsDuck;

    private const string NormalizeEnabledSetting = "norm.enabled";
    private const string NormalizeTargetSetting = "norm.target_lufs";

    // ------------------------------------------------------------------
    // Explorador de arquivos (inspirado no Browser.cs do Mídia Studio)
    // + fontes/compressão (inspirado no FormatControl.cs)
    // ------------------------------------------------------------------



    private bool _loadingMidiaScheduler;

    private const string ProgramsSetting = "programs.list";
    private bool _sweepersLoaded;
    private const string VuStyleSetting = "ui.vu_style";
    // ------------------------------------------------------------------
    // Mídia Studio parity: read-only panels (History / Upcoming / Messages)
    // driven by the existing ScheduleRun / PlayHistory / OperatorMessage data.
    // ------------------------------------------------------------------
    private const string TagsSetting = "lista.ver.tags";
    private const string TagFormatSetting = "lista.ver.tagformato";
    private DispatcherTimer? _weatherTimer;

    #endregion

    // ---- Tela do ar: o que toca, o próximo e o relógio ----
    [ObservableProperty] private string onAirTitle = string.Empty;
    [ObservableProperty] private string onAirArtist = string.Empty;
    [ObservableProperty] private string onAirCategory = string.Empty;
    [ObservableProperty] private double onAirDurationSeconds = 0.01;
    [ObservableProperty] private string durationText = "--:--";
    [ObservableProperty] private string elapsedText = "--:--";
    [ObservableProperty] private string remainingText = "--:--";
    [ObservableProperty] private string nextTitle = string.Empty;
    [ObservableProperty] private string nextArtist = string.Empty;
    [ObservableProperty] private string nextDurationText = string.Empty;
    [ObservableProperty] private string playlistSummaryText = string.Empty;
    [ObservableProperty] private string playlistTotalDurationText = string.Empty;
    [ObservableProperty] private string previewText = string.Empty;
    [ObservableProperty] private string clockText = string.Empty;
    [ObservableProperty] private string dateText = string.Empty;

    /// <summary>Volume (%) a que a música desce enquanto um cartucho toca; 0 = não abaixa.</summary>
    [ObservableProperty] private double cartDuckPercent = 40;
    /// <summary>
    /// Defaults of 500 ms down and 1200 ms up. LoadCartDuckAsync replaces them only with positive
    /// stored integers.
    /// </summary>
    private int _cartDuckFadeDownMs = 500;
    private int _cartDuckFadeUpMs = 1200;
    /// <summary>Cartuchos tocando sob a atenuação que o caminho dos cartuchos aplicou.</summary>
    private readonly HashSet<int> _cartDuckIds = new();

    /// <summary>
    /// Microphone duck defaults, a level of 30 % with the same 500 ms and 1200 ms fades as the cart
    /// duck.
    /// </summary>
    private double _micDuckPercent = 30;
    private int _micDuckFadeDownMs = 500;
    private int _micDuckFadeUpMs = 1200;
    private int _generalFadeMs = 1200;
    private int _eventAlertMinutes = EventAlertMinutes;
    private string? _nextEventName;

    /// <summary>Qual mesa está no ar; as mesas trocam de papel a cada faixa nova.</summary>
    private bool _onAirDeckIsA = true;
    private string _outgoingTitle = string.Empty;
    private string _outgoingArtist = string.Empty;
    private DateTime _outgoingUntilUtc;

    /// <summary>
    /// The two decks, labelled "A" and "B"; _onAirDeckIsA says which one is on air.
    /// </summary>
    public DeckViewModel PlayerA { get; } = new("A");
    public DeckViewModel PlayerB { get; } = new("B");

    /// <summary>A lista do ar filtrada pelo texto de busca.</summary>
    public System.ComponentModel.ICollectionView PlaylistView { get; }

    /// <summary>Linhas marcadas na lista; a tela mantém esta coleção em dia.</summary>
    public System.Collections.ObjectModel.ObservableCollection<PlaylistItemViewModel> SelectedPlaylistItems { get; } = new();

    /// <summary>
    /// The license is optional. Without it the program runs in demo mode, and Allowed refuses every
    /// feature.
    /// </summary>
    public DashboardViewModel(
        IAudioEngine audioEngine,
        ICartPlaybackController cartController,
        IPlaylistRepository playlistRepository,
        ITrackRepository trackRepository,
        ICartRepository cartRepository,
        ITrackImportService trackImportService,
        IScheduler scheduler,
        IUpdateCheckService updateCheckService,
        IServiceProvider serviceProvider,
        IPreviewPlayer previewPlayer,
        ILineInputService lineInput,
        ILiveMicService liveMic,
        IWebRadioService webRadio,
        ILicenseService? license = null)
    {
        _audioEngine = audioEngine;
        _cartController = cartController;
        _playlistRepository = playlistRepository;
        _trackRepository = trackRepository;
        _cartRepository = cartRepository;
        _trackImportService = trackImportService;
        _scheduler = scheduler;
        _updateCheckService = updateCheckService;
        _serviceProvider = serviceProvider;
        _previewPlayer = previewPlayer;
        _lineInput = lineInput;
        _liveMic = liveMic;
        _webRadio = webRadio;
        _license = license;

        // Twelve function-key entries labelled F1 to F12.
        fKeys = new System.Collections.ObjectModel.ObservableCollection<FKeyVm>(
            Enumerable.Range(1, 12).Select(n => new FKeyVm("F" + n)));
        jingles = new();
        upcomingEvents = new();
        eventItems = new();
        recentLists = new();
        explorerRoot = string.Empty;

        // Each item passes when the filter text is blank. Otherwise the trimmed text must appear
        // in TitleArtistLabel, ignoring case under the current culture. Objects that are not
        // PlaylistItemViewModel are hidden whenever a filter text is set.
        PlaylistView = System.Windows.Data.CollectionViewSource.GetDefaultView(PlaylistItems);
        PlaylistView.Filter = o => string.IsNullOrWhiteSpace(PlaylistFilterText)
            || (o is PlaylistItemViewModel vm
                && vm.TitleArtistLabel.Contains(PlaylistFilterText.Trim(), StringComparison.CurrentCultureIgnoreCase));

        // Engine, cart, scheduler and update events feed their handlers. The handlers for line
        // input and license changes are queued onto the UI dispatcher with BeginInvoke, so bound
        // properties are set on the UI thread.
        _audioEngine.TrackStarted += OnTrackStarted;
        _audioEngine.TrackEnded += OnTrackEnded;
        _audioEngine.PositionChanged += OnPositionChanged;
        _audioEngine.ErrorOccurred += OnEngineError;
        _cartController.CartStateChanged += OnCartStateChanged;
        _scheduler.PlaylistChanged += OnSchedulerPlaylistChanged;
        _scheduler.UpcomingHardTimeAlert += OnUpcomingHardTimeAlert;
        _scheduler.EventWindowStarted += OnEventWindowStarted;
        _updateCheckService.UpdateAvailable += OnUpdateAvailable;
        _lineInput.StateChanged += (_, _) => Application.Current.Dispatcher.BeginInvoke(ReadLineInputState);
        // Reads the current state once, so the satellite and DTMF indicators are correct before
        // any StateChanged fires.
        ReadLineInputState();
        if (_license != null)
            _license.LicenseChanged += (_, _) => Application.Current.Dispatcher.BeginInvoke(UpdateLicenseState);
        // Runs even with no license service, so IsDemo and the warning are set at construction.
        UpdateLicenseState();

        _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // DispatcherTimer ticks run on the UI thread. The time is read once and passed to
        // UpdateWinkoInfo, while the other updates read the clock themselves.
        _clockTimer.Tick += (_, _) =>
        {
            var now = DateTime.Now;
            UpdateClock();
            UpdateEventAlert();
            UpdateWinkoInfo(now);
            UpdatePreviewDisplay();
            UpdateModeDisplay();
        };
    }

    /// <summary>
    /// Abertura da tela do ar (chamada pela janela ao carregar): lista do ar, cartucheira,
    /// preferências salvas, relógio e, se pedido, a reprodução automática.
    /// </summary>
    public async Task LoadAsync()
    {
        // Refreshes the clock and mode once before starting the timer, so the display is not blank
        // during the first second.
        UpdateClock();
        UpdateModeDisplay();
        AudioStatusText = "Áudio: " + ResolveOutputDeviceLabel();
        _clockTimer.Start();

        // Fetches the stored on-air playlist, creating it if missing. When the restore setting is
        // "0", its items are replaced with an empty list before the reload.
        _playlist = await _playlistRepository.GetOrCreateOnAirPlaylistAsync();
        // "Restaurar a lista ao abrir" desligado: a lista do ar começa vazia.
        if (Store is { } store && await store.GetAsync(SettingsViewModel.RestoreGridKey) == "0")
            await _playlistRepository.ReplacePlaylistAsync(_playlist.Id, new List<PlaylistItem>());
        await ReloadPlaylistAsync();
        // A fresh list starts unnamed and marked as saved.
        CurrentListName = "Lista sem nome";
        MarkListSaved();

        // Selects the first bank, or null when the repository returns none.
        CartBanks = new System.Collections.ObjectModel.ObservableCollection<CartBank>(await _cartRepository.GetBanksAsync());
        SelectedBank = CartBanks.FirstOrDefault();

        // Read before the layout, which is what turns on saving back of every change.
        await LoadDuckHotkeyAsync();
        await LoadTimingOptionsAsync();
        await LoadFKeysAsync();
        await LoadTagOptionsAsync();
        await LoadLayoutAsync();
        await LoadSweepersAsync();
        // Decks are synced after all settings are read. Auto-play runs last, so it sees the loaded
        // playlist and options.
        SyncDecks();
        await StartupAutoPlayAsync();
    }

    /// <summary>Sem licença ativa o programa roda em demonstração, com os limites dela.</summary>
    private void UpdateLicenseState()
    {
        // True when the service is null or reports no current license. The warning is cleared to
        // null otherwise.
        IsDemo = _license?.CurrentLicense == null;
        LicenseWarningMessage = IsDemo
            ? $"Versão de demonstração: até {DemoMaxPlaylistTracks} itens na lista e {DemoMaxCarts} vinhetas. Ative a licença em Configurações."
            : null;
    }

    /// <summary>Satélite e escuta de DTMF como a entrada de linha está, quem quer que os tenha ligado.</summary>
    private void ReadLineInputState()
    {
        // Copies the live state, so the flags also reflect changes made outside this view model.
        IsSatelliteOn = _lineInput.IsActive;
        IsDtmfListening = _lineInput.Monitoring;
    }

    /// <summary>A função faz parte do plano da licença ativa? Se não, avisa e devolve false.</summary>
    internal bool Allowed(string feature, string what)
    {
        // Comparing to true turns a null license into false, so the prompt is shown and the call
        // returns false.
        if (_license?.HasFeature(feature) == true) return true;
        AskToUnlock($"{what} faz parte da versão completa do programa.");
        return false;
    }

    private void AskToUnlock(string message)
    {
        // The message box is modal and owned by the main window, so the call blocks until the
        // operator closes it.
        MessageBox.Show(Application.Current.MainWindow,
            message + "\n\nPara liberar, ative a sua licença em Configurações › Licença.",
            "Versão de demonstração", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Demonstração: a lista não passa de <see cref="DemoMaxPlaylistTracks"/> itens.</summary>
    private bool DemoPlaylistFull(int adding)
    {
        // Example in demo mode: with 8 items, adding 2 gives 10, which is allowed (false); adding
        // 3 gives 11, which prompts and returns true. Outside demo mode this always returns false.
        if (!IsDemo || PlaylistItems.Count + adding <= DemoMaxPlaylistTracks) return false;
        AskToUnlock($"No modo demonstração a lista aceita até {DemoMaxPlaylistTracks} itens.");
        return true;
    }

    /// <summary>Busca de cartuchos em todas as abas; sem texto, volta à aba selecionada.</summary>
    private async Task RefreshCartsAsync()
    {
        // Null or whitespace-only text leads back to the selected bank's carts, or to an empty
        // collection when no bank is selected.
        var text = CartSearchText?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            if (SelectedBank != null) await ReloadCartsAsync(SelectedBank.Id);
            else Carts = new System.Collections.ObjectModel.ObservableCollection<CartViewModel>();
            return;
        }
        var found = new List<CartViewModel>();
        // ToList takes a snapshot, so changes to CartBanks during the awaits cannot break the
        // loop. Banks are queried one after another, and a cart matches on its name or its track
        // title. A cart without a track or title can match only by name.
        foreach (var bank in CartBanks.ToList())
        {
            var carts = await _cartRepository.GetCartsByBankAsync(bank.Id);
            found.AddRange(carts
                .Where(c => c.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                            || (c.Track?.Title?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false))
                .Select(c => new CartViewModel(c)));
        }
        // Results replace Carts in one assignment rather than being added item by item.
        Carts = new System.Collections.ObjectModel.ObservableCollection<CartViewModel>(found);
    }

    // ---- Cartucho por cima da música: abaixa enquanto toca ----

    private async Task LoadCartDuckAsync(ISettingsStore store)
    {
        // Example: "40" sets 40 %, while "95", "-5" or text that does not parse leaves the current
        // value. Zero is accepted and turns cart ducking off.
        if (double.TryParse(await store.GetAsync(CartDuckSetting), out var percent) && percent >= 0 && percent <= 90)
            CartDuckPercent = percent;
        if (int.TryParse(await store.GetAsync(CartDuckFadeDownSetting), out var fadeDown) && fadeDown > 0)
            _cartDuckFadeDownMs = fadeDown;
        if (int.TryParse(await store.GetAsync(CartDuckFadeUpSetting), out var fadeUp) && fadeUp > 0)
            _cartDuckFadeUpMs = fadeUp;
    }

    /// <summary>
    /// Called when a cart starts. It either joins an existing cart duck or starts a new one.
    /// </summary>
    private void BeginCartDuck(Cart cart)
    {
        // A cart duck is already active, so only the new cart is recorded and the level stays as
        // it is.
        if (_cartDuckOwnsDuck)
        {
            _cartDuckIds.Add(cart.Id);
            return;
        }
        // Só abaixa música que está tocando e ainda não foi atenuada por outro caminho.
        if (CartDuckPercent <= 0 || !_audioEngine.IsPlaying || _audioEngine.IsDucked) return;
        // The percent becomes the engine level: 40 gives 0.4f, faded down over
        // _cartDuckFadeDownMs, with _cartDuckFadeUpMs passed for the later release.
        _audioEngine.RequestDuck((float)(CartDuckPercent / 100), _cartDuckFadeDownMs, _cartDuckFadeUpMs);
        _cartDuckOwnsDuck = true;
        _cartDuckIds.Add(cart.Id);
        // Mirrors the engine's actual duck state into the bound property.
        IsDucked = _audioEngine.IsDucked;
    }

    /// <summary>
    /// Returns early if the id was not tracked, if the cart path does not own the duck, or if other
    /// carts still play. Example: carts 3 and 7 start, giving {3,7}. When 3 ends the set is {7} and
    /// the music stays low. When 7 ends the set is empty, so the duck is released.
    /// </summary>
    private void EndCartDuck(int cartId)
    {
        if (!_cartDuckIds.Remove(cartId) || !_cartDuckOwnsDuck || _cartDuckIds.Count > 0) return;
        _cartDuckOwnsDuck = false;
        _audioEngine.ReleaseDuck();
        IsDucked = _audioEngine.IsDucked;
    }
}
