using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using RadioAutomation.Core.Interfaces;
using Serilog;

namespace RadioAutomation.Scheduler;

/// <summary>
/// Temperatura e umidade atuais da cidade configurada, via Open-Meteo (gratuito,
/// sem chave). A cidade vem das configurações (nome resolvido para coordenadas) e pode
/// ser sobrescrita na Central de Vozes. Com resultado em cache (válido 10 min), para
/// uma consulta por hora fazer poucas chamadas. Sem internet ou cidade não
/// configurada, devolve null e a voz é pulada.
/// </summary>
public sealed class TemperatureService : ITemperatureService
{
    public const string LatitudeKey = "temperatura.latitude";
    public const string LongitudeKey = "temperatura.longitude";
    public const string CityKey = "temperatura.cidade";
    public const string DirectoryKey = "temperatura.directory";
    public const string HumidityDirectoryKey = "umidade.directory";

    /// <summary>
    /// Within ten minutes of the last successful fetch for the same coordinates, the cached value
    /// is returned without a request.
    /// </summary>
    private static readonly TimeSpan CacheTime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// After a failed request, a value up to three hours old is still returned; anything older
    /// becomes null.
    /// </summary>
    private static readonly TimeSpan StaleLimit = TimeSpan.FromHours(3);

    // Arquivos nomeados pela temperatura, no estilo Narrando o Tempo: "26.MP3",
    // "TMP26.MP3", "-5.wav", "menos 5.mp3". Tolera separador, hífen e aspas na ponta.
    private static readonly Regex FileNumber = new(
        @"^\s*(?:TMP(?<neg>N)?|(?<neg>-|menos\s*))?(?<num>\d{1,2})(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Extensions are compared lowercased, so "26.MP3" and "26.mp3" both count as audio.
    /// </summary>
    private static readonly string[] AudioExtensions = { ".mp3", ".wav", ".wma", ".flac", ".ogg", ".m4a", ".aac" };

    // Arquivos de umidade com a percentagem no nome: "HUM70.mp3", "80.mp3", "hum65.wav".
    private static readonly Regex HumidityNumber = new(
        @"^\s*(?:HUM)?(?<num>\d{1,3})(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly ISettingsStore _settings;
    private readonly HttpClient _http;

    /// <summary>
    /// MinValue makes both the cache and the stale checks fail until the first successful fetch.
    /// </summary>
    private DateTime _lastFetch = DateTime.MinValue;
    private int? _lastValue;
    private int? _lastHumidity;
    private string _lastPlace = "";

    public TemperatureService(ISettingsStore settings)
        : this(settings, new HttpClient { Timeout = TimeSpan.FromSeconds(8) })
    {
    }

    public TemperatureService(ISettingsStore settings, HttpClient http)
    {
        _settings = settings;
        _http = http;
        // Adds to the headers of the HttpClient passed in, so a shared client carries this user
        // agent on every request.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MidiaRadioStudio/1.0");
    }

    public async Task<int?> GetCurrentTemperatureAsync(CancellationToken cancellationToken = default)
    {
        // Coordinates are stored as text and go into the URL exactly as saved; see
        // FormatCoordinate for the invariant form.
        var lat = await _settings.GetAsync(LatitudeKey);
        var lon = await _settings.GetAsync(LongitudeKey);
        if (string.IsNullOrWhiteSpace(lat) || string.IsNullOrWhiteSpace(lon))
            return null;

        var place = lat + "|" + lon;
        // A change of coordinates drops the cached values, so a reading from the old place is
        // never returned, not even as stale.
        if (place != _lastPlace) { _lastValue = null; _lastHumidity = null; _lastFetch = DateTime.MinValue; }

        // Only the temperature is tested; a cached null humidity still counts as a hit.
        if (_lastValue.HasValue && DateTime.Now - _lastFetch < CacheTime)
            return _lastValue;

        try
        {
            var url = $"https://api.open-meteo.com/v1/forecast?latitude={lat}&longitude={lon}" +
                      "&current=temperature_2m,relative_humidity_2m";

            using var response = await _http.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var current = doc.RootElement.GetProperty("current");

            var t = current.GetProperty("temperature_2m").GetDouble();
            // Rounds half away from zero: 25.5 gives 26 and -2.5 gives -3, matching whole-degree
            // file names.
            _lastValue = (int)Math.Round(t, MidpointRounding.AwayFromZero);

            // A umidade vem no mesmo pedido; se faltar, fica sem (a umidade é opcional).
            _lastHumidity = current.TryGetProperty("relative_humidity_2m", out var h) && h.TryGetDouble(out var hv)
                ? (int)Math.Round(hv, MidpointRounding.AwayFromZero)
                : null;

            // Time and place are recorded only after both values are parsed, so a failed parse
            // leaves the previous cache intact.
            _lastFetch = DateTime.Now;
            _lastPlace = place;
            return _lastValue;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                       or KeyNotFoundException or InvalidOperationException)
        {
            // Cancellation also ends up here, as TaskCanceledException, and falls back to the
            // cached value instead of throwing.
            Log.Warning("Temperatura indisponível: {Message}", ex.Message);

            // Melhor um valor levemente antigo que sumir no meio do programa, mas só por um
            // tempo: antiga demais vira "indisponível" e a voz é pulada.
            return DateTime.Now - _lastFetch < StaleLimit ? _lastValue : null;
        }
    }

    /// <summary>Umidade % (0–100) da cidade configurada; null se indisponível.</summary>
    public async Task<int?> GetCurrentHumidityAsync(CancellationToken cancellationToken = default)
    {
        // Returns the humidity from the same cached or fresh fetch; when the temperature is
        // unavailable, this is the last humidity stored, which may be stale or null.
        await GetCurrentTemperatureAsync(cancellationToken);   // busca atual + umidade no mesmo pedido
        return _lastHumidity;
    }

    /// <summary>Caminho do arquivo de umidade com essa % no nome; null se não houver.</summary>
    public async Task<string?> ResolveHumidityFileAsync(int percent)
    {
        var dir = await _settings.GetAsync(HumidityDirectoryKey);
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            return null;

        return FindHumidityFile(Directory.EnumerateFiles(dir), percent);
    }

    /// <summary>Escolhe, entre os arquivos, o de áudio cuja percentagem no nome bate.</summary>
    public static string? FindHumidityFile(IEnumerable<string> files, int percent)
    {
        foreach (var file in files)
        {
            // Non-audio files are skipped even when their name carries a number.
            if (!AudioExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                continue;

            var m = HumidityNumber.Match(Path.GetFileNameWithoutExtension(file));
            // The regex allows up to three digits, so 100 is matched; "HUM070" parses as 70.
            if (m.Success && int.Parse(m.Groups["num"].Value, CultureInfo.InvariantCulture) == percent)
                return file;
        }

        return null;
    }

    /// <summary>Geocodifica o nome de uma cidade (Open-Meteo) para coordenadas.</summary>
    public async Task<(string Name, double Latitude, double Longitude)?> FindCityAsync(string name, CancellationToken cancellationToken = default)
    {
        // Blank names return null without any request. Network and JSON errors are not caught here
        // and reach the caller.
        if (string.IsNullOrWhiteSpace(name))
            return null;

        var url = "https://geocoding-api.open-meteo.com/v1/search?count=1&language=pt&format=json" +
                  "&name=" + Uri.EscapeDataString(name.Trim());

        using var response = await _http.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // No "results" key or an empty array means the name was not found.
        if (!doc.RootElement.TryGetProperty("results", out var results) || results.GetArrayLength() == 0)
            return null;

        var city = results[0];
        string? Str(string prop) => city.TryGetProperty(prop, out var v) ? v.GetString() : null;

        // Missing or blank parts are dropped: "Campinas, São Paulo, Brasil" or just "Campinas".
        var label = string.Join(", ", new[] { Str("name"), Str("admin1"), Str("country") }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        return (label, city.GetProperty("latitude").GetDouble(), city.GetProperty("longitude").GetDouble());
    }

    /// <summary>Caminho do arquivo de áudio com essa temperatura no nome; null se não houver.</summary>
    public async Task<string?> ResolveTemperatureFileAsync(int celsius)
    {
        var dir = await _settings.GetAsync(DirectoryKey);
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            return null;

        return FindFile(Directory.EnumerateFiles(dir), celsius);
    }

    /// <summary>Escolhe, entre os arquivos, o de áudio cujo número no nome bate a temperatura.</summary>
    public static string? FindFile(IEnumerable<string> files, int celsius)
    {
        foreach (var file in files)
        {
            if (!AudioExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                continue;

            // Only one or two digits are read, and a third digit makes the match fail, so "105"
            // matches nothing. "TMPN5" and "menos 5" both give -5.
            var m = FileNumber.Match(Path.GetFileNameWithoutExtension(file));
            if (!m.Success)
                continue;

            var number = int.Parse(m.Groups["num"].Value, CultureInfo.InvariantCulture);
            if (m.Groups["neg"].Success)
                number = -number;

            // The first matching file in enumeration order wins; if there are duplicates, which
            // one plays depends on directory order.
            if (number == celsius)
                return file;
        }

        return null;
    }

    /// <summary>
    /// Up to four decimals, always with a dot: -23.55052 becomes "-23.5505", so it can be put
    /// straight into the query URL.
    /// </summary>
    public static string FormatCoordinate(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);
}
