/*
 * Holds the rows for pad profiles, mixer channels and button bindings, in the snake_case,
 * SQLite-typed shape that Dapper reads. Each class starts with defaults, so fields missing from a
 * row keep a usable value.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using RadioAutomation.PadPro.Protocol;

namespace RadioAutomation.PadPro.Data;

public sealed record PadProfileInfo(string ProfileId, string Name, int ChannelCount)
{
    /// <summary>The row as Dapper reads it: snake_case columns, SQLite INTEGER as long.</summary>
    public PadProfileInfo(string profile_id, string name, long channel_count) : this(profile_id, name, (int)channel_count) { }
}

/// <summary>
/// A new channel is switched on and available, at Volume 1, with its gain, EQ and pan at 0.
/// </summary>
public sealed class PadChannel
{
    public string ProfileId { get; set; } = string.Empty;
    public string ChannelId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A channel with no source_type column keeps the source type "player".
    /// </summary>
    public string SourceType { get; set; } = "player";
    public string? SourceRef { get; set; }
    public int SortOrder { get; set; }
    public float Volume { get; set; } = 1;
    public float GainDb { get; set; }
    public float HighDb { get; set; }
    public float MidDb { get; set; }
    public float LowDb { get; set; }
    public float Pan { get; set; }
    public bool Muted { get; set; }
    /// <summary>
    /// The OnState property can only be set, and it writes through to On, so an on_state column
    /// overrides this default of true.
    /// </summary>
    public bool On { get; set; } = true;
    /// <summary>Column on_state, read into On.</summary>
    public bool OnState { set => On = value; }
    public bool Available { get; set; } = true;
}

public enum PadActionType
{
    None,
    PlayCart,
    StopAllCarts,
    PlayTrack,
    PlayPlaylist,
    LoadPlaylist,
    InsertInQueue,
    TriggerSchedulerCommand,
    FadeOut,
    Duck,
    ReleaseDuck,
    PlayNext,
    Stop,
    EnableAutomation,
    DisableAutomation,
    SwitchBank,
    LoadPreset,
    RunMacro
}

public sealed class PadButtonBinding
{
    public string ProfileId { get; set; } = string.Empty;
    public string BankId { get; set; } = string.Empty;
    public string ButtonId { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// The action is stored as the name of a PadActionType member, so renaming a member breaks
    /// stored bindings that use the old name.
    /// </summary>
    public string ActionType { get; set; } = PadActionType.None.ToString();
    public string TriggerMode { get; set; } = "Single";
    /// <summary>
    /// A binding without these columns gets priority 100 and the "Operator" permission.
    /// </summary>
    public int Priority { get; set; } = 100;
    public string Permission { get; set; } = "Operator";
    public string? Color { get; set; }
    public string? Icon { get; set; }
    /// <summary>
    /// The nullable fields below stay null when an action has no target, gain or fade.
    /// </summary>
    public int? TargetId { get; set; }
    public string? TargetPayload { get; set; }
    public float? GainDb { get; set; }
    public int? FadeMs { get; set; }
    public string? GroupId { get; set; }
}
