/*
 * Packs a studio address and key into a shareable code and unpacks it again, and calls that
 * studio's endpoint to fetch pending remote requests, acknowledge them and fetch news feeds. The
 * code is "MRS1." followed by URL-safe base64 of a JSON object with api and key. Each HTTP call
 * goes through Build, which adds the action query parameter and the key header, and then throws on
 * any non-success status.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RadioAutomation.Scheduler;

/// <summary>Um pedido do site (Comande um toque) ou um Pedido de Oração da coluna Hora da Oração.</summary>
public sealed record RemoteRequest(
    int Id,
    string Type,
    string Name,
    string City,
    string Phone,
    string Song,
    string Text,
    DateTime At)
{
    /// <summary>
    /// ParseRequests sets Type to only "prayer" or "music", so one comparison is enough.
    /// </summary>
    public bool IsPrayer => Type == "prayer";
}

/// <summary>O "controle remoto" do estúdio (MRS1.) e a busca dos pedidos do site. O mesmo contrato
/// que o Auto-DJ já consumia — nenhuma mudança do lado do servidor.</summary>
public static class StudioLinkService
{
    private const string Prefix = "MRS1.";
    /// <summary>
    /// One client is shared by all calls, and its 15-second timeout applies to each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static string MakeCode(StudioLink link)
    {
        var json = JsonSerializer.Serialize(new { api = link.Api, key = link.Key });
        // This makes the base64 URL-safe by dropping the '=' padding and swapping '+' for '-' and
        // '/' for '_'.
        return Prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>O inverso de <see cref="MakeCode"/>; null quando o código não é válido.</summary>
    public static StudioLink? ParseCode(string? code)
    {
        var text = code?.Trim();
        if (string.IsNullOrEmpty(text) || !text.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var b64 = text[Prefix.Length..].Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of four: length 6 gives (4-2)%4 = 2 '=' signs, and
        // length 8 gives 0.
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        try
        {
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
            // This yields null when the root is not an object or the property is missing or not a
            // string.
            string? S(string p) => doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var api = S("api");
            var key = S("key");
            // The key may be empty but must be present, while api must contain non-whitespace
            // text.
            return string.IsNullOrWhiteSpace(api) || key is null ? null : new StudioLink(api, key);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    public static List<RemoteRequest> ParseRequests(string json)
    {
        var list = new List<RemoteRequest>();
        using var doc = JsonDocument.Parse(json);
        // A missing or non-array "items" gives an empty list, while malformed JSON throws from
        // Parse.
        if (!doc.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in items.EnumerateArray())
        {
            string S(string p) => item.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";
            var id = item.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out var idVal) ? idVal : 0;
            // Items whose id is missing, not an int32, or zero or negative are skipped.
            if (id <= 0) continue;
            // "at" is read as Unix seconds and shown in local time, and the current time is used
            // when it is absent.
            var at = item.TryGetProperty("at", out var atEl) && atEl.TryGetInt64(out var atVal)
                ? DateTimeOffset.FromUnixTimeSeconds(atVal).LocalDateTime
                : DateTime.Now;
            list.Add(new RemoteRequest(id, S("type") == "prayer" ? "prayer" : "music",
                S("name"), S("city"), S("phone"), S("song"), S("text"), at));
        }
        return list;
    }

    private static HttpRequestMessage Build(StudioLink link, HttpMethod method, string action)
    {
        // When Api already has a query string, the action is appended with '&' instead of '?'.
        var req = new HttpRequestMessage(method, link.Api + (link.Api.Contains('?') ? "&" : "?") + "action=" + action);
        req.Headers.Add("X-Studio-Key", link.Key);
        return req;
    }

    public static async Task<List<RemoteRequest>> FetchRequestsAsync(StudioLink link, CancellationToken ct = default)
    {
        using var resp = await Http.SendAsync(Build(link, HttpMethod.Get, "studio_requests"), ct);
        resp.EnsureSuccessStatusCode();
        return ParseRequests(await resp.Content.ReadAsStringAsync(ct));
    }

    public static async Task AckAsync(StudioLink link, IEnumerable<int> ids, string? reply = null,
        CancellationToken ct = default)
    {
        using var req = Build(link, HttpMethod.Post, "studio_ack");
        // A null reply is sent as an empty string.
        req.Content = new StringContent(JsonSerializer.Serialize(new { ids = ids.ToArray(), reply = reply ?? "" }),
            Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    public static async Task<List<NewsFeed>> FetchFeedsAsync(StudioLink link, CancellationToken ct = default)
    {
        using var resp = await Http.SendAsync(Build(link, HttpMethod.Get, "studio_feeds"), ct);
        resp.EnsureSuccessStatusCode();
        return NewsFeedService.ParseCatalog(await resp.Content.ReadAsStringAsync(ct));
    }
}
