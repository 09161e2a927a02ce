/*
 * One cart slot in a bank, with an optional track, a color, a hotkey, loop, fade times in
 * milliseconds and a volume in dB.
 */
namespace RadioAutomation.Core.Models;

public class Cart
{
    public int Id { get; set; }
    public int BankId { get; set; }
    public int SlotNumber { get; set; }
    public string Name { get; set; } = string.Empty;
    public int? TrackId { get; set; }
    public string ColorHex { get; set; } = "#2E86AB";
    public string? Hotkey { get; set; }
    public bool LoopEnabled { get; set; }
    public int FadeInMs { get; set; }
    public int FadeOutMs { get; set; }
    public double VolumeDb { get; set; }

    // Preenchido em queries (JOIN) — não persistido.
    public Track? Track { get; set; }
}
