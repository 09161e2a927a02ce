/*
 * Saves the on-screen playlist to list files in several text formats, keeps a short list of
 * recently used list files, and handles the row commands: copy, paste, delete, clear, shuffle and
 * inserting list commands. When a list is saved, the rows are rendered to text, an encoding is
 * chosen, the file is written, and only after a successful write are the current path, name,
 * recent lists and saved state updated. The row commands change the playlist through
 * _playlistRepository and then call ReloadPlaylistAsync, so the repository holds the order and the
 * rows are rebuilt from it. Every command insertion goes through one helper that places the new
 * item after the last selected row, or at the end when nothing is selected.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using RadioAutomation.Core.Enums;
using RadioAutomation.UI.Views;

namespace RadioAutomation.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    // ---------------------------------------------------------------------
    // Abrir e gravar listas (.lst, .m3u, .m3u8, .pls, .seq, .rot, .txt)
    // ---------------------------------------------------------------------

    /// <summary>
    /// Monta o texto de cada formato: .lst (só os caminhos), .m3u e .m3u8
    /// (#EXTINF em segundos), .pls (File/Title/Length) e .seq/.rot/.txt, com os
    /// comandos como #MRS-CMD: (no .pls, como MrsCmdN=). Diz também se o
    /// arquivo tem de ir em UTF-8.
    /// </summary>
    private string BuildListText(string extension, out bool unicode)
    {
        // The extension is compared case-insensitively, so ".M3U8" is handled as ".m3u8"; a path
        // with no extension gives an empty string, which falls to the default branch and is
        // written as extended M3U.
        var ext = extension.ToLowerInvariant();
        // This filtered list is used only by the .pls branch, so FileN numbering counts tracks
        // alone and skips command rows and rows without a track.
        var tracks = PlaylistItems
            .Where(v => v.Model.Track != null && v.Model.ItemType != PlaylistItemType.Command)
            .Select(v => v.Model.Track!)
            .ToList();
        var sb = new StringBuilder();
        // Only .m3u8 and the .seq/.rot/.txt branch report unicode; the other formats return false,
        // which lets WriteListFileAsync try Windows-1252 first.
        unicode = ext == ".m3u8";  // .m3u8 é o UTF-8 explícito
        switch (ext)
        {
            case ".pls":
                sb.Append("[playlist]\r\n");
                // Every MrsCmdN line is written before the first File entry, numbered from 1 in
                // list order, independent of the track numbers.
                var cmdIndex = 0;
                foreach (var item in PlaylistItems)
                {
                    if (item.Model.ItemType == PlaylistItemType.Command && item.Model.CommandPayload != null)
                    {
                        sb.Append("MrsCmd").Append(++cmdIndex).Append('=')
                          .Append(item.Model.CommandPayload).Append("\r\n");
                    }
                }
                for (var n = 0; n < tracks.Count; n++)
                {
                    var track = tracks[n];
                    // The title is "Artist - Title", or just the title when the artist is blank;
                    // the length is truncated to whole seconds, so a track of 205.9 s is written
                    // as 205.
                    sb.Append("File").Append(n + 1).Append('=').Append(track.FilePath).Append("\r\n")
                      .Append("Title").Append(n + 1).Append('=')
                      .Append(string.IsNullOrWhiteSpace(track.Artist) ? track.Title : $"{track.Artist} - {track.Title}")
                      .Append("\r\n")
                      .Append("Length").Append(n + 1).Append('=')
                      .Append((int)track.Duration.TotalSeconds).Append("\r\n");
                }
                // NumberOfEntries counts tracks only; the MrsCmd lines are not included.
                sb.Append("NumberOfEntries=").Append(tracks.Count).Append("\r\nVersion=2\r\n");
                break;
            case ".seq":
            case ".rot":
            case ".txt":
                foreach (var item in PlaylistItems)
                {
                    // A command row with a null payload is not written as a command and falls
                    // through to the track check below.
                    if (item.Model.ItemType == PlaylistItemType.Command && item.Model.CommandPayload != null)
                    {
                        sb.Append("#MRS-CMD:").Append(item.Model.CommandPayload).Append("\r\n");
                        continue;
                    }
                    var track = item.Model.Track;
                    if (track != null) sb.Append(track.FilePath).Append("\r\n");
                }
                unicode = true;
                break;
            default:
                // A .lst file gets neither the #EXTM3U header nor #EXTINF lines, only paths and
                // command lines.
                if (ext != ".lst")
                {
                    sb.Append("#EXTM3U\r\n");
                }
                foreach (var item in PlaylistItems)
                {
                    if (item.Model.ItemType == PlaylistItemType.Command && item.Model.CommandPayload != null)
                    {
                        sb.Append("#MRS-CMD:").Append(item.Model.CommandPayload).Append("\r\n");
                        continue;
                    }
                    var track = item.Model.Track;
                    if (track == null) continue;
                    // For example, 205.9 s with artist "A" and title "B" produces "#EXTINF:205,A -
                    // B" above the path.
                    if (ext != ".lst")
                        sb.Append("#EXTINF:").Append((int)track.Duration.TotalSeconds).Append(',')
                          .Append(string.IsNullOrWhiteSpace(track.Artist) ? track.Title : $"{track.Artist} - {track.Title}")
                          .Append("\r\n");
                    sb.Append(track.FilePath).Append("\r\n");
                }
                break;
        }
        return sb.ToString();
    }

    private async Task<bool> WriteListFileAsync(string path)
    {
        var text = BuildListText(Path.GetExtension(path), out var unicode);
        // UTF-8 without a byte order mark is the fallback when the text does not fit in ANSI.
        Encoding encoding = new UTF8Encoding(false);  // sem BOM
        if (!unicode)
        {
            // Grava em ANSI (1252) quando o texto cabe nele; só nos nomes que
            // não cabem no ANSI vai UTF-8.
            Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            var ansi = Encoding.GetEncoding(1252);
            // A character that 1252 cannot represent is replaced during encoding, so the round
            // trip no longer matches and the whole file stays UTF-8, not just the affected names.
            if (ansi.GetString(ansi.GetBytes(text)) == text)
                encoding = ansi;
        }
        try
        {
            await File.WriteAllTextAsync(path, text, encoding);
            // The current path, list name, recent lists and saved state are updated only after the
            // write succeeds; a failed write leaves them as they were.
            _currentListPath = path;
            CurrentListName = Path.GetFileNameWithoutExtension(path);
            await RememberRecentListAsync(path);
            MarkListSaved();
            ImportStatusText = $"Lista guardada: {path}";
            // The delay continues on a thread-pool thread, so the status text is cleared through
            // the UI dispatcher about 3 seconds later; the task is not awaited.
            _ = Task.Delay(3000).ContinueWith(
                _ => Application.Current.Dispatcher.BeginInvoke(() => ImportStatusText = null));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LastErrorMessage = $"Não foi possível guardar a lista: {ex.Message}";
            return false;
        }
    }

    private async Task RememberRecentListAsync(string path)
    {
        // Any existing entry equal to the path, ignoring case, is removed, then the path goes
        // first and the list is capped at 8; saving "A" over ["B", "a"] gives ["A", "B"].
        var list = RecentLists.Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
                              .Prepend(path).Take(8).ToList();
        RecentLists = new ObservableCollection<string>(list);
        // Without a settings store, the recent lists live only in memory; with one, they are
        // stored as a single newline-joined string.
        if (_serviceProvider.GetService(typeof(ISettingsStore)) is ISettingsStore store)
            await store.SetAsync(RecentListsSetting, string.Join('\n', list));
    }

    private async Task LoadRecentListsAsync(ISettingsStore store)
    {
        var raw = await store.GetAsync(RecentListsSetting);
        // The stored string is split on the same '\n' used when saving; paths no longer on disk
        // are dropped from the menu, but the stored value is only rewritten on the next save.
        RecentLists = new ObservableCollection<string>(
            (raw ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                                 .Where(File.Exists)); // só as que ainda existem
    }

    /// <summary>
    /// A blank or null path does nothing and returns a completed task.
    /// </summary>
    [RelayCommand]
    private Task OpenRecentList(string? path) =>
        string.IsNullOrWhiteSpace(path) ? Task.CompletedTask : OpenListFileAsync(path);

    /// <summary>
    /// The selection set when rows are highlighted, otherwise the focused row.
    /// </summary>
    private IReadOnlyList<PlaylistItemViewModel> Selection =>
        SelectedPlaylistItems.Count > 0
            ? SelectedPlaylistItems.ToList()
            : SelectedPlaylistItem is { } one ? new[] { one } : Array.Empty<PlaylistItemViewModel>();

    /// <summary>Copy: the selection in list order, in our own format and as plain file paths.</summary>
    [RelayCommand]
    private void CopySelection()
    {
        // The selection set has no guaranteed order, so rows are sorted by their index in the list
        // before copying.
        var ordered = Selection.OrderBy(i => PlaylistItems.IndexOf(i)).ToList();
        if (ordered.Count == 0) return;
        // In the private format, commands become "#MRS-CMD:" lines and tracks become file paths;
        // rows that yield an empty string are left out.
        var lines = ordered.Select(i => i.Model.ItemType == PlaylistItemType.Command
                                        ? "#MRS-CMD:" + i.Model.CommandPayload
                                        : i.Model.Track?.FilePath ?? string.Empty)
                           .Where(l => l.Length > 0).ToList();
        // Two formats go on the clipboard: the private one, which PasteSelection reads back
        // including commands, and plain text holding only track paths for other programs.
        var data = new DataObject();
        data.SetData(ClipboardFormat, string.Join('\n', lines));
        data.SetText(string.Join(Environment.NewLine, ordered
            .Where(i => i.Model.Track != null && i.Model.ItemType != PlaylistItemType.Command)
            .Select(i => i.Model.Track!.FilePath)));
        // copy: true asks Windows to keep the data available after the application exits.
        Clipboard.SetDataObject(data, copy: true);
    }

    /// <summary>Paste (where the selection ends). Pastes our own items, or
    /// text lines holding audio files (Explorer copies).</summary>
    [RelayCommand]
    private async Task PasteSelection()
    {
        // New rows go after the last selected row by list index; with no selection they go after
        // the last row, and an empty list gives -1.
        int after = Selection.Count > 0
            ? Selection.Max(i => PlaylistItems.IndexOf(i))
            : PlaylistItems.Count - 1;
        List<string> pasted;
        // The private format takes priority over plain text when both are present.
        if (Clipboard.ContainsData(ClipboardFormat) &&
            Clipboard.GetData(ClipboardFormat) is string stored)
        {
            pasted = stored.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        else if (Clipboard.ContainsText())
        {
            // Text from other programs is split on CR or LF, and each line is trimmed of spaces
            // and double quotes so quoted Explorer paths still match a file.
            pasted = Clipboard.GetText().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                              .Select(l => l.Trim().Trim('"')).ToList();
        }
        else return;
        var added = new List<int>();
        foreach (var line in pasted)
        {
            PlaylistItem? item = null;
            // Command lines that ListCommandPayload.Parse rejects are skipped without any message.
            if (line.StartsWith("#MRS-CMD:", StringComparison.Ordinal))
            {
                if (ListCommandPayload.Parse(line["#MRS-CMD:".Length..]) is { } command)
                    item = await Commands.BuildItemAsync(command, _playlist.Id);
            }
            else if (File.Exists(line) && AudioExtensions.Contains(Path.GetExtension(line).ToLowerInvariant()) &&
                     await _trackImportService.ImportFileAsync(line) is { } track)
            {
                // A plain line becomes a track row only if the file exists, its extension is in
                // AudioExtensions and the import returns a track; any other line is ignored.
                item = new PlaylistItem
                {
                    PlaylistId = _playlist.Id,
                    ItemType = PlaylistItemType.Track,
                    TrackId = track.Id,
                    Track = track,
                };
            }
            if (item != null)
            {
                // The repository returns the new item id, and the ids are collected in the order
                // the lines were copied.
                added.Add(await _playlistRepository.AddItemAsync(item));
            }
        }
        // If no line produced an item, the order is left untouched and nothing is reloaded.
        if (added.Count == 0) return;
        ResumeAutoFill();
        // new rows right after the selection, in the order they were copied
        var order = PlaylistItems.Select(i => i.Id).ToList();
        // With rows [10, 11, 12], the last selected row at index 1 and added [20, 21], the order
        // becomes [10, 11, 20, 21, 12]; the clamp turns -1 from an empty list into index 0.
        order.InsertRange(Math.Clamp(after + 1, 0, order.Count), added);
        await _playlistRepository.ReorderAsync(_playlist.Id, order);
        await ReloadPlaylistAsync();
    }

    [RelayCommand]
    private async Task DeleteSelection()
    {
        // The selection is copied first because deleting and reloading rebuild the rows it refers
        // to.
        var selection = Selection.ToList();
        if (selection.Count == 0) return;
        foreach (var item in selection)
            await _playlistRepository.DeleteItemAsync(item.Id);
        await ReloadPlaylistAsync();
        // This runs after the reload so the emptiness check sees the list without the deleted
        // rows.
        SuspendAutoFillIfEmpty();
    }

    [RelayCommand]
    private async Task ClearList()
    {
        // An empty list does nothing, and declining the save-changes prompt cancels the whole
        // clear.
        if (PlaylistItems.Count == 0 || !await ConfirmSaveChangesAsync("eliminar tudo")) return;
        // Playback is stopped before the rows are removed from the repository.
        await _audioEngine.StopAsync();
        await _playlistRepository.ReplacePlaylistAsync(_playlist.Id, new List<PlaylistItem>());
        await ReloadPlaylistAsync();
        MarkListSaved();
        SuspendAutoFillIfEmpty();
    }

    [RelayCommand]
    private async Task ShuffleList()
    {
        // The row on the air keeps its index while every other row is ordered by a random key.
        var onAir = PlaylistItems.FirstOrDefault(p => p.IsOnAir);
        var rest = PlaylistItems.Where(p => p != onAir).Select(p => p.Id)
                                .OrderBy(_ => Random.Shared.Next()).ToList();
        var order = new List<int>();
        if (onAir != null)  // the track on the air keeps its position
        {
            // With 5 rows and the on-air row at index 2, the other 4 ids are shuffled and the
            // on-air id is inserted back at index 2.
            var onAirIndex = Math.Min(PlaylistItems.IndexOf(onAir), rest.Count);
            rest.Insert(onAirIndex, onAir.Id);
        }
        order.AddRange(rest);
        await _playlistRepository.ReorderAsync(_playlist.Id, order);
        await ReloadPlaylistAsync();
    }

    // ---------------------------------------------------------------------
    // Comandos gravados na lista (parar, aviso de hora, aleatório…)
    // ---------------------------------------------------------------------

    private async Task AddCommandAsync(ListCommand command)
    {
        try
        {
            // The anchor is the id of the last selected row in list order, or of the last row when
            // nothing is selected; an empty list passes null.
            var afterPosition = Selection.Count > 0
                ? Selection.OrderBy(i => PlaylistItems.IndexOf(i)).Last().Id
                : PlaylistItems.LastOrDefault()?.Id;
            await Commands.AddToListAsync(command, afterPosition);
            ResumeAutoFill();
        }
        catch (Exception ex)
        {
            LastErrorMessage = $"Não foi possível acrescentar o comando: {ex.Message}";
        }
    }

    /// <summary>
    /// Dialogs are owned by the main window, which is null when there is none.
    /// </summary>
    private static Window? Owner => Application.Current.MainWindow;

    /// <summary>
    /// These commands carry no parameters, only their kind.
    /// </summary>
    [RelayCommand]
    private Task AddStop() => AddCommandAsync(new ListCommand(ListCommandKind.Stop));

    [RelayCommand]
    private Task AddTimeAnnouncement() => AddCommandAsync(new ListCommand(ListCommandKind.TimeAnnouncement));

    [RelayCommand]
    private Task AddTemperature() => AddCommandAsync(new ListCommand(ListCommandKind.Temperature));

    [RelayCommand]
    private Task AddHumidity() => AddCommandAsync(new ListCommand(ListCommandKind.Humidity));

    [RelayCommand]
    private Task AddSatelliteConnect() => AddCommandAsync(new ListCommand(ListCommandKind.SatelliteConnect));

    [RelayCommand]
    private Task AddSatelliteDisconnect() => AddCommandAsync(new ListCommand(ListCommandKind.SatelliteDisconnect));

    [RelayCommand]
    private Task AddDtmfOn() => AddCommandAsync(new ListCommand(ListCommandKind.DtmfOn));

    [RelayCommand]
    private Task AddDtmfOff() => AddCommandAsync(new ListCommand(ListCommandKind.DtmfOff));

    [RelayCommand]
    private async Task AddPause()
    {
        // The answer is limited to 0 through 3600 seconds with 30 as the default, and the command
        // is added only when a value comes back.
        var seconds = ListDialogs.AskNumber(Owner, "Pausa", "Quantos segundos de silêncio? (0 a 3600)", 30, 0, 3600);
        if (seconds is { } s) await AddCommandAsync(new ListCommand(ListCommandKind.Pause, s));
    }

    /// <summary>
    /// Acrescenta uma pasta de aleatórias pelo caminho dela. Do mesmo jeito que
    /// escolher a pasta no diálogo: depois liga o modo Repete, se a lista
    /// estava no modo que pára.
    /// </summary>
    public async Task AddRandomFromFolderPathAsync(string folder)
    {
        // The result is the same as choosing the folder in the dialog, including the switch to
        // Repeat mode.
        await AddCommandAsync(new ListCommand(ListCommandKind.RandomFolder, Path: folder));
        EnsureRepeatForRandomFolder();
    }

    /// <summary>
    /// Pasta de aleatória é lista que volta: sem o modo Repete ligado, a
    /// aleatória terminaria na primeira volta. Por isso, ao pôr uma aleatória
    /// numa lista no modo "não repetir", o programa liga o modo Repete sozinho
    /// e avisa.
    /// </summary>
    private void EnsureRepeatForRandomFolder()
    {
        // Only Stop mode is changed; any other mode is left as it is.
        if (SelectedListMode != ListMode.Stop)
            return;
        SelectedListMode = ListMode.Repeat;
        ImportStatusText = "Modo Repetir ligado: a lista volta à pasta aleatória e toca outra música a cada volta.";
        // The notice stays on screen for 6 seconds before it is cleared on the UI thread.
        _ = Task.Delay(6000).ContinueWith(
            _ => Application.Current.Dispatcher.BeginInvoke(() => ImportStatusText = null));
    }

    [RelayCommand]
    private async Task AddRandomFromFolder()
    {
        // The folder is added only when the dialog returns true.
        var dialog = new OpenFolderDialog { Title = "Pasta de onde sai uma faixa aleatória (inclui as subpastas)" };
        if (dialog.ShowDialog() == true)
        {
            await AddCommandAsync(new ListCommand(ListCommandKind.RandomFolder, Path: dialog.FolderName));
            EnsureRepeatForRandomFolder();
        }
    }

    /// <summary>
    /// Satélite por tempo: conecta a entrada de linha pelos minutos escolhidos.
    /// </summary>
    [RelayCommand]
    private async Task AddSatelliteTimed()
    {
        var minutes = ListDialogs.AskNumber(Owner, "Satélite", "Por quantos minutos a entrada de linha fica no ar?", 60, 1, 720);
        // Minutes from 1 to 720 are stored as seconds, so the default of 60 becomes 3600.
        if (minutes is { } m) await AddCommandAsync(new ListCommand(ListCommandKind.SatelliteTimed, m * 60));
    }

    /// <summary>
    /// Rádio web: o endereço, o nome e os minutos ficam no comando; se pedido,
    /// a estação é guardada nas ligações para reaproveitar.
    /// </summary>
    [RelayCommand]
    private async Task AddWebRadio()
    {
        var repo = _serviceProvider.GetRequiredService<IStreamingSourceRepository>();
        // Output entries are excluded, and inputs are sorted by name for the dialog.
        var stations = (await repo.GetAllAsync()).Where(s => !s.IsOutput)
            .OrderBy(s => s.Name).ToList();
        var radio = WebRadioDialog.Ask(Owner, stations);
        if (radio is null) return;
        // A station is saved only when the user asks and its URL, ignoring case, is not already
        // among the listed inputs.
        if (radio.SaveStation && !stations.Any(s => string.Equals(s.Url, radio.Url, StringComparison.OrdinalIgnoreCase)))
            await repo.UpsertAsync(new StreamingSource
            {
                Name = radio.Name,
                Url = radio.Url,
                Kind = StreamingSourceKind.Transcoded,
                IsOutput = false,
            });
        // The duration is stored in seconds, for example 30 minutes becomes 1800.
        await AddCommandAsync(new ListCommand(ListCommandKind.WebRadio,
            radio.Minutes * 60, null, radio.Name, radio.Url));
    }

    private async Task AddSeqListAsync(ListCommandKind kind, string title)
    {
        var service = _serviceProvider.GetRequiredService<ISeqListService>();
        var lists = (await service.GetAllAsync()).ToList();
        // With no saved lists there is nothing to choose, so the user is told where to create one.
        if (lists.Count == 0)
        {
            MessageBox.Show(Owner, "Monte uma lista em Montar listas (Programador) ou no Programador web antes.", title);
            return;
        }
        // The labels are built in the same order as lists, so the returned index picks the
        // matching entry.
        var index = ListDialogs.Choose(Owner, title, "Escolha a lista:",
            lists.Select(l => $"{l.Name} ({l.Count} músicas)").ToList(), "OK");
        if (index is { } i) await AddCommandAsync(new ListCommand(kind, Name: lists[i].Name, ListId: lists[i].Id));
    }

    /// <summary>Rotacionar: uma faixa diferente de cada vez.</summary>
    [RelayCommand]
    private Task AddRotation() => AddSeqListAsync(ListCommandKind.Rotation, "Rotação (uma faixa diferente a cada vez)");

    /// <summary>Sequência: todas as músicas da lista, na ordem, de uma vez só.</summary>
    [RelayCommand]
    private Task AddSequence() => AddSeqListAsync(ListCommandKind.Sequence, "Sequência (toca todas seguidas)");

    private async Task AddFileCommandAsync(ListCommandKind kind, string title, string filter)
    {
        // The command is added only when a file is chosen; its path is stored in the command.
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        if (dialog.ShowDialog() == true)
            await AddCommandAsync(new ListCommand(kind, Path: dialog.FileName));
    }

    /// <summary>Aviso com o texto de um arquivo.</summary>
    [RelayCommand]
    private Task AddPostIt() => AddFileCommandAsync(ListCommandKind.PostIt,
        "Arquivo com o texto do aviso", "Texto (*.txt;*.htm;*.html)|*.txt;*.htm;*.html");

    /// <summary>Roda um programa ou script com a lista.</summary>
    [RelayCommand]
    private Task AddExec() => AddFileCommandAsync(ListCommandKind.Exec,
        "Programa ou script a executar", "Programas (*.exe;*.bat;*.cmd)|*.exe;*.bat;*.cmd");

    /// <summary>Troca de lista do meio da lista.</summary>
    [RelayCommand]
    private Task AddLoadList() => AddFileCommandAsync(ListCommandKind.LoadList,
        "Lista que substitui a atual",
        "Listas (*.m3u8;*.m3u;*.lst;*.pls;*.seq;*.rot;*.txt)|*.m3u8;*.m3u;*.lst;*.pls;*.seq;*.rot;*.txt");
}
