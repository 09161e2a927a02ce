/*
 * Checks reporting end to end over a DataHost that also registers audio and reporting services.
 * Playback through the audio engine must produce play-log rows and count toward a campaign's
 * forecast. The play-log query must filter by period, client and campaign, the forecast must
 * include its whole end day, and the PDF, CSV and XLSX exporters must carry every queried row.
 * Helpers add a client with a campaign running a week either side of today, and tracks backed by
 * real WAV files of a given length. The log is polled because rows cannot be assumed written when
 * playback calls return.
 */
using System.Text;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Audio;
using RadioAutomation.Data;
using RadioAutomation.Reporting;
using RadioAutomation.Tests.Audio;
using RadioAutomation.Tests.Data;

namespace RadioAutomation.Tests.Reporting;

public sealed class ReportingTests : IDisposable
{
    private readonly DataHost _host = new(s => s.AddRadioAutomationAudio().AddRadioAutomationReporting());

    public void Dispose() => _host.Dispose();

    private T Get<T>() where T : notnull => _host.Get<T>();

    private async Task<(int ClientId, int CampaignId)> AddCampaignAsync(string client, string campaign)
    {
        var clientId = await Get<IClientRepository>().AddAsync(new Client { Name = client });
        var campaignId = await Get<ICampaignRepository>().AddAsync(new Campaign
        {
            ClientId = clientId, Name = campaign, StartDate = DateTime.Today.AddDays(-7), EndDate = DateTime.Today.AddDays(7)
        });
        return (clientId, campaignId);
    }

    /// <summary>
    /// The track's DurationMs equals the length of the WAV actually written, so logged durations
    /// can be compared with it.
    /// </summary>
    private Task<int> AddTrackAsync(string title, int ms)
        => Get<ITrackRepository>().AddAsync(new Track { Title = title, FilePath = _host.Wav(title + ".wav", ms), DurationMs = ms });

    /// <summary>
    /// Polls up to 100 times, 50 ms apart, for about five seconds in all, and returns as soon as
    /// count rows exist. After the last try it returns whatever the query gives, so the caller's
    /// assertions show what was logged.
    /// </summary>
    private static async Task<IReadOnlyList<PlayLogEntry>> WaitForLogAsync(PlayLogQueryService query, int count)
    {
        for (var i = 0; i < 100; i++)
        {
            var rows = await query.QueryAsync();
            if (rows.Count >= count) return rows;
            await Task.Delay(50);
        }

        return await query.QueryAsync();
    }

    [Fact]
    public async Task Items_that_play_and_end_are_logged_and_an_ad_counts_toward_its_campaign_forecast()
    {
        var (clientId, campaignId) = await AddCampaignAsync("Padaria Central", "Pão Quente");
        var adTrack = await AddTrackAsync("Spot Pão Quente", 500);
        var song = await AddTrackAsync("Canção", 10_000);
        // Three insertions per day is what the forecast below expects as its total for a one-day
        // period.
        await Get<ICampaignRepository>().AddSpotAsync(new CommercialSpot { CampaignId = campaignId, TrackId = adTrack, InsertionsPerDay = 3 });
        var playlists = Get<IPlaylistRepository>();
        var onAir = await playlists.GetOrCreateOnAirPlaylistAsync();
        // The song's playlist item id is kept to recognise when that item is on air.
        var songItem = await playlists.AddItemAsync(new PlaylistItem { PlaylistId = onAir.Id, ItemType = PlaylistItemType.Audio, TrackId = song });
        await playlists.AddItemAsync(new PlaylistItem
        {
            PlaylistId = onAir.Id, ItemType = PlaylistItemType.Audio, TrackId = adTrack, CampaignId = campaignId, ClientId = clientId
        });
        // Resolved only so that the logging service is constructed before playback starts; nothing
        // calls it directly.
        Get<PlaybackLoggingService>();
        var engine = Get<IAudioEngine>();

        // The song is skipped into the ad, which plays to its end.
        engine.SetQueue(await playlists.GetItemsAsync(onAir.Id));
        await engine.PlayAsync();
        // Waiting until the song is on air makes NextAsync act on the song and not on a queue that
        // has not started yet.
        await AudioRig.WaitForAsync(() => engine.OnAir?.PlaylistItemId == songItem);
        await engine.NextAsync();
        var log = await WaitForLogAsync(Get<PlayLogQueryService>(), 2);

        var ad = Assert.Single(log, e => e.TrackId == adTrack);
        // The ad plays its full 500 ms and is logged as comercial / tocado with its campaign; the
        // skipped song is logged as track / pulado with a snapshot of its title.
        Assert.Equal(("comercial", "tocado", campaignId, 500), (ad.ItemType, ad.Status, ad.CampaignId, ad.DurationMs));
        var played = Assert.Single(log, e => e.TrackId == song);
        Assert.Equal(("track", "pulado", "Canção"), (played.ItemType, played.Status, played.TitleSnapshot));

        // The period runs from today's midnight to one tick before tomorrow: one active day at
        // three insertions gives a forecast of 3, with one realized airing.
        var forecast = Assert.Single(await Get<CommercialForecastService>().GetAsync(DateTime.Today, DateTime.Today.AddDays(1).AddTicks(-1)));
        Assert.Equal((campaignId, "Padaria Central", 1, 3, 1), (forecast.CampaignId, forecast.ClientName, forecast.ActiveDays, forecast.ForecastTotal, forecast.Realized));
    }

    [Fact]
    public async Task Play_log_query_filters_by_period_client_and_campaign()
    {
        var (clientA, campaignA1) = await AddCampaignAsync("Cliente A", "A1");
        var (_, campaignA2) = await AddCampaignAsync("Cliente A2", "A2");
        var (clientB, campaignB) = await AddCampaignAsync("Cliente B", "B1");
        var repository = Get<IPlayLogRepository>();
        var today = DateTime.Today.AddHours(10);
        // Five rows: A1 yesterday and today, A2 and B today, and a music row with no client or
        // campaign, logged as track.
        foreach (var (title, at, client, campaign) in new (string, DateTime, int?, int?)[]
                 {
                     ("a1-ontem", today.AddDays(-1), clientA, campaignA1), ("a1-hoje", today, clientA, campaignA1),
                     ("a2-hoje", today, clientA, campaignA2), ("b-hoje", today, clientB, campaignB), ("musica", today, null, null)
                 })
            await repository.AddAsync(new PlayLogEntry
            {
                PlayedAt = at, TitleSnapshot = title, ClientId = client, CampaignId = campaign,
                ItemType = campaign is null ? "track" : "comercial"
            });
        var query = Get<PlayLogQueryService>();

        // Sorting the titles makes each comparison independent of the query's row order.
        async Task<string[]> Titles(DateTime? from = null, DateTime? to = null, int? clientId = null, int? campaignId = null)
            => (await query.QueryAsync(from, to, clientId, campaignId)).Select(e => e.TitleSnapshot).Order().ToArray();

        Assert.Equal(["a1-hoje", "a2-hoje", "b-hoje", "musica"], await Titles(from: DateTime.Today, to: DateTime.Today.AddDays(1)));
        // A to bound of today's midnight excludes today's 10:00 rows, so only yesterday's row
        // remains.
        Assert.Equal(["a1-ontem"], await Titles(from: DateTime.Today.AddDays(-1), to: DateTime.Today));
        // a2-hoje is included because its row carries clientA's id, even though its campaign was
        // created for another client: the filter goes by the row's ClientId.
        Assert.Equal(["a1-hoje", "a1-ontem", "a2-hoje"], await Titles(clientId: clientA));
        Assert.Equal(["a1-hoje", "a1-ontem"], await Titles(campaignId: campaignA1));
        Assert.Equal(["a1-hoje"], await Titles(from: DateTime.Today, clientId: clientA, campaignId: campaignA1));
    }

    [Fact]
    public async Task The_forecast_counts_the_airings_of_its_whole_end_day()
    {
        var (clientId, campaignId) = await AddCampaignAsync("Padaria Central", "Pão Quente");
        // One airing today at 10:00 and one tomorrow at 01:00.
        foreach (var at in new[] { DateTime.Today.AddHours(10), DateTime.Today.AddDays(1).AddHours(1) })
            await Get<IPlayLogRepository>().AddAsync(new PlayLogEntry
                { PlayedAt = at, TitleSnapshot = "Spot", ClientId = clientId, CampaignId = campaignId, ItemType = "comercial" });

        // The Reports window's default period: the last 30 days up to today.
        var row = Assert.Single(await Get<CommercialForecastService>().GetAsync(DateTime.Today.AddDays(-30), DateTime.Today));
        // The end date is today's midnight, yet today's 10:00 airing counts because the whole end
        // day is included, while tomorrow's does not. The play-log query above, given the same
        // kind of bound, excluded 10:00 rows.
        Assert.Equal(1, row.Realized);
    }

    [Fact]
    public async Task Pdf_csv_and_xlsx_exports_carry_the_queried_rows()
    {
        var (clientId, campaignId) = await AddCampaignAsync("Loja Azul", "Liquidação");
        var repository = Get<IPlayLogRepository>();
        // 120 commercial rows one minute apart, 30 s each, push the PDF past one page. One more
        // row, without a client, has a title with a semicolon and quotes to exercise CSV escaping.
        for (var i = 0; i < 120; i++)
            await repository.AddAsync(new PlayLogEntry
            {
                PlayedAt = DateTime.Today.AddMinutes(i), TitleSnapshot = $"Faixa {i:000}", ArtistSnapshot = "Artista",
                ClientId = clientId, CampaignId = campaignId, ItemType = "comercial", DurationMs = 30_000
            });
        await repository.AddAsync(new PlayLogEntry { PlayedAt = DateTime.Today.AddHours(3), TitleSnapshot = "Rock; \"ao vivo\"" });
        var entries = await Get<PlayLogQueryService>().QueryAsync(from: DateTime.Today, to: DateTime.Today.AddDays(1));
        Assert.Equal(121, entries.Count);
        string pdf = Path.Combine(_host.Dir, "comprovante.pdf"), csv = Path.Combine(_host.Dir, "comprovante.csv"), xlsx = Path.Combine(_host.Dir, "comprovante.xlsx");

        AffidavitPdfGenerator.Generate(pdf, entries, "Cliente: Loja Azul");
        CsvExporter.Export(csv, entries);
        ExcelExporter.Export(xlsx, entries);

        var pages = PdfPageTexts(pdf);
        Assert.True(pages.Count > 1);
        // Every page must repeat the heading and column title and number itself as page / total.
        for (var i = 0; i < pages.Count; i++)
        {
            Assert.Contains("Comprovante de Veiculação", pages[i]);
            Assert.Contains("Título", pages[i]);
            Assert.Contains($"{i + 1} / {pages.Count}", pages[i]);
        }
        // Titles from all pages are compared as sorted lists, so each row appears exactly once and
        // none is lost at a page break.
        var pdfTitles = pages.SelectMany(p => p).Where(s => s.StartsWith("Faixa ") || s.StartsWith("Rock"));
        Assert.Equal(entries.Select(e => e.TitleSnapshot).Order(), pdfTitles.Order());
        // The client / campaign cell wraps inside its column.
        Assert.Contains("Loja Azul / Liquidação", string.Join(" ", pages[0]));

        // There is one header line plus one line per entry, with ';' as separator. A field
        // containing it is wrapped in quotes with its inner quotes doubled. 30,000 ms shows as 30,
        // and the two trailing columns the entries leave unset come out as manual and tocado.
        var csvLines = File.ReadAllLines(csv, Encoding.UTF8);
        Assert.Equal(entries.Count + 1, csvLines.Length);
        Assert.Contains(csvLines, l => l.Contains(";\"Rock; \"\"ao vivo\"\"\";"));
        Assert.Contains(csvLines, l => l.EndsWith(";Faixa 000;Artista;Loja Azul;Liquidação;30;manual;tocado"));

        using var workbook = new XLWorkbook(xlsx);
        var sheet = workbook.Worksheet("Comprovante");
        // Row 1 is the header, so entries fill rows 2 to Count + 1 in the query's order, with the
        // title in column 2 and the client name in column 4; the row after the last entry must be
        // empty.
        var xlsxTitles = Enumerable.Range(2, entries.Count).Select(r => sheet.Cell(r, 2).GetString());
        Assert.Equal(entries.Select(e => e.TitleSnapshot), xlsxTitles);
        Assert.Equal("Loja Azul", sheet.Cell(2, 4).GetString());
        Assert.True(sheet.Cell(entries.Count + 2, 2).IsEmpty());
    }

    /// <summary>The strings drawn on each page, in drawing order.</summary>
    private static List<List<string>> PdfPageTexts(string path)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var pages = new List<List<string>>();
        foreach (var page in document.Pages)
        {
            var texts = new List<string>();
            // Recursively collects string operands, descending into operators' operands and into
            // sequences, so text is kept in drawing order however deeply it is nested.
            void Walk(CObject o)
            {
                if (o is CString s) texts.Add(s.Value);
                else if (o is COperator op) foreach (var x in op.Operands) Walk(x);
                else if (o is CSequence seq) foreach (var x in seq) Walk(x);
            }
            // ContentReader parses the page's content stream into a sequence of operators that
            // Walk then visits.
            Walk(ContentReader.ReadContent(page));
            pages.Add(texts);
        }

        return pages;
    }
}
