using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.UI.ViewModels;

namespace RadioAutomation.UI.Views;

/// <summary>
/// Tela do ar. Tudo o que ela mostra e faz vem do <see cref="DashboardViewModel"/>; aqui ficam só
/// os gestos de tela (teclas, arrastar e soltar, arrastar a barra de posição, os tamanhos dos
/// painéis) e as janelas que nenhum comando abre.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Formato do arrasto de uma linha dentro da própria lista (reordenar).</summary>
    private const string PlaylistRowFormat = "RadioAutomation.PlaylistRow";

    private sealed record ExplorerEntry(string Name, string Path, bool IsFolder);

    private readonly IServiceProvider _services;
    private bool _closeConfirmed;
    private Point _dragStart;
    private string? _explorerFolder;

    private DashboardViewModel Vm { get; }

    public MainWindow(DashboardViewModel viewModel, IServiceProvider services)
    {
        InitializeComponent();
        Vm = viewModel;
        _services = services;
        DataContext = viewModel;
        SourceInitialized += (_, _) => DarkTitleBarHelper.Apply(this);
    }

    // ---- Abertura e saída ----

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Vm.PropertyChanged += Vm_PropertyChanged;
        Requests.UnreadChanged += ShowUnread;
        await Vm.LoadAsync();
        ApplyListColumns();
        ShowUnread(Requests.Unread);
        ShowExplorerFolder(Vm.CurrentExplorerRoot);
    }

    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_closeConfirmed)
        {
            Vm.SaveLayoutWidths();
            return;
        }
        // As perguntas são assíncronas: a janela fica aberta e fecha de novo quando confirmado.
        e.Cancel = true;
        if (!await Vm.ConfirmExitIfAskedAsync()) return;
        if (!await Vm.ConfirmSaveChangesAsync("sair")) return;
        _closeConfirmed = true;
        Close();
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(DashboardViewModel.ShowNumbers):
            case nameof(DashboardViewModel.ShowTimeInfo):
                ApplyListColumns();
                break;
            case nameof(DashboardViewModel.ExplorerRoot):
                ShowExplorerFolder(Vm.CurrentExplorerRoot);
                break;
            case nameof(DashboardViewModel.ExplorerRefreshTick):
                ShowExplorerFolder(_explorerFolder ?? Vm.CurrentExplorerRoot);
                break;
        }
    }

    private void ApplyListColumns()
    {
        NumberColumn.Width = Vm.ShowNumbers ? 40 : 0;
        TimeColumn.Width = Vm.ShowTimeInfo ? 80 : 0;
    }

    // ---- Teclado ----

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Digitando num campo, as teclas são do campo.
        if (Keyboard.FocusedElement is TextBoxBase or PasswordBox or ComboBox { IsEditable: true }) return;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (Vm.TryPlayerShortcut(key, Keyboard.Modifiers))
        {
            e.Handled = true;
            return;
        }
        if (Keyboard.Modifiers == ModifierKeys.None && Vm.TryTriggerCartHotkey(KeyCaptureDialog.KeyName(key)))
            e.Handled = true;
    }

    private void PlaylistList_KeyDown(object sender, KeyEventArgs e)
    {
        ICommand? command = (e.Key, Keyboard.Modifiers) switch
        {
            (Key.Delete, ModifierKeys.None) => Vm.DeleteOneCommand,
            (Key.C, ModifierKeys.Control) => Vm.CopySelectionCommand,
            (Key.V, ModifierKeys.Control) => Vm.PasteSelectionCommand,
            (Key.Enter, ModifierKeys.None) => Vm.PlaySelectedNowCommand,
            _ => null,
        };
        if (command?.CanExecute(null) != true) return;
        command.Execute(null);
        e.Handled = true;
    }

    // ---- Atalhos gravados (abaixar e hora certa) ----

    private async void DuckHotkey_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var key = KeyCaptureDialog.Capture(this, "Tecla de abaixar a música");
        if (key != null) await Vm.SetDuckHotkeyAsync(key);
    }

    private async void TimeHotkey_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var key = KeyCaptureDialog.Capture(this, "Tecla da hora certa");
        if (key != null) await Vm.SetTimeHotkeyAsync(key);
    }

    private async void DuckLevel_Click(object sender, RoutedEventArgs e)
    {
        var text = InputDialog.Ask(this, "Música abaixada",
            "Volume da música enquanto o locutor fala (5 a 95%):",
            ((int)Math.Round(Vm.DuckVolume * 100)).ToString());
        if (int.TryParse(text, out var percent)) await Vm.SetDuckLevelAsync(percent / 100f);
    }

    // ---- Janelas que nenhum comando abre ----

    private async void OpenScheduler_Click(object sender, RoutedEventArgs e)
    {
        if (!Vm.Allowed("scheduler", "O Agendador de eventos")) return;
        var store = _services.GetService<ISettingsStore>();
        var stored = store is null ? null : await store.GetAsync(SettingsViewModel.PasswordKey);
        if (!PasswordDialogs.Verify(this, stored, "o Agendador de eventos")) return;
        var window = _services.GetRequiredService<SchedulerWindow>();
        window.Owner = this;
        window.ShowDialog();
        await Vm.ReloadEventsAsync();
    }

    private void OpenProgrammer_Click(object sender, RoutedEventArgs e)
    {
        var window = _services.GetRequiredService<ProgrammerWindow>();
        window.Owner = this;
        window.ShowDialog();
    }

    private async void OpenAuxPlayers_Click(object sender, RoutedEventArgs e) =>
        await AuxPlayersDialog.EditAsync(this, _services.GetRequiredService<RadioAutomation.Audio.AuxiliaryPlayers>(),
            _services.GetRequiredService<IAudioEngine>(), _services.GetRequiredService<ISettingsStore>());

    private async void ProgramsMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, ProgramsMenu)) return;
        var programs = await Vm.LoadProgramsAsync();
        ProgramsMenu.Items.Clear();
        if (programs.Count == 0)
            ProgramsMenu.Items.Add(new MenuItem { Header = "(nenhum: use Editar programas…)", IsEnabled = false });
        foreach (var program in programs)
        {
            var item = new MenuItem { Header = program.Name };
            item.Click += (_, _) => Vm.RunExternalProgram(program);
            ProgramsMenu.Items.Add(item);
        }
    }

    /// <summary>Um item de "Listas recentes" (o caminho é o próprio item).</summary>
    private void RecentList_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is MenuItem { DataContext: string path } && Vm.OpenRecentListCommand.CanExecute(path))
            Vm.OpenRecentListCommand.Execute(path);
    }

    // ---- Tamanho dos painéis ----

    private void Splitter_DragDelta(object sender, DragDeltaEventArgs e)
    {
        var dx = e.HorizontalChange;
        var dy = e.VerticalChange;
        switch ((sender as FrameworkElement)?.Tag as string)
        {
            case "ExplorerWidth": Vm.ExplorerWidth = Math.Clamp(Vm.ExplorerWidth + dx, 150, 900); break;
            case "EventsWidth": Vm.EventsWidth = Math.Clamp(Vm.EventsWidth - dx, 150, 900); break;
            case "CartWallWidth": Vm.CartWallWidth = Math.Clamp(Vm.CartWallWidth - dx, 150, 900); break;
            case "PrincipalWidth": Vm.PrincipalWidth = Math.Clamp(Vm.PrincipalWidth + dx, 150, 900); break;
            case "JingleWidth": Vm.JingleWidth = Math.Clamp(Vm.JingleWidth - dx, 160, 700); break;
            case "StripHeight": Vm.StripHeight = Math.Clamp(Vm.StripHeight + dy, 90, 600); break;
            case "BlockHeight": Vm.BlockHeight = Math.Clamp(Vm.BlockHeight + dy, 30, 420); break;
            case "BandHeight": Vm.BandHeight = Math.Clamp(Vm.BandHeight - dy, 90, 440); break;
        }
    }

    // ---- Barra de posição (arrastar para adiantar ou voltar) ----

    private double ScrubFraction(MouseEventArgs e) =>
        ScrubBar.ActualWidth > 0 ? e.GetPosition(ScrubBar).X / ScrubBar.ActualWidth : 0;

    private void ScrubBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ScrubBar.CaptureMouse();
        Vm.ScrubTo(ScrubFraction(e));
        e.Handled = true;
    }

    private void ScrubBar_MouseMove(object sender, MouseEventArgs e)
    {
        if (ScrubBar.IsMouseCaptured) Vm.ScrubTo(ScrubFraction(e));
    }

    private void ScrubBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!ScrubBar.IsMouseCaptured) return;
        var fraction = ScrubFraction(e);
        ScrubBar.ReleaseMouseCapture();
        Vm.CommitScrub(fraction);
    }

    private void ScrubBar_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (Vm.IsScrubbing) Vm.CancelScrub();
    }

    // ---- Lista do ar: seleção, ativar, arrastar e soltar ----

    private void PlaylistList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        foreach (var removed in e.RemovedItems.OfType<PlaylistItemViewModel>())
            Vm.SelectedPlaylistItems.Remove(removed);
        foreach (var added in e.AddedItems.OfType<PlaylistItemViewModel>())
            if (!Vm.SelectedPlaylistItems.Contains(added)) Vm.SelectedPlaylistItems.Add(added);
    }

    private async void PlaylistList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RowUnder(e.OriginalSource) is { } item) await Vm.ActivateItemAsync(item);
    }

    private PlaylistItemViewModel? RowUnder(object? source) =>
        source is DependencyObject element
            && ItemsControl.ContainerFromElement(PlaylistList, element) is ListViewItem row
            ? row.DataContext as PlaylistItemViewModel
            : null;

    private void PlaylistList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        _dragStart = e.GetPosition(this);

    private void PlaylistList_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || !MovedEnough(e)) return;
        if (RowUnder(e.OriginalSource) is not { } item) return;
        DragDrop.DoDragDrop(PlaylistList, new DataObject(PlaylistRowFormat, item), DragDropEffects.Move);
    }

    private bool MovedEnough(MouseEventArgs e)
    {
        var delta = e.GetPosition(this) - _dragStart;
        return Math.Abs(delta.X) > SystemParameters.MinimumHorizontalDragDistance
               || Math.Abs(delta.Y) > SystemParameters.MinimumVerticalDragDistance;
    }

    private void PlaylistList_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(PlaylistRowFormat) ? DragDropEffects.Move
            : e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void PlaylistList_Drop(object sender, DragEventArgs e)
    {
        var target = RowUnder(e.OriginalSource);
        var targetIndex = target is null ? (int?)null : Vm.PlaylistItems.IndexOf(target);
        if (e.Data.GetData(PlaylistRowFormat) is PlaylistItemViewModel moved)
        {
            var from = Vm.PlaylistItems.IndexOf(moved);
            await Vm.ReorderAsync(from, targetIndex ?? Vm.PlaylistItems.Count - 1);
        }
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            await Vm.InsertDroppedPathsAsync(paths, targetIndex);
        }
    }

    // ---- Cartucheira ----

    private static CartViewModel? CartOf(object sender) =>
        sender is FrameworkElement { DataContext: CartViewModel cart } ? cart
        : sender is FrameworkElement { Tag: CartViewModel tagged } ? tagged
        : null;

    private async void Cart_Drop(object sender, DragEventArgs e)
    {
        if (CartOf(sender) is not { } cart) return;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths && File.Exists(paths[0]))
            await Vm.AssignCartFileAsync(cart, paths[0]);
        e.Handled = true;
    }

    private void CartStop_Click(object sender, RoutedEventArgs e)
    {
        if (CartOf(sender) is { } cart && Vm.StopCartCommand.CanExecute(cart)) Vm.StopCartCommand.Execute(cart);
    }

    private void CartPreview_Click(object sender, RoutedEventArgs e)
    {
        if (CartOf(sender) is { } cart) Vm.PreviewCart(cart);
    }

    private async void CartFile_Click(object sender, RoutedEventArgs e)
    {
        if (CartOf(sender) is { } cart) await Vm.AssignCartFileAsync(cart);
    }

    private async void CartRename_Click(object sender, RoutedEventArgs e)
    {
        if (CartOf(sender) is not { IsEmpty: false } cart) return;
        var name = InputDialog.Ask(this, "Renomear cartucho", "Nome do cartucho:", cart.Name);
        if (name != null) await Vm.RenameCartAsync(cart, name);
    }

    private async void CartColor_Click(object sender, RoutedEventArgs e)
    {
        if (CartOf(sender) is not { IsEmpty: false } cart) return;
        var colors = DashboardViewModel.CartColors;
        var index = ListDialogs.Choose(this, "Cor do cartucho", "Escolha a cor:", colors.ToList(), "OK");
        if (index is { } i) await Vm.SetCartColorAsync(cart, colors[i]);
    }

    private async void CartLoop_Click(object sender, RoutedEventArgs e)
    {
        if (CartOf(sender) is not { IsEmpty: false } cart) return;
        var m = cart.Model;
        await Vm.SetCartPlaybackAsync(cart, !m.LoopEnabled, m.FadeInMs, m.FadeOutMs, m.VolumeDb);
    }

    private async void CartFadeIn_Click(object sender, RoutedEventArgs e)
    {
        if (CartOf(sender) is not { IsEmpty: false } cart) return;
        var m = cart.Model;
        var text = InputDialog.Ask(this, "Fade de entrada", "Fade de entrada do cartucho (ms):", m.FadeInMs.ToString());
        if (int.TryParse(text, out var ms)) await Vm.SetCartPlaybackAsync(cart, m.LoopEnabled, ms, m.FadeOutMs, m.VolumeDb);
    }

    private async void CartFadeOut_Click(object sender, RoutedEventArgs e)
    {
        if (CartOf(sender) is not { IsEmpty: false } cart) return;
        var m = cart.Model;
        var text = InputDialog.Ask(this, "Fade de saída", "Fade de saída do cartucho (ms):", m.FadeOutMs.ToString());
        if (int.TryParse(text, out var ms)) await Vm.SetCartPlaybackAsync(cart, m.LoopEnabled, m.FadeInMs, ms, m.VolumeDb);
    }

    private async void CartVolume_Click(object sender, RoutedEventArgs e)
    {
        if (CartOf(sender) is not { IsEmpty: false } cart) return;
        var m = cart.Model;
        var text = InputDialog.Ask(this, "Volume do cartucho", "Volume do cartucho (dB, 0 = original):", m.VolumeDb.ToString());
        if (double.TryParse(text, out var db)) await Vm.SetCartPlaybackAsync(cart, m.LoopEnabled, m.FadeInMs, m.FadeOutMs, db);
    }

    private async void CartHotkey_Click(object sender, RoutedEventArgs e)
    {
        if (CartOf(sender) is not { IsEmpty: false } cart) return;
        var key = KeyCaptureDialog.Capture(this, "Tecla do cartucho " + cart.Name);
        if (key != null) await Vm.SetCartHotkeyAsync(cart, key.Length == 0 ? null : key);
    }

    private async void CartClear_Click(object sender, RoutedEventArgs e)
    {
        if (CartOf(sender) is { } cart) await Vm.ClearCartAsync(cart);
    }

    // ---- Explorador de arquivos ----

    private void ShowExplorerFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
        _explorerFolder = folder;
        ExplorerPath.Text = folder;
        var options = new EnumerationOptions { IgnoreInaccessible = true };
        try
        {
            ExplorerList.ItemsSource = Directory.EnumerateDirectories(folder, "*", options)
                .OrderBy(d => d, StringComparer.CurrentCultureIgnoreCase)
                .Select(d => new ExplorerEntry("📁 " + Path.GetFileName(d), d, true))
                .Concat(Directory.EnumerateFiles(folder, "*.*", options)
                    .Where(f => DashboardViewModel.AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
                    .Select(f => new ExplorerEntry(Path.GetFileName(f), f, false)))
                .ToList();
        }
        catch (IOException ex)
        {
            Vm.LastErrorMessage = $"Não foi possível ler a pasta '{folder}': {ex.Message}";
        }
    }

    private IReadOnlyList<ExplorerEntry> SelectedEntries() =>
        ExplorerList.SelectedItems.OfType<ExplorerEntry>().ToList();

    private void ExplorerUp_Click(object sender, RoutedEventArgs e)
    {
        if (_explorerFolder != null && Path.GetDirectoryName(_explorerFolder) is { } parent)
            ShowExplorerFolder(parent);
    }

    private void ExplorerRoot_Click(object sender, RoutedEventArgs e) => ShowExplorerFolder(Vm.CurrentExplorerRoot);

    private async void ExplorerList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ExplorerList.SelectedItem is not ExplorerEntry entry) return;
        if (entry.IsFolder) ShowExplorerFolder(entry.Path);
        else await Vm.InsertDroppedPathsAsync(new[] { entry.Path }, null);
    }

    private void ExplorerList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        _dragStart = e.GetPosition(this);

    private void ExplorerList_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || !MovedEnough(e)) return;
        var paths = SelectedEntries().Select(x => x.Path).ToArray();
        if (paths.Length == 0) return;
        DragDrop.DoDragDrop(ExplorerList, new DataObject(DataFormats.FileDrop, paths), DragDropEffects.Copy);
    }

    private async void ExplorerAdd_Click(object sender, RoutedEventArgs e)
    {
        var paths = SelectedEntries().Select(x => x.Path).ToList();
        if (paths.Count > 0) await Vm.InsertDroppedPathsAsync(paths, null);
    }

    private async void ExplorerRandom_Click(object sender, RoutedEventArgs e)
    {
        var folder = SelectedEntries().FirstOrDefault(x => x.IsFolder)?.Path ?? _explorerFolder;
        if (folder != null) await Vm.AddRandomFromFolderPathAsync(folder);
    }

    private void ExplorerPreview_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEntries().FirstOrDefault(x => !x.IsFolder) is { } file)
            Vm.PreviewFile(file.Path, Path.GetFileNameWithoutExtension(file.Path));
    }

    private async void ExplorerRename_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEntries().FirstOrDefault(x => !x.IsFolder) is not { } file) return;
        var oldName = Path.GetFileNameWithoutExtension(file.Path);
        var newName = InputDialog.Ask(this, "Renomear arquivo", "Novo nome do arquivo (sem a extensão):", oldName)?.Trim();
        if (string.IsNullOrEmpty(newName) || newName == oldName) return;
        var target = Path.Combine(Path.GetDirectoryName(file.Path)!, newName + Path.GetExtension(file.Path));
        if (await Vm.RenameLibraryFileAsync(file.Path, target)) ShowExplorerFolder(_explorerFolder);
    }

    // ---- Pedidos e notícias ----

    private void ShowUnread(int unread) => RequestsTab.Header = unread > 0 ? $"Pedidos ({unread})" : "Pedidos";

    private void BottomTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ReferenceEquals(e.OriginalSource, sender) && RequestsTab.IsSelected) Requests.MarkSeen();
    }
}
