/*
 * Advertising campaign for a client, with a date range, contracted insertions, distribution mode,
 * time windows, minimum spacing in minutes, and a weekday check.
 */
using RadioAutomation.Core.Enums;

namespace RadioAutomation.Core.Models;

public class Campaign
{
    public int Id { get; set; }
    public int ClientId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int InsertionsContractedTotal { get; set; }
    public CommercialDistributionMode DistributionMode { get; set; }
    public int WeekdaysMask { get; set; } = 127;
    public List<TimeWindow> TimeWindows { get; set; } = [];
    public int MinIntervalMinutes { get; set; } = 20;
    public bool Active { get; set; } = true;
    public DateTime CreatedAt { get; set; }

    // Preenchidos em queries (JOIN de exibição) — não persistidos.
    public string? ClientName { get; set; }
    public string? ClientRamo { get; set; }

    /// <summary>
    /// WeekdaysMask holds one bit per DayOfWeek, with Sunday as bit 0, and the default 127 sets all
    /// seven bits; for example, mask 2 makes RunsOn(Monday) true and every other day false.
    /// </summary>
    public bool RunsOn(DayOfWeek dayOfWeek) => (WeekdaysMask & (1 << (int)dayOfWeek)) != 0;
}
