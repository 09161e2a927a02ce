using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using System.Windows;
using System.Windows.Threading;

namespace RadioAutomation.UI.ViewModels;

/// <summary>
/// Estado da janela flutuante do EVENTO — a execução dos itens do
/// bloco nomeado atualmente no ar. Marcamos
/// <see cref="ActiveEventTrackViewModel.IsPlaying"/> no item em execução
/// e, quando o evento termina, chamamos o callback de fim para fechar
/// a janela.
/// </summary>
public partial class ActiveEventViewModel : ObservableObject
{
    private readonly IAudioEngine _engine;
    private readonly IReadOnlyList<PlaylistItem> _items;
    private readonly Action _onFinished;

    private bool _finished;
    private bool _started;

    public ObservableCollection<ActiveEventTrackViewModel> Tracks { get; }

    [ObservableProperty]
    private string name;

    [ObservableProperty]
    private string nowPlayingTitle = string.Empty;

    [ObservableProperty]
    private string remainingText = "00:00";

    [ObservableProperty]
    private string statusText = "A lista principal fica como estava e continua quando o evento acabar.";

    public ActiveEventViewModel(IAudioEngine engine, EventWindowEventArgs args, Action onFinished)
    {
        _engine = engine;
        _items = args.Items;
        _onFinished = onFinished;
        Name = args.Name;
        Tracks = new ObservableCollection<ActiveEventTrackViewModel>(_items
            .Select(i => new ActiveEventTrackViewModel(i.Id, i.Track?.Title ?? "(sem título)")));

        _engine.TrackStarted += OnTrackStarted;
        _engine.PositionChanged += OnPosition;
        _engine.InjectionFinished += OnInjectionFinished;

        // Estado atual: caso o evento já esteja tocando ao abrir
        // a janela, inicializamos a UI corretamente.
        Refresh(_engine.OnAir?.PlaylistItemId);
    }

    [RelayCommand]
    private async Task Skip() => await _engine.NextAsync();

    [RelayCommand]
    private void StopEvent()
    {
        _engine.CancelInjected();
        Finish();
    }

    private void OnTrackStarted(object? sender, TrackStartedEventArgs e)
    {
        // Engine events may arrive off the UI thread; bound properties are updated through the
        // dispatcher.
        Application.Current.Dispatcher.BeginInvoke(() => Refresh(e.Item.PlaylistItemId));
    }

    private void OnPosition(object? sender, PlaybackPositionChangedEventArgs e)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // Position ticks for items outside this event are ignored, so the countdown only
            // reflects the event's own items.
            if (e.OnAir.PlaylistItemId is int id && _items.Any(i => i.Id == id))
            {
                var remaining = e.OnAir.Duration - e.OnAir.Position;
                // Clamped at zero: a position past the duration would otherwise give a negative
                // span, which this format string cannot show cleanly.
                RemainingText = remaining < TimeSpan.Zero ? "00:00" : remaining.ToString(@"mm\:ss");
            }
        });
    }

    private void OnInjectionFinished(object? sender, EventArgs e)
    {
        // A injeção terminou.
        Application.Current.Dispatcher.BeginInvoke(Finish);
    }

    private void Refresh(int? onAirId)
    {
        foreach (var track in Tracks)
        {
            track.IsPlaying = onAirId is int id && id == track.ItemId;
            if (track.IsPlaying)
            {
                NowPlayingTitle = track.Title;
                _started = true;
            }
        }

        // “Terminado”: começou a tocar e o item no ar deixou de ser um
        // dos itens deste evento.
        if (_started && onAirId is int current && _items.All(i => i.Id != current))
        {
            // The event counts as ended only after one of its items has played, so opening the
            // window before the block starts never closes it early.
            Finish();
        }
    }

    /// <summary>Pedido de fim-com-delay (UI fecha sozinha em ~1,5s).</summary>
    public void Finish()
    {
        // Finish can be reached from the stop command, the injection-finished event and Refresh;
        // this guard makes the close callback run at most once.
        if (_finished) return;
        _finished = true;
        StatusText = "Evento terminado. A lista principal continua.";
        // Unsubscribing here keeps queued engine events from updating or re-finishing a window
        // that is closing.
        Unsubscribe();

        // The close is delayed 1.5 s so the operator can read the final status; the timer stops
        // itself so the callback fires once.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _onFinished();
        };
        timer.Start();
    }

    /// <summary>
    /// Fechamento imediato e silencioso: marca como terminado e remove
    /// as assinaturas sem chamar o callback de fim.
    /// </summary>
    public void Replace()
    {
        // Shares the finished flag with Finish, so after Replace a later Finish does nothing and
        // the close callback is never called.
        if (_finished) return;
        _finished = true;
        Unsubscribe();
    }

    private void Unsubscribe()
    {
        _engine.TrackStarted -= OnTrackStarted;
        _engine.PositionChanged -= OnPosition;
        _engine.InjectionFinished -= OnInjectionFinished;
    }
}
