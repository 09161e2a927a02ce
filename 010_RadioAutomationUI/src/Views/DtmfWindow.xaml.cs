/*
 * Builds in code a window for editing the DtmfTriggerService configuration. It covers the master
 * switch, the sequence timeout and cooldown, and a list of rule cards. The constructor lays out a
 * fixed header, a scrolling rule list and a fixed footer, then Load fills the controls from the
 * service's current Config. Each card keeps its controls in a RuleFields record stored in its
 * Border's Tag, and Collect reads every card back from there into a fresh DtmfConfig. SaveAsync
 * refuses enabled rules that repeat a code and schedule, saves through the service and reloads
 * what the service now holds. While the window is open, a DispatcherTimer shows the service's last
 * event and tone history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RadioAutomation.Core.Models;
using RadioAutomation.Scheduler;
using MessageBox = System.Windows.MessageBox;

namespace RadioAutomation.UI.Views;

/// <summary>
/// Mapeamento do satélite: "quando a rede mandar este tom, faça isto aqui".
/// Os tons (DTMF) chegam pela entrada de linha da placa de som.
/// </summary>
public sealed class DtmfWindow : Window
{
    /// <summary>O que cada regra pode fazer, com o texto que o operador lê.</summary>
    private static readonly (DtmfAction Action, string Label)[] Actions =
    [
        (DtmfAction.LocalBlock, "Bloco de comerciais locais"),
        (DtmfAction.SatelliteOn, "Ligar o satélite"),
        (DtmfAction.SatelliteOff, "Desligar o satélite"),
        (DtmfAction.NextTrack, "Pular para a próxima faixa"),
        (DtmfAction.PlayFolder, "Tocar uma pasta de músicas"),
        (DtmfAction.FireCart, "Disparar um cartucho"),
    ];

    /// <summary>Os dias aparecem e são gravados assim, na ordem de DateTime.DayOfWeek.</summary>
    private static readonly string[] DayNames = ["Dom", "Seg", "Ter", "Qua", "Qui", "Sex", "Sáb"];

    private readonly DtmfTriggerService _service;
    /// <summary>
    /// Bank names offered in every card's editable bank combo; when a rule has no bank yet, the
    /// first name is put in as a suggestion.
    /// </summary>
    private readonly IReadOnlyList<string> _cartBanks;
    private readonly CheckBox _enabled;
    private readonly StackPanel _rules;
    private readonly TextBlock _status;
    private readonly TextBlock _history;
    private readonly System.Windows.Controls.TextBox _timeout;
    private readonly System.Windows.Controls.TextBox _cooldown;
    private readonly System.Windows.Controls.TextBox _test;
    /// <summary>
    /// Polls the service every 700 ms so the status and history lines follow incoming tones; it is
    /// stopped when the window closes.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _refresh;

    public DtmfWindow(DtmfTriggerService service, IReadOnlyList<string> cartBanks)
    {
        _service = service;
        _cartBanks = cartBanks;
        Title = "Satélite: disparo automático por DTMF";
        Width = 820;
        Height = 800;
        MinHeight = 560;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // Runs on SourceInitialized, the first point at which the WPF window has a native handle
        // to work on.
        SourceInitialized += (_, _) => DarkTitleBarHelper.Apply(this);
        // WPF looks up implicit styles by the exact type, so a Window subclass would not get the
        // app's Window style without this explicit resource reference.
        SetResourceReference(StyleProperty, typeof(Window));

        var hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85,
            Margin = new Thickness(0, 0, 0, 10),
            Text = "A rede manda um tom de telefone (DTMF) pelo satélite quando começa o intervalo comercial. "
                   + "Ligue o receptor de satélite na entrada de linha, escolha a entrada em Configurações e cadastre abaixo o que cada tom faz. "
                   + "Os blocos tocam comerciais da pasta Comerciais, sorteados sem repetir.",
        };

        _enabled = new CheckBox { Content = "Ligar o disparo automático por tons (DTMF) na entrada do satélite", Margin = new Thickness(0, 0, 0, 8) };

        _rules = new StackPanel();
        var add = new Button { Content = "+ Nova regra", MinWidth = 110, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 10) };
        // A new card starts from a DtmfRule with an empty Code and otherwise default values; it
        // lives only in the panel until Save collects it.
        add.Click += (_, _) => _rules.Children.Add(BuildRule(new DtmfRule { Code = string.Empty }));

        var timing = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        timing.Children.Add(new TextBlock { Text = "Tempo máximo entre tons de uma sequência (s):", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        timing.Children.Add(_timeout = new System.Windows.Controls.TextBox { Width = 70 });
        timing.Children.Add(new TextBlock { Text = "   Pausa depois de um disparo (s):", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        timing.Children.Add(_cooldown = new System.Windows.Controls.TextBox { Width = 70 });

        var test = new Button { Content = "Testar sequência", MinWidth = 130, Margin = new Thickness(8, 0, 0, 0) };
        // Only the typed text goes to the service, so edits made to cards and not yet saved are
        // not part of the test.
        test.Click += (_, _) => _service.Simulate(_test.Text);
        var testRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6) };
        testRow.Children.Add(new TextBlock { Text = "Teste sem satélite — digite os tons:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        testRow.Children.Add(_test = new System.Windows.Controls.TextBox { Text = "1", Width = 120 });
        testRow.Children.Add(test);

        var save = new Button { Content = "Salvar", IsDefault = true, MinWidth = 110, Margin = new Thickness(0, 0, 8, 0) };
        // Saving runs on the UI thread; the awaited service save lets the window stay responsive
        // while it completes.
        save.Click += async (_, _) => await SaveAsync();
        // IsCancel makes Esc close the window with no save, discarding card edits.
        var close = new Button { Content = "Fechar", IsCancel = true, MinWidth = 90 };
        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        buttons.Children.Add(save);
        buttons.Children.Add(close);

        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        _history = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Opacity = 0.8,
            TextWrapping = TextWrapping.Wrap,
        };

        // Cabeçalho fixo · área da rolagem (regras = lista) · rodapé fixo (teste + status + salvar).
        var header = new StackPanel { Margin = new Thickness(18, 16, 18, 4) };
        header.Children.Add(hint);
        header.Children.Add(_enabled);
        header.Children.Add(new TextBlock { Text = "Regras (tom → ação)", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 4) });

        var list = new StackPanel { Margin = new Thickness(18, 0, 18, 0) };
        list.Children.Add(_rules);
        list.Children.Add(add);

        var footer = new StackPanel { Margin = new Thickness(18, 4, 18, 14) };
        footer.Children.Add(new Separator { Margin = new Thickness(0, 0, 0, 6) });
        footer.Children.Add(timing);
        footer.Children.Add(testRow);
        footer.Children.Add(new TextBlock { Text = "Último acontecimento", FontWeight = FontWeights.SemiBold });
        footer.Children.Add(_status);
        footer.Children.Add(new TextBlock { Text = "Tons recebidos", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 2) });
        footer.Children.Add(_history);
        footer.Children.Add(buttons);

        // Row 0 and row 2 size to their content and row 1 takes the rest, so the footer with Save
        // stays visible and only the rule list scrolls, never shrinking below 160 pixels.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 160 });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(header, 0);
        var scroll = new System.Windows.Controls.ScrollViewer { Content = list, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        Grid.SetRow(footer, 2);
        root.Children.Add(header);
        root.Children.Add(scroll);
        root.Children.Add(footer);
        Content = root;

        // Load writes into _enabled, _timeout, _cooldown and _rules, so it must come after all of
        // them are created.
        Load(_service.Config);

        _refresh = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _refresh.Tick += (_, _) => RefreshStatus();
        _refresh.Start();
        // Without stopping the timer on Closed, it would keep ticking and touching this window's
        // controls after it is gone.
        Closed += (_, _) => _refresh.Stop();
        // Fills status and history at once instead of leaving them blank for the first 700 ms.
        RefreshStatus();
    }

    /// <summary>
    /// Replaces every card with ones built from the given config; SaveAsync calls it again so the
    /// window reflects what the service stored.
    /// </summary>
    private void Load(DtmfConfig config)
    {
        _enabled.IsChecked = config.Enabled;
        _timeout.Text = config.SequenceTimeoutSeconds.ToString();
        _cooldown.Text = config.CooldownSeconds.ToString();
        _rules.Children.Clear();
        foreach (var rule in config.Rules)
        {
            _rules.Children.Add(BuildRule(rule));
        }
    }

    /// <summary>Uma regra como cartão: tom + ação, e as âncoras de cada ação.</summary>
    private UIElement BuildRule(DtmfRule rule)
    {
        // Each control starts with the rule's value; nothing writes back to the rule, and Collect
        // later reads the controls instead.
        var on = new CheckBox { IsChecked = rule.Enabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), ToolTip = "Regra ligada" };
        var code = new System.Windows.Controls.TextBox
        {
            Text = rule.Code,
            Width = 100,
            MaxLength = 12,
            ToolTip = "Tons: 0-9, *, # e A-D. Ex.: 1  ou  *5  ou  123",
            Margin = new Thickness(0, 0, 8, 0),
        };
        var action = new System.Windows.Controls.ComboBox { Width = 230, Margin = new Thickness(0, 0, 8, 0) };
        foreach (var (_, label) in Actions)
        {
            action.Items.Add(label);
        }
        // FindIndex returns -1 when the rule's action is not in Actions, and Math.Max turns that
        // into 0, so such a rule opens as a local commercial block.
        action.SelectedIndex = Math.Max(0, Array.FindIndex(Actions, act => act.Action == rule.Action));

        var remove = new Button { Content = "Excluir", MinWidth = 70 };

        // Bloco local: quantos comerciais tocar, vinhetas de abertura e de fecho e a volta ao ao vivo.
        var count = new System.Windows.Controls.TextBox
        {
            Text = rule.Count.ToString(),
            Width = 64,
            TextAlignment = TextAlignment.Center,
            ToolTip = "Quantos comerciais tocar no bloco",
            Margin = new Thickness(0, 0, 4, 0),
        };
        var opening = new CheckBox { Content = "vinheta no começo", IsChecked = rule.OpeningVinheta, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        var closing = new CheckBox { Content = "vinheta no fim", IsChecked = rule.ClosingVinheta, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var back = new CheckBox { Content = "volta ao ao vivo (satélite ou stream)", IsChecked = rule.ReturnToSatellite, VerticalAlignment = VerticalAlignment.Center };
        var blockPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Parameters for the local block action, shown only while that action is selected.
        foreach (UIElement e in new UIElement[] { Label("Tocar"), count, Label("comerciais"), opening, closing, back })
        {
            blockPanel.Children.Add(e);
        }

        var folder = new System.Windows.Controls.TextBox { Text = rule.Folder, Width = 420, Margin = new Thickness(0, 0, 6, 0) };
        var pick = new Button { Content = "Escolher...", MinWidth = 90 };
        // The chosen folder only replaces the text box contents; an empty or cancelled dialog
        // leaves the text as it was.
        pick.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Pasta de músicas para tocar" };
            if (dialog.ShowDialog(this) == true)
            {
                folder.Text = dialog.FolderName;
            }
        };
        var folderPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (UIElement e in new UIElement[] { Label("Pasta:"), folder, pick })
        {
            folderPanel.Children.Add(e);
        }

        // Disparar um cartucho: a aba da cartucheira e a posição do cartucho nela.
        var bank = new System.Windows.Controls.ComboBox { Width = 180, IsEditable = true, Text = rule.CartBank, Margin = new Thickness(0, 0, 8, 0) };
        // Bank names are suggestions; because the combo is editable, Collect reads its Text, which
        // may be a name not in the list.
        foreach (var b in _cartBanks)
        {
            bank.Items.Add(b);
        }
        // Sem aba escolhida, sugere a primeira.
        if (string.IsNullOrWhiteSpace(rule.CartBank) && _cartBanks.Count > 0)
        {
            bank.Text = _cartBanks[0];
        }

        var slot = new System.Windows.Controls.TextBox
        {
            Text = rule.CartSlot.ToString(),
            Width = 64,
            TextAlignment = TextAlignment.Center,
            ToolTip = "Posição do cartucho na aba (1 = primeiro)",
        };
        var cart = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (UIElement e in new UIElement[] { Label("Aba da cartucheira:"), bank, Label("cartucho nº"), slot })
        {
            cart.Children.Add(e);
        }

        // The checkbox position is the day number (0 = Sunday, as in DayOfWeek), so a rule whose
        // Days holds 1 and 5 opens with Seg and Sex ticked; Collect maps positions back the same
        // way.
        var days = DayNames.Select((n, i) => new CheckBox
        {
            Content = n,
            IsChecked = rule.Days.Contains(i),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }).ToArray();
        var from = new System.Windows.Controls.TextBox { Text = rule.TimeFrom, Width = 86, TextAlignment = TextAlignment.Center, ToolTip = "Ex.: 08:00. Vazio nos dois = o dia todo" };
        var to = new System.Windows.Controls.TextBox { Text = rule.TimeTo, Width = 86, TextAlignment = TextAlignment.Center, ToolTip = "Ex.: 18:00. Se for menor que o início, passa da meia-noite" };
        var when = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        when.Children.Add(Label("Vale em:"));
        foreach (var d in days)
        {
            when.Children.Add(d);
        }
        // The schedule row is shown for every action, unlike the action-specific rows above it.
        foreach (UIElement e in new UIElement[]
        {
            Label("  das"), from, Label("às"), to, new TextBlock { Text = "  (vazio = sempre)", Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center, FontSize = 11 },
        })
        {
            when.Children.Add(e);
        }

        // Chooses panels by combo index, which relies on the order of Actions: 0 is LocalBlock, 4
        // PlayFolder and 5 FireCart. The other actions show no parameter row, and reordering
        // Actions means updating these numbers.
        void ShowForKind()
        {
            var kind = action.SelectedIndex;
            // Hidden panels keep their values, and Collect still reads them into the rule whatever
            // action is selected.
            blockPanel.Visibility = kind == 0 ? Visibility.Visible : Visibility.Collapsed;
            folderPanel.Visibility = kind == 4 ? Visibility.Visible : Visibility.Collapsed;
            cart.Visibility = kind == 5 ? Visibility.Visible : Visibility.Collapsed;
        }
        action.SelectionChanged += (_, _) => ShowForKind();
        ShowForKind();

        // A primeira linha tem o tom e a ação; as de baixo, os parâmetros de cada ação.
        var first = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        foreach (UIElement e in new UIElement[] { on, Label("Tom:"), code, action, remove })
        {
            first.Children.Add(e);
        }
        blockPanel.Margin = new Thickness(0, 0, 0, 6);
        folderPanel.Margin = new Thickness(0, 0, 0, 6);
        cart.Margin = new Thickness(0, 0, 0, 6);
        when.Margin = new Thickness(0, 0, 0, 6);

        var stack = new StackPanel();
        stack.Children.Add(first);
        stack.Children.Add(blockPanel);
        stack.Children.Add(folderPanel);
        stack.Children.Add(cart);
        stack.Children.Add(when);

        var border = new System.Windows.Controls.Border
        {
            Child = stack,
            Padding = new Thickness(10, 8, 10, 4),
            Margin = new Thickness(0, 0, 0, 8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.DimGray,
            Tag = new RuleFields(on, code, action, count, back, opening, closing, folder, bank, slot, days, from, to, rule),
        };
        // Removal only takes the card out of the panel; the rule disappears from the service's
        // config only after Save.
        remove.Click += (_, _) => _rules.Children.Remove(border);
        return border;
    }

    /// <summary>
    /// Rebuilds the whole config from the controls, using fixed fallbacks when a number does not
    /// parse: 3 s timeout, 8 s cooldown, 4 commercials and slot 1.
    /// </summary>
    private DtmfConfig Collect()
    {
        var config = new DtmfConfig
        {
            Enabled = _enabled.IsChecked == true,
            SequenceTimeoutSeconds = int.TryParse(_timeout.Text, out var t) ? t : 3,
            CooldownSeconds = int.TryParse(_cooldown.Text, out var c) ? c : 8,
            Rules = [],
        };
        // Every child of _rules is assumed to be a Border made by BuildRule, since its Tag is cast
        // to RuleFields with no check.
        foreach (UIElement child in _rules.Children)
        {
            var f = (RuleFields)((System.Windows.Controls.Border)child).Tag;
            config.Rules.Add(new DtmfRule
            {
                Enabled = f.On.IsChecked == true,
                Code = DtmfConfig.NormalizeCode(f.Code.Text),
                Action = Actions[Math.Max(0, f.Action.SelectedIndex)].Action,
                Count = int.TryParse(f.Count.Text, out var n) ? n : 4,
                ReturnToSatellite = f.Back.IsChecked == true,
                OpeningVinheta = f.Opening.IsChecked == true,
                ClosingVinheta = f.Closing.IsChecked == true,
                Folder = f.Folder.Text.Trim(),
                CartBank = (f.Bank.Text ?? string.Empty).Trim(),
                CartSlot = int.TryParse(f.Slot.Text, out var slot) ? Math.Max(1, slot) : 1,
                Days = f.Days.Select((d, i) => (d, i)).Where(x => x.d.IsChecked == true).Select(x => x.i).ToList(),
                TimeFrom = ValidTime(f.From.Text),
                TimeTo = ValidTime(f.To.Text),
                // A nota da regra original volta intacta.
                Note = f.Original.Note,
            });
        }
        return config;
    }

    /// <summary>"08:00", normalizado. Texto que não é horário vira vazio (a regra fica "o dia todo").</summary>
    private static string ValidTime(string text)
    {
        // Accepts only a TimeSpan from zero up to, but not including, one day and rewrites it as
        // hh:mm, so "8:5" becomes "08:05". A bare "8" parses as eight days and fails the range
        // test, and any text that fails either check becomes empty.
        return TimeSpan.TryParse((text ?? string.Empty).Trim(), out var t) && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1)
            ? t.ToString(@"hh\:mm")
            : string.Empty;
    }

    /// <summary>Os campos que uma regra carrega dentro da janela.</summary>
    private sealed record RuleFields(
        CheckBox On,
        System.Windows.Controls.TextBox Code,
        System.Windows.Controls.ComboBox Action,
        System.Windows.Controls.TextBox Count,
        CheckBox Back,
        CheckBox Opening,
        CheckBox Closing,
        System.Windows.Controls.TextBox Folder,
        System.Windows.Controls.ComboBox Bank,
        System.Windows.Controls.TextBox Slot,
        CheckBox[] Days,
        System.Windows.Controls.TextBox From,
        System.Windows.Controls.TextBox To,
        DtmfRule Original);

    private async System.Threading.Tasks.Task SaveAsync()
    {
        // Validation runs on the collected config, so codes have already been normalized and
        // invalid times emptied when duplicates are compared.
        var config = Collect();
        // Only enabled rules with a non-empty code take part, grouped by code together with the
        // WhenText() result. Two disabled rules, or rules with the same code but different
        // WhenText(), pass.
        var clash = config.Rules
            .Where(r => r.Enabled && r.Code.Length > 0)
            .GroupBy(r => (r.Code, r.WhenText()))
            .FirstOrDefault(g => g.Count() > 1);
        // On a clash nothing is sent to the service and the cards stay as the operator left them.
        if (clash is not null)
        {
            MessageBox.Show(this, $"O tom {clash.Key.Code} está em duas regras para o mesmo dia e horário. Use horários diferentes ou apague uma.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await _service.SaveAsync(config);
        // Reloading from the service rebuilds every card, so the window then shows the stored
        // config rather than the edited controls.
        Load(_service.Config);
        // The message is chosen from the master switch in the config that was just saved.
        MessageBox.Show(this, config.Enabled ? "Salvo. A rádio está escutando a entrada do satélite à procura dos tons." : "Salvo. O disparo automático está desligado.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void RefreshStatus()
    {
        _status.Text = _service.LastEvent;
        // Shows the last eight History entries in reverse order, or "(nenhum)" when the history is
        // empty.
        var lines = _service.History;
        _history.Text = lines.Count == 0 ? "(nenhum)" : string.Join("\n", lines.TakeLast(8).Reverse());
    }

    /// <summary>Rótulo curto da barra de parâmetros, centrado na vertical.</summary>
    private static TextBlock Label(string text)
        => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
}
