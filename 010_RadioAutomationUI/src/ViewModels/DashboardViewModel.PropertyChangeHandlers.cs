/*
 * Holds observable fields and the partial change hooks that the CommunityToolkit.Mvvm source
 * generator calls after a generated property takes a new value. Most hooks persist the value
 * through SaveSetting, with booleans stored as "1" or "0" and doubles cut to whole numbers. Some
 * hooks also push the value into the audio engine, the loudness normalizer or the static label
 * settings of PlaylistItemViewModel, then refresh views or raise change notices for derived
 * properties. Async work, such as reloading carts or toggling the scheduler and sweepers, is
 * started and its task discarded, so these hooks return before that work finishes.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Core.Models;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Services;
using RadioAutomation.Reporting;
using RadioAutomation.Data;
using RadioAutomation.Data.Repositories;
using RadioAutomation.Licensing;
using RadioAutomation.Scheduler;
using RadioAutomation.UI.Views;

namespace RadioAutomation.UI.ViewModels;

/// <summary>ViewModel da dashboard: lista de reprodução + cartuchos de vinheta.</summary>
public partial class DashboardViewModel : ObservableObject
{
    // -- Explorador de arquivos ----------------------------------------------

    [ObservableProperty] private int explorerRefreshTick;

    [ObservableProperty]
    private bool useMidiaScheduler;

    [ObservableProperty]
    private bool sweepersEnabled;

    /// <summary>
    /// Each change also raises a notice for IsDigitalVu, so bindings to the opposite style update
    /// together. OnIsAnalogVuChanged stores the style as "analog" or "digital".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDigitalVu))]
    private bool isAnalogVu;

    /// <summary>
    /// The int cast truncates rather than rounds, so 37.8 is saved as "37".
    /// </summary>
    partial void OnCartDuckPercentChanged(double value)
        => SaveSetting(CartDuckSetting, ((int)value).ToString());

    // -- Painéis: clima e link do LIVE --------------------------------------------

    [ObservableProperty]
    private string weatherText = "Tempo: --°C";

    [ObservableProperty]
    private string weatherCity = "Cidade";

    [ObservableProperty]
    private string weatherCityQuery = "Boa Vista, Roraima";

    [ObservableProperty]
    private string weatherStatus = "Clima aguardando configuração";

    // -- Filtro da lista de reprodução --------------------------------------

    partial void OnPlaylistFilterTextChanged(string value)
        => PlaylistView.Refresh();

    // -- Cartuchos ------------------------------------------------------------

    partial void OnSelectedBankChanged(CartBank? value)
    {
        // A cleared selection (null) leaves the current carts as they are. Otherwise the reload
        // runs in the background by bank Id.
        if (value != null)
            _ = ReloadCartsAsync(value.Id);
    }

    partial void OnCartSearchTextChanged(string value) => _ = RefreshCartsAsync();

    // -- Transporte e atalhos --------------------------------

    [ObservableProperty] private double nextFadeSeconds = 4;

    /// <summary>
    /// IsTransportUnlocked is derived from the lock flag, so its notice has to be raised by hand
    /// for bindings to see the change.
    /// </summary>
    partial void OnIsTransportLockedChanged(bool value) => OnPropertyChanged(nameof(IsTransportUnlocked));

    partial void OnDuckHotkeyChanged(string? value)
    {
        OnPropertyChanged(nameof(DuckHotkeyLabel));
        OnPropertyChanged(nameof(DuckToolTip));
    }

    // -- Radio.co: eventos programados ------------------------------------------------------

    [ObservableProperty] private string nextEventTimeText = "--:--";

    [ObservableProperty] private string nextEventCountdownText = "-- min";

    [ObservableProperty] private string nextEventStatusText = "Sem próxima programação";

    [ObservableProperty] private string upcomingMarqueeText = "Sem programações futuras carregadas.";

    [ObservableProperty] private string onAirEndsAtText = "-- min";

    partial void OnActiveEventChanged(ActiveEventViewModel? value) => OnPropertyChanged(nameof(HasActiveEvent));

    // -- Identificação do player (tags/legendas) -------------------

    [ObservableProperty] private bool showTags;

    [ObservableProperty] private string tagFormat = PlaylistItemViewModel.DefaultTagFormat;

    partial void OnMasterVolumePercentChanged(double value)
    {
        // The engine gets the value clamped to 0..100 and scaled to 0..1, so 45 becomes 0.45f and
        // 150 becomes 1.0f. The saved setting is the unclamped truncated value, so 150 is stored
        // as "150".
        _audioEngine.MasterVolume = (float)(Math.Clamp(value, 0, 100) / 100);
        SaveSetting("master.volume", ((int)value).ToString());
    }

    partial void OnShowExplorerChanged(bool value) => SaveSetting(ShowExplorerSetting, value ? "1" : "0");

    partial void OnShowCartWallChanged(bool value) => SaveSetting(ShowCartWallSetting, value ? "1" : "0");

    partial void OnExplorerRootChanged(string value) => SaveSetting(ExplorerRootSetting, value);

    // -- Painéis do programador / ações rápidas -------------------------------

    partial void OnTimeHotkeyChanged(string value)
    {
        OnPropertyChanged(nameof(TimeHotkeyLabel));
        OnPropertyChanged(nameof(ClockToolTip));
    }

    partial void OnShowEventsChanged(bool value) => SaveSetting(ShowEventsSetting, value ? "1" : "0");

    // -- Lista de reprodução: modo e opções de carregamento ------------------------

    partial void OnSelectedListModeChanged(ListMode value)
    {
        // The engine's play order changes immediately, and the enum member name is what gets
        // persisted.
        _audioEngine.ListMode = value;
        SaveSetting(ListModeSetting, value.ToString());
    }

    partial void OnAutoDeleteChanged(bool value) => SaveSetting(AutoDeleteSetting, value ? "1" : "0");

    partial void OnPlayOnDoubleClickChanged(bool value) => SaveSetting(DoubleClickSetting, value ? "1" : "0");

    partial void OnShowFullPathChanged(bool value)
    {
        // The flag is static and shared by every item. It is set before the loop so that each
        // RefreshLabels call reads the new value, because existing items do not recompute their
        // labels on their own.
        PlaylistItemViewModel.ShowFullPath = value;
        foreach (var item in PlaylistItems) item.RefreshLabels();
        SaveSetting("lista.ver.caminho", value ? "1" : "0");
    }

    partial void OnShowNumbersChanged(bool value) => SaveSetting("lista.ver.numeros", value ? "1" : "0");

    partial void OnShowListHeaderChanged(bool value) => SaveSetting("lista.ver.cabecalho", value ? "1" : "0");

    partial void OnShowTimeInfoChanged(bool value) => SaveSetting("lista.ver.hora", value ? "1" : "0");

    partial void OnListFontSizeChanged(double value) => SaveSetting("lista.ver.fonte", ((int)value).ToString());

    partial void OnNormalizeEnabledChanged(bool value)
    {
        // Configure takes both the on/off state and the target, so each hook passes the other
        // property's current value alongside its own.
        Loudness.Configure(value, NormalizeTargetLufs);
        SaveSetting(NormalizeEnabledSetting, value ? "1" : "0");
    }

    partial void OnNormalizeTargetLufsChanged(double value)
    {
        Loudness.Configure(NormalizeEnabled, value);
        // Invariant culture keeps "." as the decimal separator, so -14.5 is stored as "-14.5" and
        // not "-14,5" under a Portuguese locale.
        SaveSetting(NormalizeTargetSetting, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        OnPropertyChanged(nameof(NormalizeLevelLabel));
    }

    // -- Scheduler interno (cartuchos) / Sonoplastia -----------------------

    partial void OnUseMidiaSchedulerChanged(bool value)
    {
        // While _loadingMidiaScheduler is set, the value is being restored from storage, and
        // applying it again is skipped.
        if (_loadingMidiaScheduler) return;
        _ = ApplyUseMidiaSchedulerAsync(value);
    }

    partial void OnSweepersEnabledChanged(bool value)
    {
        // Until _sweepersLoaded is set, changes only update the property and are not sent to
        // Sweepers.
        if (_sweepersLoaded) _ = Sweepers.SetEnabledAsync(value);
    }

    partial void OnIsAnalogVuChanged(bool value) => SaveSetting(VuStyleSetting, value ? "analog" : "digital");

    partial void OnNextFadeSecondsChanged(double value) => OnPropertyChanged(nameof(NextFadeLabel));

    partial void OnShowTagsChanged(bool value)
    {
        // As with the full-path option, the static flag is set first so that RefreshAllLabels
        // rebuilds every label with tags on or off.
        PlaylistItemViewModel.TagsEnabled = value;
        RefreshAllLabels();
        SaveSetting(TagsSetting, value ? "1" : "0");
    }

    partial void OnTagFormatChanged(string value)
    {
        // The format string is shared statically by all playlist items, and is saved exactly as
        // entered.
        PlaylistItemViewModel.TagFormat = value;
        RefreshAllLabels();
        SaveSetting(TagFormatSetting, value);
    }
}
