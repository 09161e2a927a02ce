using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RadioAutomation.Core.Models;

namespace RadioAutomation.UI.ViewModels;

/// <summary>
/// The main dashboard ViewModel. This is the "brain" of the Now Playing
/// screen — it holds data ABOUT what's playing and exposes it to the
/// View (XAML) through bindings.
///
/// ObservableObject: base class that fires PropertyChanged when a
/// property value changes. The [ObservableProperty] source generator
/// creates those properties for us.
/// </summary>
public partial class DashboardViewModel : ObservableObject
{
    // ──────────────────────────────────────────────────────────────────
    // Playlist
    // ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// The upcoming playlist items. ObservableCollection fires
    /// CollectionChanged when items are added/removed, so bound lists
    /// update automatically.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PlaylistItemViewModel> playlistItems = new();

    /// <summary>
    /// Currently selected row in the playlist view.
    /// </summary>
    [ObservableProperty]
    private PlaylistItemViewModel? selectedPlaylistItem;

    /// <summary>
    /// Free-text filter for the playlist.
    /// </summary>
    [ObservableProperty]
    private string playlistFilterText = string.Empty;

    // ──────────────────────────────────────────────────────────────────
    // Cart Wall
    // ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// Available cart banks.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CartBank> cartBanks = new();

    /// <summary>The currently selected bank.</summary>
    [ObservableProperty]
    private CartBank? selectedBank;

    /// <summary>Carts in the currently selected bank.</summary>
    [ObservableProperty]
    private ObservableCollection<CartViewModel> carts = new();

    /// <summary>
    /// Free-text search applied to the cart wall.
    /// </summary>
    [ObservableProperty]
    private string cartSearchText = string.Empty;

    // ──────────────────────────────────────────────────────────────────
    // Status strips
    // ──────────────────────────────────────────────────────────────────

    [ObservableProperty]
    private string audioStatusText = "n/a";

    /// <summary>
    /// Starts at "n/a" rather than empty, like AudioStatusText, so the strip shows text before any
    /// status is set.
    /// </summary>
    [ObservableProperty]
    private string automationStatusText = "n/a";

    /// <summary>"Auto Mode" / "Live Assist".</summary>
    [ObservableProperty]
    private string modeLabel = "Auto Mode";

    /// <summary>
    /// Independent of ModeLabel; nothing here keeps the two in step, so whatever switches modes
    /// must set both.
    /// </summary>
    [ObservableProperty]
    private bool isAutoMode = true;

    /// <summary>
    /// Nullable with no starting text, unlike the status strings that start at "n/a", so bound
    /// views must handle null.
    /// </summary>
    [ObservableProperty]
    private string? lastErrorMessage;

    /// <summary>Alert message from the scheduler.</summary>
    [ObservableProperty]
    private string? schedulerAlertMessage;

    [ObservableProperty]
    private string? updateAvailableMessage;

    [ObservableProperty]
    private string? importStatusText;

    [ObservableProperty]
    private string? licenseWarningMessage;

    [ObservableProperty]
    private bool isDemo;

    /// <summary>
    /// Defaults to false, so the transport starts unlocked.
    /// </summary>
    [ObservableProperty]
    private bool isTransportLocked;

    /// <summary>
    /// Defaults to false, so the dashboard starts undocked; DuckVolume is kept even while this is
    /// false.
    /// </summary>
    [ObservableProperty]
    private bool isDucked;

    /// <summary>
    /// Held as a plain key name, not a parsed key; changing it only raises PropertyChanged here.
    /// </summary>
    [ObservableProperty]
    private string duckHotkey = "F12";

    /// <summary>
    /// A float, unlike the double MasterVolumePercent, so moving a value between the two needs an
    /// explicit cast.
    /// </summary>
    [ObservableProperty]
    private float duckVolume = 0.20f;

    /// <summary>
    /// True while the secondary audio device is listening for DTMF tones.
    /// </summary>
    [ObservableProperty]
    private bool isDtmfListening;

    // F-key shortcut bar.
    [ObservableProperty]
    private ObservableCollection<FKeyVm> fKeys;

    // ──────────────────────────────────────────────────────────────────
    // History (bottom Hot List panel)
    // ──────────────────────────────────────────────────────────────────

    [ObservableProperty]
    private ObservableCollection<HistoryItemVm> historyItems = new();

    /// <summary>
    /// Starting summary text; this class never replaces it when HistoryItems gains entries, so
    /// whatever logs history must update it too.
    /// </summary>
    [ObservableProperty]
    private string historySummaryText = "No history yet — pump the advance arrow to log what plays.";

    // ──────────────────────────────────────────────────────────────────
    // Event alerts
    // ──────────────────────────────────────────────────────────────────

    [ObservableProperty]
    private ActiveEventViewModel? activeEvent;

    /// <summary>
    /// Generated as EventAlertActive, the name the EventAlertOn comment refers to.
    /// </summary>
    [ObservableProperty]
    private bool eventAlertActive;

    /// <summary>
    /// True when the operator has toggled "Event Alert" on. Independent of
    /// <see cref="EventAlertActive"/>.
    /// </summary>
    [ObservableProperty]
    private bool eventAlertOn;

    /// <summary>
    /// Bottom-right status box header.
    /// </summary>
    [ObservableProperty]
    private string nowBoxHeader = "Now On The Cut on";

    /// <summary>
    /// Text shown in the bottom-right status box.
    /// </summary>
    [ObservableProperty]
    private string nowBoxText = "(playback idle)";

    /// <summary>
    /// Tooltip on the Event Alert toggle button.
    /// </summary>
    [ObservableProperty]
    private string eventAlertToolTip = "Toggle Event Alert — choose every 5, 10, 15, or 20 minutes. The alert auditions shortly before each chosen interval.";

    /// <summary>
    /// True while playback is running.
    /// </summary>
    [ObservableProperty]
    private bool nowBoxPlaying;

    /// <summary>
    /// True when the current now-box text is an advisory alert.
    /// </summary>
    [ObservableProperty]
    private bool nowBoxAlert;

    // ──────────────────────────────────────────────────────────────────
    // Volume / meters
    // ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// Master playback volume as a 0–100% percentage.
    /// </summary>
    [ObservableProperty]
    private double masterVolumePercent = 100.0;

    /// <summary>True when the peak meter has clipped.</summary>
    [ObservableProperty]
    private bool isClipping;
}
