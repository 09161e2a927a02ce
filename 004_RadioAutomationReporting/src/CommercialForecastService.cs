using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Reporting;

/// <summary>
/// Previsto (inserções/dia × dias ativos no período, soma dos spots do anunciante na campanha) × realizado
/// (entradas do comprovante de veiculação daquela campanha naquele período) -- o que justifica a cobrança.
/// </summary>
public class CommercialForecastService
{
    private readonly ICampaignRepository _campaignRepository;
    private readonly IPlayLogRepository _playLogRepository;

    public CommercialForecastService(ICampaignRepository campaignRepository, IPlayLogRepository playLogRepository)
    {
        _campaignRepository = campaignRepository;
        _playLogRepository = playLogRepository;
    }

    public async Task<IReadOnlyList<CommercialForecastRow>> GetAsync(DateTime from, DateTime to)
    {
        var allCampaigns = await _campaignRepository.GetAllAsync();
        // Only "comercial" entries (items that played for a campaign) count as realized, through
        // the whole end day.
        var allLogs = await _playLogRepository.QueryAsync(from: from, to: to.Date.AddDays(1).AddTicks(-1), itemType: "comercial");

        var logsByCampaign = allLogs
            .Where(l => l.CampaignId != null)
            .GroupBy(l => l.CampaignId!.Value)
            .ToDictionary(g => g.Key, g => g.Count());

        var result = new List<CommercialForecastRow>();
        foreach (var campaign in allCampaigns)
        {
            var effectiveFrom = from > campaign.StartDate ? from : campaign.StartDate;
            var effectiveTo = to < campaign.EndDate ? to : campaign.EndDate;
            // Skips campaigns whose date range does not overlap the requested period.
            if (effectiveFrom > effectiveTo)
                continue;

            var activeDays = CountActiveDays(effectiveFrom, effectiveTo, campaign.WeekdaysMask);

            // Spots temporários (`IsTemporary`) não entram na previsão; o realizado conta o que tocou.
            var campaignSpots = await _campaignRepository.GetSpotsAsync(campaign.Id);
            // Insertions per day summed over the permanent spots, e.g. spots of 3 and 2 give 5.
            var forecastPerDay = campaignSpots.Where(s => !s.IsTemporary).Sum(s => s.InsertionsPerDay);

            // For example, 5 insertions per day over 12 active days gives a forecast of 60.
            var forecastTotal = forecastPerDay * activeDays;
            // Campaigns with no logs leave realized at 0. Logs count over the whole requested
            // period, not only the clipped effective range.
            logsByCampaign.TryGetValue(campaign.Id, out var realized);

            result.Add(new CommercialForecastRow
            {
                CampaignId = campaign.Id,
                CampaignName = campaign.Name,
                ClientId = campaign.ClientId,
                ClientName = campaign.ClientName ?? string.Empty,
                PeriodFrom = effectiveFrom,
                PeriodTo = effectiveTo,
                ActiveDays = activeDays,
                ForecastPerDay = forecastPerDay,
                ForecastTotal = forecastTotal,
                Contracted = campaign.InsertionsContractedTotal,
                Realized = realized,
                FulfillmentPct = forecastTotal > 0 ? Math.Round(realized * 100.0 / forecastTotal, 1) : 0,
            });
        }

        return result.OrderBy(r => r.ClientName).ThenBy(r => r.CampaignName).ToList();
    }

    /// <summary>Conta os dias do período cujo dia da semana está marcado na máscara (bit 0 = domingo).</summary>
    private static int CountActiveDays(DateTime from, DateTime to, int weekdaysMask)
    {
        var count = 0;
        // Both ends are inclusive and the time of day is ignored, so Monday through Sunday with
        // mask 127 gives 7.
        for (var day = from.Date; day <= to.Date; day = day.AddDays(1))
        {
            var dayOfWeek = (int)day.DayOfWeek;
            // Bit n stands for DayOfWeek n, where Sunday is 0 and Saturday is 6, so mask 62 (bits
            // 1–5) selects Monday through Friday.
            if ((weekdaysMask & (1 << dayOfWeek)) != 0)
                count++;
        }

        return count;
    }
}

/// <summary>Uma linha da tabela previsto x realizado (um por campanha ativa no período).</summary>
public sealed class CommercialForecastRow
{
    public int CampaignId { get; init; }
    public string CampaignName { get; init; } = string.Empty;
    public int ClientId { get; init; }
    public string ClientName { get; init; } = string.Empty;
    public DateTime PeriodFrom { get; init; }
    public DateTime PeriodTo { get; init; }

    /// <summary>Dias do período em que a campanha está ativa (pelos dias da semana marcados na campanha).</summary>
    public int ActiveDays { get; init; }

    /// <summary>Soma de <c>InsertionsPerDay</c> dos spots não temporários da campanha.</summary>
    public int ForecastPerDay { get; init; }

    /// <summary><c>ForecastPerDay × ActiveDays</c> -- o "previsto" em inserções pedidas no período.</summary>
    public int ForecastTotal { get; init; }

    /// <summary>Total contratado em inserções (<c>Campaign.InsertionsContractedTotal</c>).</summary>
    public int Contracted { get; init; }

    /// <summary>Entradas de <c>comercial</c> no comprovante de veiculação para esta campanha no período.</summary>
    public int Realized { get; init; }

    /// <summary><c>Realized × 100 / ForecastTotal</c>. 0 quando <c>ForecastTotal</c> = 0.</summary>
    public double FulfillmentPct { get; init; }

    /// <summary>Rótulo compacto para o semáforo da UI: "OK" (cumpriu), "Parcial" (&gt;=80%), "Abaixo" (&lt;80%).</summary>
    public string StatusLabel => Realized >= ForecastTotal ? "OK" : Realized >= ForecastTotal * 0.8 ? "Parcial" : "Abaixo";
}
