using RadioAutomation.Audio;

namespace RadioAutomation.Tests.Audio;

public class NowPlayingPublisherTests
{
    // The publisher runs only with the licence's "streaming" feature, which no licence here has:
    // the test stays behind that check and reads the update URL the publisher sends.
    [Fact]
    public void Icecast_title_update_says_it_is_utf8()
    {
        var url = NowPlayingPublisher.BuildUpdateUrl("icecast", "http://127.0.0.1:8000", "hackme", "/live",
            Uri.EscapeDataString("Segunda Canção"));

        Assert.Equal("http://127.0.0.1:8000/admin/metadata?mount=%2Flive&mode=updinfo&song=Segunda%20Can%C3%A7%C3%A3o&charset=UTF-8", url);
    }
}
