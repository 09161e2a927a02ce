using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.UI.Views;

namespace RadioAutomation.UI.ViewModels;

public partial class DashboardViewModel
{
    /// <summary>
    /// Stops the key's own cart before clearing it, then stores an empty string for
    /// "fkey.&lt;name&gt;", so the assignment reads as empty on the next load. Nothing happens for
    /// a null key, a key that cannot be assigned, or when there is no store.
    /// </summary>
    [RelayCommand]
    private async Task ClearFKey(FKeyVm? key)
    {
        if (key is null || !key.CanAssign || Store is not { } store)
        {
            return;
        }
        if (_cartController.IsPlaying(FKeyCartId(key)))
        {
            await _cartController.StopAsync(FKeyCartId(key));
        }
        key.Track = null;
        key.FilePath = null;
        await store.SetAsync($"fkey.{key.Key}", string.Empty);
    }

    /// <summary>
    /// Cart id derived from the key name: "F3" gives -2000 - 3 = -2003, so F1–F12 take
    /// -2001..-2012, apart from the positive ids. Throws if the key name after the first character
    /// is not an integer.
    /// </summary>
    private static int FKeyCartId(FKeyVm key) => -2000 - int.Parse(key.Key[1..]);

    private bool TryTriggerFKey(string keyName)
    {
        var item = FKeys.FirstOrDefault(k => string.Equals(k.Key, keyName, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            return false;
        }
        // The hora-certa key is checked before the assignment test, so it speaks the time even
        // though it never holds a file.
        if (item.IsHoraCerta)
        {
            SpeakTime();
            return true;
        }
        if (!item.CanAssign || !item.IsAssigned)
        {
            return false;
        }
        // Fire and forget, so the key handler returns at once. PlayFKeyAsync catches its own
        // exceptions and reports them through LastErrorMessage, so none go unobserved.
        _ = PlayFKeyAsync(item);
        return true;
    }

    private async Task PlayFKeyAsync(FKeyVm key)
    {
        try
        {
            if (key.FilePath is not { } path || !File.Exists(path))
            {
                LastErrorMessage = $"{key.Key}: o arquivo não foi encontrado. Escolha outro com o botão direito.";
                return;
            }
            // Imports only when no track is cached yet. A key restored with just a path pays the
            // import cost on its first press, and later presses reuse the track.
            key.Track ??= await _trackImportService.ImportFileAsync(path);
            if (key.Track is null)
            {
                LastErrorMessage = $"{key.Key}: não foi possível ler o áudio.";
                return;
            }
            // Toggle rather than trigger: a second press of the same key stops the cart, because
            // the id is stable per key.
            await ToggleCartAsync(new Cart { Id = FKeyCartId(key), Name = key.Key, Track = key.Track });
        }
        catch (Exception ex)
        {
            LastErrorMessage = $"{key.Key}: {ex.Message}";
        }
    }

    /// <summary>Carrega os tempos configuráveis (fade do botão geral, antecedência do alerta de evento).</summary>
    public async Task LoadTimingOptionsAsync()
    {
        if (Store is not { } s)
        {
            return;
        }
        if (int.TryParse(await s.GetAsync("generalfade.ms"), out var g))
        {
            // Saved values out of range are clamped, not discarded: 50 becomes 200 ms and 30000
            // becomes 10 s. A missing or unreadable value keeps the current field.
            _generalFadeMs = Math.Clamp(g, 200, 10000);
        }
        if (int.TryParse(await s.GetAsync("events.alert.minutes"), out var e))
        {
            _eventAlertMinutes = Math.Clamp(e, 1, 60);
        }
    }

    /// <summary>Recarrega o histórico de reproduções do dia (painel de rastreabilidade).</summary>
    [RelayCommand]
    public async Task RefreshHistoryAsync()
    {
        var repo = _serviceProvider.GetService<IPlayLogRepository>();
        if (repo is null)
        {
            return;
        }
        try
        {
            // The query covers only today, so the panel empties at midnight on the next refresh.
            var entries = await repo.QueryAsync(DateTime.Today);
            var items = entries.OrderByDescending(e => e.PlayedAt).Take(HistoryMax).Select(e => new HistoryItemVm(e)).ToList();
            HistoryItems = new System.Collections.ObjectModel.ObservableCollection<HistoryItemVm>(items);
            // The commercial count runs over all of today's entries, not only the HistoryMax
            // shown, so the summary can exceed the visible rows.
            var count = entries.Count(e => e.ItemType?.Equals("Comercial", StringComparison.OrdinalIgnoreCase) == true);
            HistorySummaryText = entries.Count == 0
                ? "Nada tocou hoje ainda"
                : $"Hoje: {entries.Count} execuções" + (count > 0 ? $" · {count} comerciais" : string.Empty);
        }
        catch (Exception)
        {
            // O registro legal é crítico; o painel ser transitório não pode matar o resto.
        }
    }

    private async Task RefreshHistorySoonAsync()
    {
        // Espera a reprodução registrar o fim no banco.
        await Task.Delay(1500);
        await RefreshHistoryAsync();
    }

    // ---- Atalhos de tecla do player ----

    /// <summary>Se as teclas simples estão ativas (Preferências; desligado por padrão).</summary>
    public bool SingleKeyShortcuts { get; private set; }

    private async Task LoadHotkeysAsync(ISettingsStore store)
    {
        // Only the exact string "1" turns the feature on. A missing key or any other value leaves
        // single keys off.
        SingleKeyShortcuts = await store.GetAsync(SingleKeyShortcutsKey) == "1";
    }

    /// <summary>Traduz a tecla no atalho correspondente do player: Ctrl mais a letra, ou a letra pura quando as teclas simples estão ativas.</summary>
    public bool TryPlayerShortcut(Key key, ModifierKeys modifiers)
    {
        ICommand? command;
        // Bare letters only act when single-key shortcuts are on. Shift, Alt or any combination
        // with Control falls through to false, so those keystrokes reach the focused control.
        if (modifiers == ModifierKeys.None)
        {
            if (!SingleKeyShortcuts)
            {
                return false;
            }
            command = key switch
            {
                Key.P => PlayCommand,
                Key.S => StopCommand,
                Key.N => NextCommand,
                Key.B => ToggleStopAfterCommand,
                Key.H => SpeakTimeCommand,
                Key.T => ToggleDuckCommand,
                _ => null,
            };
        }
        else if (modifiers == ModifierKeys.Control)
        {
            command = key switch
            {
                Key.P => PreviewSelectedCommand,
                Key.T => AddStopCommand,
                Key.N => NewListCommand,
                Key.O => OpenListCommand,
                Key.S => SaveListCommand,
                Key.K => ShuffleListCommand,
                _ => null,
            };
        }
        else
        {
            return false;
        }
        // A command that is null or cannot execute returns false, so the caller can still hand the
        // key on.
        if (command?.CanExecute(null) != true)
        {
            return false;
        }
        command.Execute(null);
        return true;
    }

    // ---- Dimensionamento dos painéis (sash) ----

    /// <summary>Valor salvo da linha, validado pelos limites; o padrão quando ausente, ilegível ou fora de faixa.</summary>
    private static double SavedSize(string? text, double fallback, double min, double max)
    {
        // The negated comparisons also reject NaN, because every comparison with NaN is false.
        // Parsing follows the current culture, which matches the culture ToString used on save.
        if (!double.TryParse(text, out var value) || !(value >= min) || !(value <= max))
        {
            return fallback;
        }
        return value;
    }

    /// <summary>Persiste as larguras e alturas dos painéis (sash) arrastadas pelo operador.</summary>
    public void SaveLayoutWidths()
    {
        // Sizes are truncated to whole pixels. The versioned key names keep these values separate
        // from any other data stored under different names.
        SaveSetting("ui.h_strip_v4", ((int)StripHeight).ToString());
        SaveSetting("ui.h_block_v2", ((int)BlockHeight).ToString());
        SaveSetting("ui.h_band_v6", ((int)BandHeight).ToString());
        SaveSetting("ui.w_jingle", ((int)JingleWidth).ToString());
        SaveSetting("ui.w_explorer", ((int)ExplorerWidth).ToString());
        SaveSetting("ui.w_events", ((int)EventsWidth).ToString());
        SaveSetting("ui.w_cart_soho", ((int)CartWallWidth).ToString());
        SaveSetting("ui.w_playlist_soho", ((int)PlaylistWidth).ToString());
        SaveSetting("ui.w_principal_soho", ((int)PrincipalWidth).ToString());
    }

    /// <summary>Largura salva do painel (validada; o padrão quando ausente ou fora de faixa).</summary>
    private static double SavedWidth(string? text, double fallback)
    {
        // Widths share a fixed 150–900 range. A saved 120 falls back to the default instead of
        // being clamped.
        if (!double.TryParse(text, out var value) || !(value >= 150) || !(value <= 900))
        {
            return fallback;
        }
        return value;
    }

    private void SaveSetting(string key, string value)
    {
        // Saving is blocked until LoadLayoutAsync finishes. Otherwise size changes raised during
        // startup binding would overwrite the saved values with the defaults.
        if (!_layoutLoaded)
        {
            return;
        }
        // GetService, não GetRequiredService: no desligamento o provedor já foi descartado, e o pedido por
        // serviço de raiz descartada lança — o que vinha propagando rede abaixo e derrubando o app.
        if (_serviceProvider.GetService(typeof(ISettingsStore)) is ISettingsStore store)
        {
            _ = store.SetAsync(key, value);
        }
    }

    private async Task LoadLayoutAsync()
    {
        // GetService, não GetRequiredService: em um cenário com SettingsStore ausente a exceção borbulharia
        // para o caller async void OnLoaded, e o app morreria silenciosamente antes de exibir a janela.
        var store = _serviceProvider.GetService(typeof(ISettingsStore)) as ISettingsStore;
        if (store is not null)
        {
            ShowExplorer = await store.GetAsync(ShowExplorerSetting) != "0";
            ShowCartWall = await store.GetAsync(ShowCartWallSetting) != "0";
            var root = await store.GetAsync(ExplorerRootSetting);
            await LoadTimeAndDuckSettingsAsync(store);
            await LoadCartDuckAsync(store);
            await LoadHotkeysAsync(store);
            await LoadLiveMicAsync(store);
            await LoadVuStyleAsync(store);
            await LoadNormalizeAsync(store);
            // Nível geral salvo: restaura a posição do fader na abertura.
            if (double.TryParse(await store.GetAsync("master.volume"), out var vol) && vol is >= 0 and <= 100)
            {
                MasterVolumePercent = vol;
            }
            // Applied even when nothing was saved, so the engine always starts at the fader's
            // current percentage, for example 80 giving 0.8f.
            _audioEngine.MasterVolume = (float)(MasterVolumePercent / 100d);
            // Padrão ligado (ausência da chave nunca esconde o EventBox em instalação existente).
            ShowEvents = await store.GetAsync(ShowEventsSetting) != "0";
            await LoadListOptionsAsync(store);
            await LoadRecentListsAsync(store);
            // Larguras e alturas dos painéis redimensionáveis (padrão calibrado pelo operador).
            ExplorerWidth = SavedWidth(await store.GetAsync("ui.w_explorer"), 230);
            EventsWidth = SavedWidth(await store.GetAsync("ui.w_events"), 260);
            CartWallWidth = SavedWidth(await store.GetAsync("ui.w_cart_soho"), 380);
            PlaylistWidth = SavedWidth(await store.GetAsync("ui.w_playlist_soho"), 400);
            PrincipalWidth = SavedWidth(await store.GetAsync("ui.w_principal_soho"), 300);
            StripHeight = SavedSize(await store.GetAsync("ui.h_strip_v4"), 195, 90, 600);
            // Padrão 38 (só a barrinha); permite colapsar até 30 e puxar até 420.
            BlockHeight = SavedSize(await store.GetAsync("ui.h_block_v2"), 38, 30, 420);
            BandHeight = SavedSize(await store.GetAsync("ui.h_band_v6"), 236, 90, 440);
            JingleWidth = SavedSize(await store.GetAsync("ui.w_jingle"), 290, 160, 700);
            ExplorerRoot = !string.IsNullOrWhiteSpace(root) && Directory.Exists(root) ? root : DefaultExplorerRoot();
        }
        else
        {
            ExplorerRoot = DefaultExplorerRoot();
        }
        // Set after every size is loaded and before the panels start. Any size written from here
        // on is the operator's and gets persisted.
        _layoutLoaded = true;
        StartVuMeters();
        StartEventsPanel();
        // Not awaited. RefreshHistoryAsync catches its own failures, so opening the window does
        // not wait on the play log.
        RefreshHistoryAsync();
        StartWeatherAsync();

        // 30s: alimenta a marquee "PRÓXIMOS:" do cabeçalho.
        _upcomingTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // Unsubscribe before subscribing, so calling LoadLayoutAsync again reuses the timer
        // without doubling the handler.
        _upcomingTimer.Tick -= OnUpcomingTick;
        _upcomingTimer.Tick += OnUpcomingTick;
        _upcomingTimer.Start();
        await RefreshUpcomingAsync();
    }

    // ---- VU meters ----

    private void StartVuMeters()
    {
        // Idempotent: only one 40 ms render-priority timer ever drives the meters.
        if (_vuTimer is not null)
        {
            return;
        }
        _vuTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(40),
        };
        _vuTimer.Tick += (_, _) => UpdateVu();
        _vuTimer.Start();
    }

    /// <summary>Nível linear (0–1) para 0–1 na escala do medidor.</summary>
    private static double ToVuScale(float peak)
    {
        // The level is floored at 1e-5 (-100 dB) to avoid Log10(0). The meter covers 38 dB above
        // VuFloorDb. For example, with a floor of -38 a value of 0.1 (-20 dB) maps to 18/38 ≈
        // 0.47.
        var db = 20d * Math.Log10(Math.Max(peak, 1e-5));
        return Math.Clamp((db - VuFloorDb) / 38d, 0, 1);
    }

    private void UpdateVu()
    {
        var (peakLeft, peakRight) = _audioEngine.ReadPeakLevels();
        var (rmsLeft, rmsRight) = _audioEngine.ReadRmsLevels();
        // A barra segue o nível médio (RMS), com ataque e queda suavizados.
        var targetLeft = ToVuScale(rmsLeft);
        var targetRight = ToVuScale(rmsRight);
        VuRawLeft = targetLeft;
        VuRawRight = targetRight;
        VuLeft += (targetLeft - VuLeft) * (targetLeft > VuLeft ? VuAttack : VuRelease);
        VuRight += (targetRight - VuRight) * (targetRight > VuRight ? VuAttack : VuRelease);
        if (VuLeft < 0.001) VuLeft = 0;   // some por completo no silêncio (sem resíduo cinza)
        if (VuRight < 0.001) VuRight = 0;
        // Estouro real: só encostar no teto de ponta (0,89 linear ≈ −1 dBFS), com ~1,5 s de retenção.
        if (peakLeft >= 0.89f || peakRight >= 0.89f)
        {
            // 38 frames × 40 ms ≈ 1.5 s. Each new peak restarts the count rather than adding to
            // it.
            _clipHold = 38;
        }
        IsClipping = _clipHold > 0;
        if (_clipHold > 0)
        {
            _clipHold--;
        }
        // Retenção dos picos (25 quadros a 40 ms ≈ 1 s) e depois queda lenta.
        VuPeakLeft = HoldPeak(VuLeft, VuPeakLeft, ref _holdLeft);
        VuPeakRight = HoldPeak(VuRight, VuPeakRight, ref _holdRight);
    }

    private static double HoldPeak(double level, double peak, ref int hold)
    {
        if (level >= peak)
        {
            hold = 25;
            return level;
        }
        if (hold > 0)
        {
            hold--;
            return peak;
        }
        // After the hold runs out, the marker falls 0.02 per frame (0.5 per second at 40 ms) but
        // never drops below the live level.
        return Math.Max(level, peak - 0.02);
    }

    private static string DefaultExplorerRoot()
    {
        // Raiz de mídia padrão, com fallback para a pasta Música do usuário.
        if (Directory.Exists(MediaFolders.DefaultRoot))
        {
            return MediaFolders.DefaultRoot;
        }
        var my = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        return string.IsNullOrEmpty(my) || !Directory.Exists(my)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : my;
    }

    private async void OnUpcomingTick(object? sender, EventArgs e) => await RefreshUpcomingAsync();

    /// <summary>Anúncios automáticos (comerciais e locuções de hora/programa). O EventBox é a agenda do operador.</summary>
    private static bool IsAutomaticAnnouncement(SchedulerDefinition? definition) =>
        definition?.Name?.StartsWith("Comerciais às ", StringComparison.Ordinal) == true
        || (definition?.ItemType == SchedulerItemType.RunCommand
            && SchedulerCommandPayload.Parse(definition.TargetPayload).Command is SchedulerCommand.SpeakTime or SchedulerCommand.DrumRollAaah or SchedulerCommand.DrumRollTss or SchedulerCommand.AnnounceProgram);

    private async Task RefreshUpcomingAsync()
    {
        try
        {
            var now = DateTime.Now;
            // Inclui as ocorrências do último minuto.
            var events = (await _scheduler.GetUpcomingOccurrencesAsync(24))
                .Where(o => o.Status == SchedulerOccurrenceStatus.Scheduled
                    && o.OccurrenceAt >= now.AddMinutes(-1)
                    && !IsAutomaticAnnouncement(o.Definition))
                .OrderBy(o => o.OccurrenceAt).ToList();
            var items = events.Take(10).Select(o => new UpcomingEventVm(
                o.OccurrenceAt.Date == now.Date ? o.OccurrenceAt.ToString("HH:mm") : o.OccurrenceAt.ToString("dd/MM HH:mm"),
                o.Definition?.Name ?? "(evento)",
                o.Definition?.IsHardTime ?? false)).ToList();
            UpcomingEvents = new System.Collections.ObjectModel.ObservableCollection<UpcomingEventVm>(items);
            // Marquee do cabeçalho ("PRÓXIMOS:", DashboardView.xaml): até 8 entradas.
            UpcomingMarqueeText = items.Count == 0
                ? "Nenhum evento agendado"
                : string.Join("   ●   ", items.Take(8).Select(i => $"{i.TimeText} · {i.Name}"));
            var next = events.FirstOrDefault(o => o.OccurrenceAt >= now.AddSeconds(-1));
            // When nothing is upcoming, null time and id are still passed, which clears the
            // remembered event.
            RememberNextEvent(next?.OccurrenceAt, next?.Definition?.Name ?? "(evento)", next?.DefinitionId);
        }
        catch (Exception)
        {
            // Falha silenciosa: o mostrador do próximo evento nunca interrompe o ar.
        }
    }

    // ---- Events panel -------------------------------

    /// <summary>Rótulo da tecla de atalho da hora certa, entre colchetes.</summary>
    public string TimeHotkeyLabel =>
        string.IsNullOrEmpty(TimeHotkey) ? string.Empty : $"[{KeyCaptureDialog.DisplayName(TimeHotkey)}]";

    /// <summary>Tooltip do botão do relógio: ação principal e gatilho da hora certa.</summary>
    public string ClockToolTip =>
        "Clique para falar a hora certa" +
        (string.IsNullOrEmpty(TimeHotkey)
            ? ".\nBotão direito: gravar uma tecla de atalho."
            : $".\nAtalho: {KeyCaptureDialog.DisplayName(TimeHotkey)} (botão direito para trocar).");

    public async Task SetTimeHotkeyAsync(string? hotkey)
    {
        // Blank input clears the hotkey, and the store then holds an empty string, which
        // LoadTimeAndDuckSettingsAsync reads back as null.
        TimeHotkey = string.IsNullOrWhiteSpace(hotkey) ? null : hotkey;
        if (_serviceProvider.GetService(typeof(ISettingsStore)) is ISettingsStore store)
        {
            await store.SetAsync(TimeHotkeySetting, TimeHotkey ?? string.Empty);
        }
    }

    /// <summary>Ajusta o nível de atenuação: aplica no motor se já estiver atenuado e persiste o valor.</summary>
    public async Task SetDuckLevelAsync(float volume)
    {
        // Clamped to 5–95%, the same range the loader accepts. Saved as a rounded percentage:
        // 0.333f is stored as "33".
        DuckVolume = Math.Clamp(volume, 0.05f, 0.95f);
        if (_audioEngine.IsDucked)
        {
            _audioEngine.RequestDuck(DuckVolume);
        }
        if (_serviceProvider.GetService(typeof(ISettingsStore)) is ISettingsStore store)
        {
            await store.SetAsync(DuckVolumeSetting, ((int)Math.Round(DuckVolume * 100)).ToString());
        }
    }

    private async Task LoadTimeAndDuckSettingsAsync(ISettingsStore store)
    {
        var hotkey = await store.GetAsync(TimeHotkeySetting);
        TimeHotkey = string.IsNullOrWhiteSpace(hotkey) ? null : hotkey;
        if (int.TryParse(await store.GetAsync(DuckVolumeSetting), out var pct) && pct is >= 5 and <= 95)
        {
            DuckVolume = pct / 100f;
        }
    }

    [RelayCommand]
    private async Task SpeakTime()
    {
        // A re-entry guard, so repeated clicks or key repeats do not stack several time
        // announcements. Reset in finally, even on failure.
        if (_speakingTime)
        {
            return;
        }
        _speakingTime = true;
        try
        {
            // Mesmas locuções do agendador; tocam sobre a música pelos Locutores, não pelo player principal.
            var engine = _serviceProvider.GetRequiredService<RadioAutomation.Scheduler.SchedulerEngine>();
            var tracks = await engine.ResolveHoraCertaTracksAsync(DateTime.Now);
            if (tracks.Count == 0)
            {
                LastErrorMessage = $"Hora certa: não achei a locução das {DateTime.Now:HH:mm} na pasta " +
                    $"{MediaFolders.PathOf("Hora_Certa")} (08.mp3, ou HRS{DateTime.Now:HH}.mp3 + MIN{DateTime.Now:mm}.mp3). Coloque os áudios nessa pasta.";
                return;
            }
            await Sweepers.PlayAnnouncementOverMusicAsync(tracks);
        }
        catch (Exception ex)
        {
            LastErrorMessage = $"Hora certa: {ex.Message}";
        }
        finally
        {
            _speakingTime = false;
        }
    }

    /// <summary>Toca uma locução no locutor reservado e aguarda terminar (ou abortar por segurança).</summary>
    private async Task PlayVoiceAndWaitAsync(string file, int voiceId)
    {
        var done = new TaskCompletionSource();
        void Handler(object? _, CartPlaybackEventArgs args)
        {
            // Ended, Stopped and Error all release the wait, so a voice that fails still lets the
            // sequence go on.
            if (args.CartId == voiceId
                && (args.State is CartPlaybackState.Ended or CartPlaybackState.Stopped or CartPlaybackState.Error))
            {
                done.TrySetResult();
            }
        }
        _cartController.CartStateChanged += Handler;
        try
        {
            await _cartController.TriggerAsync(new Cart { Id = voiceId, Name = "Hora certa", Track = new Track { FilePath = file } });
            // The 45 s cap keeps a missing state event from hanging the caller. A timeout is not
            // an error, and the handler is removed either way.
            await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(45)));
        }
        finally
        {
            _cartController.CartStateChanged -= Handler;
        }
    }

    private void StartEventsPanel()
    {
        _eventsTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // Same re-subscription pattern as the upcoming timer, so the 20 s tick stays single.
        _eventsTimer.Tick -= OnEventsTick;
        _eventsTimer.Tick += OnEventsTick;
        _eventsTimer.Start();
        UpdateRelayDisplay();
        _ = ReloadEventsAsync();
    }

    private async void OnEventsTick(object? sender, EventArgs e)
    {
        UpdateRelayDisplay();
        await ReloadEventsAsync();
    }

    /// <summary>Recarrega a lista de definições agendadas para o painel EventBox.</summary>
    public async Task ReloadEventsAsync()
    {
        try
        {
            var defs = await _scheduler.GetDefinitionsAsync();
            var items = defs
                .OrderBy(d => d.StartTime)
                .ThenBy(d => d.Name)
                .ToList()
                .Select(d => new EventItemVm(
                    d.Id,
                    d.Name,
                    d.StartTime.ToString(@"hh\:mm"),
                    DescribeEvent(d),
                    d.Enabled,
                    OnEventToggled))
                .ToList();
            EventItems = new System.Collections.ObjectModel.ObservableCollection<EventItemVm>(items);
        }
        catch (Exception)
        {
            // Falha silenciosa: o painel de eventos nunca interrompe o ar.
        }
    }

    private static string DescribeEvent(SchedulerDefinition d)
    {
        var recurrence = d.RecurrenceType switch
        {
            SchedulerRecurrenceType.Daily => "todos os dias",
            SchedulerRecurrenceType.None => "uma vez",
            SchedulerRecurrenceType.Monthly => "todo mês",
            _ => DescribeRecurrenceConfig(d),
        };
        var kind = d.ItemType switch
        {
            SchedulerItemType.RunCommand =>
                SchedulerCommandPayload.Parse(d.TargetPayload) is (SchedulerCommand.StartSimRun, var mins)
                    ? $"retransmissão {FormatDuration(mins)}"
                    : SchedulerCommandPayload.Label(SchedulerCommandPayload.Parse(d.TargetPayload).Command).ToLowerInvariant(),
            SchedulerItemType.PlaylistExecution => "lista .seq",
            SchedulerItemType.Announcement => "comercial",
            SchedulerItemType.Program => "programa",
            SchedulerItemType.SweeperOrJingle => "vinheta",
            _ => "música",
        };
        return $"{kind} · {recurrence}";
    }

    private static string FormatDuration(int minutes) =>
        minutes < 60 ? $"{minutes} min" : $"{minutes / 60} h{(minutes % 60 > 0 ? $" {minutes % 60} min" : "")}";

    /// <summary>Descreve a recorrência real (data única, dias da semana) em vez de só o tipo-base.</summary>
    private static string DescribeRecurrenceConfig(SchedulerDefinition d)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(d.RecurrenceConfig))
            {
                return d.RecurrenceType.ToString();
            }
            using var doc = JsonDocument.Parse(d.RecurrenceConfig);
            // A single date takes precedence over weekdays. An unparseable date falls through to
            // the weekday check.
            if (doc.RootElement.TryGetProperty("date", out var date) && DateTime.TryParse(date.GetString(), out var dt))
            {
                return dt.ToString("dd/MM/yyyy");
            }
            if (doc.RootElement.TryGetProperty("weekdays", out var days))
            {
                var list = days.EnumerateArray().Select(x => x.GetInt32())
                    .Where(x => x is >= 0 and <= 6).OrderBy(x => x).ToList();
                return list.Count == 7 ? "todos os dias" : string.Join(", ", list.Select(x => DayNames[x]));
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            // config inesperado: cai no rótulo do tipo
        }
        return d.RecurrenceType.ToString();
    }
}
