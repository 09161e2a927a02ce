/*
 * Declares observable dashboard state: left and right VU levels with peak and raw variants, panel
 * widths and heights for the layout, and flags for showing the explorer and cart wall. The
 * toolkit's source generator turns each private field into a public property that raises change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json;

namespace RadioAutomation.UI.ViewModels;

public partial class DashboardViewModel
{
    [ObservableProperty]
    private double vuLeft;

    [ObservableProperty]
    private double vuRight;

    [ObservableProperty]
    private double vuPeakLeft;

    [ObservableProperty]
    private double vuPeakRight;

    [ObservableProperty]
    private double vuRawLeft;

    [ObservableProperty]
    private double vuRawRight;

    [ObservableProperty]
    private double explorerWidth;

    [ObservableProperty]
    private double eventsWidth;

    [ObservableProperty]
    private double cartWallWidth;

    [ObservableProperty]
    private double playlistWidth;

    [ObservableProperty]
    private double principalWidth;

    [ObservableProperty]
    private double stripHeight;

    [ObservableProperty]
    private double blockHeight;

    [ObservableProperty]
    private double bandHeight;

    [ObservableProperty]
    private double jingleWidth;

    /// <summary>
    /// A change runs OnShowExplorerChanged, which saves UI settings.
    /// </summary>
    [ObservableProperty]
    private bool showExplorer;

    [ObservableProperty]
    private bool showCartWall;
}
