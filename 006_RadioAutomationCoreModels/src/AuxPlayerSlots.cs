/*
 * Turns a stored JSON setting into exactly four aux player slots and back. Parse treats blank or
 * malformed JSON as an empty list, pads it with default slots, drops any extra slots and clamps
 * each volume to 0–100; Serialize writes the list as a JSON array.
 */
using System.Text.Json;

namespace RadioAutomation.Core.Models;

/// <summary>Um slot do painel "Players Aux" do botoneiro — 4 independentes reutilizáveis.</summary>
public sealed record AuxPlayerSlot(string FilePath = "", string? DeviceId = null, int Volume = 100)
{
    public const int Count = 4;
}

public static class AuxPlayerSlots
{
    public const string SettingKey = "aux.players";

    public static List<AuxPlayerSlot> Parse(string? json)
    {
        List<AuxPlayerSlot>? items;

        try
        {
            items = string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize<List<AuxPlayerSlot>>(json);
        }
        catch (JsonException)
        {
            items = null;
        }

        // A JSON literal null deserializes to null, so it also ends up as an empty list here.
        items ??= [];
        while (items.Count < AuxPlayerSlot.Count)
        {
            items.Add(new AuxPlayerSlot());
        }

        // Example: six stored slots with volumes 150 and -5 come back as four slots, with those
        // volumes clamped to 100 and 0.
        return items.Take(AuxPlayerSlot.Count)
            .Select(s => s with { Volume = Math.Clamp(s.Volume, 0, 100) })
            .ToList();
    }

    public static string Serialize(IEnumerable<AuxPlayerSlot> slots)
        => JsonSerializer.Serialize(slots.ToList());
}
