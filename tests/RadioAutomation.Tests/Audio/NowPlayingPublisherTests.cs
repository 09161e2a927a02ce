using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Audio;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Tests.Data;

namespace RadioAutomation.Tests.Audio;

public class NowPlayingPublisherTests
{
    [Fact]
    public async Task Icecast_title_update_says_it_is_utf8()
    {
        // A stand-in Icecast on 127.0.0.1 that records the first request line and answers 200.
        var icecast = new TcpListener(IPAddress.Loopback, 0);
        icecast.Start();
        var requestLine = Task.Run(async () =>
        {
            using var client = await icecast.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            var line = await new StreamReader(stream, Encoding.ASCII).ReadLineAsync();
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
            return line;
        });

        // The feature the licence gives; the test does not exercise the licence itself.
        using var host = new DataHost(s => s.AddRadioAutomationAudio().AddSingleton<ILicenseService>(new StreamingLicence()));
        var settings = host.Get<ISettingsStore>();
        foreach (var (key, value) in new[]
        {
            (NowPlayingPublisher.EnabledKey, "1"), (NowPlayingPublisher.FilePathKey, Path.Combine(host.Dir, "currentsong.txt")),
            (NowPlayingPublisher.ServerTypeKey, "icecast"), (NowPlayingPublisher.ServerUrlKey, $"127.0.0.1:{((IPEndPoint)icecast.LocalEndpoint).Port}"),
            (NowPlayingPublisher.ServerPasswordKey, "hackme"), (NowPlayingPublisher.ServerMountKey, "/live"),
        })
            await settings.SetAsync(key, value);
        host.Get<NowPlayingPublisher>();

        var engine = host.Get<IAudioEngine>();
        engine.SetQueue([new PlaylistItem { Id = 1, Track = new Track { Id = 1, FilePath = host.Wav("song.wav"), Title = "Segunda Canção" } }]);
        await engine.PlayAsync();

        var line = await requestLine.WaitAsync(TimeSpan.FromSeconds(5));
        icecast.Stop();
        Assert.Equal("GET /admin/metadata?mount=%2Flive&mode=updinfo&song=Segunda%20Can%C3%A7%C3%A3o&charset=UTF-8 HTTP/1.1", line);
    }

    private sealed class StreamingLicence : ILicenseService
    {
        public License? CurrentLicense => null;
        public bool IsActivated => false;
        public bool HasFeature(string feature) => feature == "streaming";
        public Task<LicenseActivationResult> ActivateAsync(string licenseKey) => throw new NotSupportedException();
        public Task InitializeAsync() => Task.CompletedTask;
        public Task RevalidateAsync() => Task.CompletedTask;
        public void Start() { }
        public event EventHandler? LicenseChanged { add { } remove { } }
    }
}
