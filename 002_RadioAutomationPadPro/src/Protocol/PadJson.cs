/*
 * Holds the shared JSON settings for the tablet protocol: camelCase names, null properties left
 * out on write, and enums written as strings. Name matching on read is case-sensitive, so incoming
 * keys must be camelCase.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RadioAutomation.PadPro.Protocol;

public static class PadJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize<T>(T value) =>
        JsonSerializer.Serialize(value, Options);

    public static T? Deserialize<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Options);
}
