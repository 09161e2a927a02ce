using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Licensing;

public class UpdateCheckService : IUpdateCheckService, IDisposable
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(12);
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    public const string DefaultServerUrl = "https://license-server.example";

    // The project site is checked first; the license server is the fallback.
    public const string SiteUrl = "https://product-site.example";

    private readonly ISettingsStore _settingsStore;
    private Timer? _timer;

    public event EventHandler<UpdateInfo>? UpdateAvailable;

    public string ReleasesPageUrl => "https://product-site.example/atualizacoes/";

    public UpdateCheckService(ISettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
    }

    public void Start()
    {
        // Runs at once on start, then every 12 hours; repeated Start calls do not add timers.
        _timer ??= new Timer(_ => _ = CheckNowAsync(), null, TimeSpan.Zero, CheckInterval);
    }

    public async Task CheckNowAsync()
    {
        try
        {
            var serverUrl = await _settingsStore.GetAsync("license.server_url");
            var baseUrl = string.IsNullOrWhiteSpace(serverUrl) ? DefaultServerUrl : serverUrl.TrimEnd('/');

            // Falls back to 1.0.0 when there is no entry assembly or it has no version, so any
            // newer remote version is reported.
            var currentVersion = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);

            try
            {
                var siteManifest = await HttpClient.GetStringAsync(SiteUrl + "/atualizacoes/latest.json");
                var site = ParseSiteManifest(siteManifest, SiteUrl, currentVersion);
                if (site != null)
                {
                    UpdateAvailable?.Invoke(this, site);
                    return;
                }
                // No download URL / malformed / not newer — fall through to
                // the license server rather than silently reporting "no update",
                // which would mask a broken site manifest.
            }
            catch (HttpRequestException)
            {
                // Site unreachable or no manifest — fall through to license server.
            }

            using var response = await HttpClient.GetAsync(baseUrl + "/api/updates/manifest");
            // A non-success status is treated as no update.
            if (!response.IsSuccessStatusCode) return;

            var json = await response.Content.ReadFromJsonAsync<JsonElement>();
            // A missing or false updateAvailable stops before any signature work.
            if (!json.TryGetProperty("updateAvailable", out var available) || !available.GetBoolean()) return;

            // The update manifest travels inside the same signed envelope as
            // activate/validate, so its download URL is only trusted once verified.
            var payloadJson = json.GetProperty("payloadJson").GetString();
            var signature = json.GetProperty("signature").GetString();
            if (string.IsNullOrEmpty(payloadJson) || string.IsNullOrEmpty(signature)) return;
            if (!TokenSignatureVerifier.Verify(payloadJson, signature)) return;

            // Only the verified payload string is read; its fields take precedence over anything
            // unsigned in the outer JSON.
            var payload = JsonSerializer.Deserialize<JsonElement>(payloadJson);
            var version = payload.GetProperty("version").GetString();
            if (version == null || !Version.TryParse(version, out var remoteVersion)) return;
            // Equal versions are not updates; for example, remote 2.1.0 against current 2.1.0
            // returns here.
            if (remoteVersion <= currentVersion) return;

            UpdateAvailable?.Invoke(this, new UpdateInfo
            {
                Version = version,
                DownloadUrl = payload.GetProperty("downloadUrl").GetString() ?? string.Empty,
                ReleaseNotes = payload.TryGetProperty("releaseNotes", out var notes) ? notes.GetString() : null,
                Mandatory = payload.TryGetProperty("mandatory", out var mandatory) && mandatory.GetBoolean()
            });
        }
        catch (Exception)
        {
            // Update checks are best-effort; never crash the app on a network failure.
        }
    }

    /// <summary>
    /// Reads the site manifest (version/downloadUrl/pageUrl/releaseNotes/mandatory
    /// at the root of latest.json). Returns null when there's nothing newer or the
    /// manifest is malformed — the caller then falls through to the license manifest.
    /// </summary>
    public static UpdateInfo? ParseSiteManifest(string json, string baseUrl, Version current)
    {
        try
        {
            var root = JsonSerializer.Deserialize<JsonElement>(json);
            var version = root.GetProperty("version").GetString();
            // Unparsable or not-newer versions give null, letting the caller try the license
            // server.
            if (version == null || !Version.TryParse(version, out var remote) || remote <= current)
                return null;

            // Only https URLs on the same host as baseUrl are accepted.
            var host = new Uri(baseUrl).Host;

            string? Url(string name)
            {
                string? value = null;
                bool found = root.TryGetProperty(name, out var v)
                    && (value = v.GetString()) is { Length: > 0 } s && s == value;
                if (!found) return null;
                // Relative URLs, http links and other hosts give null; for example, a link to a
                // different host is ignored.
                return Uri.TryCreate(value, UriKind.Absolute, out var u)
                       && u.Scheme == Uri.UriSchemeHttps && u.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
                    ? value
                    : null;
            }
            var download = Url("downloadUrl");
            var page = Url("pageUrl");
            // A version with no actionable URL is useless — don't surface it.
            if (download == null && page == null) return null;

            return new UpdateInfo
            {
                Version = version,
                DownloadUrl = download ?? page!,
                PageUrl = page,
                ReleaseNotes = root.TryGetProperty("releaseNotes", out var notes) ? notes.GetString() : null,
                Mandatory = root.TryGetProperty("mandatory", out var mandatory)
                            && mandatory.ValueKind == JsonValueKind.True
            };
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException
                                       or UriFormatException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
    }
}
