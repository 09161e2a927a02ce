/*
 * Publishes the currently playing track each time the audio engine reports a track start. The text
 * is rendered from a template, written to a file as UTF-8, and can also be pushed to a streaming
 * server through an HTTP GET. The license and every setting are read again for each track, so
 * changes apply from the next track on. Any failure is caught and kept in LastError, and Published
 * is raised only after both the file write and the server update succeed.
 */
using System.Net.Http.Headers;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;

namespace RadioAutomation.Audio;

/// <summary>
/// Grava a música atual tocada no PGM em um arquivo de texto para overlays /
/// transmissão (OBS, RadioKit, telões). O formato é configurável com
/// marcadores {artista} e {titulo}. Também pode enviar a mesma informação para
/// um servidor compatível com Shoutcast DNAS ou Icecast2.
/// </summary>
public sealed class NowPlayingPublisher
{
    public const string EnabledKey      = "nowplaying.enabled";
    public const string FilePathKey     = "nowplaying.file_path";
    public const string FormatKey       = "nowplaying.format";
    public const string IgnoreCategoriesKey = "nowplaying.ignore_categories";
    /// <summary>
    /// Any value other than the three listed reaches the fallback branch of BuildUpdateUrl, which
    /// sends a plain admin.cgi update with no sid.
    /// </summary>
    public const string ServerTypeKey   = "nowplaying.server_type";     // none|icecast|shoutcast2
    public const string ServerUrlKey    = "nowplaying.server_url";
    public const string ServerPasswordKey = "nowplaying.server_password";
    public const string ServerMountKey  = "nowplaying.server_mount";
    public const string ServerUserKey   = "nowplaying.server_user";
    public const string DefaultFormat   = "{artista} - {titulo}";
    /// <summary>
    /// One client is shared by all instances. A server that does not answer within 8 seconds makes
    /// SendAsync throw, and PublishAsync records that in LastError.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    private readonly ISettingsStore _settings;
    private readonly ILicenseService _license;
    private string? _lastText;

    public static string DefaultFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "RadioAutomation", "currentsong.txt");

    public string? LastError { get; private set; }
    public event EventHandler<string>? Published;

    public NowPlayingPublisher(IAudioEngine engine, ISettingsStore settings, ILicenseService license)
    {
        _settings = settings;
        _license = license;
        // Each track start runs on a thread-pool task that is not awaited, so the engine is never
        // held up by disk or network I/O. The engine is not stored.
        engine.TrackStarted += (_, e) => _ = Task.Run(() => PublishAsync(e));
    }

    private async Task PublishAsync(TrackStartedEventArgs e)
    {
        try
        {
            if (!_license.HasFeature("streaming")) return;
            if (await _settings.GetAsync(EnabledKey) != "1") return;
            // Entries may be separated by commas or semicolons. For example, "Vinheta; Comercial"
            // yields two entries, compared case-insensitively. A track with no category is never
            // skipped.
            var ignored = (await _settings.GetAsync(IgnoreCategoriesKey) ?? "")
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var category = e.Item.CategoryName;
            if (category is not null &&
                ignored.Any(i => string.Equals(i, category, StringComparison.OrdinalIgnoreCase))) return;

            var format = await _settings.GetAsync(FormatKey);
            var text = Format(format ?? DefaultFormat, e.Item.Artist, e.Item.Title,
                              e.Item.CategoryName, e.Item.Duration, DateTime.Now);
            // The rendered text is what gets compared. A template that uses {hora} therefore
            // rewrites the file once the minute changes, even for the same track.
            if (text == _lastText) return;   // não regrava a mesma faixa
            _lastText = text;

            var path = await _settings.GetAsync(FilePathKey);
            path = string.IsNullOrWhiteSpace(path) ? DefaultFilePath : path;
            // Creates the whole folder chain, so the first write to the default path under AppData
            // succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // UTF8Encoding(false) writes no BOM, so readers of the file see no extra bytes before
            // the text.
            await File.WriteAllTextAsync(path, text, new System.Text.UTF8Encoding(false));
            await UpdateServerAsync(text);
            LastError = null;
            Published?.Invoke(this, text);
        }
        catch (Exception ex) { LastError = ex.Message; }
    }

    /// <summary>
    /// Placeholders match case-insensitively. Time, category and duration placeholders are filled
    /// first, then the artist and title ones. Example: with the default format, a null artist and
    /// the title "ID", the text becomes " - ID", which the final trim reduces to "ID".
    /// </summary>
    public static string Format(string format, string? artist, string title,
                                string? category = null, TimeSpan? duration = null,
                                DateTime? now = null)
    {
        // Se o artista estiver em branco, usa só o título — assim
        // vinhetas (que não têm artista) não saem com " - IDENTIFICADOR".
        var musica = string.IsNullOrWhiteSpace(artist) ? title : $"{artist} - {title}";
        var t = now ?? DateTime.Now;
        var d = duration ?? TimeSpan.Zero;
        // Minutes are truncated and never become hours. For example, 185 seconds gives "3:05" for
        // {duracao} and "185" for {segundos}, and 75 minutes gives "75:00".
        format = format.Replace("{categoria}", category ?? "", StringComparison.OrdinalIgnoreCase)
                       .Replace("{duracao}", $"{(int)d.TotalMinutes}:{d.Seconds:00}", StringComparison.OrdinalIgnoreCase)
                       .Replace("{duração}", $"{(int)d.TotalMinutes}:{d.Seconds:00}", StringComparison.OrdinalIgnoreCase)
                       .Replace("{segundos}", ((int)d.TotalSeconds).ToString(), StringComparison.OrdinalIgnoreCase)
                       .Replace("{hora}", t.ToString("HH:mm"), StringComparison.OrdinalIgnoreCase)
                       .Replace("{data}", t.ToString("dd/MM/yyyy"), StringComparison.OrdinalIgnoreCase);
        // The trims remove spaces, hyphens and en dashes at both ends, which are left behind when
        // a field is empty.
        return format.Replace("{artista}", artist ?? "", StringComparison.OrdinalIgnoreCase)
                     .Replace("{titulo}", title, StringComparison.OrdinalIgnoreCase)
                     .Replace("{título}", title, StringComparison.OrdinalIgnoreCase)
                     .Replace("{musica}", musica, StringComparison.OrdinalIgnoreCase)
                     .Replace("{música}", musica, StringComparison.OrdinalIgnoreCase)
                     .Trim().Trim(' ', '-', '–').Trim();
    }

    private async Task UpdateServerAsync(string text)
    {
        var type = await _settings.GetAsync(ServerTypeKey) ?? "none";
        var baseUrl = (await _settings.GetAsync(ServerUrlKey) ?? "").Trim().TrimEnd('/');
        var password = await _settings.GetAsync(ServerPasswordKey) ?? "";
        // If any of the three values is missing, the update is skipped without setting an error.
        if (type == "none" || baseUrl.Length == 0 || password.Length == 0) return;
        if (!baseUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) baseUrl = "http://" + baseUrl;
        var mount = (await _settings.GetAsync(ServerMountKey) ?? "").Trim();
        // The song is escaped once here. BuildUpdateUrl inserts it as given but escapes the
        // password and mount itself.
        var escapedSong = Uri.EscapeDataString(text);
        using var req = new HttpRequestMessage(HttpMethod.Get, BuildUpdateUrl(type, baseUrl, password, mount, escapedSong));
        req.Headers.UserAgent.ParseAdd("Mozilla/5.0 (MidiaRadioStudio)");
        if (type == "icecast")
        {
            var user = await _settings.GetAsync(ServerUserKey);
            // A blank user defaults to "source".
            user = string.IsNullOrWhiteSpace(user) ? "source" : user.Trim();
            var auth = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{user}:{password}"));
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", auth);
        }
        using var response = await Http.SendAsync(req);
        // This exception ends up in LastError, and Published is not raised even though the file
        // was already written.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"O servidor de streaming respondeu {(int)response.StatusCode} ao atualizar o nome da música.");
    }

    /// <summary>
    /// For shoutcast2, the mount is sent as the sid, defaulting to "1". For icecast, the mount gets
    /// a leading slash and defaults to "/live", and the password goes in the Basic header rather
    /// than in the URL.
    /// </summary>
    public static string BuildUpdateUrl(string type, string baseUrl, string password, string mount, string escapedSong)
        => type switch
        {
            "shoutcast2" => $"{baseUrl}/admin.cgi?sid={(string.IsNullOrEmpty(mount) ? "1" : Uri.EscapeDataString(mount))}&pass={Uri.EscapeDataString(password)}&mode=updinfo&song={escapedSong}",
            "icecast" => $"{baseUrl}/admin/metadata?mount={Uri.EscapeDataString(string.IsNullOrEmpty(mount) ? "/live" : (mount.StartsWith('/') ? mount : "/" + mount))}&mode=updinfo&song={escapedSong}&charset=UTF-8",
            _ => $"{baseUrl}/admin.cgi?pass={Uri.EscapeDataString(password)}&mode=updinfo&song={escapedSong}"
        };
}
