/*
 * Backs a reports screen that loads clients and campaigns as filter choices, queries play log
 * entries for a date range with an optional client and campaign, and exports the loaded results to
 * PDF, CSV or Excel through a save dialog. A second section sums forecast against realized
 * insertions per contract and can export those rows as semicolon-separated CSV. Each export writes
 * what Results or ForecastRows hold from the last Search or CalcForecast. Editing a filter alone
 * does not change them.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Reporting;
using Microsoft.Win32;

namespace RadioAutomation.UI.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    private readonly PlayLogQueryService _queryService;
    private readonly CommercialForecastService _forecastService;

    [ObservableProperty] private DateTime filterFrom = DateTime.Today.AddDays(-7);
    /// <summary>
    /// With this default, Search ends its window at the last second of tomorrow, because it adds
    /// one more day and subtracts a second.
    /// </summary>
    [ObservableProperty] private DateTime filterTo = DateTime.Today.AddDays(1);
    [ObservableProperty] private ObservableCollection<Client> clients = new();
    [ObservableProperty] private Client? filterClient;
    [ObservableProperty] private ObservableCollection<Campaign> campaigns = new();
    [ObservableProperty] private Campaign? filterCampaign;
    [ObservableProperty] private ObservableCollection<PlayLogEntry> results = new();
    [ObservableProperty] private string statusText = string.Empty;

    // Forecast
    [ObservableProperty] private DateTime forecastFrom = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime forecastTo = DateTime.Today;
    [ObservableProperty] private ObservableCollection<CommercialForecastRow> forecastRows = new();
    [ObservableProperty] private string forecastStatusText = string.Empty;

    public ReportsViewModel(
        PlayLogQueryService queryService,
        CommercialForecastService forecastService,
        IClientRepository clientRepository,
        ICampaignRepository campaignRepository)
    {
        _queryService = queryService;
        _forecastService = forecastService;
        // The task is discarded, so the constructor returns before loading ends. Clients,
        // Campaigns and Results stay empty until InitializeAsync replaces them.
        _ = InitializeAsync(clientRepository, campaignRepository);
    }

    private async Task InitializeAsync(IClientRepository clientRepository, ICampaignRepository campaignRepository)
    {
        var clientList = await clientRepository.GetAllAsync();
        Clients = new ObservableCollection<Client>(clientList);

        var campList = await campaignRepository.GetAllAsync();
        Campaigns = new ObservableCollection<Campaign>(campList);

        // Runs the default query so results appear without a click.
        await Search();
    }

    [RelayCommand]
    private async Task Search()
    {
        // The upper bound makes the To date inclusive. A midnight FilterTo becomes 23:59:59 of
        // that same day. An unselected client or campaign passes a null id.
        var list = await _queryService.QueryAsync(
            FilterFrom, FilterTo.AddDays(1).AddSeconds(-1),
            FilterClient?.Id, FilterCampaign?.Id);

        // A new collection is assigned rather than the old one refilled, so the generated property
        // raises a change notification for bindings.
        Results = new ObservableCollection<PlayLogEntry>(list);
        // A count of exactly 1 takes the singular ending. Zero and larger counts take the plural.
        StatusText = $"{Results.Count} execuç{(Results.Count == 1 ? "ão" : "ões")} encontrada(s).";
    }

    [RelayCommand]
    private void ExportPdf()
    {
        var dlg = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = "comprovante.pdf" };
        // Cancelling the dialog returns before any file is written or the status changes.
        if (dlg.ShowDialog() != true) return;
        // The description comes from the current filter values, read at export time.
        AffidavitPdfGenerator.Generate(dlg.FileName, Results, BuildFilterDescription());
        StatusText = $"PDF salvo em {dlg.FileName}";
    }

    [RelayCommand]
    private void ExportCsv()
    {
        var dlg = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "comprovante.csv" };
        if (dlg.ShowDialog() != true) return;
        CsvExporter.Export(dlg.FileName, Results);
        StatusText = $"CSV salvo em {dlg.FileName}";
    }

    [RelayCommand]
    private void ExportExcel()
    {
        var dlg = new SaveFileDialog { Filter = "Excel|*.xlsx", FileName = "comprovante.xlsx" };
        if (dlg.ShowDialog() != true) return;
        ExcelExporter.Export(dlg.FileName, Results);
        StatusText = $"Excel salvo em {dlg.FileName}";
    }

    /// <summary>
    /// Always shows the period. Client and campaign parts are added only when one is selected, each
    /// joined by a middle dot.
    /// </summary>
    private string BuildFilterDescription() =>
        $"Período: {FilterFrom:dd/MM/yyyy} a {FilterTo:dd/MM/yyyy}" +
        (FilterClient != null ? $" · Cliente: {FilterClient.Name}" : "") +
        (FilterCampaign != null ? $" · Campanha: {FilterCampaign.Name}" : "");

    [RelayCommand]
    private async Task CalcForecast()
    {
        ForecastStatusText = "Calculando…";
        var rows = await _forecastService.GetAsync(ForecastFrom, ForecastTo);
        ForecastRows = new ObservableCollection<CommercialForecastRow>(rows);

        var totalForecast = rows.Sum(r => r.ForecastTotal);
        var totalRealized = rows.Sum(r => r.Realized);
        // Multiplying by 100.0 forces floating-point division. For example, 2 realized of 3
        // forecast gives 66.7 after rounding to one decimal. A zero forecast reports 0 instead of
        // dividing by zero.
        var pct = totalForecast > 0 ? Math.Round(totalRealized * 100.0 / totalForecast, 1) : 0;
        ForecastStatusText = $"{rows.Count} contrato(s) · Prev. total: {totalForecast} inserções · Realizado: {totalRealized} ({pct}%)";
    }

    [RelayCommand]
    private void ExportForecastCsv()
    {
        // Checked before the dialog opens, so an empty table never prompts for a file.
        if (ForecastRows.Count == 0) { ForecastStatusText = "Nenhum dado para exportar."; return; }
        var dlg = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "previsao_comerciais.csv" };
        if (dlg.ShowDialog() != true) return;

        var csv = new StringBuilder();
        // The header columns must stay in the same order as the fields written per row below.
        csv.AppendLine("Cliente;Contrato;Período De;Período Até;Dias Ativos;Prev./dia;Prev. Total;Contratado;Realizado;Cumprimento %;Status");
        foreach (var r in ForecastRows)
            csv.AppendLine($"{r.ClientName};{r.CampaignName};{r.PeriodFrom:dd/MM/yyyy};{r.PeriodTo:dd/MM/yyyy};{r.ActiveDays};{r.ForecastPerDay};{r.ForecastTotal};{r.Contracted};{r.Realized};{r.FulfillmentPct:0.0};{r.StatusLabel}");

        // Encoding.UTF8 writes a byte order mark, which lets spreadsheet programs detect the
        // encoding of the accented header.
        File.WriteAllText(dlg.FileName, csv.ToString(), Encoding.UTF8);
        ForecastStatusText = $"CSV salvo em {dlg.FileName}";
    }
}
