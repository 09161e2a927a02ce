/*
 * Defines the JSON shape of a command sent by a tablet client. Each command has a header (type,
 * version, request id, timestamp and layout revision) plus optional fields and payload objects for
 * specific commands. A property missing from the incoming JSON keeps its initializer value, so
 * Version falls back to 1 and RequestId and TimestampMs are filled in when the object is
 * constructed.
 */
using System;
using System.Text.Json.Serialization;

namespace RadioAutomation.PadPro.Protocol;

/// <summary>Inbound command from iPad client.</summary>
public sealed class PadCommand
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PadCommandType Type { get; set; }

    public int Version { get; set; } = 1;
    /// <summary>
    /// The default id is a fresh GUID in "N" format: 32 hex digits with no hyphens.
    /// </summary>
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
    public long TimestampMs { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public int LayoutRevision { get; set; }
    public string? ProfileId { get; set; }

    // ── Command-specific fields ───────────────────────────────
    public string? BankId { get; set; }
    public string? ButtonId { get; set; }
    public string? ChannelId { get; set; }
    public SetChannelPayload? ChannelPayload { get; set; }
    public SearchPayload? SearchPayload { get; set; }
    public LoadPlaylistPayload? PlaylistPayload { get; set; }
    public PflPayload? PflPayload { get; set; }
}

/// <summary>
/// Every setting is nullable, so a field left out of the JSON stays null and can be told apart from
/// an explicit zero or false.
/// </summary>
public sealed class SetChannelPayload
{
    public float? Volume { get; set; }
    public float? GainDb { get; set; }
    public float? HighDb { get; set; }
    public float? MidDb  { get; set; }
    public float? LowDb  { get; set; }
    public float? Pan    { get; set; }
    public bool?  Mute   { get; set; }
    public bool?  On     { get; set; }
}

public sealed class SearchPayload
{
    public string Query { get; set; } = string.Empty;
    public int? CategoryId { get; set; }
    /// <summary>
    /// Page and PageSize default to 1 and 50 when the client omits them.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

public sealed class LoadPlaylistPayload
{
    public int PlaylistId { get; set; }
    public bool PlayNow { get; set; }
}

public sealed class PflPayload
{
    public string FilePath { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}
