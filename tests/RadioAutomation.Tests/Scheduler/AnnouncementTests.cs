/*
 * Exercises the scheduler's time-announcement commands through the SchedulerHost fixture. Each
 * test seeds WAV files of known length and pins the engine's Clock delegate to a day ahead. It
 * then creates a daily command definition, moves the clock past the start time and runs one tick.
 * The on-air playlist is read back to see which hour, minute and temperature files were queued. A
 * fake HTTP handler answers the weather call, and a theory drives the static file-choice method
 * directly with name lists and fixed times.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Scheduler;

namespace RadioAutomation.Tests.Scheduler;

public class AnnouncementTests
{
    /// <summary>Answers the weather requests in process: no call leaves this machine.</summary>
    private sealed class WeatherHandler : HttpMessageHandler
    {
        /// <summary>
        /// Every request URI is recorded so the test can assert that exactly one weather call was
        /// made and what query it carried.
        /// </summary>
        public List<Uri> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request.RequestUri!);
            // The reply is always the same body, and its temperature of 25.6 is what leads the
            // service to TMP26 rather than TMP25 in the first test.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("{\"current\":{\"temperature_2m\":25.6,\"relative_humidity_2m\":70}}")
            });
        }
    }

    [Fact]
    public async Task Time_announcement_joins_hour_and_minute_into_one_wav_followed_by_the_temperature()
    {
        var weather = new WeatherHandler();
        // The temperature service is replaced in the container so that its HttpClient goes through
        // the fake handler, while it still reads coordinates and folder from the shared settings
        // store.
        using var host = new SchedulerHost(s => s.AddSingleton<ITemperatureService>(sp =>
            new TemperatureService(sp.GetRequiredService<ISettingsStore>(), new HttpClient(weather))));
        var settings = host.Get<ISettingsStore>();
        await settings.SetAsync(TemperatureService.LatitudeKey, "-23.5505");
        await settings.SetAsync(TemperatureService.LongitudeKey, "-46.6333");
        await settings.SetAsync(TemperatureService.DirectoryKey, Path.Combine(host.Dir, "temperatura"));
        // TMP25 is present as a near miss for the 25.6 reading, and HRS11 sits beside HRS10 so the
        // hour must come from the clock.
        host.Wav("temperatura/TMP25.wav", 300);
        var hot = host.Wav("temperatura/TMP26.wav", 300);
        host.Wav("hora/HRS10.wav", 800);
        host.Wav("hora/HRS11.wav", 800);
        host.Wav("hora/MIN15.wav", 600);

        var engine = host.Get<SchedulerEngine>();
        var day = DateTime.Today.AddDays(1);
        // The clock sits at 09:00 when the definition is created, so its 10:15 start is still
        // ahead on that day.
        engine.Clock = () => day.AddHours(9);
        engine.HoraCertaDefaultFolder = () => Path.Combine(host.Dir, "hora");
        engine.JoinedAnnouncementsFolder = () => Path.Combine(host.Dir, "juntados");
        await engine.CreateDefinitionAsync(new SchedulerDefinition
        {
            Name = "hora certa", ItemType = SchedulerItemType.Command, RecurrenceType = SchedulerRecurrenceType.Daily,
            TargetPayload = SchedulerCommandPayload.Build(SchedulerCommand.HoraCertaTemperatureInsert),
            StartTime = new TimeSpan(10, 15, 0), Priority = 50, Enabled = true
        });

        // Ticking five seconds past 10:15 makes the occurrence due.
        engine.Clock = () => day.AddHours(10).AddMinutes(15).AddSeconds(5);
        await engine.RunTickAsync();

        var items = await host.OnAirItemsAsync();
        // HRS10 (800 ms) and MIN15 (600 ms) join into one 1400 ms file in the joined folder,
        // checked within 20 ms either way, and the temperature file follows as the second item.
        Assert.Equal(2, items.Count);
        Assert.Equal(Path.Combine(host.Dir, "juntados"), Path.GetDirectoryName(items[0].Track!.FilePath));
        using (var joined = new WaveFileReader(items[0].Track!.FilePath))
            Assert.InRange(joined.TotalTime.TotalMilliseconds, 1380, 1420);
        Assert.Equal(hot, items[1].Track!.FilePath);
        Assert.Contains("latitude=-23.5505", Assert.Single(weather.Requests).Query);
    }

    [Fact]
    public async Task Each_quarter_hour_announcement_speaks_and_two_for_the_same_moment_speak_once()
    {
        using var host = new SchedulerHost();
        host.Wav("hora/HRS10.wav", 800);
        var engine = host.Get<SchedulerEngine>();
        var day = DateTime.Today.AddDays(1);
        engine.Clock = () => day.AddHours(9);
        engine.HoraCertaDefaultFolder = () => Path.Combine(host.Dir, "hora");
        // Minute 30 is listed twice, so two definitions fall on the same moment.
        foreach (var minute in new[] { 15, 30, 30 })
            await engine.CreateDefinitionAsync(new SchedulerDefinition
            {
                Name = $"hora certa {minute}", ItemType = SchedulerItemType.Command, RecurrenceType = SchedulerRecurrenceType.Daily,
                TargetPayload = SchedulerCommandPayload.Build(SchedulerCommand.HoraCertaInsert),
                StartTime = new TimeSpan(10, minute, 0), Priority = 50, Enabled = true
            });

        foreach (var minute in new[] { 15, 30 })
        {
            engine.Clock = () => day.AddHours(10).AddMinutes(minute).AddSeconds(5);
            await engine.RunTickAsync();
        }

        // Three definitions and two ticks yield two items: one for 10:15 and only one for the pair
        // due at 10:30.
        Assert.Equal(2, (await host.OnAirItemsAsync()).Count);
    }

    [Fact]
    public async Task Announcement_before_the_hour_set_at_minute_50_speaks_the_next_hour()
    {
        using var host = new SchedulerHost();
        host.Wav("hora/HRS09.wav", 800);
        host.Wav("hora/HRS10.wav", 800);
        var engine = host.Get<SchedulerEngine>();
        var day = DateTime.Today.AddDays(1);
        engine.Clock = () => day.AddHours(8);
        engine.HoraCertaDefaultFolder = () => Path.Combine(host.Dir, "hora");
        await engine.CreateDefinitionAsync(new SchedulerDefinition
        {
            Name = "antes da hora", ItemType = SchedulerItemType.Command, RecurrenceType = SchedulerRecurrenceType.Daily,
            TargetPayload = SchedulerCommandPayload.Build(SchedulerCommand.HoraCertaAntes),
            StartTime = new TimeSpan(9, 50, 0), Priority = 50, Enabled = true
        });

        // Due since 09:50 and ticked two seconds before 10:00, so the wait for the hour is short.
        engine.Clock = () => day.AddHours(10).AddSeconds(-2);
        await engine.RunTickAsync();

        // The item only appears once the wait for the hour ends, so the list is polled up to 50
        // times at 100 ms.
        IReadOnlyList<PlaylistItem> items = [];
        for (var i = 0; i < 50 && items.Count == 0; i++)
        {
            await Task.Delay(100);
            items = await host.OnAirItemsAsync();
        }
        // Set at 09:50 and run before 10:00, the announcement speaks HRS10, not HRS09.
        Assert.Equal("HRS10", Path.GetFileNameWithoutExtension(Assert.Single(items).Track!.FilePath));
    }

    /// <summary>
    /// At 10:00 the _O file replaces the plain hour and no minute file is used, while at 10:15 the
    /// plain hour and MIN15 follow the jingle. HRS01 never matches hour 10, and a missing minute
    /// file leaves only the hour. Names such as "11 horas" also match, and a folder holding only
    /// the jingle yields nothing.
    /// </summary>
    [Theory]
    [InlineData("HRS10_O,HRS10,MIN15,TIME_JINGLE", 10, 0, "TIME_JINGLE,HRS10_O")]
    [InlineData("HRS10_O,HRS10,MIN15,TIME_JINGLE", 10, 15, "TIME_JINGLE,HRS10,MIN15")]
    [InlineData("HRS01,HRS10,MIN07", 10, 7, "HRS10,MIN07")]
    [InlineData("HRS10", 10, 7, "HRS10")]
    [InlineData("10 horas,11 horas,TIME_JINGLE", 11, 30, "TIME_JINGLE,11 horas")]
    [InlineData("TIME_JINGLE", 11, 30, "")]
    public void Time_files_are_chosen_for_the_hour_and_minute(string names, int hour, int minute, string expected)
    {
        // Every list also holds HRS10.txt, and no case returns a second HRS10 because of it.
        var files = names.Split(',').Select(n => $"/hora/{n}.wav").Append("/hora/HRS10.txt").ToList();
        var chosen = SchedulerEngine.HoraCertaFiles(files, new DateTime(2030, 1, 1, hour, minute, 0));
        Assert.Equal(expected, string.Join(",", chosen.Select(Path.GetFileNameWithoutExtension)));
    }
}
