/*
 * Drives the live on-air side of the dashboard. Engine events arrive off the UI thread and are
 * queued onto the WPF dispatcher, where they update the now-playing and next fields, each playlist
 * row's status and on-air flag, and the two A/B deck displays. Track start and end also write
 * actual start and end times and play registrations through the repositories. When grid rows
 * finish, or when auto-delete is on, the finished rows are removed, the rebuilt queue is pushed
 * back to the audio engine and the planned start times are recalculated. Other members handle
 * preview listening, carts, F-keys, hotkey dispatch, the satellite line input, the clock and the
 * blinking alert box.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Scheduler;
using RadioAutomation.UI.Views;

namespace RadioAutomation.UI.ViewModels;

/// <summary>ViewModel do dashboard: estado de reprodução, listas e comandos de transporte.</summary>
public partial class DashboardViewModel : ObservableObject
{

    /// <summary>Abre a janela de configurações de áudio.</summary>
    [RelayCommand]
    private async Task OpenSettings()
    {
        if (!await PasswordOkAsync("as Opções")) return;
        var window = _serviceProvider.GetRequiredService<SettingsWindow>();
        window.Owner = Application.Current.MainWindow;
        // ShowDialog blocks until the settings window closes, so the device label and hotkeys are
        // re-read only after the operator has finished changing them.
        window.ShowDialog();
        AudioStatusText = "Áudio: " + ResolveOutputDeviceLabel();
        // GetService is used here instead of GetRequiredService, so if no settings store is
        // registered the hotkey reload is skipped rather than throwing.
        if (_serviceProvider.GetService(typeof(ISettingsStore)) is ISettingsStore store)
            await LoadHotkeysAsync(store);
    }

    /// <summary>Pré-escuta a faixa selecionada na lista — saída separada na placa selecionada em Configurações.</summary>
    [RelayCommand]
    private void PreviewSelected()
    {
        // With no selected row, or a row that has no track (such as a command line), nothing is
        // previewed.
        var track = SelectedPlaylistItem?.Model.Track;
        if (track != null) StartPreview(track.FilePath, track.Title);
    }

    /// <summary>Pré-escuta um jingle/caixa inteiro.</summary>
    public void PreviewCart(CartViewModel cart)
    {
        var track = cart.Model.Track;
        // A cart preview is labelled with the cart's name, not the track title.
        if (track != null) StartPreview(track.FilePath, cart.Name);
    }

    /// <summary>
    /// Shared by both preview commands. An exception from the preview player is shown in
    /// LastErrorMessage instead of escaping the command.
    /// </summary>
    private void StartPreview(string filePath, string title)
    {
        try
        {
            _previewPlayer.Play(filePath, title);
        }
        catch (Exception ex)
        {
            LastErrorMessage = "Pré-escuta falhou: " + ex.Message;
        }
    }

    /// <summary>Para a pré-escuta.</summary>
    [RelayCommand]
    private void StopPreview()
    {
        _previewPlayer.Stop();
    }

    /// <summary>
    /// When the preview player reports no device id, or the same id as the broadcast output, the
    /// text carries a warning, because the preview would then be heard on the air output.
    /// </summary>
    private void UpdatePreviewDisplay()
    {
        IsPreviewing = _previewPlayer.IsPlaying;
        var sameAsBroadcast = string.IsNullOrEmpty(_previewPlayer.DeviceId)
                              || _previewPlayer.DeviceId == _audioEngine.CurrentOutputDeviceId;
        PreviewText = IsPreviewing
            ? "🎧 PRÉ-ESCUTA: " + _previewPlayer.CurrentTitle
              + (sameAsBroadcast ? "  (atenção: mesma saída do ar — configure um fone em Configurações)" : string.Empty)
            : string.Empty;
    }

    /// <summary>Liga ou desliga o Satélite (entrada de linha).</summary>
    [RelayCommand]
    private void ToggleSatellite()
    {
        // Permission is checked only when switching the satellite on; switching it off needs no
        // permission check.
        if (!IsSatelliteOn && !Allowed("scheduler", "O Satélite / entrada de linha")) return;
        try
        {
            if (_lineInput.IsActive) _lineInput.Stop();
            else _lineInput.Start();
        }
        catch (Exception ex)
        {
            LastErrorMessage = "Satélite/entrada de linha: " + ex.Message;
        }
        // The flag is read back from the line input after the attempt, so a Start or Stop that
        // threw leaves the toggle matching the input's real state.
        IsSatelliteOn = _lineInput.IsActive;
    }

    /// <summary>Toca a caixa de som ou, se estiver vazia, escolhe o arquivo dela.</summary>
    [RelayCommand]
    private Task TriggerCart(CartViewModel cart)
    {
        if (cart == null) return Task.CompletedTask;
        // An empty cart opens the file assignment instead of playing; a filled cart toggles
        // between play and stop.
        return cart.IsEmpty ? AssignCartFileAsync(cart, null) : ToggleCartAsync(cart.Model);
    }

    /// <summary>Para uma caixa de som em execução.</summary>
    [RelayCommand]
    private Task StopCart(CartViewModel cart)
    {
        // A null cart yields a completed task, so the command finishes without doing anything.
        return cart == null ? Task.CompletedTask : _cartController.StopAsync(cart.Id);
    }

    // ---- Manipuladores de eventos do engine (uma thread → UI thread) ----

    private void OnCartStateChanged(object? sender, CartPlaybackEventArgs e)
    {
        // BeginInvoke queues the update on the UI thread without blocking the thread that raised
        // the event.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            var cart = Carts.FirstOrDefault(c => c.Id == e.CartId);
            if (cart != null)
                cart.IsPlaying = e.State == CartPlaybackState.Playing;
            if (e.State != CartPlaybackState.Playing) EndCartDuck(e.CartId);
        });
    }

    private void OnTrackStarted(object? sender, TrackStartedEventArgs e)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // This must run before ApplyNowPlaying and before IsPlaying is set. It copies the
            // still-current OnAirTitle and OnAirArtist as the outgoing track, and it only swaps
            // decks if playback was already running. A first start, or a start after a stop,
            // therefore keeps the same deck.
            OnDeckTrackStarted(e.Item);
            ApplyNowPlaying(e.Item);
            IsPlaying = true;
            SyncDecks();
            IsDucked = _audioEngine.IsDucked;
            PlaylistItemViewModel? running = null;
            // Every row's IsOnAir flag is rewritten, which clears the previous on-air row. Only
            // the row whose id matches the started item also becomes Playing.
            foreach (var vm in PlaylistItems)
            {
                var isOnAir = vm.Id == e.Item.PlaylistItemId;
                vm.IsOnAir = isOnAir;
                if (isOnAir)
                {
                    vm.Status = PlaylistItemStatus.Playing;
                    running = vm;
                }
            }
            // Persistence runs in the background with its task discarded, so the UI update does
            // not wait for the repositories.
            _ = PersistTrackStartedAsync(e.Item, running);
            RefreshHistorySoonAsync();
        });
    }

    /// <summary>
    /// Both timestamps are UTC; RecalculateStartTimes converts ActualStart to local time for
    /// display. A play is registered only when the started item carries a TrackId, so items without
    /// one are not counted.
    /// </summary>
    private async Task PersistTrackStartedAsync(NowPlayingInfo item, PlaylistItemViewModel? vm)
    {
        if (vm != null)
        {
            vm.Model.ActualStart = DateTime.UtcNow;
            await _playlistRepository.UpdateItemAsync(vm.Model);
        }
        if (item.TrackId is int trackId)
            await _trackRepository.RegisterPlaybackAsync(trackId, DateTime.UtcNow);
    }

    private void OnTrackEnded(object? sender, TrackEndedEventArgs e)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // An ended item with no playlist id skips the row update, but the engine state is
            // still read back below.
            var vm = e.PlaylistItemId is int id
                ? PlaylistItems.FirstOrDefault(v => v.Id == id) : null;
            if (vm != null)
            {
                // Pasta aleatória que não é da grade volta a ficar pendente e toca de novo.
                var cmd = vm.Model.ItemType == PlaylistItemType.Command
                    ? ListCommandPayload.Parse(vm.Model.CommandPayload) : null;
                // A shuffle-folder command added by hand goes back to Pending, so it plays again.
                // The same command coming from the grid becomes Played or Skipped and is removed
                // below.
                var loops = cmd != null && cmd.Kind == ListCommandKind.ShuffleFolder && !IsGridItem(vm.Model);
                vm.Status = loops ? PlaylistItemStatus.Pending
                    : e.CompletedNormally ? PlaylistItemStatus.Played : PlaylistItemStatus.Skipped;
                vm.IsOnAir = false;
            }
            // Stop, Fade, the end of the list or "Parar depois" end the item here: the engine's state
            // is read back, so the decks and the stop-after toggle follow it.
            IsPlaying = _audioEngine.IsPlaying;
            IsStopAfterCurrentEnabled = _audioEngine.IsStopAfterCurrentEnabled;
            SyncDecks();
            // vm may be null here; PersistTrackEndedAsync then returns without writing anything.
            _ = PersistTrackEndedAsync(vm);

            // Itens da grade saem depois de tocados; os demais só com a exclusão automática ligada.
            if (vm != null && IsGridItem(vm.Model))
                _ = RemovePlayedGridItemsAsync();
            else if (AutoDelete && vm != null && e.CompletedNormally)
                _ = RemoveAfterPlayAsync(vm);
        });
    }

    /// <summary>Este item veio da grade (tem horário programado e não é ocorrência do agendador) ou é um comando de uma vez.</summary>
    private static bool IsGridItem(PlaylistItem item)
    {
        // A row counts as a grid row when it has a planned start and no scheduler occurrence id. A
        // row that has a PlannedStart and also a SchedulerOccurrenceId falls through to the
        // command check.
        if (item.PlannedStart != null && item.SchedulerOccurrenceId == null)
            return true;
        if (item.ItemType == PlaylistItemType.Command)
        {
            var cmd = ListCommandPayload.Parse(item.CommandPayload);
            if (cmd != null && ListCommandPayload.IsOnceLine(cmd)) return true;
        }
        return false;
    }

    /// <summary>
    /// Linhas da grade que já tocaram saem da lista.
    /// </summary>
    private async Task RemovePlayedGridItemsAsync()
    {
        await Task.Delay(400);
        // The whole list is scanned, not only the row that just ended, so any earlier played or
        // skipped grid rows that are not on air are removed in the same pass.
        var played = PlaylistItems
            .Where(v => !v.IsOnAir && v.Status is PlaylistItemStatus.Played or PlaylistItemStatus.Skipped)
            .Where(v => IsGridItem(v.Model))
            .ToList();
        if (played.Count == 0) return;
        foreach (var vm in played)
        {
            // Each row is deleted from the repository before it leaves the collection. If a delete
            // throws, the loop stops and the queue is not rebuilt.
            await _playlistRepository.DeleteItemAsync(vm.Id);
            PlaylistItems.Remove(vm);
        }
        // The engine queue is rebuilt from the remaining rows so it no longer holds deleted items.
        // Start times are then recalculated because the numbering has shifted.
        _audioEngine.SetQueue(PlaylistItems.Select(p => p.Model).ToList());
        RecalculateStartTimes();
    }

    /// <summary>Item que tocou até o fim sai da lista (exclusão automática).</summary>
    private async Task RemoveAfterPlayAsync(PlaylistItemViewModel vm)
    {
        // pequeno atraso antes de tirar da lista
        await Task.Delay(400);
        // Reached only for non-grid rows that completed normally while AutoDelete is on; skipped
        // rows stay in the list.
        await _playlistRepository.DeleteItemAsync(vm.Id);
        PlaylistItems.Remove(vm);
        _audioEngine.SetQueue(PlaylistItems.Select(p => p.Model).ToList());
        RecalculateStartTimes();
    }

    private async Task PersistTrackEndedAsync(PlaylistItemViewModel? vm)
    {
        if (vm == null) return;
        vm.Model.ActualEnd = DateTime.UtcNow;
        await _playlistRepository.UpdateItemAsync(vm.Model);
    }

    /// <summary>
    /// Runs on every position tick from the engine, refreshing the now-playing and next fields and
    /// both deck displays.
    /// </summary>
    private void OnPositionChanged(object? sender, PlaybackPositionChangedEventArgs e)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            ApplyNowPlaying(e.OnAir);
            ApplyNext(e.Next);
            IsPlaying = _audioEngine.IsPlaying;
            SyncDecks();
        });
    }

    private void OnEngineError(object? sender, AudioEngineErrorEventArgs e)
    {
        Application.Current.Dispatcher.BeginInvoke(() => LastErrorMessage = e.Message);
    }

    private void ApplyNowPlaying(NowPlayingInfo info)
    {
        OnAirTitle = info.Title;
        OnAirArtist = info.Artist ?? string.Empty;
        OnAirCategory = info.CategoryName ?? string.Empty;
        OnAirCoverPath = info.CoverArtPath;
        // mínimo > 0 protege a ProgressBar
        OnAirDurationSeconds = Math.Max(info.Duration.TotalSeconds, 0.01);
        // The position is stored even while the operator scrubs, because RecalculateStartTimes
        // uses it to back-date the on-air row's start.
        _onAirPosition = info.Position;
        // For example, a 3:00 track at 2:52 has 8 s remaining, so it is flagged. A track with zero
        // duration is never flagged.
        IsEndingSoon = info.Duration > TimeSpan.Zero && info.Remaining.TotalSeconds <= 10;
        DurationText = FormatTime(info.Duration);
        if (IsScrubbing) return; // está arrastando o slider — não sobrescreve o que o operador mexe
        // The position is clamped to the duration so the slider cannot pass its maximum; a
        // zero-length track shows 0 against a maximum of 0.01.
        OnAirPositionSeconds = Math.Min(info.Position.TotalSeconds, OnAirDurationSeconds);
        ElapsedText = FormatTime(info.Position);
        RemainingText = FormatTime(info.Remaining);
    }

    private void ApplyNext(NowPlayingInfo? info)
    {
        HasNext = info != null;
        NextTitle = info?.Title ?? string.Empty;
        NextArtist = info?.Artist ?? string.Empty;
        NextDurationText = info != null ? FormatTime(info.Duration) : string.Empty;
        // The next row is found by the playlist item id the engine reports; when the engine gives
        // no id, no row is looked up.
        var next = info?.PlaylistItemId is int nextId
            ? PlaylistItems.FirstOrDefault(v => v.Id == nextId)?.Model
            : null;
        // P.A. na fila: a primeira linha NÃO é faixa — mostrar o nome da pasta, não o path bruto.
        if (next != null && next.ItemType == PlaylistItemType.Command)
        {
            var cmd = ListCommandPayload.Parse(next.CommandPayload);
            if (cmd != null && cmd.Kind == ListCommandKind.ShuffleFolder)
            {
                // The trailing separator is trimmed first: GetFileName of "D:\Music\Rock\" is
                // empty, while "D:\Music\Rock" gives "Rock".
                var folder = Path.GetFileName((cmd.Path ?? string.Empty).TrimEnd('\\', '/'));
                NextTitle = string.IsNullOrEmpty(folder) ? "Pasta aleatória" : folder;
                NextArtist = string.Empty;
                NextDurationText = string.Empty;
            }
        }
    }

    /// <summary>
    /// Renumera a lista, recalcula o horário previsto de cada item a partir da faixa no ar
    /// e atualiza o resumo da fila.
    /// </summary>
    private void RecalculateStartTimes()
    {
        // Posição da faixa no ar.
        var onAirIndex = -1;
        for (var i = 0; i < PlaylistItems.Count; i++)
        {
            if (PlaylistItems[i].IsOnAir)
            {
                onAirIndex = i;
                break;
            }
        }

        // The clock starts when the on-air track began. For example, at 10:00:00 with 1:30 already
        // played, the on-air row shows 09:58:30 and each later row adds the durations before it.
        var t = onAirIndex >= 0 ? DateTime.Now - _onAirPosition : DateTime.Now;
        var upcomingDuration = TimeSpan.Zero;
        var upcomingCount = 0;
        var anyUpcomingAssigned = false;
        var totalDuration = TimeSpan.Zero;
        for (var i = 0; i < PlaylistItems.Count; i++)
        {
            var vm = PlaylistItems[i];
            vm.Number = i + 1;
            // The total includes played and skipped rows, unlike the upcoming figures.
            totalDuration += vm.Duration; // total da lista
            // Próxima: a que o motor indica; sem indicação, o primeiro pendente depois da faixa no ar.
            var isNext = _audioEngine.Next?.PlaylistItemId is int nextId
                ? vm.Id == nextId
                : !anyUpcomingAssigned && i > onAirIndex && vm.Status == PlaylistItemStatus.Pending;
            // The engine's next id wins. Without one, the first pending row after the on-air row
            // is marked, and anyUpcomingAssigned keeps later pending rows from also being marked.
            vm.IsNext = isNext;
            anyUpcomingAssigned |= isNext;

            // Rows before the on-air row, and finished rows, show when they really started (blank
            // if never started). They do not advance t or count as upcoming.
            if (i < onAirIndex || vm.Status is PlaylistItemStatus.Played or PlaylistItemStatus.Skipped)
            {
                // antes da faixa no ar ou já tocado: mostra quando tocou de verdade
                vm.StartTimeText = vm.Model.ActualStart is DateTime actual
                    ? actual.ToLocalTime().ToString("HH:mm:ss")
                    : string.Empty;
                continue;
            }

            vm.StartTimeText = t.ToString("HH:mm:ss");
            t += vm.Duration;
            // The on-air row advances t, so the next row starts when it ends, but it is left out
            // of the queue count.
            if (i == onAirIndex) continue; // a faixa no ar não entra na contagem da fila

            upcomingDuration += vm.Duration;
            upcomingCount++;
        }

        // After the loop, t is the end of the last upcoming row. The end time appears only when at
        // least one row is upcoming.
        PlaylistSummaryText = upcomingCount > 0
            ? $"{upcomingCount} na fila · {FormatTime(upcomingDuration)} · termina {t:HH:mm} · total {FormatTime(totalDuration)}"
            : $"{upcomingCount} na fila · {FormatTime(upcomingDuration)} · total {FormatTime(totalDuration)}";
        PlaylistTotalDurationText = FormatTime(totalDuration);
    }

    /// <summary>
    /// Executa a ação ligada a esta tecla de atalho (abaixar o som, hora certa,
    /// tecla F, caixa de som ou jingle por número). Retorna false se nenhuma a usar.
    /// </summary>
    public bool TryTriggerCartHotkey(string keyName)
    {
        // Order of precedence: duck, spoken time, F-key, cart hotkey, then jingle number. Matching
        // ignores case, and an empty configured key never matches.
        if (!string.IsNullOrEmpty(DuckHotkey)
            && string.Equals(DuckHotkey, keyName, StringComparison.OrdinalIgnoreCase))
        {
            ToggleDuck();
            return true;
        }
        if (!string.IsNullOrEmpty(TimeHotkey)
            && string.Equals(TimeHotkey, keyName, StringComparison.OrdinalIgnoreCase))
        {
            SpeakTime();
            return true;
        }
        if (TryTriggerFKey(keyName)) return true;
        // Empty carts are skipped even when their hotkey matches, so the key falls through to the
        // jingle-number lookup.
        var cart = Carts.FirstOrDefault(c => !c.IsEmpty
            && string.Equals(c.Hotkey, keyName, StringComparison.OrdinalIgnoreCase));
        if (cart == null) return TryTriggerJingleByNumber(keyName);
        _ = ToggleCartAsync(cart.Model);
        return true;
    }

    private void UpdateClock()
    {
        var now = DateTime.Now;
        // The weekday name comes from the pt-BR culture whatever the system culture is, and
        // ToTitleCase capitalises it.
        var culture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        var day = culture.TextInfo.ToTitleCase(now.ToString("dddd", culture));
        ClockText = now.ToString("HH:mm:ss");
        DateText = $"{now:dd/MM/yyyy} · {day}";
    }

    /// <summary>
    /// Lookup order: the device matching the engine's current id, then the default device, then a
    /// fixed label. Any exception while listing devices gives "indisponível".
    /// </summary>
    private string ResolveOutputDeviceLabel()
    {
        try
        {
            var devices = _audioEngine.GetAvailableOutputDevices();
            var current = devices.FirstOrDefault(d => d.DeviceId == _audioEngine.CurrentOutputDeviceId)
                          ?? devices.FirstOrDefault(d => d.IsDefault);
            return current?.FriendlyName ?? "dispositivo padrão do Windows";
        }
        catch (Exception)
        {
            return "indisponível";
        }
    }

    /// <summary>
    /// Under an hour this shows mm:ss, for example 3 min 25 s as "03:25"; from one hour up it shows
    /// hh:mm:ss, for example "01:05:00".
    /// </summary>
    private static string FormatTime(TimeSpan ts) =>
        ts.TotalHours >= 1 ? ts.ToString(@"hh\:mm\:ss") : ts.ToString(@"mm\:ss");

    /// <summary>
    /// Ao detectar a troca de faixa, a que saía fica à mostra por alguns
    /// segundos como saindo e as mesas A/B trocam de papel.
    /// </summary>
    private void OnDeckTrackStarted(NowPlayingInfo item)
    {
        // The key is the playlist item id, or the title when there is no id; a change of key marks
        // a new track.
        var key = item.PlaylistItemId?.ToString() ?? item.Title;
        // Decks swap only when a previous key exists, the key differs, playback was running and a
        // title was shown.
        if (_deckItemKey != null && key != _deckItemKey && IsPlaying
            && !string.IsNullOrEmpty(OnAirTitle))
        {
            _outgoingTitle = OnAirTitle;
            _outgoingArtist = OnAirArtist;
            // The outgoing track stays visible until this UTC instant; SyncDecks compares against
            // it on each refresh.
            _outgoingUntilUtc = DateTime.UtcNow + OutgoingShowTime;
            _onAirDeckIsA = !_onAirDeckIsA; // a outra mesa passa a ser a do ar
        }
        _deckItemKey = key;
    }


    private void SyncDecks()
    {
        var onAir = _onAirDeckIsA ? PlayerA : PlayerB;
        var next = _onAirDeckIsA ? PlayerB : PlayerA;
        // Before any track has started and while stopped, the on-air deck shows the first pending
        // row as ready, or empty if there is none.
        if (_deckItemKey == null && !IsPlaying)
        {
            // Nada começou ainda: mostra o primeiro pendente, pronto para começar.
            var first = PlaylistItems.FirstOrDefault(p => p.Status == PlaylistItemStatus.Pending);
            if (first == null)
            {
                onAir.Show(DeckState.Vazio, "nada tocando", string.Empty, "--:--", "aperte ▷ para começar", 0, 1, false);
            }
            else
            {
                onAir.Show(DeckState.Pronto, first.Title, first.Artist, first.DurationLabel,
                    "aperte ▷ para começar", 0, 1, false);
            }
            next.Show(DeckState.Vazio, "aguardando", string.Empty, "--:--", string.Empty, 0, 1, false);
            return;
        }

        // When not playing, a position above 0.5 s means it stopped mid-track (Parado); otherwise
        // it shows Marchando.
        var state = IsPlaying ? DeckState.NoAr : OnAirPositionSeconds > 0.5 ? DeckState.Parado : DeckState.Marchando;
        // duração da faixa e horário de término
        var caption = $"Tempo {DurationText}   ·   Térm {OnAirEndsAtText}";
        onAir.Show(state, OnAirTitle, OnAirArtist, RemainingText, caption,
                   OnAirPositionSeconds, OnAirDurationSeconds, IsPlaying && IsEndingSoon);

        // While the outgoing window is open, the second deck shows the outgoing track instead of
        // the next one.
        if (DateTime.UtcNow < _outgoingUntilUtc)
        {
            next.Show(DeckState.Saindo, _outgoingTitle, _outgoingArtist, "FADE",
                "mixando com o Player " + onAir.Letter, 0, 1, false);
        }
        else if (HasNext)
        {
            // "--:--:--" stands for an unknown end time; then, or when not playing, the next deck
            // just reads "engatilhada".
            var eta = IsPlaying && OnAirEndsAtText != "--:--:--"
                ? "entra às ≈ " + OnAirEndsAtText : "engatilhada";
            next.Show(DeckState.Pronto, NextTitle, NextArtist, NextDurationText, eta,
                      0, 1, false);
        }
        else
        {
            next.Show(DeckState.Vazio, "fila vazia", string.Empty, "--:--", string.Empty, 0, 1, false);
        }
    }

    /// <summary>Abre a janela de disparos por DTMF.</summary>
    [RelayCommand]
    private async Task OpenDtmf()
    {
        if (!Allowed("scheduler", "O disparo automático por DTMF (satélite)")) return;
        var service = _serviceProvider.GetRequiredService<DtmfTriggerService>();
        var banks = (await _cartRepository.GetBanksAsync()).Select(b => b.Name).ToList();
        var window = new DtmfWindow(service, banks) { Owner = Application.Current.MainWindow };
        window.ShowDialog();
        // The listening flag is read back from the line input after the dialog closes, because the
        // dialog may have changed monitoring.
        IsDtmfListening = _lineInput.Monitoring;
    }

    public bool HasActiveEvent => ActiveEvent != null;

    private void OnEventWindowStarted(object? sender, EventWindowEventArgs e)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            ActiveEvent?.Replace(); // o evento anterior é substituído — sem empilhar
            if (e.LockPlayerControls) IsTransportLocked = true;
            // The callback clears the event and unlocks the transport, even when this event did
            // not lock it.
            ActiveEvent = new ActiveEventViewModel(_audioEngine, e, () =>
            {
                ActiveEvent = null;
                IsTransportLocked = false;
            });
        });
    }

    public static string AppVersion { get; }

    /// <summary>Guarda o próximo evento para o aviso visual.</summary>
    private void RememberNextEvent(DateTime? at, string? name, int? definitionId = null)
    {
        _nextEventAt = at;
        _nextEventName = name;
        _nextEventDefId = definitionId;
    }

    /// <summary>Destaca na lista de eventos a linha do próximo evento enquanto o aviso está ativo.</summary>
    private void FlashEventRow(bool active, TimeSpan left)
    {
        foreach (var v in EventItems)
        {
            // Only the row matching the remembered definition id is highlighted. Its AlertState
            // alternates between 2 and 1 as EventAlertOn flips, which makes it blink.
            if (active && _nextEventDefId.HasValue && v.Id == _nextEventDefId.Value)
            {
                v.AlertState = EventAlertOn ? 2 : 1;
                // For example, 4 min 7 s left gives "⏰ começa em 04:07".
                v.AlertText = left.TotalSeconds < 1
                    ? "⏰ começando agora"
                    : $"⏰ começa em {(int)left.TotalMinutes:00}:{left.Seconds:00}";
            }
            else if (v.AlertState != 0)
            {
                // Rows are reset only if they carried an alert, so unaffected rows get no property
                // writes.
                v.AlertState = 0;
                v.AlertText = string.Empty;
            }
        }
    }

    private void UpdateEventAlert()
    {
        var now = DateTime.Now;
        // The alert window opens _eventAlertMinutes before the event and lasts until 1 s after it.
        // With 5 minutes and an event at 14:00:00, it is active from 13:55:00 until just before
        // 14:00:01.
        var active = _nextEventAt is DateTime at
                     && at > now.AddSeconds(-1)
                     && at - now <= TimeSpan.FromMinutes(_eventAlertMinutes);
        var endingNow = IsPlaying && IsEndingSoon;

        EventAlertActive = active;
        NowBoxAlert = active || endingNow;
        // Each call flips EventAlertOn while an alert is up, producing the blink; with no alert it
        // becomes false.
        EventAlertOn = NowBoxAlert && !EventAlertOn;
        // Time left is clamped to zero, because the window runs up to a second past the event
        // time.
        FlashEventRow(active, active ? (_nextEventAt!.Value - now < TimeSpan.Zero ? TimeSpan.Zero : _nextEventAt!.Value - now) : TimeSpan.Zero);

        // The ending-soon message takes precedence over the event text in the box, even when an
        // event alert is also active.
        if (endingNow)
        {
            // Amarelo mesmo fora da janela do evento — "a música atual está acabando".
            NowBoxPlaying = false;
            NowBoxHeader = "PRÓXIMA EM " + RemainingText;
            NowBoxText = HasNext ? NextTitle : "fim da lista";
            EventAlertToolTip = "A música atual está acabando.";
            return;
        }

        if (active)
        {
            var left = _nextEventAt!.Value - now;
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            NowBoxPlaying = false;
            NowBoxHeader = left.TotalSeconds < 1
                ? "EVENTO COMEÇANDO AGORA"
                : $"EVENTO EM {(int)left.TotalMinutes:00}:{left.Seconds:00}";
            NowBoxText = _nextEventName;
            EventAlertToolTip = $"Próximo evento às {_nextEventAt:HH:mm}: {_nextEventName}";
        }
        else if (IsPlaying)
        {
            NowBoxPlaying = true;
            NowBoxHeader = string.IsNullOrWhiteSpace(OnAirCategory) ? "NO AR" : "NO AR · " + OnAirCategory.ToUpperInvariant();
            NowBoxText = OnAirTitle;
            EventAlertToolTip = _nextEventAt is DateTime next
                ? $"Próximo evento às {next:HH:mm}: {_nextEventName}. Pisca em amarelo 5 minutos antes."
                : "No ar. Pisca em amarelo quando a próxima música ou um evento estiver para começar.";
        }
        else
        {
            NowBoxPlaying = false;
            NowBoxHeader = "PARADO";
            NowBoxText = "nada tocando";
            EventAlertToolTip = "Pisca em amarelo 5 minutos antes do próximo evento.";
        }
    }

    private async Task LoadFKeysAsync()
    {
        var store = Store;
        // Without a settings store, no F-key paths are loaded.
        if (store == null) return;
        foreach (var key in FKeys.Where(k => k.CanAssign))
        {
            var value = await store.GetAsync("fkey." + key.Key);
            // A blank stored value leaves the key without a file.
            key.FilePath = string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }

    [RelayCommand]
    private async Task AssignFKey(FKeyVm? key)
    {
        if (key == null || !key.CanAssign) return;
        var store = Store;
        if (store == null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Escolher o áudio da tecla " + key.Key,
            Filter = "Arquivos de áudio|*.mp3;*.wav;*.wma;*.flac;*.ogg;*.m4a;*.aac|Todos os arquivos|*.*",
        };
        if (dialog.ShowDialog() != true) return;
        // The file is imported before anything is stored. A failed import leaves the key unchanged
        // and writes nothing to the store.
        var imported = await _trackImportService.ImportFileAsync(dialog.FileName);
        if (imported == null)
        {
            LastErrorMessage = "Não foi possível ler o áudio: " + System.IO.Path.GetFileName(dialog.FileName);
            return;
        }
        key.Track = imported;
        key.FilePath = dialog.FileName;
        // Saved under the same "fkey." + key name that LoadFKeysAsync reads back.
        await store.SetAsync("fkey." + key.Key, dialog.FileName);
    }

}
