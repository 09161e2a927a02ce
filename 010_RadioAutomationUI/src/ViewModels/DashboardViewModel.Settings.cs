/*
 * Declares list display and playback preferences as generated observable properties. The change
 * hooks in the Commands part save these preferences and forward autoDelete, showFullPath,
 * listFontSize and the normalize values to their services.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace RadioAutomation.UI.ViewModels;

public partial class DashboardViewModel
{
    [ObservableProperty]
    private bool autoDelete;

    [ObservableProperty]
    private bool playOnDoubleClick;

    [ObservableProperty]
    private string currentListName = "";

    [ObservableProperty]
    private bool showFullPath;

    [ObservableProperty]
    private bool showNumbers;

    [ObservableProperty]
    private bool showListHeader = true;

    [ObservableProperty]
    private bool showTimeInfo = true;

    [ObservableProperty]
    private double listFontSize = 13;

    [ObservableProperty]
    private ObservableCollection<string> recentLists = null!;

    [ObservableProperty]
    private bool normalizeEnabled;

    /// <summary>
    /// Loudness target in LUFS, copied to the audio engine on change. It starts at -23.
    /// </summary>
    [ObservableProperty]
    private double normalizeTargetLufs = -23.0;
}
