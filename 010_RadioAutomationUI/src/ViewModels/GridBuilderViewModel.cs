/*
 * Simple data holders for a grid-building screen: an editable time window that raises change
 * notifications, a distribution mode choice shown by its label, and display rows for commercial
 * tracks, blocks and spots.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RadioAutomation.Core.Models;
using RadioAutomation.Scheduler;

namespace RadioAutomation.UI.ViewModels;

public sealed partial class TimeWindowRow : ObservableObject
{
    /// <summary>
    /// Each field gets a generated From or To property that raises change notifications, with a
    /// one-hour window as the default.
    /// </summary>
    [ObservableProperty]
    private string from = "08:00";
    [ObservableProperty]
    private string to = "09:00";
}

public sealed record DistributionModeOption(CommercialDistributionMode Mode, string Label)
{
    /// <summary>
    /// Controls that show items as plain text display the label instead of the record's generated
    /// text.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record CommercialTrackEntry(Track Track, string DurationText)
{
    public string Title => Track.Title;
    public int Id => Track.Id;
}

public sealed class CommercialBlockEntry
{
    public TimeSpan From { get; set; }
    public TimeSpan To { get; set; }
    /// <summary>
    /// The hours come from TotalHours, so spans past a day keep counting: 1.05:30 shows as 29:30.
    /// </summary>
    public string TimeText => $"{(int)From.TotalHours:D2}:{From.Minutes:D2} – {(int)To.TotalHours:D2}:{To.Minutes:D2}";
    /// <summary>
    /// Fractional minutes are dropped, so 08:00 to 08:30:45 gives "30 min".
    /// </summary>
    public string DurationText => $"{(int)(To - From).TotalMinutes} min";
    public int SpotCount { get; set; }
    public Campaign? Campaign { get; set; }
    public string CampaignName { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string StatusText { get; set; } = "Programado";
}

public sealed class CommercialBlockSpot
{
    public int Order { get; set; }
    public string Title { get; set; } = "";
    public string Artist { get; set; } = "";
    public string DurationText { get; set; } = "—";
}
