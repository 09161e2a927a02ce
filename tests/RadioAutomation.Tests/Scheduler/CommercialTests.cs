/*
 * Tests how commercial campaigns become scheduler events and how a commercial break is ordered.
 * The engine tests run SchedulerEngine on a SchedulerHost with its Clock replaced, so occurrences
 * come from a chosen current time. A tick at 10:00:05 falls inside the campaigns' 10–11 window,
 * and the on-air playlist then shows what the break aired and in what order. The theory calls
 * CommercialBlockOrder.OrderForBlock directly on slot items built by hand.
 */
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Scheduler;
using SlotItem = RadioAutomation.Scheduler.CommercialBlockOrder.SlotItem;

namespace RadioAutomation.Tests.Scheduler;

public class CommercialTests
{
    [Fact]
    public async Task Campaign_spots_become_events_and_the_break_keeps_the_client_apart()
    {
        using var host = new SchedulerHost();
        var engine = host.Get<SchedulerEngine>();
        var clients = host.Get<IClientRepository>();
        var campaigns = host.Get<ICampaignRepository>();
        // Tomorrow is inside every campaign's date range, and an 8:00 clock there comes before the
        // 10–11 window.
        var day = DateTime.Today.AddDays(1);
        engine.Clock = () => day.AddHours(8);

        var shop = await clients.AddAsync(new Client { Name = "Loja", Ramo = "Varejo" });
        var bakery = await clients.AddAsync(new Client { Name = "Padaria", Ramo = "Alimentos" });
        var expected = new List<(int TrackId, int ClientId)>();
        // The shop gets campaigns a and b and the bakery gets c; expected records each spot's
        // track and client in that creation order, so indexes 0 and 1 are the shop's.
        foreach (var (client, name) in new[] { (shop, "a"), (shop, "b"), (bakery, "c") })
        {
            var campaign = await campaigns.AddAsync(new Campaign
            {
                ClientId = client, Name = name, StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(10),
                DistributionMode = CommercialDistributionMode.FixedHour, MinIntervalMinutes = 0,
                TimeWindows = [new TimeWindow { From = TimeSpan.FromHours(10), To = TimeSpan.FromHours(11) }]
            });
            var track = await host.TrackAsync($"spot-{name}.wav");
            await campaigns.AddSpotAsync(new CommercialSpot { CampaignId = campaign, TrackId = track.Id });
            expected.Add((track.Id, client));
        }

        // Generating at 8:00 yields one comercial definition per campaign, three in all.
        await engine.RegenerateOccurrencesAsync();
        Assert.Equal(3, (await engine.GetDefinitionsAsync()).Count(d => d.ItemType == SchedulerItemType.Comercial));

        engine.Clock = () => day.AddHours(10).AddSeconds(5);
        await engine.RunTickAsync();

        // Two spots of the same client are split by the other client's spot, and every item carries its client.
        var items = await host.OnAirItemsAsync();
        Assert.Equal([expected[0], expected[2], expected[1]], items.Select(i => (i.TrackId!.Value, i.ClientId!.Value)));
    }

    [Fact]
    public async Task A_saved_campaign_reaches_the_scheduler_on_its_first_tick_and_airs_on_its_last_day()
    {
        using var host = new SchedulerHost();
        var engine = host.Get<SchedulerEngine>();
        var campaigns = host.Get<ICampaignRepository>();
        // StartDate and EndDate are both today, so today is the campaign's only and last day;
        // RegenerateOccurrencesAsync is never called in this test.
        var campaign = await campaigns.AddAsync(new Campaign
        {
            ClientId = await host.Get<IClientRepository>().AddAsync(new Client { Name = "Loja" }), Name = "a",
            StartDate = DateTime.Today, EndDate = DateTime.Today, DistributionMode = CommercialDistributionMode.FixedHour,
            TimeWindows = [new TimeWindow { From = TimeSpan.FromHours(10), To = TimeSpan.FromHours(11) }]
        });
        var spot = await host.TrackAsync("spot.wav");
        await campaigns.AddSpotAsync(new CommercialSpot { CampaignId = campaign, TrackId = spot.Id });

        engine.Clock = () => DateTime.Today.AddHours(8);
        // The 8:00 tick alone must pick up the saved campaign, so that the 10:00:05 tick airs its
        // spot.
        await engine.RunTickAsync();
        engine.Clock = () => DateTime.Today.AddHours(10).AddSeconds(5);
        await engine.RunTickAsync();

        Assert.Equal([spot.Id], (await host.OnAirItemsAsync()).Select(i => i.TrackId!.Value));
    }

    [Theory]
    // ramo, client per item (ids 1..n in that order) → expected id order
    [InlineData("A:1,A:2,B:3", "1,3,2")]          // same sector apart
    [InlineData("A:1,B:1,C:2", "1,3,2")]          // same client apart
    [InlineData("A:1,A:1", "1,2")]                // no alternative: keeps the order
    [InlineData(":1,:1,:2", "1,3,2")]             // no sector: the client still counts
    public void A_break_keeps_sector_and_client_apart(string slots, string expected)
    {
        // Each "ramo:client" pair becomes a SlotItem with id i + 1, a null sector when the ramo
        // part is empty, and the client number. For "A:1,A:2,B:3", items 1 and 2 share sector A,
        // so item 3 is moved between them.
        var items = slots.Split(',').Select(s => s.Split(':'))
            .Select((p, i) => new SlotItem(i + 1, p[0].Length == 0 ? null : p[0], int.Parse(p[1]), 100)).ToList();
        Assert.Equal(expected, string.Join(",", CommercialBlockOrder.OrderForBlock(items).Select(x => x.OccurrenceId)));
    }
}
