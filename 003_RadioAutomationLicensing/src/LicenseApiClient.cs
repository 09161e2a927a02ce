/*
 * Posts activation and validation requests as JSON to the licensing server and turns each reply
 * into a LicenseApiResult. The base URL is read from the settings store on every call, with a
 * built-in default as fallback. A non-success status yields the server's "error" text or a message
 * built from the HTTP code. Success yields the payload JSON and signature strings. HTTP and
 * timeout exceptions are reported as network failures.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RadioAutomation.Core.Interfaces;

namespace RadioAutomation.Licensing;

public class LicenseApiResult
{
    public bool Success { get; init; }
    public string? PayloadJson { get; init; }
    public string? Signature { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Set only in the catch branch, so callers can tell an unreachable server apart from a
    /// rejection the server actually returned.
    /// </summary>
    public bool IsNetworkFailure { get; init; }
}

public class LicenseApiClient
{
    private const string DefaultServerUrl = "https://license-server.example";

    /// <summary>
    /// Shared by every instance. When the 10-second timeout expires, it throws
    /// TaskCanceledException, which PostAsync maps to a network failure.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    private readonly ISettingsStore _settingsStore;

    public LicenseApiClient(ISettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
    }

    public Task<LicenseApiResult> ActivateAsync(string licenseKey, string installationId,
        string machineName, string appVersion)
        => PostAsync("/api/activate", new { licenseKey, installationId, machineName, appVersion });

    public Task<LicenseApiResult> ValidateAsync(string installationId)
        => PostAsync("/api/validate", new { installationId });

    private async Task<LicenseApiResult> PostAsync(string path, object body)
    {
        try
        {
            var serverUrl = await _settingsStore.GetAsync("license.server_url");
            // A stored URL ending in "/" is trimmed so that appending a path such as
            // "/api/validate" does not produce a double slash.
            var baseUrl = string.IsNullOrWhiteSpace(serverUrl) ? DefaultServerUrl : serverUrl.TrimEnd('/');

            using var response = await HttpClient.PostAsJsonAsync(baseUrl + path, body);
            var json = await response.Content.ReadFromJsonAsync<JsonElement>();

            if (!response.IsSuccessStatusCode)
            {
                var error = json.TryGetProperty("error", out var errorProp)
                    ? errorProp.GetString()
                    : $"Erro HTTP {(int)response.StatusCode}.";
                return new LicenseApiResult { Success = false, ErrorMessage = error };
            }

            return new LicenseApiResult
            {
                Success = true,
                PayloadJson = json.GetProperty("payloadJson").GetString(),
                Signature = json.GetProperty("signature").GetString()
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new LicenseApiResult
            {
                Success = false,
                IsNetworkFailure = true,
                ErrorMessage = "Servidor de licenciamento inacessível."
            };
        }
    }
}
