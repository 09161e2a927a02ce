/*
 * Runs the dashboard's transport buttons, playlist editing and cart grid. Transport commands first
 * check IsTransportLocked and then call the audio engine. Command items with no Track are expanded
 * through Commands before they are skipped to or played. Playlist edits write to
 * _playlistRepository, update PlaylistItems to match, and then give the engine a new queue built
 * from the view models' models, so playback order follows the on-screen order. Cart edits change
 * the slot's model, upsert it through _cartRepository, and reload the current bank, which replaces
 * Carts and rebuilds the jingles. Scheduler and update events are queued onto the UI dispatcher
 * before they touch bound properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.UI.Views;

namespace RadioAutomation.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    public static IReadOnlyList<string> CartColors => CartPalette;

    [RelayCommand]
    private async Task Play()
    {
        if (IsTransportLocked) return;
        // PrepareAsync is awaited in full before PlayAsync, so playback only starts once
        // preparation has finished.
        await Commands.PrepareAsync();
        await _audioEngine.PlayAsync();
    }

    [RelayCommand]
    private Task Pause()
    {
        // When the transport is locked, a completed task is returned so the command still finishes
        // normally without touching the engine.
        if (!IsTransportLocked) return _audioEngine.PauseAsync();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task Stop()
    {
        if (!IsTransportLocked) return _audioEngine.StopAsync();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task Next()
    {
        if (IsTransportLocked) return;
        // Próximo item de comando ainda não expandido: expande antes de pular,
        // para que o próximo a tocar já tenha o áudio real.
        var currentIdx = PlaylistItems.ToList().FindIndex(p => p.IsOnAir);
        // FindIndex returns -1 when nothing is on air, so Skip(0) searches from the top. If item 2
        // is on air, the search starts at index 3 and takes the first Pending item after it.
        var next = PlaylistItems.Skip(currentIdx + 1).FirstOrDefault(p => p.Status == PlaylistItemStatus.Pending);
        // Only command items that have no Track yet are expanded. Items that are already expanded,
        // and ordinary tracks, go straight to NextAsync.
        if (next != null && next.IsCommand && next.Model.Track == null)
            await Commands.ExpandItemNowAsync(next.Id);
        await _audioEngine.NextAsync();
    }

    [RelayCommand]
    private async Task OpenProgramming()
    {
        // If Allowed refuses the "programacao" permission, the window is never created.
        if (!Allowed("programacao", "A Grade de programação")) return;
        var window = _serviceProvider.GetRequiredService<ProgrammingWindow>();
        window.Owner = Application.Current.MainWindow;
        // ShowDialog blocks until the window closes. The playlist is reloaded only when the
        // programming view model reports that it filled the playlist.
        window.ShowDialog();
        if (window.ViewModel.PlaylistFilled)
            await ReloadPlaylistAsync();
    }

    private void UpdateModeDisplay()
    {
        // Any mode other than Auto is shown as live, with the operator in control.
        bool isAuto = _scheduler.Mode == OperationMode.Auto;
        ModeLabel = isAuto ? "AUTO" : "AO VIVO";
        IsAutoMode = isAuto;
        AutomationStatusText = isAuto
            ? "Automação: AUTO (agendador no controle)"
            : "Automação: AO VIVO (operador no controle)";
    }

    /// <summary>Troca o modo de operação do agendador e mostra o novo modo.</summary>
    [RelayCommand]
    private async Task SetOperationMode(OperationMode mode)
    {
        await _scheduler.SetModeAsync(mode);
        // The display reads _scheduler.Mode after SetModeAsync has completed, so it shows the mode
        // the scheduler actually holds.
        UpdateModeDisplay();
    }

    private void OnSchedulerPlaylistChanged(object? sender, EventArgs e)
    {
        // BeginInvoke queues the reload on the UI thread and returns at once. The handler does not
        // wait for the reload to finish.
        Application.Current.Dispatcher.BeginInvoke(new Func<Task>(async () => await ReloadPlaylistAsync()));
    }

    private void OnUpcomingHardTimeAlert(object? sender, SchedulerAlertEventArgs e)
    {
        // TotalSeconds is formatted with no decimals, so 29.6 seconds shows as "30s".
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            SchedulerAlertMessage = $"⏰ \"{e.DefinitionName}\" em {e.TimeUntilDue.TotalSeconds:0}s"));
    }

    private void OnUpdateAvailable(object? sender, UpdateInfo e)
    {
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The release-notes page is preferred. The direct download URL is stored only when
            // PageUrl is null, and DownloadUpdate opens whichever was stored.
            _updateDownloadUrl = e.PageUrl ?? e.DownloadUrl;
            UpdateAvailableMessage = e.Mandatory
                ? "⬇ Atualização obrigatória (v" + e.Version + ") — ver novidades e baixar"
                : "⬇ Nova versão " + e.Version + " — ver novidades e baixar";
        }));
    }

    [RelayCommand]
    private void DownloadUpdate()
    {
        if (string.IsNullOrEmpty(_updateDownloadUrl)) return;
        // UseShellExecute hands the URL to the operating system, which opens it in the default
        // handler.
        Process.Start(new ProcessStartInfo(_updateDownloadUrl) { UseShellExecute = true });
    }

    [RelayCommand]
    private void Fade() { if (!IsTransportLocked) _audioEngine.RequestFadeOut(_generalFadeMs); }

    /// <summary>
    /// Returns an empty label when no duck hotkey is set, so the view shows nothing.
    /// </summary>
    public string DuckHotkeyLabel => string.IsNullOrEmpty(DuckHotkey) ? string.Empty : "[" + UI.Views.KeyCaptureDialog.DisplayName(DuckHotkey) + "]";
    public string DuckToolTip => "Baixa o volume da música para falar ao vivo (clique novamente para restaurar)" +
        (string.IsNullOrEmpty(DuckHotkey) ? ".\nBotão direito: gravar uma tecla de atalho." : ".\nAtalho: " + UI.Views.KeyCaptureDialog.DisplayName(DuckHotkey) + " (botão direito para trocar).");

    public async Task LoadDuckHotkeyAsync()
    {
        // The settings store is resolved as optional. If it is not registered, DuckHotkey keeps
        // its current value.
        if (_serviceProvider.GetService(typeof(ISettingsStore)) is not ISettingsStore store) return;
        var value = await store.GetAsync(DuckHotkeySetting);
        // A blank stored value is normalised to null, meaning no hotkey.
        DuckHotkey = string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public async Task SetDuckHotkeyAsync(string? hotkey)
    {
        DuckHotkey = string.IsNullOrWhiteSpace(hotkey) ? null : hotkey;
        if (_serviceProvider.GetService(typeof(ISettingsStore)) is ISettingsStore store)
            await store.SetAsync(DuckHotkeySetting, DuckHotkey ?? string.Empty);
    }

    [RelayCommand]
    private void ToggleDuck()
    {
        if (_audioEngine.IsDucked) _audioEngine.ReleaseDuck();
        else _audioEngine.RequestDuck(DuckVolume);
        // IsDucked is read back from the engine rather than flipped locally, so the button always
        // reflects the engine's real state. The stop-after and loop toggles below work the same
        // way.
        IsDucked = _audioEngine.IsDucked;
    }

    [RelayCommand]
    private void ToggleStopAfter()
    {
        _audioEngine.ToggleStopAfterCurrent();
        IsStopAfterCurrentEnabled = _audioEngine.IsStopAfterCurrentEnabled;
    }

    [RelayCommand]
    private void ToggleLoop()
    {
        _audioEngine.ToggleLoop();
        IsLoopEnabled = _audioEngine.IsLoopEnabled;
    }

    [RelayCommand]
    private async Task AddFiles()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Arquivos de áudio|*.mp3;*.wav;*.wma;*.flac;*.ogg;*.m4a;*.aac|Todos os arquivos|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true) return;

        // Files are imported one at a time, in the order the dialog returns them. Files the import
        // service rejects come back as null and are skipped.
        foreach (var file in dialog.FileNames)
        {
            var track = await _trackImportService.ImportFileAsync(file);
            if (track != null)
                await AppendTrackToPlaylistAsync(track);
        }
    }

    [RelayCommand]
    private async Task AddFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Selecionar pasta de músicas"
        };
        if (dialog.ShowDialog() != true) return;

        // Folder import goes through the import service, and each returned track is appended
        // separately, so the demo limit is checked track by track.
        var tracks = await _trackImportService.ImportFolderAsync(dialog.FolderName);
        foreach (var track in tracks)
            await AppendTrackToPlaylistAsync(track);
    }

    public async Task AppendTrackToPlaylistAsync(Track track)
    {
        // Demo: respeita o limite de itens da playlist.
        if (DemoPlaylistFull(1)) return;

        var item = new PlaylistItem
        {
            PlaylistId = _playlist.Id,
            ItemType = PlaylistItemType.Track,
            TrackId = track.Id,
            Track = track
        };
        // The item is persisted before it is added to PlaylistItems, so the repository holds it by
        // the time the engine receives the new queue.
        await _playlistRepository.AddItemAsync(item);
        ResumeAutoFill();

        PlaylistItems.Add(new PlaylistItemViewModel(item));
        // The engine queue is rebuilt from every view model rather than appended to, which keeps
        // it identical to the list shown on screen.
        _audioEngine.SetQueue(PlaylistItems.Select(vm => vm.Model).ToList());
    }

    [RelayCommand]
    private async Task RemoveSelected()
    {
        if (SelectedPlaylistItem == null) return;
        await _playlistRepository.DeleteItemAsync(SelectedPlaylistItem.Id);
        PlaylistItems.Remove(SelectedPlaylistItem);
        _audioEngine.SetQueue(PlaylistItems.Select(vm => vm.Model).ToList());
    }

    // Remove o item selecionado direto do banco, sem confirmação. Usado pela tecla DEL.
    [RelayCommand]
    private async Task DeleteOne()
    {
        // The first item of a multi-selection takes priority over the single selection.
        var item = SelectedPlaylistItems.FirstOrDefault() ?? SelectedPlaylistItem;
        if (item == null) return;
        await _playlistRepository.DeleteItemAsync(item.Id);
        PlaylistItems.Remove(item);
        _audioEngine.SetQueue(PlaylistItems.Select(vm => vm.Model).ToList());
        // Start times are recalculated because every item after the removed one now starts
        // earlier. Auto-fill is suspended if the list becomes empty.
        RecalculateStartTimes();
        SuspendAutoFillIfEmpty();
    }

    [RelayCommand]
    private async Task DuplicateSelected()
    {
        // Items without a Track, such as unexpanded commands, cannot be duplicated. The copy is
        // appended at the end and points to the same Track.
        if (SelectedPlaylistItem?.Model.Track == null) return;
        await AppendTrackToPlaylistAsync(SelectedPlaylistItem.Model.Track);
    }

    /// <summary>
    /// Importa os áudios arrastados (arquivos e/ou pastas) e os adiciona à playlist.
    /// <paramref name="insertIndex"/> = índice onde inserir; null = acrescentar ao final.
    /// O progresso aparece no rodapé.
    /// </summary>
    public async Task InsertDroppedPathsAsync(IEnumerable<string> paths, int? insertIndex)
    {
        var files = new List<string>();
        foreach (var p in paths)
        {
            if (Directory.Exists(p))
            {
                try
                {
                    // Folders are walked recursively and filtered by lowercase extension. The
                    // files are sorted by full path, ignoring case, so the order of a dropped
                    // folder is predictable.
                    files.AddRange(Directory.EnumerateFiles(p, "*.*", SearchOption.AllDirectories)
                        .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                        .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase));
                }
                catch (Exception ex) { LastErrorMessage = $"Não foi possível ler a pasta '{p}': {ex.Message}"; }
            }
            else if (AudioExtensions.Contains(Path.GetExtension(p).ToLowerInvariant()))
            {
                files.Add(p);
            }
        }
        if (files.Count == 0)
        {
            LastErrorMessage = "Nenhum arquivo de áudio (mp3, wav, wma, flac, ogg, m4a, aac) no que foi arrastado.";
            return;
        }

        // Demo: a playlist aceita até 10 itens — nada além do limite.
        if (IsDemo && PlaylistItems.Count + files.Count > 10)
        {
            // Example: 7 items already in the list and 5 dropped files give room = 3, so only 3
            // files are kept. Math.Max keeps room at 0 if the list already holds more than 10.
            int room = Math.Max(0, 10 - PlaylistItems.Count);
            files = files.Take(room).ToList();
            // Asking about 11 items makes DemoPlaylistFull report the limit, even when some files
            // still fit.
            DemoPlaylistFull(11);
            if (files.Count == 0) return;
        }

        var added = new List<PlaylistItemViewModel>();
        try
        {
            for (int i = 0; i < files.Count; i++)
            {
                // The progress text counts files, for example "Adicionando 2 de 5…". A single file
                // shows no count.
                ImportStatusText = files.Count > 1 ? $"Adicionando {i + 1} de {files.Count}…" : "Adicionando…";
                var track = await _trackImportService.ImportFileAsync(files[i]);
                // A failed import is skipped and is not added to the list, so the positioning
                // below only moves items that were actually created.
                if (track == null) continue;
                var item = new PlaylistItem { PlaylistId = _playlist.Id, ItemType = PlaylistItemType.Track, TrackId = track.Id, Track = track };
                // Each item is first appended at the end, in drop order. Positioning happens
                // afterwards, in a separate reorder step.
                await _playlistRepository.AddItemAsync(item);   // sempre no fim, na ordem certa
                ResumeAutoFill();
                var vm = new PlaylistItemViewModel(item);
                PlaylistItems.Add(vm);
                added.Add(vm);
            }

            // Posiciona o lote no ponto onde o operador largou.
            if (insertIndex is int at && at >= 0 && at < PlaylistItems.Count - added.Count)
            {
                for (int k = 0; k < added.Count; k++)
                    PlaylistItems.Move(PlaylistItems.IndexOf(added[k]), at + k);
                // The full new order of ids is persisted, so the repository matches the moves just
                // made.
                await _playlistRepository.ReorderAsync(_playlist.Id, PlaylistItems.Select(vm => vm.Id).ToList());
            }
        }
        finally
        {
            // The finally block clears the progress text and syncs the engine queue even if an
            // import throws, so the items already added are still queued.
            ImportStatusText = null;
            _audioEngine.SetQueue(PlaylistItems.Select(vm => vm.Model).ToList());
        }
    }

    [RelayCommand]
    private async Task PlaySelectedNow()
    {
        var selected = SelectedPlaylistItem;
        if (selected == null) return;
        // Item de comando: expande para o áudio real antes de tocar.
        var targetId = selected.Id;
        if (selected.IsCommand && selected.Model.Track == null)
        {
            // A null result means the expansion failed, and nothing is played.
            var realId = await Commands.ExpandItemNowAsync(selected.Id);
            if (realId == null) return;
            targetId = realId.Value;
            // The playlist is reloaded so that the expanded item, with its new id, is in
            // PlaylistItems before the queue is sent to the engine.
            await ReloadPlaylistAsync();
        }
        _audioEngine.SetQueue(PlaylistItems.Select(vm => vm.Model).ToList());
        await _audioEngine.PlayItemNowAsync(targetId);
        // IsPlaying is copied from the engine after the call, rather than assumed to be true.
        IsPlaying = _audioEngine.IsPlaying;
    }

    [RelayCommand]
    private async Task PlaySelectedNext()
    {
        var selected = SelectedPlaylistItem;
        if (selected == null) return;
        var currentIdx = PlaylistItems.IndexOf(PlaylistItems.FirstOrDefault(p => p.IsOnAir));
        var selectedIdx = PlaylistItems.IndexOf(selected);
        if (currentIdx < 0) currentIdx = -1;
        // Example: with item 3 on air, an item selected at 7 moves to 4, and an item selected at 1
        // moves to 3. In the second case the on-air item shifts up to 2, so the selected item
        // still lands right after it. With nothing on air, the target is 0.
        var targetIdx = selectedIdx > currentIdx ? currentIdx + 1 : currentIdx;
        await ReorderAsync(selectedIdx, Math.Max(0, targetIdx));
    }

    public async Task ReorderAsync(int oldIndex, int newIndex)
    {
        // Moves to the same place and out-of-range indexes are ignored, so no write is made to the
        // repository.
        if (oldIndex == newIndex || oldIndex < 0 || newIndex < 0) return;
        if (oldIndex >= PlaylistItems.Count || newIndex >= PlaylistItems.Count) return;
        PlaylistItems.Move(oldIndex, newIndex);
        await _playlistRepository.ReorderAsync(_playlist.Id, PlaylistItems.Select(vm => vm.Id).ToList());
        _audioEngine.SetQueue(PlaylistItems.Select(vm => vm.Model).ToList());
    }

    [RelayCommand]
    private void OpenLibrary()
    {
        var window = _serviceProvider.GetRequiredService<LibraryWindow>();
        window.Owner = Application.Current.MainWindow;
        // Faixas adicionadas na Biblioteca entram na playlist.
        if (window.DataContext is LibraryViewModel vm)
            vm.TrackAdded += async (_, track) => await AppendTrackToPlaylistAsync(track);
        window.ShowDialog();
    }

    [RelayCommand]
    private void OpenCommercial()
    {
        if (!Allowed("comerciais", "Comerciais e clientes")) return;
        var window = _serviceProvider.GetRequiredService<CommercialWindow>();
        window.Owner = Application.Current.MainWindow;
        window.ShowDialog();
    }

    [RelayCommand]
    private void OpenReports()
    {
        if (!Allowed("relatorios", "Relatórios de veiculação")) return;
        var window = _serviceProvider.GetRequiredService<ReportsWindow>();
        window.Owner = Application.Current.MainWindow;
        window.ShowDialog();
    }

    private async Task ReloadPlaylistAsync()
    {
        var items = await _playlistRepository.GetItemsAsync(_playlist.Id);
        // The list is cleared and rebuilt from the repository. The engine receives those same
        // repository items as its queue.
        PlaylistItems.Clear();
        foreach (var item in items)
            PlaylistItems.Add(new PlaylistItemViewModel(item));
        _audioEngine.SetQueue(items);
        RecalculateStartTimes();
        // The ??= operator sets the saved signature only on the first load. Later reloads keep
        // that first state as the baseline.
        _savedSignature ??= ListSignature();   // 1ª carga = estado salvo
    }

    private async Task ReloadCartsAsync(int bankId)
    {
        var saved = await _cartRepository.GetCartsByBankAsync(bankId);
        // If several saved carts share a slot number, the first one wins. The others are dropped
        // from the grid.
        var byNumber = saved.GroupBy(c => c.SlotNumber).ToDictionary(g => g.Key, g => g.First());
        var grid = new ObservableCollection<CartViewModel>();
        // Slots 1 to CartSlotsPerBank are always present. A slot with no saved cart gets an empty
        // placeholder for that bank and slot.
        for (int slot = 1; slot <= CartSlotsPerBank; slot++)
            grid.Add(byNumber.TryGetValue(slot, out var c) ? new CartViewModel(c) : CartViewModel.EmptySlot(bankId, slot));
        // Saved carts whose slot number falls outside the grid range are appended after the grid,
        // so they are still shown.
        foreach (var orphan in saved.Where(c => c.SlotNumber < 1 || c.SlotNumber > CartSlotsPerBank))
            grid.Add(new CartViewModel(orphan));
        // The whole collection is replaced rather than edited, and the jingles are rebuilt from
        // the same grid.
        Carts = grid;
        RebuildJingles(grid);
    }

    /// <summary>Recarrega a cartucheira atual — do banco selecionado (ou
    /// da busca, se houver).</summary>
    private Task ReloadCurrentBankAsync() => SelectedBank == null || !string.IsNullOrWhiteSpace(CartSearchText)
        ? RefreshCartsAsync()
        : ReloadCartsAsync(SelectedBank.Id);

    /// <summary>
    /// Atribui um arquivo de áudio a um cartucho. Se <paramref name="filePath"/> for
    /// null, abre um seletor de arquivo. Se o cartucho for vazio (sem nome
    /// definido), usa o nome da faixa e sugere uma cor da paleta pelo slot.
    /// </summary>
    public async Task AssignCartFileAsync(CartViewModel slot, string? filePath = null)
    {
        // Demo: limita a 5 vinhetas e só o primeiro banco é aceito.
        if (IsDemo && slot.IsEmpty)
        {
            // In the demo, new carts are allowed only in the first bank of CartBanks. Editing
            // carts that are already filled is not blocked.
            if (SelectedBank != null
                && CartBanks.FirstOrDefault() is CartBank first
                && SelectedBank.Id != first.Id)
            {
                AskToUnlock("No modo demonstração só o primeiro banco da cartucheira pode ser usado.");
                return;
            }
            // The count covers filled carts in the currently loaded Carts, so it reflects the grid
            // on screen.
            if (Carts.Count(c => !c.IsEmpty) >= 5)
            {
                AskToUnlock($"No modo demonstração a cartucheira aceita até {5} vinhetas.");
                return;
            }
        }

        if (filePath == null)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Escolher áudio para o cartucho",
                Filter = "Arquivos de áudio|*.mp3;*.wav;*.wma;*.flac;*.ogg;*.m4a;*.aac|Todos os arquivos|*.*"
            };
            if (dialog.ShowDialog() != true) return;
            filePath = dialog.FileName;
        }

        var track = await _trackImportService.ImportFileAsync(filePath);
        // A file that cannot be imported leaves the cart unchanged and shows its file name in the
        // error message.
        if (track == null)
        {
            LastErrorMessage = $"Não foi possível ler o áudio: {Path.GetFileName(filePath)}";
            return;
        }

        var model = slot.Model;
        model.TrackId = track.Id;
        model.Track = track;
        // A name and a colour are set only for empty or unnamed carts. A named cart keeps both
        // when its audio is replaced.
        if (slot.IsEmpty || string.IsNullOrWhiteSpace(model.Name))
        {
            model.Name = string.IsNullOrWhiteSpace(track.Title)
                ? Path.GetFileNameWithoutExtension(filePath)
                : track.Title;
            // Adding the palette length before the modulo keeps the index from going negative.
            // Slot 1 gets colour 0. Slot 0 wraps to the last colour. With 8 colours, slot 10 gets
            // colour 1.
            model.ColorHex = CartPalette[(model.SlotNumber - 1 + CartPalette.Length) % CartPalette.Length];
        }
        await _cartRepository.UpsertCartAsync(model);
        // The reload picks up the persisted state, including new ids, so the grid shows what was
        // saved.
        await ReloadCurrentBankAsync();
    }

    /// <summary>Define a cor do cartucho e persiste imediatamente.</summary>
    public async Task SetCartColorAsync(CartViewModel cart, string colorHex)
    {
        if (cart.IsEmpty) return;
        cart.Model.ColorHex = colorHex;
        await _cartRepository.UpsertCartAsync(cart.Model);
        await ReloadCurrentBankAsync();
    }

    /// <summary>Define (ou remove, se <paramref name="hotkey"/> for null) a
    /// tecla de atalho do cartucho.</summary>
    public async Task SetCartHotkeyAsync(CartViewModel cart, string? hotkey)
    {
        if (cart.IsEmpty) return;

        // Atalhos de cartucho devem ser únicos: se a tecla já está em uso por
        // outro cartucho da cartucheira atual, libera-o.
        if (hotkey != null)
        {
            // Conflicts are searched only among the carts currently loaded, and the key names are
            // compared without regard to case.
            foreach (var conflict in Carts
                .Where(c => !c.IsEmpty && c.Id != cart.Id
                            && string.Equals(c.Hotkey, hotkey, StringComparison.OrdinalIgnoreCase)))
            {
                // Each conflicting cart is cleared and persisted before the new hotkey is
                // assigned, so no two loaded carts end up sharing a key.
                conflict.Model.Hotkey = null;
                await _cartRepository.UpsertCartAsync(conflict.Model);
            }
        }

        cart.Model.Hotkey = hotkey;
        await _cartRepository.UpsertCartAsync(cart.Model);
        await ReloadCurrentBankAsync();
    }

    /// <summary>Renomeia o cartucho e persiste.</summary>
    public async Task RenameCartAsync(CartViewModel cart, string name)
    {
        if (cart.IsEmpty || string.IsNullOrWhiteSpace(name)) return;
        // The name is trimmed before saving. A blank name is rejected by the check above.
        cart.Model.Name = name.Trim();
        await _cartRepository.UpsertCartAsync(cart.Model);
        await ReloadCurrentBankAsync();
    }

    /// <summary>Define o loop, os fades e o volume com que o cartucho toca, e persiste.</summary>
    public async Task SetCartPlaybackAsync(CartViewModel cart, bool loop, int fadeInMs, int fadeOutMs, double volumeDb)
    {
        if (cart.IsEmpty) return;
        cart.Model.LoopEnabled = loop;
        cart.Model.FadeInMs = fadeInMs;
        cart.Model.FadeOutMs = fadeOutMs;
        cart.Model.VolumeDb = volumeDb;
        await _cartRepository.UpsertCartAsync(cart.Model);
        await ReloadCurrentBankAsync();
    }

    /// <summary>Para o cartucho e o apaga do banco.</summary>
    public async Task ClearCartAsync(CartViewModel cart)
    {
        if (cart.IsEmpty) return;
        // The cart is stopped before it is deleted, so no playback continues for a cart that no
        // longer exists.
        await _cartController.StopAsync(cart.Id);
        await _cartRepository.DeleteCartAsync(cart.Id);
        await ReloadCurrentBankAsync();
    }

    // Versão positiva de IsTransportLocked, para bindings no XAML.
    public bool IsTransportUnlocked => !IsTransportLocked;
}
