/*
 * Adds the dashboard's option and tool commands: microphone ducking, loudness normalization,
 * playlist duration and rename tools, jingle triggers, the Mídia Scheduler link, weather and
 * humidity announcements, external program shortcuts, sweepers, VU style, the next-track fade and
 * the weather display. The Load* methods take an ISettingsStore and copy saved values into fields
 * or observable properties. Values that are missing or fail to parse leave the current value
 * unchanged. Services such as LoudnessService, SweeperService and the bridge are resolved from
 * _serviceProvider each time their property is read, not cached. Most failures are reported by
 * setting LastErrorMessage rather than throwing, and both the mic and the announcements use the
 * shared _audioEngine duck.
 */
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using RadioAutomation.Audio;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Scheduler;
using RadioAutomation.Scheduler.MidiaScheduler;
using RadioAutomation.UI.Views;
using System.Text.Json;
using System.Windows.Threading;
using RadioAutomation.Infrastructure;
using Serilog;
using System.Diagnostics;
using RadioAutomation.Data.MidiaScheduler;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace RadioAutomation.UI.ViewModels;

/// <summary>
/// ViewModel principal do Dashboard (tela do player).</summary>
public partial class DashboardViewModel : ObservableObject
{
    // === Microfone com atenuação ===

    private async Task LoadLiveMicAsync(ISettingsStore store)
    {
        // A saved percent is accepted only when it lies within 0..90. Fade times must be positive.
        // Anything else keeps the current field value, so a blank or corrupt setting falls back to
        // the existing default.
        if (double.TryParse(await store.GetAsync(MicDuckPercentSetting), out var percent) && percent >= 0 && percent <= 90)
            _micDuckPercent = percent;
        if (int.TryParse(await store.GetAsync(MicDuckFadeDownSetting), out var fadeDown) && fadeDown > 0)
            _micDuckFadeDownMs = fadeDown;
        if (int.TryParse(await store.GetAsync(MicDuckFadeUpSetting), out var fadeUp) && fadeUp > 0)
            _micDuckFadeUpMs = fadeUp;
    }

    /// <summary>Ligar/desligar o microfone.
    /// Abaixa a música pelo volume configurado (nunca silêncio total).
    /// Só desce quando o microfone abriu, há música tocando e ela ainda não está atenuada.</summary>
    [RelayCommand]
    private void ToggleMic()
    {
        // Turning the mic off stops capture first. It then releases the duck only if this command
        // requested it, so a duck started elsewhere is left alone.
        if (IsMicOn)
        {
            _liveMic.Stop();
            IsMicOn = false;
            if (_micDuckOwnsDuck)
            {
                _micDuckOwnsDuck = false;
                _audioEngine.ReleaseDuck();
            }
        }
        else
        {
            _liveMic.Start();
            // IsMicOn follows the device's real state rather than being set to true, so a mic that
            // fails to open leaves the toggle off and no duck is requested.
            IsMicOn = _liveMic.IsActive;
            // Abaixa o som agora e devolve o nível quando o locutor desligar o microfone.
            if (IsMicOn && _micDuckPercent > 0 && _audioEngine.IsPlaying && !_audioEngine.IsDucked)
            {
                // Abaixa para o volume definido nas configurações.
                _audioEngine.RequestDuck((float)(_micDuckPercent / 100), _micDuckFadeDownMs, _micDuckFadeUpMs);
                // The ownership flag is set only when this command requested the duck. With a
                // percent of 30, RequestDuck receives 0.3f. A percent of 0 skips ducking entirely,
                // and so does music that is already ducked.
                _micDuckOwnsDuck = true;
            }
        }
    }

    // === Normalização de volume (sonoridade consistente, estilo Optimod/Jetaudio) ===
    private LoudnessService Loudness => _serviceProvider.GetRequiredService<LoudnessService>();

    /// <summary>Rótulo do controle de normalização na barra superior.</summary>
    public string NormalizeLevelLabel => $"{NormalizeTargetLufs:0} LUFS";

    /// <summary>Define o nível de loudness alvo (entre -30 e -8 LUFS).</summary>
    [RelayCommand]
    private void SetNormalizeLevel(string lufs)
    {
        // The parse uses the invariant culture, so "." is the decimal separator whatever the UI
        // language. "-14" gives -14, "-40" is clamped to -30, and text that does not parse changes
        // nothing.
        if (double.TryParse(lufs, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
            NormalizeTargetLufs = Math.Clamp(value, -30.0, -8.0);
    }

    /// <summary>Medição dos LUFS integrados (usados pela normalização), em segundo
    /// plano: enfileira as músicas que ainda não foram medidas, sem travar a tela do player.</summary>
    [RelayCommand]
    private async Task AnalyzeLibraryNow()
    {
        var all = await _trackRepository.GetAllAsync();
        // Only tracks with no IntegratedLufs value are queued, so tracks that were already
        // measured are not analyzed again.
        var pending = all.Where(t => t.IntegratedLufs == null).ToList();
        Loudness.QueueAnalysis(pending);
        ImportStatusText = pending.Count == 0
            ? "Todas as músicas da biblioteca já têm o volume medido."
            : $"Medindo o volume de {pending.Count} música(s) em segundo plano...";
        // Um aviso discreto: some sozinho depois de um tempo (a medição de verdade
        // continua na fila, pelo Loudness — o texto só cai).
        _ = Task.Delay(6000).ContinueWith(_ => Application.Current.Dispatcher.BeginInvoke(
            () => ImportStatusText = null));
    }

    private async Task LoadNormalizeAsync(ISettingsStore store)
    {
        var enabled = await store.GetAsync(NormalizeEnabledSetting);
        // Only an explicit "0" disables normalization. A missing setting (null) counts as enabled.
        NormalizeEnabled = enabled != "0";
        if (double.TryParse(await store.GetAsync(NormalizeTargetSetting),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var lufs))
            NormalizeTargetLufs = Math.Clamp(lufs, -30.0, -8.0);
        // Loudness is configured after both values are read, so it receives the clamped target
        // together with the enabled flag.
        Loudness.Configure(NormalizeEnabled, NormalizeTargetLufs);
    }

    /// <summary>
    /// The counter is incremented unchecked, so at its maximum it wraps around instead of throwing
    /// in a checked context.
    /// </summary>
    [RelayCommand]
    private void RefreshExplorer()
    {
        // Atualiza a listagem do Explorador (pasta ativa, filtro aplicados).
        ExplorerRefreshTick = unchecked(ExplorerRefreshTick + 1);
    }

    // ===== Funções de lista e locução rápida =====

    [RelayCommand]
    private Task AddLoadEvents() =>
        AddFileCommandAsync(ListCommandKind.LoadEvents, "Arquivo de eventos (.evt)", "Eventos (*.evt)|*.evt");

    /// <summary>
    /// Shows the number of marked items and the sum of their Duration values, or a hint when
    /// nothing is marked.
    /// </summary>
    [RelayCommand]
    private void ShowSelectionDuration()
    {
        var selected = Selection;
        if (selected.Count == 0)
        {
            MessageBox.Show(Owner, "Marque uma ou mais faixas na lista.", "Duração da seleção");
            return;
        }
        // Durations are summed starting from TimeSpan.Zero, so items of 3:00 and 4:30 give a total
        // of 7:30.
        var total = selected.Aggregate(TimeSpan.Zero, (sum, i) => sum + i.Duration);
        MessageBox.Show(Owner, $"{selected.Count} item(ns) marcado(s)\nDuração total: {FormatTime(total)}",
            "Duração da seleção", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Durations are refreshed one item at a time, and the playlist is reloaded once at the end
    /// instead of after each item.
    /// </summary>
    [RelayCommand]
    private async Task UpdateSelectedDuration()
    {
        foreach (var item in Selection)
            await RefreshDurationAsync(item);
        await ReloadPlaylistAsync();
    }

    [RelayCommand]
    private async Task UpdateAllDurations()
    {
        // A snapshot copy of PlaylistItems is taken, so the loop does not iterate the live
        // collection while awaiting repository updates.
        foreach (var item in PlaylistItems.ToList())
            await RefreshDurationAsync(item);
        await ReloadPlaylistAsync();
    }

    /// <summary>
    /// Reads the file's real length with NAudio and stores it in milliseconds on the track. Items
    /// with no track, or whose file is missing, are skipped silently.
    /// </summary>
    private async Task RefreshDurationAsync(PlaylistItemViewModel item)
    {
        var track = item.Model.Track;
        if (track is null || !File.Exists(track.FilePath)) return;
        try
        {
            using var reader = new AudioFileReader(track.FilePath);
            // TotalTime is truncated to whole milliseconds, so 183.4567 seconds is stored as
            // 183456.
            await _trackRepository.UpdateDurationAsync(track.Id, (int)reader.TotalTime.TotalMilliseconds);
        }
        catch (Exception ex)
        {
            // A read failure is reported and the caller's loop continues with the next item. When
            // several files fail, only the last message remains visible.
            LastErrorMessage = $"Não foi possível ler a duração de {Path.GetFileName(track.FilePath)}: {ex.Message}";
        }
    }

    /// <summary>
    /// Renames the first marked track's file on disk and then updates its stored path. The checks
    /// run in order: a track is selected, it is not on air, the name changed, the characters are
    /// valid and the target is free.
    /// </summary>
    [RelayCommand]
    private async Task RenameSelectedFile()
    {
        var track = Selection.FirstOrDefault()?.Model.Track;
        if (track is null)
        {
            MessageBox.Show(Owner, "Marque uma faixa na lista.", "Renomear");
            return;
        }
        // The on-air item is compared by TrackId, so the rename is also refused when the same
        // track appears elsewhere in the list.
        var onAirId = PlaylistItems.FirstOrDefault(p => p.IsOnAir)?.Model.TrackId;
        if (onAirId == track.Id)
        {
            MessageBox.Show(Owner, "Não dá para renomear o arquivo que está no ar.", "Renomear");
            return;
        }
        var oldName = Path.GetFileNameWithoutExtension(track.FilePath);
        var newName = InputDialog.Ask(Owner, "Renomear arquivo",
            "Novo nome do arquivo (sem a extensão). O arquivo é renomeado no disco.", oldName)?.Trim();
        // A cancelled dialog, a blank name or an unchanged name ends the command without a
        // message.
        if (string.IsNullOrEmpty(newName) || newName == oldName) return;
        if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show(Owner, "O nome tem caracteres que o Windows não aceita.", "Renomear");
            return;
        }
        // The new file keeps the original folder and extension, so "Song.mp3" renamed to "Hit"
        // becomes "Hit.mp3" in the same directory.
        var target = Path.Combine(Path.GetDirectoryName(track.FilePath)!, newName + Path.GetExtension(track.FilePath));
        if (File.Exists(target))
        {
            MessageBox.Show(Owner, "Já existe um arquivo com esse nome.", "Renomear");
            return;
        }
        try
        {
            // The file is moved before the repository path is updated, and only IO and access
            // errors are caught and reported.
            File.Move(track.FilePath, target);
            await _trackRepository.UpdateFilePathAsync(track.Id, target);
            await ReloadPlaylistAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LastErrorMessage = "Não foi possível renomear: " + ex.Message;
        }
    }

    [RelayCommand]
    private void OpenFolderSearch()
    {
        // The search window receives two callbacks: one inserts the chosen paths into the playlist
        // (null is passed as the second argument), and one starts a preview of a file.
        new FolderSearchWindow(ExplorerRoot,
            async paths => await InsertDroppedPathsAsync(paths, null),
            (path, title) => StartPreview(path, title))
        {
            Owner = Application.Current.MainWindow
        }.Show();
    }

    /// <summary>Aumenta a fonte da lista.</summary>
    [RelayCommand]
    private void IncreaseListFont() => ListFontSize = Math.Min(28, ListFontSize + 1);

    /// <summary>
    /// The list font size stays within 9..28 points. Each press changes it by one point.
    /// </summary>
    [RelayCommand]
    private void DecreaseListFont() => ListFontSize = Math.Max(9, ListFontSize - 1);

    [RelayCommand]
    private void SetListMode(ListMode mode) => SelectedListMode = mode;

    /// <summary>
    /// The slot number comes in as text from the command parameter. Anything non-numeric, or
    /// outside 1..JingleCount, is ignored without a message.
    /// </summary>
    [RelayCommand]
    private async Task TriggerJingle(string number)
    {
        if (!int.TryParse(number, out var n) || n < 1 || n > JingleCount) return;
        // Carts are looked up by SlotNumber rather than by their position in the collection.
        var cart = Jingles.FirstOrDefault(c => c.Model.SlotNumber == n);
        if (cart is null || cart.IsEmpty)
        {
            LastErrorMessage = $"A vinheta {n} desta página está vazia. Arraste um arquivo para o botão ou use o botão direito.";
            return;
        }
        await PlayCartSafelyAsync(cart.Model);
    }

    // ===== Mídia Scheduler — grade do dia gerada por outro aplicativo =====

    private MidiaSchedulerBridge? MidiaBridge => _serviceProvider.GetService<MidiaSchedulerBridge>();

    /// <summary>
    /// If the bridge is not registered, the option is left untouched. The flag stays raised only
    /// while the loaded value is assigned to UseMidiaScheduler, and finally clears it even if the
    /// read throws.
    /// </summary>
    private async Task LoadMidiaSchedulerOptionAsync()
    {
        var bridge = MidiaBridge;
        if (bridge is null) return;
        _loadingMidiaScheduler = true;
        try
        {
            UseMidiaScheduler = await bridge.IsEnabledAsync();
        }
        finally
        {
            _loadingMidiaScheduler = false;
        }
    }

    /// <summary>
    /// Handles a change of the UseMidiaScheduler checkbox. Turning it on needs permission and a
    /// confirmation, and a refusal puts the checkbox back to off with the loading flag raised.
    /// </summary>
    private async Task ApplyUseMidiaSchedulerAsync(bool value)
    {
        var bridge = MidiaBridge;
        if (bridge is null) return;
        if (value && !Allowed("programacao", "O Mídia Scheduler"))
        {
            _loadingMidiaScheduler = true;
            UseMidiaScheduler = false;
            _loadingMidiaScheduler = false;
            return;
        }
        var folder = await bridge.GetExchangeFolderAsync();
        if (value)
        {
            // The exchange folder is checked for a grid dated today, and the confirmation text
            // changes depending on whether that grid is already there.
            var dates = new MsExchangeStore().ListGradeDates(folder);
            var hasToday = dates.Contains(DateOnly.FromDateTime(DateTime.Today));
            var message = "Com esta opção marcada, em AUTO a lista do ar passa a ser abastecida pela grade do Mídia Scheduler " +
                          "(músicas, comerciais, programas e eventos com horário). A programação própria do Studio fica parada " +
                          "enquanto houver grade.\n\nPasta de troca: " + folder + "\n" +
                          (hasToday
                              ? "A grade de hoje já está na pasta."
                              : "Ainda não há grade de hoje na pasta: até ela chegar, toca a pasta de emergência do piloto automático (ou a programação própria, se não houver).") +
                          "\n\nLigar agora?";
            if (MessageBox.Show(message, "Mídia Scheduler", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                _loadingMidiaScheduler = true;
                UseMidiaScheduler = false;
                _loadingMidiaScheduler = false;
                return;
            }
        }
        // The setting is persisted only after every check has passed. Turning the option off skips
        // the confirmation and goes straight here.
        await bridge.SetEnabledAsync(value);
        LastErrorMessage = value
            ? "Mídia Scheduler ligado: a lista vai ser abastecida pela grade dele em alguns segundos."
            : "Mídia Scheduler desligado: o Studio volta para a programação própria.";
    }

    /// <summary>Escolhe a pasta de troca do Mídia Scheduler (a mesma escolhida nele).</summary>
    [RelayCommand]
    private async Task ChooseMidiaSchedulerFolder()
    {
        var bridge = MidiaBridge;
        if (bridge is null || !Allowed("programacao", "O Mídia Scheduler")) return;
        var current = await bridge.GetExchangeFolderAsync();
        var dialog = new OpenFolderDialog
        {
            Title = "Pasta de troca do Mídia Scheduler (a mesma escolhida nele, ex.: \\\\PC-DO-AR\\MidiaTroca)"
        };
        // The dialog opens at the stored folder only when that folder exists. Otherwise it keeps
        // its default start location.
        if (Directory.Exists(current))
            dialog.InitialDirectory = current;
        if (dialog.ShowDialog() != true) return;
        await bridge.SetExchangeFolderAsync(dialog.FolderName);
        LastErrorMessage = "Pasta de troca do Mídia Scheduler: " + dialog.FolderName;
    }

    /// <summary>Abre o Mídia Scheduler. Primeiro olha ao lado do Studio; se não estiver lá, usa o caminho
    /// guardado da última vez. Se ainda assim não achar, pede para escolher o .exe e guarda o caminho.</summary>
    [RelayCommand]
    private async Task OpenMidiaScheduler()
    {
        // The executable is searched for next to the Studio first, then at the stored path, and
        // finally the user is asked to pick it. A path picked by the user is saved for the next
        // launch.
        if (!Allowed("programacao", "O Mídia Scheduler")) return;
        var store = _serviceProvider.GetService<ISettingsStore>();
        var path = Path.Combine(AppContext.BaseDirectory, "MidiaScheduler.exe");
        if (!File.Exists(path) && store != null)
            path = await store.GetAsync("midia_scheduler.exe_path") ?? string.Empty;
        if (!File.Exists(path))
        {
            if (MessageBox.Show("O Mídia Scheduler não foi encontrado na pasta do Mídia Rádio Studio.\n\n" +
                                "Se ele está instalado em outra pasta deste computador, clique em OK e escolha o MidiaScheduler.exe.\n" +
                                "Se ele roda em outro computador da rede, abra-o por lá: a grade chega pela pasta de troca.",
                    "Mídia Scheduler", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
                return;
            var dialog = new OpenFileDialog
            {
                Title = "Onde está o Mídia Scheduler?",
                Filter = "Mídia Scheduler|MidiaScheduler.exe|Programas (*.exe)|*.exe",
                FileName = "MidiaScheduler.exe"
            };
            if (dialog.ShowDialog() != true) return;
            path = dialog.FileName;
            if (store != null)
                await store.SetAsync("midia_scheduler.exe_path", path);
        }
        try
        {
            // UseShellExecute lets the shell start the .exe, and the working directory is set to
            // its own folder.
            Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(path) ?? string.Empty
            });
        }
        catch (Exception ex)
        {
            LastErrorMessage = "Não foi possível abrir o Mídia Scheduler: " + ex.Message;
        }
    }

    /// <summary>Locução da temperatura e da umidade, pelos arquivos de locução que o agendador resolve.</summary>
    [RelayCommand]
    private Task SpeakTemperature() => SpeakAnnouncementAsync(
        announcer => announcer.ResolveTemperatureTrackAsync(), "temperatura");

    [RelayCommand]
    private Task SpeakHumidity() => SpeakAnnouncementAsync(
        announcer => announcer.ResolveHumidityTrackAsync(), "umidade");

    /// <summary>
    /// Shared by the temperature and humidity commands. The resolve delegate picks which
    /// announcement track to fetch, and "what" names it in messages.
    /// </summary>
    private async Task SpeakAnnouncementAsync(Func<SchedulerEngine, Task<Track?>> resolve, string what)
    {
        // This guard ignores a second press while an announcement is still being resolved or
        // playing, so two voices never overlap.
        if (_speakingTime) return;
        _speakingTime = true;
        var ducked = false;
        try
        {
            var announcer = _serviceProvider.GetRequiredService<SchedulerEngine>();
            var track = await resolve(announcer);
            if (track is null)
            {
                LastErrorMessage = $"Não achei a locução da {what} " +
                                   "(confira a cidade e a pasta das locuções em Configurações).";
                return;
            }

            // Music is ducked only if it is playing and not already ducked. The local "ducked"
            // flag makes finally release only a duck that this method requested.
            if (_audioEngine.IsPlaying && !_audioEngine.IsDucked)
            {
                _audioEngine.RequestDuck(DuckVolume);
                ducked = true;
            }
            // Playback is awaited, so the duck is released only after the voice file finishes, or
            // after it throws.
            await PlayVoiceAndWaitAsync(track.FilePath, -1);
        }
        catch (Exception ex)
        {
            LastErrorMessage = $"Locução da {what}: {ex.Message}";
        }
        finally
        {
            if (ducked) _audioEngine.ReleaseDuck();
            _speakingTime = false;
        }
    }

    // ===== Programações / alarme (atalhos de programas) =====

    private ISettingsStore? Store => _serviceProvider.GetService<ISettingsStore>();

    /// <summary>Ao abrir, começa a tocar sozinho quando a opção está ligada e há itens na lista.</summary>
    private async Task StartupAutoPlayAsync()
    {
        try
        {
            var store = Store;
            // Autoplay starts only when the setting is exactly "1" and the playlist has at least
            // one item. Failures are logged instead of being shown to the user.
            if (store != null && await store.GetAsync("startup.autoplay") == "1" && PlaylistItems.Count > 0)
                await Play();
        }
        catch (Exception ex) { Log.Warning(ex, "Auto-reprodução ao abrir não conseguiu começar"); }
    }

    /// <summary>Só confirma a saída quando a opção estiver ligada.</summary>
    public async Task<bool> ConfirmExitIfAskedAsync()
    {
        var store = Store;
        // Returns true (exit allowed) when there is no store or the setting is not "1". Otherwise
        // the user's Yes or No answer decides.
        if (store is null || await store.GetAsync("startup.confirm_exit") != "1") return true;
        return MessageBox.Show(Application.Current.MainWindow,
                "Você realmente deseja sair do Mídia Rádio Studio?", "Sair",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    /// <summary>Lê os atalhos salvos (nunca lança erro: lista vazia se não houver ou estiver bagunçado).</summary>
    public async Task<List<ExternalProgram>> LoadProgramsAsync()
    {
        try
        {
            // With no store, json is null, and a null or blank value yields an empty list.
            var json = Store is { } s ? await s.GetAsync(ProgramsSetting) : null;
            return string.IsNullOrWhiteSpace(json)
                ? new()
                : JsonSerializer.Deserialize<List<ExternalProgram>>(json) ?? new();
        }
        catch (JsonException) { return new(); }
    }

    public async Task SaveProgramsAsync(IEnumerable<ExternalProgram> programs)
    {
        // The programs are copied into a list before serializing, so the JSON is always an array
        // whatever the caller passes in.
        if (Store is { } s) await s.SetAsync(ProgramsSetting, JsonSerializer.Serialize(programs.ToList()));
    }

    /// <summary>Abre um atalho, expandindo as macros do comando e dos parâmetros. Erro só vira aviso, nunca derruba o estúdio.</summary>
    public void RunExternalProgram(ExternalProgram program)
    {
        try
        {
            // The macro's current file is the track marked IsNext, not the one on air. It is null
            // when no item is marked.
            var current = PlaylistItems.FirstOrDefault(i => i.IsNext)?.Model.Track?.FilePath;
            var logsDir = AppPaths.LogsDirectory;
            // The log file name uses a two-digit year, month and day, followed by .log, inside
            // AppPaths.LogsDirectory.
            var logFile = Path.Combine(logsDir, $"{DateTime.Now:yy-MM-dd}.log");
            var command = ProgramMacros.Expand(program.Command, current, logsDir, logFile);
            var args = ProgramMacros.Expand(program.Parameters, current, logsDir, logFile);
            Process.Start(new ProcessStartInfo(command, args) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LastErrorMessage = $"Não foi possível abrir '{program.Name}': {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task EditPrograms()
    {
        // The dialog edits the saved shortcuts. They are written back only when it closes with
        // true, so cancelling discards the edits.
        var dialog = new ProgramsWindow(await LoadProgramsAsync()) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() == true)
            await SaveProgramsAsync(dialog.Result);
    }

    // ===== Carimbos do estúdio =====
    private RadioAutomation.Scheduler.SweeperService Sweepers =>
        _serviceProvider.GetRequiredService<RadioAutomation.Scheduler.SweeperService>();

    private async Task LoadSweepersAsync()
    {
        try
        {
            SweepersEnabled = await Sweepers.IsEnabledAsync();
            // The handler marshals each sweeper message onto the UI thread through the dispatcher
            // before it sets LastErrorMessage.
            Sweepers.Message += (_, text) => Application.Current.Dispatcher.BeginInvoke(
                () => LastErrorMessage = text);
        }
        catch (Exception ex)
        {
            // The loaded flag is set in finally, so it becomes true even when reading the state
            // fails.
            Log.Warning(ex, "Não foi possível ler o estado dos carimbos");
        }
        finally { _sweepersLoaded = true; }
    }

    [RelayCommand]
    private async Task EditSweepers()
    {
        var window = new RadioAutomation.UI.Views.SweepersWindow(Sweepers)
        {
            Owner = Application.Current.MainWindow
        };
        // The window's data is loaded before it is shown modally.
        await window.LoadAsync();
        window.ShowDialog();
    }
    /// <summary>
    /// Derived from IsAnalogVu, so the two properties are always opposite.
    /// </summary>
    public bool IsDigitalVu => !IsAnalogVu;

    /// <summary>Troca o estilo dos medidores entre analógico e digital.</summary>
    [RelayCommand]
    private void SetVuStyle(string style) =>
        IsAnalogVu = !string.Equals(style, "digital", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any stored value other than "digital", in any letter case, selects analog, including a
    /// missing setting.
    /// </summary>
    private async Task LoadVuStyleAsync(ISettingsStore store)
    {
        var value = await store.GetAsync(VuStyleSetting);
        IsAnalogVu = !string.Equals(value, "digital", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A fade of zero or less shows as "fade seco". Other values show up to one decimal place, so
    /// 2.5 shows as "fade 2.5s".
    /// </summary>
    public string NextFadeLabel => NextFadeSeconds <= 0 ? "fade seco" : $"fade {NextFadeSeconds:0.#}s";

    /// <summary>Define a fusão entre uma música e a que vai entrar atrás dela (0 a 10 segundos; 0 corta seco), grava a escolha e reaplica a mixagem.</summary>
    [RelayCommand]
    private async Task SetNextFade(string seconds)
    {
        // Input is parsed with the invariant culture and clamped to 0..10 seconds. "2.5" is stored
        // as "2500" milliseconds, and then the mixing is applied again.
        if (!double.TryParse(seconds, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value)) return;
        NextFadeSeconds = Math.Clamp(value, 0, 10);
        if (_serviceProvider.GetService(typeof(ISettingsStore)) is ISettingsStore store)
        {
            await store.SetAsync("mix.next_fade_ms", ((int)Math.Round(NextFadeSeconds * 1000)).ToString());
            SettingsViewModel.ApplyMixing(store, _audioEngine);
        }
    }

    private async Task LoadNextFadeAsync(ISettingsStore store)
    {
        // A stored 400 ms leaves NextFadeSeconds unchanged. Other integers are converted to
        // seconds and clamped, so 1500 becomes 1.5 and 20000 becomes 10. Mixing is applied in
        // either case.
        if (int.TryParse(await store.GetAsync("mix.next_fade_ms"), out var ms) && ms != 400)
            NextFadeSeconds = Math.Clamp(ms / 1000.0, 0, 10);
        SettingsViewModel.ApplyMixing(store, _audioEngine);
    }

    /// <summary>
    /// Loads the fade and the weather city, then starts the ten-minute refresh timer and fetches
    /// the weather once right away.
    /// </summary>
    private async Task StartWeatherAsync()
    {
        if (_serviceProvider.GetService(typeof(ISettingsStore)) is ISettingsStore store)
        {
            await LoadNextFadeAsync(store);
            var city = await store.GetAsync("temperatura.cidade");
            if (!string.IsNullOrWhiteSpace(city))
            {
                WeatherCity = city;
                WeatherCityQuery = city;
            }
        }
        // The timer is created only once. The Tick handler is removed before it is added, so
        // calling this method again never attaches it twice.
        _weatherTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        _weatherTimer.Tick -= OnWeatherTick;
        _weatherTimer.Tick += OnWeatherTick;
        _weatherTimer.Start();
        await RefreshWeatherAsync();
    }

    /// <summary>
    /// This is an async void event handler. It is safe from unhandled exceptions only because
    /// RefreshWeatherAsync catches everything itself.
    /// </summary>
    private async void OnWeatherTick(object? sender, EventArgs e) => await RefreshWeatherAsync();

    private async Task RefreshWeatherAsync()
    {
        try
        {
            // Temperature and humidity are fetched one after the other. A temperature of 25 with
            // humidity 60 shows "25°C · 60%". A missing humidity shows "25°C", and a missing
            // temperature or any error shows "--°".
            var service = _serviceProvider.GetRequiredService<ITemperatureService>();
            var temp = await service.GetCurrentTemperatureAsync();
            var hum = await service.GetCurrentHumidityAsync();
            WeatherText = temp is null ? "--°" : hum is null ? $"{temp}°C" : $"{temp}°C · {hum}%";
        }
        catch { WeatherText = "--°"; }
    }
}
