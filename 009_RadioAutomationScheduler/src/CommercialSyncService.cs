/*
 * Reconciles the scheduler's commercial definitions with the campaigns active today. For each
 * original spot, it works out start times, builds a key from campaign, spot, distribution mode,
 * slot index and effective track, and creates a Comercial definition for any key not already
 * stored. A temporary spot that replaces an original and is active today supplies the track,
 * priority and validity for that original's definitions. Once every campaign is processed,
 * existing Comercial definitions whose stored key was not produced in this run are deleted.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Scheduler;

internal class CommercialSyncService
{
    private readonly ICampaignRepository _campaignRepository;
    private readonly IScheduler _scheduler;

    public CommercialSyncService(ICampaignRepository campaignRepository, IScheduler scheduler)
    {
        _campaignRepository = campaignRepository;
        _scheduler = scheduler;
    }

    public async Task SyncAsync()
    {
        var today = DateTime.Today;

        var activeCampaigns = await _campaignRepository.GetActiveAsync(today);
        var allDefinitions = await _scheduler.GetDefinitionsAsync();

        // This snapshot is taken before anything is created, so the cleanup loop only sees
        // definitions that existed when the run started. Definitions with a null payload are never
        // touched.
        var existingDefinitions = allDefinitions
            .Where(d => d.ItemType == SchedulerItemType.Comercial && d.TargetPayload != null)
            .ToList();

        // Collects every key produced across all campaigns; any existing definition whose key is
        // missing from this set is removed at the end.
        var desiredKeys = new HashSet<string>();

        foreach (var campaign in activeCampaigns)
        {
            var spots = await _campaignRepository.GetSpotsAsync(campaign.Id);

            // Build replacement map: spotId -> highest-priority active temp spot for that origem
            var replacementMap = spots
                .Where(s => s.IsTemporary && s.ReplacesSpotId.HasValue && IsSpotActive(s, today))
                .GroupBy(s => s.ReplacesSpotId!.Value)
                .ToDictionary(g => g.Key, g => g.OrderBy(s => s.Priority).First());

            // Only process original spots (not temporary) for scheduling
            var originalSpots = spots.Where(s => !s.IsTemporary);

            foreach (var spot in originalSpots)
            {
                // The effective track is part of the key. When a replacement becomes active or
                // expires, the key changes, so the old definition is deleted and a new one is
                // created.
                var effectiveSpot = replacementMap.TryGetValue(spot.Id, out var replacement) ? replacement : spot;

                // In any mode other than UniformSpread, each window yields one slot at its start
                // time and InsertionsPerDay is ignored.
                var times = campaign.DistributionMode == CommercialDistributionMode.UniformSpread
                    ? CommercialDistribution.Spread(campaign.TimeWindows, spot.InsertionsPerDay)
                    : campaign.TimeWindows.Select(w => w.From).ToList();

                for (int slot = 0; slot < times.Count; slot++)
                {
                    // The result has the form campaign:spot:mode:slot:track, e.g. 5:12:1:0:40. If
                    // the number of times shrinks, the keys for the higher slots disappear and
                    // their definitions are deleted.
                    var key = BuildKey(campaign.Id, spot.Id, (int)campaign.DistributionMode, slot, effectiveSpot.TrackId);
                    desiredKeys.Add(key);

                    // Only the key is compared, so a stored definition with the same key is kept
                    // as it is even if its start time or name would now differ.
                    var exists = existingDefinitions.Any(d => ExtractKey(d.TargetPayload) == key);
                    if (!exists)
                    {
                        var title = effectiveSpot.Track?.Title ?? spot.Track?.Title ?? "faixa";
                        var isTemp = effectiveSpot.IsTemporary;
                        var defName = isTemp
                            ? $"Comercial (temp.): {campaign.Name} — {title}"
                            : $"Comercial: {campaign.Name} — {title}";

                        // Validity is the overlap of the original and the effective spot: the
                        // later of the two start dates and the earlier of the two end dates, each
                        // falling back to the campaign's dates.
                        var newDef = new SchedulerDefinition
                        {
                            Name = defName,
                            ItemType = SchedulerItemType.Comercial,
                            TargetId = effectiveSpot.TrackId,
                            TargetPayload = JsonSerializer.Serialize(new
                            {
                                campaignId = campaign.Id,
                                clientId = campaign.ClientId,
                                spotId = spot.Id,
                                effectiveSpotId = effectiveSpot.Id,
                                ramo = campaign.ClientRamo,
                                isTemporary = isTemp,
                                minIntervalMinutes = campaign.MinIntervalMinutes,
                                slot = slot,
                                key = key
                            }),
                            RecurrenceType = SchedulerRecurrenceType.WeeklyDays,
                            RecurrenceConfig = JsonSerializer.Serialize(new { days = WeekdaysFromMask(campaign.WeekdaysMask) }),
                            StartTime = times[slot],
                            IsHardTime = false,
                            Priority = effectiveSpot.Priority,
                            ValidFrom = (spot.ValidFrom ?? campaign.StartDate) > (effectiveSpot.ValidFrom ?? campaign.StartDate)
                                ? (spot.ValidFrom ?? campaign.StartDate)
                                : (effectiveSpot.ValidFrom ?? campaign.StartDate),
                            // The end day counts whole: its midnight plus one day minus one tick.
                            ValidUntil = MinDate(spot.ValidUntil ?? campaign.EndDate, effectiveSpot.ValidUntil ?? campaign.EndDate).Date.AddDays(1).AddTicks(-1),
                            Enabled = true
                        };

                        await _scheduler.CreateDefinitionAsync(newDef);
                    }
                }
            }
        }

        foreach (var def in existingDefinitions)
        {
            var key = ExtractKey(def.TargetPayload);
            // Definitions whose payload has no readable key are kept.
            if (key != null && !desiredKeys.Contains(key))
            {
                await _scheduler.DeleteDefinitionAsync(def.Id);
            }
        }
    }

    /// <summary>
    /// Compares dates only; a missing bound leaves that side open.
    /// </summary>
    private static bool IsSpotActive(CommercialSpot spot, DateTime today)
    {
        if (spot.ValidFrom.HasValue && spot.ValidFrom.Value.Date > today) return false;
        if (spot.ValidUntil.HasValue && spot.ValidUntil.Value.Date < today) return false;
        return true;
    }

    private static DateTime MinDate(DateTime a, DateTime b) => a < b ? a : b;

    private static string BuildKey(int campaignId, int spotId, int mode, int slot, int effectiveTrackId) =>
        $"{campaignId}:{spotId}:{mode}:{slot}:{effectiveTrackId}";

    private static string? ExtractKey(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            return doc.RootElement.TryGetProperty("key", out var keyElement)
                ? keyElement.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Bit i set adds day i; e.g. mask 5 (binary 101) gives [0, 2].
    /// </summary>
    private static int[] WeekdaysFromMask(int mask)
    {
        var list = new List<int>();
        for (int i = 0; i < 7; i++)
            if ((mask & (1 << i)) != 0) list.Add(i);
        return list.ToArray();
    }
}
