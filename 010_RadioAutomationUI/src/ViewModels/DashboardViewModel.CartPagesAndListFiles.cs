using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Audio;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Scheduler;

namespace RadioAutomation.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    /// <summary>Evento/agendador: ligar ou desligar o interruptor na mão. Pausar um evento agendado é
    /// desativá-lo de vez até o operador ligar de novo; os demais não mudam.</summary>
    private async void OnEventToggled(EventItemVm item)
    {
        try
        {
            var definitions = await _scheduler.GetDefinitionsAsync();
            // A definition not found means the item was removed in the meantime. The switch then
            // keeps its value and nothing is saved.
            var def = definitions.FirstOrDefault(d => d.Id == item.Id);
            if (def == null) return;
            def.Enabled = item.Enabled;
            await _scheduler.UpdateDefinitionAsync(def);
            // Occurrences are regenerated after the update, so a disabled event has no pending
            // runs.
            await _scheduler.RegenerateOccurrencesAsync();
        }
        catch (Exception ex)
        {
            LastErrorMessage = $"Não foi possível {(item.Enabled ? "ativar" : "desativar")} o evento: {ex.Message}";
            // The list is reloaded from the scheduler so the switch shows the stored state again
            // after the failure.
            await ReloadEventsAsync(); // volta o interruptor ao valor real
        }
    }

    /// <summary>"Habilitar Todos" / "Desabilitar Todos": liga ou desliga todos os eventos listados.</summary>
    [RelayCommand]
    private void SetAllEvents(string mode)
    {
        var on = mode == "on";
        // Only items that actually change are flipped, and ToList copies them first, because each
        // assignment can trigger the toggle handler.
        foreach (var item in EventItems.Where(i => i.Enabled != on).ToList())
            item.Enabled = on;
    }

    /// <summary>Abre a janela de retransmissão e, ao fechar, atualiza a barra e os eventos.</summary>
    [RelayCommand]
    private void OpenRelay()
    {
        var win = _serviceProvider.GetRequiredService<Views.RelayWindow>();
        win.Owner = Application.Current.MainWindow;
        win.ShowDialog();
        // Runs after the dialog closes, since ShowDialog blocks until then.
        UpdateRelayDisplay();
        _ = ReloadEventsAsync();
    }

    /// <summary>Encerramento manual da retransmissão.</summary>
    [RelayCommand]
    private void StopRelay()
    {
        _scheduler.StopRelay();
        UpdateRelayDisplay();
    }

    /// <summary>Enquanto retransmite, a barra mostra a emissora retransmitida e, se houver, a hora em
    /// que a playlist volta. Desligado, o texto fica vazio.</summary>
    private void UpdateRelayDisplay()
    {
        IsRelayActive = _webRadio.IsActive;
        RelayText = IsRelayActive
            ? $"🔁 RETRANSMITINDO: {_webRadio.CurrentName}"
              + (_webRadio.PlannedEnd is { } planned ? $"  ·  a playlist volta às {planned:HH:mm}" : "")
            : string.Empty;
    }

    /// <summary>Cria e mostra as pastas padrão do explorador.</summary>
    [RelayCommand]
    private void GoStandardFolders()
    {
        if (!MediaFolders.EnsureCreated())
        {
            LastErrorMessage = $"Não foi possível criar as pastas padrão em {MediaFolders.DefaultRoot}";
            return;
        }
        ExplorerRoot = MediaFolders.DefaultRoot;
    }

    [RelayCommand]
    private void ChooseExplorerRoot()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pasta raiz do explorador (onde ficam as suas músicas)",
            InitialDirectory = ExplorerRoot,
        };
        if (dlg.ShowDialog() == true)
        {
            ExplorerRoot = dlg.FolderName;
        }
    }

    /// <summary>Volta 30 s na música no ar.</summary>
    [RelayCommand]
    private void SeekBack() => _audioEngine.SeekRelative(TimeSpan.FromSeconds(-30));

    [RelayCommand]
    private void SeekForward() => _audioEngine.SeekRelative(TimeSpan.FromSeconds(30));

    /// <summary>Quando true, o timer de tick não sobrescreve a posição — o usuário está arrastando o cursor.</summary>
    public bool IsScrubbing { get; private set; }

    /// <summary>Chamado a cada pixel de arrasto: pinta a posição na barra sem tocar o áudio ainda.</summary>
    public void ScrubTo(double fraction)
    {
        // Set first so the tick timer stops overwriting the position while the values below are
        // painted.
        IsScrubbing = true;
        fraction = Math.Clamp(fraction, 0.0, 1.0);
        var target = TimeSpan.FromSeconds(OnAirDurationSeconds * fraction);
        OnAirPositionSeconds = target.TotalSeconds;
        ElapsedText = FormatTime(target);
        // With a duration of 200 s and a fraction of 0.25, the target is 50 s and 150 s remain.
        RemainingText = FormatTime(TimeSpan.FromSeconds(OnAirDurationSeconds) - target);
        SyncDecks();
    }

    /// <summary>Ao soltar o mouse: pula o áudio pra posição final do arrasto.</summary>
    public void CommitScrub(double fraction)
    {
        fraction = Math.Clamp(fraction, 0.0, 1.0);
        // Cleared even when paused, so ticks update the position again. Only a playing engine is
        // sought.
        IsScrubbing = false;
        if (_audioEngine.IsPlaying)
        {
            _audioEngine.SeekTo(TimeSpan.FromSeconds(OnAirDurationSeconds * fraction));
        }
        // Se estiver pausado, a barra ficou posicionada no lugar certo e o "retomar" vai do ponto
        // que o usuário escolheu.
    }

    /// <summary>Cancela o arrasto sem tocar áudio (ex.: mouse saiu da janela).</summary>
    public void CancelScrub() => IsScrubbing = false;

    /// <summary>Aperto: dispara o cartucho — ou encerra o que estiver tocando dele.</summary>
    private Task ToggleCartAsync(Cart cart)
    {
        if (_cartController.IsPlaying(cart.Id)) return _cartController.StopAsync(cart.Id);
        return PlayCartSafelyAsync(cart);
    }

    private async Task PlayCartSafelyAsync(Cart cart)
    {
        try
        {
            // Ducking starts before the cart is triggered. If the trigger throws, the catch ends
            // the duck so the music is not left lowered.
            BeginCartDuck(cart);
            await _cartController.TriggerAsync(cart);
        }
        catch (Exception ex)
        {
            EndCartDuck(cart.Id);
            LastErrorMessage = ex is FileNotFoundException
                ? ex.Message
                : $"Não foi possível tocar o cartucho \"{cart.Name}\": {ex.Message}";
        }
    }

    /// <summary>Recalcula as vinhetas (slots 1-9) a partir dos cartuchos dados.</summary>
    private void RebuildJingles(IEnumerable<CartViewModel> slots)
    {
        // Take(JingleCount) keeps only the first match when two carts share a slot number, because OrderBy
        // is stable.
        Jingles = new ObservableCollection<CartViewModel>(slots
            .Where(c => c.Model.SlotNumber is >= 1 and <= JingleCount)
            .OrderBy(c => c.Model.SlotNumber)
            .Take(JingleCount));
    }

    /// <summary>Próxima aba da cartucheira.</summary>
    [RelayCommand]
    private void NextPage()
    {
        if (CartBanks.Count == 0) return;
        var i = SelectedBank == null ? 0 : CartBanks.IndexOf(SelectedBank);
        // Wraps around: from the last tab it goes to the first. If SelectedBank is not in the
        // list, IndexOf gives -1 and this picks index 0.
        SelectedBank = CartBanks[(i + 1) % CartBanks.Count];
    }

    [RelayCommand]
    private void PreviousPage()
    {
        if (CartBanks.Count == 0) return;
        var i = SelectedBank == null ? 0 : CartBanks.IndexOf(SelectedBank);
        // Adding Count keeps the index from going negative. From index 0 with 4 tabs this gives
        // (0-1+4)%4 = 3, the last tab.
        SelectedBank = CartBanks[(i - 1 + CartBanks.Count) % CartBanks.Count];
    }

    /// <summary>Cria uma nova página de vinhetas no fim, com o nome <c>PÁGINA N</c>.</summary>
    [RelayCommand]
    private async Task AddPage()
    {
        // In demo mode the check below blocks every new page, even when only one exists.
        if (CartBanks.Count >= MaxJinglePages)
        {
            LastErrorMessage = "Máximo de 10 páginas de vinhetas.";
            return;
        }
        if (IsDemo)
        {
            AskToUnlock("No modo demonstração só a primeira página de vinhetas pode ser usada.");
            return;
        }
        // The name and order come from the current count, so after a deletion a new page can
        // repeat an existing name.
        var n = CartBanks.Count + 1;
        var bank = new CartBank { Name = $"PÁGINA {n}", SortOrder = n };
        bank.Id = await _cartRepository.AddBankAsync(bank);
        CartBanks.Add(bank);
        SelectedBank = bank;
    }

    /// <summary>Cria uma nova aba de cartuchos (nome da categoria/programa).</summary>
    [RelayCommand]
    private async Task AddCartCategory()
    {
        if (CartBanks.Count >= MaxCartCategories)
        {
            LastErrorMessage = $"Máximo de {MaxCartCategories} abas na cartucheira.";
            return;
        }
        if (IsDemo && CartBanks.Count >= 1)
        {
            AskToUnlock("No modo demonstração só a primeira aba da cartucheira pode ser usada.");
            return;
        }
        var name = Views.InputDialog.Ask(Owner, "Nova aba da cartucheira",
            "Nome da aba (ex.: o nome do programa ou da categoria):", $"Aba {CartBanks.Count + 1}")?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        var bank = new CartBank { Name = name.ToUpperInvariant(), SortOrder = CartBanks.Count + 1 };
        bank.Id = await _cartRepository.AddBankAsync(bank);
        CartBanks.Add(bank);
        SelectedBank = bank;
    }

    /// <summary>Renomeia a aba selecionada, preservando os cartuchos dela.</summary>
    [RelayCommand]
    private async Task RenameCartCategory()
    {
        var bank = SelectedBank;
        if (bank == null) return;
        var name = Views.InputDialog.Ask(Owner, "Renomear aba", "Novo nome da aba:", bank.Name)?.Trim();
        // Compared before upper-casing, so typing the same name in lower case still renames (the
        // stored name stays the same).
        if (string.IsNullOrEmpty(name) || name == bank.Name) return;
        await _cartRepository.RenameBankAsync(bank.Id, name.ToUpperInvariant());
        var banks = await _cartRepository.GetBanksAsync();
        // The collection is rebuilt from the repository, so the selection is found again by Id,
        // since the object instances change.
        CartBanks = new ObservableCollection<CartBank>(banks);
        SelectedBank = CartBanks.FirstOrDefault(b => b.Id == bank.Id) ?? CartBanks.FirstOrDefault();
    }

    /// <summary>Exclui a aba selecionada (a GERAL é permanente). Os cartuchos dela somem.</summary>
    [RelayCommand]
    private async Task DeleteCartCategory()
    {
        var bank = SelectedBank;
        if (bank == null) return;
        if (bank.IsSystem)
        {
            LastErrorMessage = "A aba GERAL não pode ser excluída.";
            return;
        }
        var ok = System.Windows.MessageBox.Show(Owner,
            $"Excluir a aba \"{bank.Name}\" e todos os cartuchos dela?", "Cartucheira",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        if (!ok) return;
        // A false result from the repository leaves the tabs and the selection as they were.
        if (!await _cartRepository.DeleteBankAsync(bank.Id)) return;
        var banks = await _cartRepository.GetBanksAsync();
        CartBanks = new ObservableCollection<CartBank>(banks);
        SelectedBank = CartBanks.FirstOrDefault();
    }

    /// <summary>Teclas 1..9: dispara a vinheta do slot correspondente.</summary>
    private bool TryTriggerJingleByNumber(string keyName)
    {
        if (!int.TryParse(keyName, out var n) || n < 1 || n > JingleCount) return false;
        // Empty slots return false, so the key is not treated as handled.
        var cart = Jingles.FirstOrDefault(c => c.Model.SlotNumber == n && !c.IsEmpty);
        if (cart == null) return false;
        _ = PlayCartSafelyAsync(cart.Model);
        return true;
    }

    [RelayCommand]
    private void ExitApp()
    {
        Application.Current.MainWindow?.Close();
    }

    /// <summary>Buscar atualizações: checa na hora; se nenhum aviso de nova versão aparecer, avisa que
    /// já está na versão mais recente.</summary>
    [RelayCommand]
    private async Task CheckUpdates()
    {
        // Cleared first so that a message left from an earlier check cannot hide the "already up
        // to date" box.
        UpdateAvailableMessage = string.Empty;
        await _updateCheckService.CheckNowAsync();
        // The wait gives the update check time to set UpdateAvailableMessage before it is tested
        // below; the delay length is HistoryMax, so changing that constant also changes this wait.
        await Task.Delay(HistoryMax);
        if (string.IsNullOrEmpty(UpdateAvailableMessage))
        {
            var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";
            System.Windows.MessageBox.Show(Application.Current.MainWindow,
                $"Você já está com a versão mais recente ({current}).\n\nSe estiver sem internet, a verificação não consegue consultar o site.",
                "Atualizações", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>O aviso do topo "Atualização disponível" abre a página de versões no navegador.</summary>
    [RelayCommand]
    private void OpenReleaseNotes()
    {
        var url = _updateCheckService.ReleasesPageUrl;
        if (!string.IsNullOrEmpty(url))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>Menu Ajuda: abre o canal oficial no WhatsApp.</summary>
    [RelayCommand]
    private void OpenWhatsAppChannel()
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WhatsAppChannelUrl)
            { UseShellExecute = true });
    }

    [RelayCommand]
    private void ShowAbout()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";
        System.Windows.MessageBox.Show(Application.Current.MainWindow,
            $"Mídia Rádio Studio {version}\nAutomação de rádio da Nortevale Sistemas\n\nhttps://nortevale.example\nCanal de atualizações: Ajuda › Canal de atualizações no WhatsApp",
            "Sobre", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Resolve sob demanda o serviço de comandos da lista.</summary>
    private IListCommandService Commands => _commands ??=
        _serviceProvider.GetRequiredService<IListCommandService>();

    // ------------------------------------------------------------------
    // Opções da lista de reprodução (Opções › Preferências › Reprodução)
    // ------------------------------------------------------------------
    private async Task LoadListOptionsAsync(ISettingsStore store)
    {
        // A missing or unknown setting keeps the current mode, but the engine is always given the
        // mode in use.
        if (Enum.TryParse<ListMode>(await store.GetAsync(ListModeSetting), out var mode))
            SelectedListMode = mode;
        _audioEngine.ListMode = SelectedListMode;

        var autoDeleteValue = await store.GetAsync(AutoDeleteSetting);
        AutoDelete = autoDeleteValue == "1";
        var dblValue = await store.GetAsync(DoubleClickSetting);
        PlayOnDoubleClick = dblValue == "1";

        var pathValue = await store.GetAsync("lista.ver.caminho");
        ShowFullPath = pathValue == "1";
        var numValue = await store.GetAsync("lista.ver.numeros");
        // These view options default to on, so only a stored "0" turns them off.
        ShowNumbers = numValue != "0"; // padrão: ligado
        var hdrValue = await store.GetAsync("lista.ver.cabecalho");
        ShowListHeader = hdrValue != "0"; // padrão: ligado
        var timeValue = await store.GetAsync("lista.ver.hora");
        ShowTimeInfo = timeValue != "0"; // padrão: ligado
        // Font sizes outside 9 to 28 are ignored and the current size is kept.
        if (int.TryParse(await store.GetAsync("lista.ver.fonte"), out var fontValue) && fontValue >= 9 && fontValue <= 28)
            ListFontSize = fontValue;

        // These handlers are added every time this method runs, so calling it more than once would
        // run each reload and message more than once.
        Commands.PlaylistModified += (_, _) => Application.Current.Dispatcher.BeginInvoke(
            async () => await ReloadPlaylistAsync());
        Commands.Message += (_, text) => Application.Current.Dispatcher.BeginInvoke(() => LastErrorMessage = text);
        Commands.PostItRequested += (_, e) => Application.Current.Dispatcher.BeginInvoke(
            () => new Views.PostItWindow(e.Title, e.Text).Show());
        _audioEngine.ListWrapped += OnListWrapped;

        await LoadMidiaSchedulerOptionAsync();
    }

    /// <summary>Fim e recomeço da lista: se ela foi embaralhada, a nova ordem vai pro banco; depois
    /// todos os itens voltam a aguardar e a tela é recarregada.</summary>
    private void OnListWrapped(object? sender, ListWrappedEventArgs e) =>
        Application.Current.Dispatcher.BeginInvoke(async () =>
        {
            // The shuffled order is written before the statuses are reset, so the reload below
            // shows the new order with every item waiting.
            if (e.Shuffled)
                await _playlistRepository.ReorderAsync(_playlist.Id, e.OrderedItemIds.ToList());

            var items = await _playlistRepository.GetItemsAsync(_playlist.Id);
            // Only items that are not already Waiting are written back, one update per changed
            // item.
            foreach (var it in items.Where(i => i.Status != PlaylistItemStatus.Waiting))
            {
                it.Status = PlaylistItemStatus.Waiting;
                await _playlistRepository.UpdateItemAsync(it);
            }
            await ReloadPlaylistAsync();
        });

    /// <summary>Item ativado na lista: vira o próximo a tocar. Com o duplo clique ligado em Opções ›
    /// Preferências › Reprodução, toca na hora.</summary>
    public async Task ActivateItemAsync(PlaylistItemViewModel item)
    {
        SelectedPlaylistItem = item;
        // An item without a track cannot become the next to play, and only commands show a hint.
        if (item.Model.Track == null)
        {
            if (item.IsCommand)
                LastErrorMessage = "Este comando entra sozinho na vez dele. Para tocar agora: botão direito › Tocar agora.";
            return;
        }

        if (PlayOnDoubleClick)
        {
            await PlaySelectedNow();
            return;
        }

        _audioEngine.SetNext(item.Id);
        RecalculateStartTimes();
    }

    /// <summary>NO NEXT: a próxima música fica decidida na hora de virar. O que está no ar não é
    /// afetado.</summary>
    [RelayCommand]
    private void NoNext()
    {
        _audioEngine.RequestNoNext();
        RecalculateStartTimes();
    }

    /// <summary>Nova lista: para, esvazia a lista e volta para o estado inicial.</summary>
    [RelayCommand]
    private async Task NewList()
    {
        if (!await ConfirmSaveChangesAsync("criar uma lista nova")) return;
        await _audioEngine.StopAsync();
        // The stored list is emptied before the reload, so the screen shows no items and the
        // signature saved afterwards is that of the empty list.
        await _playlistRepository.ReplacePlaylistAsync(_playlist!.Id, new List<PlaylistItem>());
        _currentListPath = null;
        CurrentListName = "Lista sem nome";
        await ReloadPlaylistAsync();
        MarkListSaved();
        SuspendAutoFillIfEmpty();
    }

    /// <summary>Assinatura da lista para detectar alterações não guardadas: faixa por id, comando pela
    /// forma da linha.</summary>
    private string ListSignature() =>
        string.Join("\n", PlaylistItems.Select(v => v.Model.ItemType == PlaylistItemType.Command
            ? "C:" + v.Model.CommandPayload
            : "T:" + v.Model.TrackId.ToString()));

    /// <summary>
    /// Called right after the reload, so the signature matches what is on screen and HasUnsavedList
    /// goes back to false.
    /// </summary>
    private void MarkListSaved() => _savedSignature = ListSignature();

    /// <summary>
    /// An empty list never counts as unsaved, even if the saved signature came from a non-empty
    /// list, so clearing the list asks nothing.
    /// </summary>
    public bool HasUnsavedList => PlaylistItems.Count > 0 && ListSignature() != (_savedSignature ?? string.Empty);

    /// <summary>Lista alterada e não guardada: pergunta antes de outra ação que a perderia.</summary>
    public async Task<bool> ConfirmSaveChangesAsync(string beforeDoing)
    {
        if (!HasUnsavedList) return true;
        var r = System.Windows.MessageBox.Show(Application.Current.MainWindow,
            $"Deseja guardar as alterações em \"{CurrentListName}\" antes de {beforeDoing}?",
            "Mídia Rádio Studio", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (r == MessageBoxResult.Cancel) return false;
        // "No" returns true without saving, so the caller goes ahead. "Yes" goes ahead only if the
        // save succeeded, which includes the Save As dialog not being cancelled.
        return r != MessageBoxResult.Yes || await SaveCurrentListAsync();
    }

    /// <summary>Lista vazia: suspende o preenchimento automático.</summary>
    private void SuspendAutoFillIfEmpty()
    {
        if (PlaylistItems.Count == 0) SetAutoFillSuspended(true);
    }

    /// <summary>Religa o preenchimento automático.</summary>
    public void ResumeAutoFill() => SetAutoFillSuspended(false);

    private void SetAutoFillSuspended(bool suspended)
    {
        // If there is no settings store, the flag is not saved. The write is not awaited, so a
        // failure is not reported.
        if (_serviceProvider.GetService(typeof(ISettingsStore)) is ISettingsStore store)
            _ = store.SetAsync("programming.autofill_suspended", suspended ? "1" : "0");
    }

    /// <summary>Abrir lista: .m3u8 / .m3u / .lst / .pls e outras listas em texto; as faixas dela são
    /// importadas para a biblioteca.</summary>
    [RelayCommand]
    private async Task OpenList()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Abrir lista",
            Filter = "Listas (*.m3u8;*.m3u;*.lst;*.pls;*.seq;*.rot;*.txt)|*.m3u8;*.m3u;*.lst;*.pls;*.seq;*.rot;*.txt|Todos os arquivos|*.*",
        };
        if (dlg.ShowDialog() == true) await OpenListFileAsync(dlg.FileName);
    }

    public async Task OpenListFileAsync(string path)
    {
        try
        {
            // Runs inside the try, so an IOException raised while saving the old list is shown as
            // a failure to open the new one.
            if (!await ConfirmSaveChangesAsync("abrir outra lista")) return;
            var items = await ReadListItemsAsync(path);
            if (items.Count == 0)
            {
                LastErrorMessage = "Esta lista não tem nenhuma música que exista neste computador.";
                return;
            }
            if (IsDemo)
            {
                if (items.Count(i => i.ItemType == PlaylistItemType.Track) > 10)
                {
                    // Take(10) counts every item, commands included, while the test above counts
                    // only tracks. With commands mixed in, fewer than 10 tracks may be kept.
                    items = items.Take(10).ToList();
                    DemoPlaylistFull(11);
                }
            }

            // Playback stops before the stored playlist is replaced, so the engine is never left
            // playing an item that has been removed.
            await _audioEngine.StopAsync();
            await _playlistRepository.ReplacePlaylistAsync(_playlist!.Id, items);
            // Opening a non-empty list turns auto-fill back on, the reverse of NewList, which
            // suspends it when the list ends up empty.
            ResumeAutoFill();
            _currentListPath = path;
            CurrentListName = Path.GetFileNameWithoutExtension(path);
            await ReloadPlaylistAsync();
            MarkListSaved();
            await RememberRecentListAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LastErrorMessage = $"Não foi possível abrir a lista: {ex.Message}";
        }
    }

    /// <summary>Devolve os itens (faixas e comandos) da lista, na ordem. Linhas <c>#MRS-CMD:</c> (e
    /// <c>MrsCmdN=</c> no .pls) viram comandos; as demais, se forem arquivos de áudio, são importadas
    /// para a biblioteca.</summary>
    private async Task<List<PlaylistItem>> ReadListItemsAsync(string path)
    {
        var baseDir = Path.GetDirectoryName(path)!;
        var items = new List<PlaylistItem>();
        foreach (var raw in ListFileText.ReadAllLines(path))
        {
            // Quotes are trimmed both outside and inside the whitespace, so both  "C:\a.mp3"  and
            // " C:\a.mp3 " give the bare path.
            var line = raw.Trim().Trim('"').Trim();
            if (line.Length == 0) continue;

            if (line.StartsWith("#MRS-CMD:", StringComparison.Ordinal))
            {
                var command = ListCommandPayload.Parse(line["#MRS-CMD:".Length..]);
                if (command != null) items.Add(await Commands.BuildItemAsync(command, _playlist!.Id));
                continue;
            }
            // Checked after #MRS-CMD:, because command lines also start with '#' and would
            // otherwise be skipped.
            if (line.StartsWith('#') || line.StartsWith(';')) continue; // outros comentários (ex.: #EXTINF)

            // In a .pls file only MrsCmdN= and FileN= lines are used. Lines such as TitleN= or
            // [playlist] fall through to the continue below.
            if (Path.GetExtension(path).Equals(".pls", StringComparison.OrdinalIgnoreCase))
            {
                var mrsCmd = System.Text.RegularExpressions.Regex.Match(line,
                    @"^MrsCmd\d+\s*=\s*(.+)$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (mrsCmd.Success)
                {
                    var command = ListCommandPayload.Parse(mrsCmd.Groups[1].Value);
                    if (command != null) items.Add(await Commands.BuildItemAsync(command, _playlist!.Id));
                    continue;
                }
                var match = System.Text.RegularExpressions.Regex.Match(line, @"^File\d+\s*=\s*(.+)$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (!match.Success) continue;
                line = match.Groups[1].Value.Trim('"');
            }

            // Relative entries are resolved against the list file's own folder, not the working
            // directory. For example, "musicas/a.mp3" in D:\listas\x.m3u becomes
            // D:\listas\musicas\a.mp3.
            var full = Path.IsPathRooted(line) ? line : Path.GetFullPath(Path.Combine(baseDir, line));
            if (!AudioExtensions.Contains(Path.GetExtension(full).ToLowerInvariant()))
                continue;
            var track = await _trackImportService.ImportFileAsync(full);
            // A file that cannot be imported is dropped without a message. A list where nothing is
            // left is reported by the caller as having no music.
            if (track == null) continue;

            items.Add(new PlaylistItem
            {
                PlaylistId = _playlist!.Id,
                ItemType = PlaylistItemType.Track,
                TrackId = track.Id,
                Track = track,
            });
        }
        return items;
    }

    /// <summary>Salvar: na lista atual (silencioso). Salvar como: escolhe outro nome/lugar.</summary>
    [RelayCommand]
    private async Task SaveList() => await SaveCurrentListAsync();

    private Task<bool> SaveCurrentListAsync() =>
        _currentListPath != null ? WriteListFileAsync(_currentListPath) : SaveListAsCoreAsync();

    [RelayCommand]
    private async Task SaveListAs() => await SaveListAsCoreAsync();

    private async Task<bool> SaveListAsCoreAsync()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Guardar lista como",
            Filter = ListSaveFilter,
            FileName = CurrentListName == "Lista sem nome" ? "minha-lista" : CurrentListName,
            DefaultExt = ".m3u8",
        };
        return dlg.ShowDialog() == true && await WriteListFileAsync(dlg.FileName);
    }
}
