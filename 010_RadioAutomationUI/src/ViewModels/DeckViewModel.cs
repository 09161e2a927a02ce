/*
 * Holds one deck's on-screen state for data binding. Show replaces every field in one call,
 * turning a blank title or clock into placeholders and keeping position within duration. Assigning
 * State runs OnStateChanged, which rewrites the label text and announces IsOnAir.
 */
namespace RadioAutomation.UI.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>
/// Um deck: letra, estado operacional e o que está na tela.
/// </summary>
public sealed partial class DeckViewModel : ObservableObject
{
    [ObservableProperty]
    private DeckState state;

    [ObservableProperty]
    private double positionSeconds;

    [ObservableProperty]
    private bool isEndingSoon;

    [ObservableProperty]
    private string stateText = "VAZIO";

    [ObservableProperty]
    private string title = "—";

    [ObservableProperty]
    private string artist = string.Empty;

    [ObservableProperty]
    private string clockText = "--:--";

    [ObservableProperty]
    private string infoText = string.Empty;

    [ObservableProperty]
    private double durationSeconds = 1d;

    public DeckViewModel(string letter) => Letter = letter;

    public string Letter { get; }

    public bool IsOnAir => State is DeckState.Tocando or DeckState.Cue or DeckState.NoArSilence;

    internal void Show(DeckState state, string title, string artist, string clock, string info,
        double position = 0, double duration = 1, bool endingSoon = false)
    {
        State = state;
        Title = string.IsNullOrWhiteSpace(title) ? "—" : title;
        Artist = artist;
        ClockText = string.IsNullOrWhiteSpace(clock) ? "--:--" : clock;
        InfoText = info;
        // The 0.01 floor keeps the range above zero, so a duration of 0 or less becomes 0.01.
        DurationSeconds = Math.Max(duration, 0.01);
        // This clamps against the already-floored DurationSeconds, so Clamp's upper bound can
        // never fall below zero. For example, 200 with a duration of 180 shows 180, and -5 shows
        // 0.
        PositionSeconds = Math.Clamp(position, 0, DurationSeconds);
        IsEndingSoon = endingSoon;
    }

    partial void OnStateChanged(DeckState value)
    {
        StateText = value switch
        {
            DeckState.NoAr => "NO AR",
            DeckState.Pausa => "PAUSA",
            DeckState.Parado => "PARADO",
            DeckState.Pronto => "PRONTO",
            DeckState.Saindo => "SAINDO",
            DeckState.Marchando => "MARCHANDO",
            _ => "VAZIO"
        };
        // IsOnAir is computed from State and has no field of its own, so bindings refresh only
        // because of this notification.
        OnPropertyChanged(nameof(IsOnAir));
    }
}
