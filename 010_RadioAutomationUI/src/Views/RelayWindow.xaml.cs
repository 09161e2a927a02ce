/*
 * Lets the operator keep a list of web radio stations and relay one in place of the playlist,
 * either right away or as a hard-timed scheduler command. Choosing a station in the list fills the
 * name and URL boxes. Both the immediate and the scheduled path read those boxes and the
 * hours/minutes duration through TryReadRadio, so they can relay a station that was typed but
 * never saved. UpdateSummary rebuilds a plain-language preview whenever the duration, start time
 * or recurrence changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RadioAutomation.Audio;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.UI.Views;

public partial class RelayWindow : Window
{
    private readonly IScheduler _scheduler;
    private readonly IStreamingSourceRepository _stations;
    private readonly IWebRadioService _webRadio;
    private List<StreamingSource> _items = new();
    /// <summary>
    /// Stays true while the constructor sets the initial selections, so the change handlers they
    /// trigger skip UpdateSummary until every control is set.
    /// </summary>
    private bool _loading = true;

    public RelayWindow(IScheduler scheduler, IStreamingSourceRepository stations, IWebRadioService webRadio)
    {
        InitializeComponent();
        _scheduler = scheduler;
        _stations = stations;
        _webRadio = webRadio;
        SourceInitialized += (_, _) => DarkTitleBarHelper.Apply(this);

        // Durations run from 0 h 0 min up to 12 h 45 min in quarter-hour steps. The default is 1 h
        // 0 min.
        HoursBox.ItemsSource = Enumerable.Range(0, 13).ToList();
        MinutesBox.ItemsSource = new[] { 0, 15, 30, 45 };
        HoursBox.SelectedItem = 1;
        MinutesBox.SelectedItem = 0;
        DateBox.SelectedDate = DateTime.Today;
        _loading = false;

        Loaded += async (_, _) => await ReloadStationsAsync();
        UpdateSummary();
    }

    /// <summary>
    /// Output entries are left out and the rest are sorted by name. After a save the given id is
    /// reselected; otherwise the first station is selected, or nothing if the list is empty.
    /// </summary>
    private async Task ReloadStationsAsync(int? select = null)
    {
        var all = await _stations.GetAllAsync();
        _items = all.Where(s => !s.IsOutput).OrderBy(s => s.Name).ToList();
        StationBox.ItemsSource = _items;
        StationBox.SelectedItem = select is { } id
            ? _items.FirstOrDefault(s => s.Id == id)
            : _items.FirstOrDefault();
    }

    private StreamingSource? Selected => StationBox.SelectedItem as StreamingSource;

    private void StationBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var s = Selected;
        if (s is not null)
        {
            NameBox.Text = s.Name;
            UrlBox.Text = s.Url;
        }
        UpdateSummary();
    }

    private async void SaveStation_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        var url = UrlBox.Text.Trim();
        if (name.Length == 0) { Say("Dê um nome para a rádio."); return; }
        if (!WebRadioService.IsValidUrl(url)) { Say("O endereço precisa começar com http:// ou https://"); return; }

        // Update the station with this name, or create a new one, so it never
        // clobbers a different station.
        var existing = _items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.CurrentCultureIgnoreCase));
        // If no station has this name, the selected one is reused only when its name matches too.
        // So typing a new name over a selected station "A" creates a new entry instead of renaming
        // "A".
        var target = existing ?? Selected;
        var s = (target is not null && string.Equals(target.Name, name, StringComparison.CurrentCultureIgnoreCase))
            ? target
            : new StreamingSource();
        s.Name = name; s.Url = url;
        s.Kind = StreamingSourceKind.HttpShoutcast;
        s.IsOutput = false;

        var id = await _stations.UpsertAsync(s);
        // A station whose Id is still 0 is treated as new, so the id returned by UpsertAsync is
        // the one reselected.
        await ReloadStationsAsync(s.Id != 0 ? s.Id : id);
        Say("Rádio salva.", ok: true);
    }

    private async void DeleteStation_Click(object sender, RoutedEventArgs e)
    {
        var s = Selected;
        if (s is null) return;
        if (MessageBox.Show(this, $"Excluir a rádio \"{s.Name}\" da lista?", "Excluir rádio",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        await _stations.DeleteAsync(s.Id);
        // The boxes are cleared first because the reload that follows selects another station,
        // which refills them.
        NameBox.Text = UrlBox.Text = string.Empty;
        await ReloadStationsAsync();
    }

    private void Recurrence_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events on the radio buttons can fire while the XAML is still loading, before
        // DaysPanel is assigned.
        if (DaysPanel is null) return;
        DaysPanel.Visibility = WeekdaysRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        DateBox.Visibility = DateRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        UpdateSummary();
    }

    private void Duration_Changed(object sender, SelectionChangedEventArgs e) => UpdateSummary();
    private void TimeBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateSummary();

    private TimeSpan Duration
    {
        get
        {
            // Each part falls back to 0 when nothing is selected, so 1 h plus 30 min gives 90
            // minutes.
            var h = HoursBox.SelectedItem is int hh ? hh : 0;
            var m = MinutesBox.SelectedItem is int mm ? mm : 0;
            return TimeSpan.FromMinutes(h * 60 + m);
        }
    }

    private void UpdateSummary()
    {
        if (_loading || SummaryText is null) return;
        var dur = Duration;
        if (dur <= TimeSpan.Zero)
        {
            SummaryText.Text = "Escolha pelo menos alguns minutos de duração.";
            return;
        }
        // The hours part appears only when at least one whole hour is set. 2 h 0 min gives
        // "Duração: 2 h.", and 45 min gives only the minutes part.
        var text = $"Duração: {(dur.Hours + dur.Days * 24 > 0 ? $"{(int)dur.TotalHours} h" : "")}" +
                   $"{(dur.Minutes > 0 ? $" {dur.Minutes} min" : "")}.";
        if (TimeSpan.TryParse(TimeBox.Text, out var start))
            text += $" Entra às {start:hh\\:mm} e a playlist volta às {(start + dur):hh\\:mm}.";
        SummaryText.Text = text.Trim();
    }

    private void Say(string message, bool ok = false)
    {
        StatusText.Foreground = ok
            ? (Brush)FindResource("SuccessBrush")
            : (Brush)FindResource("WarningBrush");
        StatusText.Text = message;
    }

    /// <summary>
    /// Checks run in order (name, URL, duration), and only the first failure is reported.
    /// </summary>
    private bool TryReadRadio(out string name, out string url)
    {
        name = NameBox.Text.Trim();
        url = UrlBox.Text.Trim();
        if (name.Length == 0) { Say("Escolha ou cadastre a rádio (nome)."); return false; }
        if (!WebRadioService.IsValidUrl(url)) { Say("O endereço do stream precisa começar com http:// ou https://"); return false; }
        if (Duration <= TimeSpan.Zero) { Say("Escolha quanto tempo a transmissão dura."); return false; }
        return true;
    }

    private async void Now_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadRadio(out var name, out var url)) return;
        Say("Conectando na rádio...", ok: true);
        var ok = await _scheduler.StartRelayNowAsync(name, url, Duration);
        if (ok)
        {
            Say($"No ar: {name}. A playlist volta em {(int)Duration.TotalHours} h {Duration.Minutes} min.", ok: true);
            // The window closes only on success. On failure it stays open with the service's last
            // error or a generic message.
            Close();
        }
        else
        {
            Say(_webRadio.LastError ?? "Não foi possível entrar na rádio.");
        }
    }

    private async void Schedule_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadRadio(out var name, out var url)) return;
        // Seconds typed into the box are dropped when the definition is built. A value such as
        // 25:00 or a negative time is rejected.
        if (!TimeSpan.TryParse(TimeBox.Text, out var start) || start < TimeSpan.Zero || start >= TimeSpan.FromDays(1))
        {
            Say("Hora inválida — escreva assim: 20:00");
            return;
        }

        var definition = new SchedulerDefinition
        {
            Name = $"Retransmissão: {name}",
            ItemType = SchedulerItemType.Command,
            TargetPayload = SchedulerCommandPayload.BuildRadio(name, url, (int)Math.Round(Duration.TotalMinutes)),
            StartTime = new TimeSpan(start.Hours, start.Minutes, 0),
            IsHardTime = true,
            Priority = 50,
            Enabled = true,
            CreatedAt = DateTime.UtcNow
        };

        if (DateRadio.IsChecked == true)
        {
            definition.RecurrenceType = SchedulerRecurrenceType.SpecificDate;
            definition.RecurrenceConfig = System.Text.Json.JsonSerializer.Serialize(
                new { date = (DateBox.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd") });
        }
        else if (WeekdaysRadio.IsChecked == true)
        {
            var days = DaysPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true)
                .Select(c => int.Parse((string)c.Tag)).ToArray();
            if (days.Length == 0) { Say("Marque os dias da semana."); return; }
            definition.RecurrenceType = SchedulerRecurrenceType.Weekdays;
            definition.RecurrenceConfig = System.Text.Json.JsonSerializer.Serialize(new { days });
        }
        else
        {
            definition.RecurrenceType = SchedulerRecurrenceType.OneShot;
        }

        await _scheduler.CreateDefinitionAsync(definition);
        // Occurrences are regenerated right after the definition is created, so the new relay
        // shows in the event list without waiting.
        await _scheduler.RegenerateOccurrencesAsync();
        Say($"Agendado: {name}, às {start:hh\\:mm}, por {(int)Duration.TotalHours} h {Duration.Minutes} min. Aparece na lista de eventos (dá para ativar/desativar).", ok: true);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
