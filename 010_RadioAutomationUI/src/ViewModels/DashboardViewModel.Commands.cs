/*
 * Handles value changes on the dashboard's generated properties through the toolkit's partial
 * On…Changed hooks. Most hooks only persist UI settings. Others first push the new value to a
 * collaborator: the playlist service, the audio engine, the main view model, or the explorer.
 * Every hook calls SaveUiSettings last, after the value has been applied.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RadioAutomation.Core.Audio;
using RadioAutomation.Core.Enums;
using RadioAutomation.UI.Services;
using System.Text.Json;

namespace RadioAutomation.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    partial void OnShowExplorerChanged(bool value) => SaveUiSettings();
    partial void OnShowCartWallChanged(bool value) => SaveUiSettings();
    partial void OnTimeHotkeyChanged(string value) => SaveUiSettings();

    partial void OnShowEventsChanged(bool value) => SaveUiSettings();
    partial void OnAutoDeleteChanged(bool value)
    {
        // Deletion after playback is carried out by the playlist service, so the flag is copied
        // there before saving.
        _playlistService.DeleteAfterPlay = value;
        SaveUiSettings();
    }

    partial void OnPlayOnDoubleClickChanged(bool value) => SaveUiSettings();
    partial void OnShowFullPathChanged(bool value)
    {
        // When MainViewModel is null, the call is skipped and only the setting is saved.
        MainViewModel?.SetShowFullPath(value);
        SaveUiSettings();
    }

    partial void OnShowNumbersChanged(bool value) => SaveUiSettings();
    partial void OnShowListHeaderChanged(bool value) => SaveUiSettings();
    partial void OnShowTimeInfoChanged(bool value) => SaveUiSettings();
    partial void OnListFontSizeChanged(double value)
    {
        if (MainViewModel != null) MainViewModel.ListFontSize = value;
        SaveUiSettings();
    }

    partial void OnNormalizeEnabledChanged(bool value)
    {
        _audioEngine.NormalizeEnabled = value;
        SaveUiSettings();
    }

    partial void OnNormalizeTargetLufsChanged(double value)
    {
        _audioEngine.NormalizeTargetLufs = value;
        SaveUiSettings();
    }

    // Explorer root media. Setting it (re)browses the tree — UI-thread only (the
    // file watcher marshals onto the dispatcher itself). null = Media collection
    // root, so Explorer includes THIS computer's own jingles too.
    partial void OnExplorerRootChanged(string value)
    {
        // Blank or whitespace-only input is treated as null, so "  " selects the jingle service's
        // own media root.
        var root = string.IsNullOrWhiteSpace(value) ? null : value;
        try
        {
            if (root == null)
            {
                // If the jingle service reports no own media root, nothing is browsed and the
                // explorer keeps its previous root.
                if (_jingleService.OwnMediaRoot is { } dir) _explorer.SetRoot(dir, watch: true);
            }
            else if (Directory.Exists(root))
            {
                _explorer.SetRoot(root, watch: true);
            }
            else _log.LogWarning("ExplorerRoot directory does not exist: {Path}", root);
        }
        catch (Exception ex)
        {
            // Errors from SetRoot are logged rather than rethrown, so the setting is still saved
            // below.
            _log.LogWarning(ex, "Could not apply ExplorerRoot {Path}", root);
        }
        SaveUiSettings();
    }

    partial void OnSelectedListModeChanged(ListMode value)
    {
        if (MainViewModel != null)
            _ = MainViewModel.SwitchTabCommand.ExecuteAsync((int)value);
        SaveUiSettings();
    }
}
