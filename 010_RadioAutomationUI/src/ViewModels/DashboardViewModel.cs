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
using RadioAutomation.UI.Resources;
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
    private readonly System.Windows.Threading.DispatcherTimer _clockTimer;
    /// <summary>
    /// Set when cart playback applied the duck, so only the cart path lifts it again and an
    /// operator or mic duck is not undone by a cart ending.
    /// </summary>
    private bool _cartDuckOwnsDuck;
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
    private PlaylistItemViewModel? selectedPlaylistItem;

    [ObservableProperty]
    private CartBank selectedBank;

    
    [ObservableProperty]
    private bool isTransportLocked;
    [ObservableProperty]
    private bool isDucked;
    [ObservableProperty]
    private string? duckHotkey;
    
    [ObservableProperty]
    private string? lastErrorMessage;

    
    [ObservableProperty]
    private bool isAutoVinheta;

    
    [ObservableProperty]
    private string? schedulerAlertMessage;

    
    [ObservableProperty]
    private string? updateAvailableMessage;

    // URL de download do último release (preenchida durante CheckUpdates).
    private string? _updateDownloadUrl;

    
    [ObservableProperty]
    private string? importStatusText;

    // ---- Cart categories per bank (Mídia Studio "Páginas") ----
    public const int CartSlotsPerBank = 40;
    /// <summary>
    /// Ten colours for carts, reused in turn when there are more carts than colours.
    /// </summary>
    private static readonly string[] CartPalette =
    {
        "#4CAF50", "#E53935", "#FB8C00", "#1E88E5", "#8E24AA",
        "#00897B", "#F06292", "#5D4037", "#FDD835", "#00ACC1"
    };
    [ObservableProperty]
    private string? licenseWarningMessage;

    [ObservableProperty]
    private bool isDemo;

    // Demo limits
    public const int DemoMaxPlaylistTracks = 10;
    public const int DemoMaxCarts = 5;

    private ILicenseService? _license;
/// <summary>
/// File extensions treated as audio when browsing and importing; matching is by extension only.
/// </summary>
public static readonly string[] AudioExtensions = { ".mp3", ".wav", ".aac", ".m4a", ".wma" };
    /// <summary>
    /// Guards the file browser so its event handlers are hooked only once.
    /// </summary>
    bool _browserHooked = false;

    /// <summary>
    /// How long the outgoing item stays shown after a change of track.
    /// </summary>
    private static readonly TimeSpan OutgoingShowTime = TimeSpan.FromSeconds(4);
    private string? _deckItemKey;

    [ObservableProperty]
    private bool isDtmfListening;

    [ObservableProperty]
    private ActiveEventViewModel? activeEvent;
    /// <summary>
    /// Minutes before a timed event at which the alert is raised.
    /// </summary>
    private const int EventAlertMinutes = 5;
    /// <summary>
    /// Start time and definition id of the next timed event; both null when none is pending.
    /// </summary>
    private DateTime? _nextEventAt;
    private int? _nextEventDefId;
    [ObservableProperty]
    private bool eventAlertActive;
    [ObservableProperty]
    private bool eventAlertOn;
    [ObservableProperty]
    private bool nowBoxPlaying;
    [ObservableProperty]
    private bool nowBoxAlert;
    /// <summary>
    /// Volume to return to when the general fade ends; null means no fade is in progress.
    /// </summary>
    private double? _generalFadeRestore;
    private System.Windows.Threading.DispatcherTimer? _generalFadeTimer;
    /// <summary>
    /// Upper bound on entries kept in the play history panel.
    /// </summary>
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
    /// <summary>
    /// Stays false until the saved layout is applied, so visibility changes during startup are not
    /// saved back.
    /// </summary>
    bool _layoutLoaded;

    // ------------------------------------------------------------------
    // Jingles wall (9 fixed slots x 10 pages)
    // ------------------------------------------------------------------
    public const int JingleCount = 9;
    public const int MaxJinglePages = 10;
    private DispatcherTimer? _upcomingTimer;



    /// <summary>
    /// Counts UI ticks the clip indicator stays lit after a clip, so short overs remain visible.
    /// </summary>
    private int _clipHold; // sustain de clip em ticks de UI

    // -------------------- VU medidor real (DSP) ------------------------
    [ObservableProperty]
    private bool isClipping;

    [ObservableProperty]
    private double vuLeft;

    [ObservableProperty]
    private double vuRight;

    [ObservableProperty]
    private double vuPeakLeft;

    [ObservableProperty]
    private double vuPeakRight;

    /// <summary>Nível bruto (dBFS) para o gráfico de histórico do VU.</summary>
    [ObservableProperty]
    private double vuRawLeft;

    [ObservableProperty]
    private double vuRawRight;

    private DispatcherTimer? _vuTimer;
    /// <summary>
    /// Per-channel peak-hold countdowns in ticks, kept separate so one channel's peak does not
    /// reset the other.
    /// </summary>
    private int _holdLeft, _holdRight;
    /// <summary>
    /// Meter mapping: levels at or below -38 dBFS draw an empty bar, so the visible span is -38 to
    /// 0 dBFS.
    /// </summary>
    const double VuFloorDb = -38.0;      // barra = 0 até aqui
    /// <summary>
    /// Per-tick smoothing weight when the level rises; 0.80 means a jump from 0 to 1 shows 0.8
    /// after one tick.
    /// </summary>
    const double VuAttack = 0.80;         // subida rápida (PPM real, instantâneo)
    /// <summary>
    /// Weight when the level falls; 0.18 means a drop from 1 to 0 still shows 0.82 after one tick,
    /// so peaks linger.
    /// </summary>
    const double VuRelease = 0.18;        // queda mais devagar (pico sustentado)

    // "Hora Certa" state
    private const string TimeHotkeySetting = "time.hotkey";
    private const string DuckVolumeSetting = "duck.volume";
    private bool _speakingTime;

    [ObservableProperty]
    private string? timeHotkey;

    // Sinalização SELETIVA por rádio (RS-485 via FT245) — por destino.
    [ObservableProperty]
    private bool isRelayActive;

    // ------------------------------------------------------------------
    // Eventos cronológicos (agendados por horário — Mídia Studio style)
    // ------------------------------------------------------------------
    private DispatcherTimer? _eventsTimer;
    private const string ShowEventsSetting = "ui.show_events";
    /// <summary>
    /// Short day names, Monday first, used for event schedules.
    /// </summary>
    private static readonly string[] DayNames = new[]
        { "Seg", "Ter", "Qua", "Qui", "Sex", "Sáb", "Dom" };

    #region Carts (categorias / páginas)

    /// <summary>
    /// Upper limit on cart categories (pages).
    /// </summary>
    private const int MaxCartCategories = 30;

    /// <summary>Canal oficial do WhatsApp.</summary>
    public const string WhatsAppChannelUrl =
        "https://whatsapp.com/channel/EXAMPLE_CHANNEL_ID";

    private const string ListModeSetting = "lista.modo";
    private const string AutoDeleteSetting = "lista.autoapagar";
    private const string DoubleClickSetting = "lista.duploclique_toca";
    private const string RecentListsSetting = "lista.recentes";
    /// <summary>
    /// Each list view toggle is stored under this prefix plus the toggle name.
    /// </summary>
    private const string ViewSettingPrefix = "lista.ver.";

    /// <summary>Formato proprietário para itens de lista (Ctrl+C / Ctrl+V).</summary>
    private const string ClipboardFormat = "MidiaRadioStudio.ListItems";

    /// <summary>
    /// Assigned after construction; using it before then would fail with a null reference.
    /// </summary>
    private IListCommandService _commands = null!;
    private string? _currentListPath;


    #endregion

    #region Mídia Studio: formatos de lista, automação, compressão, abas

    #region Dashboard companion state (playback)

    [ObservableProperty]
    private ListMode selectedListMode;

    [ObservableProperty]
    private bool autoDelete;

    [ObservableProperty]
    private bool playOnDoubleClick;

    [ObservableProperty]
    private bool showFullPath;

    /// <summary>
    /// Snapshot of the list when last saved or loaded; comparing against it shows unsaved changes.
    /// Empty until a list is saved or loaded.
    /// </summary>
    private string _savedSignature = "";

    /// <summary>
    /// Dialog filter in "label|pattern" pairs; the order sets the filter index that maps back to a
    /// file format.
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
    /// <summary>
    /// Same ownership rule for the microphone: only the mic path that set the duck should restore
    /// it.
    /// </summary>
    private bool _micDuckOwnsDuck;

    private const string NormalizeEnabledSetting = "norm.enabled";
    private const string NormalizeTargetSetting = "norm.target_lufs";

    // ------------------------------------------------------------------
    // Explorador de arquivos (inspirado no Browser.cs do Mídia Studio)
    // + fontes/compressão (inspirado no FormatControl.cs)
    // ------------------------------------------------------------------

    [ObservableProperty]
    private int explorerRefreshTick;

    [ObservableProperty]
    private bool useMidiaScheduler;

    /// <summary>
    /// Set while the scheduler choice is loading, so the change handler does not treat the load as
    /// a user edit.
    /// </summary>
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
    [ObservableProperty]
    private bool showTags;

    #endregion
}
