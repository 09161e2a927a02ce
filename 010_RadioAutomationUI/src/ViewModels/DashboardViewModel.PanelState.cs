/*
 * Holds dashboard panel state as generated observable properties: the explorer root path, jingle
 * carts, upcoming and event lists, the time hotkey, relay status and the selected list mode.
 * Collection fields use null! only to silence nullable warnings, so they hold null until assigned.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Models;
using System.Collections.ObjectModel;

namespace RadioAutomation.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    [ObservableProperty]
    private string explorerRoot = null!;

    [ObservableProperty]
    private ObservableCollection<CartViewModel> jingles = null!;

    [ObservableProperty]
    private ObservableCollection<UpcomingEventVm> upcomingEvents = null!;

    /// <summary>
    /// Changing this runs OnTimeHotkeyChanged, which saves settings.
    /// </summary>
    [ObservableProperty]
    private string timeHotkey = "ESCAPE";

    [ObservableProperty]
    private bool showEvents = false;

    [ObservableProperty]
    private ObservableCollection<EventItemVm> eventItems = null!;

    [ObservableProperty]
    private bool isRelayActive;

    [ObservableProperty]
    private string relayText = "";

    /// <summary>
    /// A change switches the main view model's tab to this enum's integer value, then saves
    /// settings.
    /// </summary>
    [ObservableProperty]
    private RadioAutomation.Core.Enums.ListMode selectedListMode = RadioAutomation.Core.Enums.ListMode.Playlist;
}
