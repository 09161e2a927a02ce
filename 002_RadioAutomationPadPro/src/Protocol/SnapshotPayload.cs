/*
 * Defines the data shapes for the full state snapshot sent to a tablet: layout revision, mixer
 * channels, button banks, current and next track, transport flags and master meter levels.
 * PadStateBuilder fills one in from the engine, scheduler and repository. The nested types have
 * plain settable properties with defaults, so an unfilled object serializes its lists as empty
 * rather than null.
 */
using System.Collections.Generic;

namespace RadioAutomation.PadPro.Protocol;

public sealed class SnapshotPayload
{
    public string ProfileId { get; set; } = string.Empty;
    public int LayoutRevision { get; set; }

    public List<ChannelStateDto> Channels { get; set; } = new();
    public List<ButtonBankDto> Banks { get; set; } = new();

    public NowPlayingDto? NowPlaying { get; set; }
    public NowPlayingDto? NextTrack { get; set; }

    public bool OnAir { get; set; }
    public bool IsPlaying { get; set; }
    public bool IsPaused { get; set; }
    public bool IsDucked { get; set; }
    public float MasterVolume { get; set; }
    public bool AutomationEnabled { get; set; }

    /// <summary>
    /// PadStateBuilder sets these from the engine's left and right peak levels, or to 0 when
    /// reading them throws.
    /// </summary>
    public float MeterL { get; set; }
    public float MeterR { get; set; }
    /// <summary>
    /// Unix time in milliseconds (UTC), taken when the snapshot is built.
    /// </summary>
    public long ServerTimeMs { get; set; }
}

public sealed class NowPlayingDto
{
    public int? TrackId { get; set; }
    public int? PlaylistItemId { get; set; }
    public string? Title { get; set; }
    public string? Artist { get; set; }
    public string? Album { get; set; }
    public long PositionMs { get; set; }
    public long DurationMs { get; set; }
    public string? CoverArtUrl { get; set; }
}

public sealed class ChannelStateDto
{
    public string ChannelId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string SourceType { get; set; } = string.Empty;
    public string? SourceRef { get; set; }
    /// <summary>
    /// Starts as true; PadStateBuilder overwrites it with the stored channel's value.
    /// </summary>
    public bool Available { get; set; } = true;
    public bool On { get; set; }
    public bool Muted { get; set; }
    public float Volume { get; set; }
    public float GainDb { get; set; }
    public float HighDb { get; set; }
    public float MidDb { get; set; }
    public float LowDb { get; set; }
    public float Pan { get; set; }
}

public sealed class ButtonBankDto
{
    public string BankId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<ButtonDto> Buttons { get; set; } = new();
}

public sealed class ButtonDto
{
    public string ButtonId { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Color { get; set; }
    public string? Icon { get; set; }
    /// <summary>
    /// Free-form state string; PadStateBuilder always sends "available".
    /// </summary>
    public string State { get; set; } = "available";
    public string? ActionType { get; set; }
    public int? ProgressPercent { get; set; }
}
