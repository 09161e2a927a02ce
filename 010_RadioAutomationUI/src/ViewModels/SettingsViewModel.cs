/*
 * Backs the settings window. The constructor fills the device pickers from the live audio,
 * line-input and mic services and subscribes to license and streaming status events. It then
 * starts loading stored values in the background, where InitializeAsync reads each key from the
 * settings store into a bindable property. Save writes those properties back as strings: "1"/"0"
 * flags, millisecond integers and clamped numbers. It also applies device choices to the services
 * directly and then calls the static ApplyMixing, which pushes the stored mix timings into the
 * engine. If loading threw, _loadFailed makes Save write nothing; the other commands handle
 * license, broadcasting, password, logo, temperature and backups.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RadioAutomation.Audio;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Scheduler;
using RadioAutomation.UI.Views;

namespace RadioAutomation.UI.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Private keys. The output device id is written only by Save. The ffmpeg path is read by
    /// InitializeAsync and written by ToggleBroadcast, just before it starts a broadcast.
    /// </summary>
    private const string OutputDeviceSettingKey = "audio.output_device_id";
    private const string FfmpegPathSettingKey = "streaming.ffmpeg_path";

    /// <summary>Chaves de configuração compartilhadas.</summary>
    public const string PreviewDeviceSettingKey = "audio.preview_device_id";
    /// <summary>
    /// Holds either a plain device id or, when the stream entry is chosen, the "stream:" prefix
    /// followed by the validated URL (see Save).
    /// </summary>
    public const string LineInputDeviceSettingKey = "audio.line_input_device_id";
    public const string LineInputVolumeSettingKey = "audio.line_input_volume";
    /// <summary>
    /// The mix timings under these keys are stored as integer milliseconds. The view shows seconds,
    /// converted by MillisecondsToSeconds on load and multiplied by 1000 and rounded on save.
    /// </summary>
    public const string CrossfadeMsKey = "mix.crossfade_ms";
    public const string FadeOutMsKey = "mix.fadeout_ms";
    public const string NextFadeMsKey = "mix.next_fade_ms";
    public const string StopFadeMsKey = "mix.stop_fade_ms";
    public const string PauseFadeMsKey = "mix.pause_fade_ms";
    /// <summary>
    /// Save stores this in whole seconds clamped to 0–600; ApplyMixing falls back to 0 when it is
    /// missing or not a number.
    /// </summary>
    public const string SilenceSecondsKey = "silence.seconds";
    /// <summary>
    /// Saved clamped to 0–60 seconds, with the same 0 fallback in ApplyMixing.
    /// </summary>
    public const string EndDetectSecondsKey = "enddetect.seconds";
    /// <summary>
    /// An index into ProcessorPresets. It is clamped to 0–3 on save, and both loading and
    /// ApplyMixing fall back to 2.
    /// </summary>
    public const string ProcessorPresetKey = "processor.preset";
    /// <summary>
    /// Clamped to 1–20 on save; loading falls back to 1.
    /// </summary>
    public const string AutoVinhetaEveryKey = "autovinheta.every";
    /// <summary>
    /// Clamped to 1–30 on save; loading and ApplyMixing fall back to 1.
    /// </summary>
    public const string EndDetectSensitivityKey = "enddetect.sensitivity";
    /// <summary>
    /// Milliseconds clamped to 200–10000 on save. ApplyMixing does not read this key.
    /// </summary>
    public const string GeneralFadeMsKey = "generalfade.ms";
    /// <summary>
    /// Minutes clamped to 1–60 on save; loading falls back to 5.
    /// </summary>
    public const string EventAlertMinutesKey = "events.alert.minutes";
    /// <summary>
    /// Clamped to 0–9 on save and passed to ConfigureProcessor together with the preset.
    /// </summary>
    public const string ProcessorGainKey = "processor.gain";
    public const string MixerPathKey = "mixer.path";
    /// <summary>
    /// Holds the value returned by PasswordProtection.Create. An empty or missing value means no
    /// password is set, which is how InitializeAsync and ChangePassword both test it.
    /// </summary>
    public const string PasswordKey = "security.password";
    /// <summary>Arquivo na pasta de dados que libera várias janelas do programa.</summary>
    public const string MultiInstanceFlag = "multi-instance.flag";

    /// <summary>aplica nos players e no motor de mixagem os tempos de mixagem
    /// e silêncio das configurações (usado na abertura e ao salvar as configurações)</summary>
    public static void ApplyMixing(ISettingsStore settings, IAudioEngine engine)
    {
        // Reads a stored integer, blocking on the async store through GetAwaiter().GetResult() so
        // this method can stay synchronous. A missing or non-numeric value returns the fallback
        // instead.
        int Read(string key, int fallback)
            => int.TryParse(settings.GetAsync(key).GetAwaiter().GetResult(), out var v) ? v : fallback;
        // Splits a stored multi-line value into trimmed, non-empty lines, and a null value gives
        // an empty list. For example, "A\r\n\r\n  B" yields two entries: Trim removes the \r that
        // Split('\n') leaves, and Where drops the blank middle line.
        IReadOnlyList<string> Lines(string key) =>
            (settings.GetAsync(key).GetAwaiter().GetResult() ?? "").Split('\n')
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

        // Read on its own so the value can be checked before use. A stored 400 reaches the engine
        // as 3000, any other number passes unchanged, and a missing key gives 3000.
        var nextMs = Read(NextFadeMsKey, 3000);
        engine.ConfigureMixing(
            crossfadeMs: Read(CrossfadeMsKey, 3000),
            fadeOutMs: Read(FadeOutMsKey, 2000),
            nextFadeMs: nextMs == 400 ? 3000 : nextMs);   // 0,4 s era valor muito rápido
        // Each Configure call reads its key at the moment ApplyMixing runs. When Save calls it,
        // the engine therefore gets the clamped values Save has just written.
        engine.ConfigureStopFade(Read(StopFadeMsKey, 1500));
        engine.ConfigurePauseFade(Read(PauseFadeMsKey, 800));
        engine.ConfigureSilenceSkip(Read(SilenceSecondsKey, 0));
        engine.ConfigureEndDetector(Read(EndDetectSecondsKey, 0));
        engine.ConfigureEndDetectorSensitivity(Read(EndDetectSensitivityKey, 1));
        // Preset and gain default independently when unreadable, to 2 and 0, the same defaults
        // InitializeAsync shows in the form.
        engine.ConfigureProcessor(Read(ProcessorPresetKey, 2), Read(ProcessorGainKey, 0));
        // Both lists come from one-entry-per-line text, the format AddNoMixFolder produces for
        // folders and the user types for words.
        engine.ConfigureNoMix(Lines(NoMixFoldersKey), Lines(NoMixWordsKey));
    }

    /// <summary>
    /// Appends the chosen folder as a new line of NoMixFolders, the per-line format that
    /// ApplyMixing splits. The existing text is TrimEnd-ed first, so no blank line is left between
    /// entries. Cancelling the dialog changes nothing. Picking the same folder twice adds it twice.
    /// </summary>
    [RelayCommand]
    private void AddNoMixFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Pasta cujos arquivos tocam até o fim (sem mixar)" };
        if (dialog.ShowDialog() != true) return;
        NoMixFolders = string.IsNullOrWhiteSpace(NoMixFolders)
            ? dialog.FolderName
            : NoMixFolders.TrimEnd() + Environment.NewLine + dialog.FolderName;
    }
    /// <summary>
    /// Multi-line text that Save stores trimmed under NoMixFoldersKey and InitializeAsync loads
    /// back as it was stored.
    /// </summary>
    [ObservableProperty] private string noMixFolders = string.Empty;
    [ObservableProperty] private string noMixWords = string.Empty;
    /// <summary>
    /// Separation windows in minutes. Save clamps the track window to 0–10080 and the artist window
    /// to 0–1440 and writes both under separation.* keys. InitializeAsync reads them back through
    /// SeparationRules.LoadAsync rather than key by key.
    /// </summary>
    [ObservableProperty] private int separationTrackMinutes = 360;
    [ObservableProperty] private int separationArtistMinutes = 60;
    /// <summary>
    /// Separators are kept as the text that SeparationRules.SeparatorsToText produces. Save writes
    /// this text untrimmed.
    /// </summary>
    [ObservableProperty] private string separationSeparators = SeparationRules.SeparatorsToText(SeparationRules.DefaultSeparators);
    [ObservableProperty] private bool separationMainArtistOnly;
    [ObservableProperty] private bool singleKeyShortcuts;
    /// <summary>
    /// Selects one entry of ProcessorPresets by its number; the 0–3 clamp in Save matches that
    /// list's keys.
    /// </summary>
    [ObservableProperty] private int processorPreset = 2;
    [ObservableProperty] private int autoVinhetaEvery = 1;
    [ObservableProperty] private int endDetectSensitivity = 1;
    /// <summary>
    /// Milliseconds. For example, 150 typed here is stored as 200 after Save's 200–10000 clamp,
    /// while the property itself keeps 150 until the next load.
    /// </summary>
    [ObservableProperty] private int generalFadeMs = 1200;
    [ObservableProperty] private int eventAlertMinutes = 5;
    /// <summary>
    /// Pairs each preset number with its label for the picker; the number is the value bound to
    /// ProcessorPreset.
    /// </summary>
    public IReadOnlyList<KeyValuePair<int, string>> ProcessorPresets { get; } = new[]
    {
        new KeyValuePair<int, string>(0, "Desligado (som original)"),
        new KeyValuePair<int, string>(1, "Suave - mais claro, pouca compressão"),
        new KeyValuePair<int, string>(2, "Rádio FM - cheio, claro e alto (recomendado)"),
        new KeyValuePair<int, string>(3, "Forte - máximo volume (estilo rádio popular)")
    };
    /// <summary>
    /// Stored clamped to 0–9 and applied with the preset in ApplyMixing.
    /// </summary>
    [ObservableProperty] private int processorGain;
    [ObservableProperty] private string mixerPath = string.Empty;
    /// <summary>
    /// Not a settings-store value. It mirrors whether the flag file exists in the data folder, and
    /// Save creates or deletes that file to match.
    /// </summary>
    [ObservableProperty] private bool allowMultipleInstances;
    [ObservableProperty] private bool allowListPrograms;
    /// <summary>
    /// True when a non-empty password value is stored. Changing it raises PasswordStatusText
    /// through OnHasPasswordChanged.
    /// </summary>
    [ObservableProperty] private bool hasPassword;
    /// <summary>
    /// The constructor puts an entry with an empty DeviceId first in this list; the empty id stands
    /// for the system default output.
    /// </summary>
    [ObservableProperty] private ObservableCollection<AudioOutputDeviceInfo> previewDevices = new();
    [ObservableProperty] private AudioOutputDeviceInfo? selectedPreviewDevice;
    /// <summary>
    /// Mixes pseudo-devices with real inputs: an empty id for the default input, "scheduler-relay",
    /// and "stream:", which Save turns into "stream:" plus the typed URL.
    /// </summary>
    [ObservableProperty] private ObservableCollection<AudioOutputDeviceInfo> inputDevices = new();
    [ObservableProperty] private AudioOutputDeviceInfo? selectedInputDevice;
    /// <summary>
    /// The editable stream URL. It is only validated and combined with the prefix when Save runs
    /// with the stream entry selected.
    /// </summary>
    [ObservableProperty] private string satelliteStreamUrl = string.Empty;
    /// <summary>
    /// Shown as a percent. The service volume is this value divided by 100f, so 75 becomes 0.75f.
    /// </summary>
    [ObservableProperty] private int lineInputVolumePercent = 100;
    [ObservableProperty] private ObservableCollection<AudioOutputDeviceInfo> micDevices = new();
    [ObservableProperty] private AudioOutputDeviceInfo? selectedMicDevice;
    [ObservableProperty] private int micVolumePercent = 100;
    /// <summary>
    /// Save stores the duck percent clamped to 0–90 and the fades as rounded milliseconds. For
    /// example, a 0.5 s fade down is written as "500".
    /// </summary>
    [ObservableProperty] private double micDuckPercent = 30;
    [ObservableProperty] private double micDuckFadeDownSeconds = 0.5;
    [ObservableProperty] private double micDuckFadeUpSeconds = 1.2;
    /// <summary>
    /// Starts true, and InitializeAsync also treats a missing key as "1", so the option is on
    /// unless "0" is stored.
    /// </summary>
    [ObservableProperty] private bool micApplyToAnnouncements = true;
    [ObservableProperty] private double cartDuckFadeDownSeconds = 0.5;
    [ObservableProperty] private double cartDuckFadeUpSeconds = 1.2;
    /// <summary>
    /// The cart duck values follow the mic ones: percent clamped 0–90 on save with a 40 fallback,
    /// and fades stored in milliseconds.
    /// </summary>
    [ObservableProperty] private double cartDuckPercent = 40;

    public const string MicDeviceSettingKey = "audio.mic_device_id";
    public const string MicVolumeSettingKey = "audio.mic_volume";
    public const string MicDuckPercentKey = "locucao.duck_percent";
    public const string MicDuckFadeDownMsKey = "locucao.fade_down_ms";
    public const string MicDuckFadeUpMsKey = "locucao.fade_up_ms";
    public const string MicApplyToAnnouncementsKey = "locucao.apply_to_announcements";
    public const string CartDuckFadeDownMsKey = "cart.duck_fade_down_ms";
    public const string CartDuckFadeUpMsKey = "cart.duck_fade_up_ms";
    public const string CartDuckPercentKey = "cart.duck_percent";
    /// <summary>
    /// Free text passed to FindCityAsync, for example a city name followed by its state.
    /// </summary>
    [ObservableProperty] private string temperatureCityQuery = string.Empty;
    /// <summary>
    /// Replaced by the stored city name when one exists, and by the found name after a successful
    /// search.
    /// </summary>
    [ObservableProperty] private string temperatureCityLabel = "Nenhuma cidade configurada";
    [ObservableProperty] private string temperatureDirectory = string.Empty;
    [ObservableProperty] private string temperatureTestText = string.Empty;
    /// <summary>
    /// Coordinates as text formatted by TemperatureService.FormatCoordinate. They are loaded in
    /// InitializeAsync, and FindTemperatureCity replaces them and writes them to the store at once.
    /// </summary>
    private string? _temperatureLatitude;
    private string? _temperatureLongitude;
    /// <summary>
    /// Seconds shown in the form. Save multiplies by 1000 and rounds, so 2.75 is stored as "2750".
    /// </summary>
    [ObservableProperty] private double crossfadeSeconds = 3;
    [ObservableProperty] private double fadeOutSeconds = 2;
    [ObservableProperty] private double nextFadeSeconds = 3;
    [ObservableProperty] private double pauseFadeSeconds = 0.8;
    [ObservableProperty] private double stopFadeSeconds = 1.5;

    /// <summary>
    /// The key of each pair is the string stored under nowplaying.server_type, and the value is the
    /// label shown in the picker.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> NowPlayingServerTypes { get; } = new[]
    {
        new KeyValuePair<string, string>("none", "Só gravar o arquivo (o encoder lê o arquivo)"),
        new KeyValuePair<string, string>("shoutcast1", "Shoutcast v1"),
        new KeyValuePair<string, string>("shoutcast2", "Shoutcast v2 (SID)"),
        new KeyValuePair<string, string>("icecast", "Icecast")
    };
    [ObservableProperty] private bool nowPlayingEnabled;
    [ObservableProperty] private string nowPlayingFilePath = string.Empty;
    /// <summary>
    /// Save also writes this template when the field is left blank, so the stored format is never
    /// empty.
    /// </summary>
    [ObservableProperty] private string nowPlayingFormat = "{artista} - {titulo}";
    [ObservableProperty] private string nowPlayingIgnoreCategories = string.Empty;
    /// <summary>
    /// Holds one of the keys of NowPlayingServerTypes; loading falls back to "none".
    /// </summary>
    [ObservableProperty] private string nowPlayingServerType = "none";
    [ObservableProperty] private string nowPlayingServerUrl = string.Empty;
    [ObservableProperty] private string nowPlayingServerPassword = string.Empty;
    [ObservableProperty] private string nowPlayingServerMount = string.Empty;
    [ObservableProperty] private string nowPlayingServerUser = string.Empty;
    [ObservableProperty] private bool weatherHtmlEnabled;
    /// <summary>
    /// Starts at WeatherHtmlWriter.DefaultFilePath, and loading uses that same path when the key is
    /// missing.
    /// </summary>
    [ObservableProperty] private string weatherHtmlFilePath = WeatherHtmlWriter.DefaultFilePath;
    /// <summary>
    /// Loading accepts only stored values of 1 or more, and Save clamps to 1–60.
    /// </summary>
    [ObservableProperty] private int weatherHtmlIntervalMinutes = 5;

    public const string NoMixFoldersKey = "mix.no_mix_folders";
    public const string NoMixWordsKey = "mix.no_mix_words";

    private readonly IAudioEngine _audioEngine;
    private readonly ISettingsStore _settingsStore;
    private readonly IBackupService _backupService;
    private readonly ILicenseService _licenseService;
    private readonly IStreamingSourceRepository _streamingSourceRepository;
    private readonly IStreamingOutputService _streamingOutputService;
    private readonly IPreviewPlayer _previewPlayer;
    private readonly ILineInputService _lineInput;
    private readonly ILiveMicService _liveMic;
    private readonly ITemperatureService _temperature;
    /// <summary>
    /// Id of the stored output streaming source. It stays 0 until InitializeAsync finds an existing
    /// one, and ToggleBroadcast replaces it with the id returned by UpsertAsync.
    /// </summary>
    private int _streamingSourceId;

    [ObservableProperty] private int silenceSeconds;
    /// <summary>
    /// Stored as "1"/"0". AutoPlay and ConfirmExit are on only for "1", while RestoreGrid is on
    /// unless the value is exactly "0", so a missing key leaves it on.
    /// </summary>
    [ObservableProperty] private bool autoPlayOnStart;
    [ObservableProperty] private bool confirmExit;
    [ObservableProperty] private bool restoreGrid;
    [ObservableProperty] private int endDetectSeconds;

    /// <summary>
    /// Fills the device lists synchronously from the services' current state, so the pickers show
    /// the live selection before anything is read from the store. It then starts the async load
    /// without awaiting it.
    /// </summary>
    public SettingsViewModel(IAudioEngine audioEngine, ISettingsStore settingsStore,
        IBackupService backupService, ILicenseService licenseService, IStreamingSourceRepository streamingSourceRepository,
        IStreamingOutputService streamingOutputService, IPreviewPlayer previewPlayer, ILineInputService lineInput,
        ILiveMicService liveMic, ITemperatureService temperature)
    {
        _previewPlayer = previewPlayer;
        _lineInput = lineInput;
        _liveMic = liveMic;
        _temperature = temperature;
        _audioEngine = audioEngine;
        _settingsStore = settingsStore;
        _backupService = backupService;
        _licenseService = licenseService;
        _streamingSourceRepository = streamingSourceRepository;
        _streamingOutputService = streamingOutputService;

        // Prefers the device the engine is using now, then the one flagged as default. If neither
        // matches, SelectedDevice stays null and Save skips the output device.
        var devices = _audioEngine.GetAvailableOutputDevices();
        OutputDevices = new ObservableCollection<AudioOutputDeviceInfo>(devices);
        SelectedDevice = devices.FirstOrDefault(d => d.DeviceId == _audioEngine.CurrentOutputDeviceId)
                         ?? devices.FirstOrDefault(d => d.IsDefault);

        // The empty DeviceId stands for the system default, and a null preview id is compared as
        // empty so it selects this entry.
        var previewAuto = new AudioOutputDeviceInfo { DeviceId = string.Empty, FriendlyName = "(padrão do Windows)" };
        PreviewDevices = new ObservableCollection<AudioOutputDeviceInfo>([previewAuto, .. devices]);
        SelectedPreviewDevice = PreviewDevices.FirstOrDefault(d =>
            d.DeviceId == (_previewPlayer.DeviceId ?? string.Empty)) ?? previewAuto;
        // Enumeration is guarded. If any step throws, the list is left empty and no input is
        // selected, so a later Save passes an empty id to the line-input service.
        try
        {
            var linesIn = _lineInput.GetInputDevices();
            var inputAuto = new AudioOutputDeviceInfo { DeviceId = string.Empty, FriendlyName = "(entrada padrão do Windows)" };
            var inputSchedulerRelay = new AudioOutputDeviceInfo
            {
                DeviceId = "scheduler-relay",
                FriendlyName = "Evento do agendador (sinal programado por retransmissão)",
            };
            var inputStream = new AudioOutputDeviceInfo { DeviceId = "stream:", FriendlyName = "Rádio da internet (endereço do stream)" };
            InputDevices = new ObservableCollection<AudioOutputDeviceInfo>([inputAuto, inputSchedulerRelay, inputStream, .. linesIn]);
            // endereço do stream atual (ou o modelo padrão) para o campo editável
            SatelliteStreamUrl = LineInputOptions.StreamUrlOf(_lineInput.DeviceId);
            // A stream id carries its URL after the prefix, so it never equals the bare "stream:"
            // entry; IsStream picks that entry explicitly. Other ids match by equality, falling
            // back to the default entry.
            SelectedInputDevice = LineInputOptions.IsStream(_lineInput.DeviceId)
                ? inputStream
                : InputDevices.FirstOrDefault(d => d.DeviceId == (_lineInput.DeviceId ?? string.Empty)) ?? inputAuto;
        }
        catch (Exception)
        {
            InputDevices = new ObservableCollection<AudioOutputDeviceInfo>();
        }
        // Converts the service's fractional volume to a whole percent, so 0.8 shows as 80; Save
        // divides it by 100 again.
        LineInputVolumePercent = (int)Math.Round(_lineInput.Volume * 100f);
        try
        {
            // The same guard as the line input: a failed enumeration leaves an empty list and no
            // selected mic.
            var mics = _liveMic.GetInputDevices();
            var micAuto = new AudioOutputDeviceInfo { DeviceId = string.Empty, FriendlyName = "(entrada padrão do Windows)" };
            MicDevices = new ObservableCollection<AudioOutputDeviceInfo>([micAuto, .. mics]);
            SelectedMicDevice = MicDevices.FirstOrDefault(d => d.DeviceId == (_liveMic.DeviceId ?? string.Empty)) ?? micAuto;
        }
        catch (Exception) { MicDevices = new ObservableCollection<AudioOutputDeviceInfo>(); }
        MicVolumePercent = (int)Math.Round(_liveMic.Volume * 100f);

        // Atualiza a seção de licença quando uma ativação/expiração acontecer
        // fora da tela de configurações (ex.: expiração em background).
        _licenseService.LicenseChanged += (_, _) =>
            Application.Current.Dispatcher.BeginInvoke(RefreshLicenseDisplay);
        // Fills the license section once now, since the event only reports later changes.
        RefreshLicenseDisplay();

        // Reflete no botão e no status mesmo quando a transmissão foi iniciada
        // em outro lugar (agendador automático com conteúdo Satélite).
        _streamingOutputService.StatusChanged += OnStreamingStatusChanged;
        // Shows the current status immediately with no detail; later changes arrive through
        // OnStreamingStatusChanged.
        UpdateStreamingStatusDisplay(_streamingOutputService.CurrentStatus, null);

        // The task is discarded because LoadSettingsAsync catches its own exceptions and reports
        // them through StatusText.
        _ = LoadSettingsAsync();
    }

    /// <summary>
    /// Set when loading threw. Save checks it first and writes nothing, so fields still at their
    /// defaults are not persisted over stored values.
    /// </summary>
    private bool _loadFailed;

    /// <summary>
    /// Turns any exception from InitializeAsync into a flag and a status message, rather than
    /// leaving it on the discarded task.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        try { await InitializeAsync(); }
        catch (Exception ex)
        {
            _loadFailed = true;
            StatusText = $"Não foi possível carregar as configurações: {ex.Message}";
        }
    }

    /// <summary>
    /// Reads each stored value into its property with its own fallback for a missing or unparsable
    /// value. If a read throws partway, properties already assigned keep their loaded values and
    /// later ones keep their field defaults.
    /// </summary>
    private async Task InitializeAsync()
    {
        StreamingFfmpegPath = await _settingsStore.GetAsync(FfmpegPathSettingKey) ?? string.Empty;
        TemperatureDirectory = await _settingsStore.GetAsync("temperatura.directory") ?? string.Empty;
        _temperatureLatitude = await _settingsStore.GetAsync("temperatura.latitude");
        _temperatureLongitude = await _settingsStore.GetAsync("temperatura.longitude");
        // The label is replaced only when a non-blank name is stored; otherwise the placeholder
        // stays.
        var cidade = await _settingsStore.GetAsync("temperatura.cidade");
        if (!string.IsNullOrWhiteSpace(cidade))
            TemperatureCityLabel = cidade!;
        // The backup history is loaded first, so a failure here also stops the rest of the load
        // and sets _loadFailed.
        await ReloadBackupHistoryAsync();

        // mixagem
        CrossfadeSeconds = MillisecondsToSeconds(await _settingsStore.GetAsync(CrossfadeMsKey), 3);
        FadeOutSeconds = MillisecondsToSeconds(await _settingsStore.GetAsync(FadeOutMsKey), 2);
        NextFadeSeconds = MillisecondsToSeconds(await _settingsStore.GetAsync(NextFadeMsKey), 3);
        // The same replacement as in ApplyMixing, so the form shows 3 and the next Save writes
        // 3000 instead of 400.
        if (Math.Abs(NextFadeSeconds - 0.4) < 0.001) NextFadeSeconds = 3;   // valor antigo muito rápido
        StopFadeSeconds = MillisecondsToSeconds(await _settingsStore.GetAsync(StopFadeMsKey), 1.5);
        PauseFadeSeconds = MillisecondsToSeconds(await _settingsStore.GetAsync(PauseFadeMsKey), 0.8);
        // These integers are not clamped on load. A stored value outside its range shows as-is
        // until Save clamps it.
        SilenceSeconds = int.TryParse(await _settingsStore.GetAsync(SilenceSecondsKey), out var sil) ? sil : 0;
        EndDetectSeconds = int.TryParse(await _settingsStore.GetAsync(EndDetectSecondsKey), out var ed) ? ed : 0;
        ProcessorPreset = int.TryParse(await _settingsStore.GetAsync(ProcessorPresetKey), out var pp) ? pp : 2;
        AutoVinhetaEvery = int.TryParse(await _settingsStore.GetAsync(AutoVinhetaEveryKey), out var av) ? av : 1;
        EndDetectSensitivity = int.TryParse(await _settingsStore.GetAsync(EndDetectSensitivityKey), out var es) ? es : 1;
        GeneralFadeMs = int.TryParse(await _settingsStore.GetAsync(GeneralFadeMsKey), out var gf) ? gf : 1200;
        EventAlertMinutes = int.TryParse(await _settingsStore.GetAsync(EventAlertMinutesKey), out var ea) ? ea : 5;
        ProcessorGain = int.TryParse(await _settingsStore.GetAsync(ProcessorGainKey), out var pg) ? pg : 0;
        MixerPath = await _settingsStore.GetAsync(MixerPathKey) ?? string.Empty;
        // Only the flag file's existence counts; its content is not read.
        AllowMultipleInstances = File.Exists(Path.Combine(Infrastructure.AppPaths.DataDirectory, MultiInstanceFlag));
        var pwd = await _settingsStore.GetAsync(PasswordKey);
        // Only whether a value is stored matters here; the stored value itself is not shown.
        HasPassword = !string.IsNullOrEmpty(pwd);
        AutoPlayOnStart = await _settingsStore.GetAsync(AutoPlayKey) == "1";
        ConfirmExit = await _settingsStore.GetAsync(ConfirmExitKey) == "1";
        RestoreGrid = await _settingsStore.GetAsync(RestoreGridKey) != "0";
        AllowListPrograms = await _settingsStore.GetAsync(AllowListProgramsKey) == "1";
        NoMixFolders = await _settingsStore.GetAsync(NoMixFoldersKey) ?? string.Empty;
        NoMixWords = await _settingsStore.GetAsync(NoMixWordsKey) ?? string.Empty;
        // Loaded through SeparationRules rather than key by key; the fields are then copied out,
        // with the separators turned back into text.
        var rules = await SeparationRules.LoadAsync(_settingsStore);
        SeparationTrackMinutes = rules.TrackMinutes;
        SeparationArtistMinutes = rules.ArtistMinutes;
        SeparationSeparators = SeparationRules.SeparatorsToText(rules.Separators);
        SeparationMainArtistOnly = rules.MainArtistOnly;
        SingleKeyShortcuts = await _settingsStore.GetAsync("hotkeys.single_keys") == "1";
        // Percent parsed as a double, falling back to 30 when the key is missing or not a number.
        MicDuckPercent = double.TryParse(await _settingsStore.GetAsync(MicDuckPercentKey), out var md) ? md : 30;
        MicDuckFadeDownSeconds = MillisecondsToSeconds(await _settingsStore.GetAsync(MicDuckFadeDownMsKey), 0.5);
        MicDuckFadeUpSeconds = MillisecondsToSeconds(await _settingsStore.GetAsync(MicDuckFadeUpMsKey), 1.2);
        // A missing key counts as "1", so the option is on by default; only a stored "0" or any
        // other value turns it off.
        MicApplyToAnnouncements = (await _settingsStore.GetAsync(MicApplyToAnnouncementsKey) ?? "1") == "1";
        CartDuckFadeDownSeconds = MillisecondsToSeconds(await _settingsStore.GetAsync(CartDuckFadeDownMsKey), 0.5);
        CartDuckFadeUpSeconds = MillisecondsToSeconds(await _settingsStore.GetAsync(CartDuckFadeUpMsKey), 1.2);
        CartDuckPercent = double.TryParse(await _settingsStore.GetAsync(CartDuckPercentKey), out var cd) ? cd : 40;
        NowPlayingEnabled = await _settingsStore.GetAsync("nowplaying.enabled") == "1";
        // Because ?? only replaces null, a stored empty string stays empty and is not swapped for
        // the default path.
        NowPlayingFilePath = await _settingsStore.GetAsync("nowplaying.file_path") ?? NowPlayingPublisher.DefaultFilePath;
        NowPlayingFormat = await _settingsStore.GetAsync("nowplaying.format") ?? "{artista} - {titulo}";
        NowPlayingIgnoreCategories = await _settingsStore.GetAsync("nowplaying.ignore_categories") ?? string.Empty;
        NowPlayingServerType = await _settingsStore.GetAsync("nowplaying.server_type") ?? "none";
        NowPlayingServerUrl = await _settingsStore.GetAsync("nowplaying.server_url") ?? string.Empty;
        NowPlayingServerPassword = await _settingsStore.GetAsync("nowplaying.server_password") ?? string.Empty;
        NowPlayingServerMount = await _settingsStore.GetAsync("nowplaying.server_mount") ?? string.Empty;
        NowPlayingServerUser = await _settingsStore.GetAsync("nowplaying.server_user") ?? string.Empty;
        WeatherHtmlEnabled = await _settingsStore.GetAsync("weather_html.enabled") == "1";
        WeatherHtmlFilePath = await _settingsStore.GetAsync("weather_html.file_path") ?? WeatherHtmlWriter.DefaultFilePath;
        // A value below 1 or an unparsable one leaves the field unchanged, at its starting 5.
        if (int.TryParse(await _settingsStore.GetAsync("weather_html.interval_minutes"), out var whmin) && whmin >= 1)
            WeatherHtmlIntervalMinutes = whmin;

        // Carrega a definição de transmissão existente.
        var existing = (await _streamingSourceRepository.GetOutputsAsync()).FirstOrDefault();
        if (existing != null)
        {
            _streamingSourceId = existing.Id;
            StreamingHost = existing.Host ?? string.Empty;
            // Port and mount fall back to 8000 and "/stream" when not set; the username is copied
            // as stored, with no fallback.
            StreamingPort = existing.Port ?? 8000;
            StreamingMount = existing.Mount ?? "/stream";
            StreamingUsername = existing.Username;
            StreamingPassword = existing.Password ?? string.Empty;
            StreamingBitrateKbps = existing.BitrateKbps;
            StreamingFormat = existing.AudioFormat;
        }
    }

    [ObservableProperty] private string licensePlanText = string.Empty;
    [ObservableProperty] private string licenseExpiresText = string.Empty;
    [ObservableProperty] private string licenseKeyInput = string.Empty;
    [ObservableProperty] private string licenseStatusText = string.Empty;
    [ObservableProperty] private bool isLicenseActive;

    [ObservableProperty] private string streamingHost = string.Empty;
    [ObservableProperty] private int streamingPort = 8000;
    [ObservableProperty] private string streamingMount = "/stream";
    [ObservableProperty] private string streamingUsername = "source";
    [ObservableProperty] private string streamingPassword = string.Empty;
    [ObservableProperty] private int streamingBitrateKbps = 128;
    [ObservableProperty] private string streamingFormat = "mp3";
    [ObservableProperty] private string streamingFfmpegPath = string.Empty;
    [ObservableProperty] private string streamingStatusText = "Desligado";
    [ObservableProperty] private bool isBroadcasting;

    /// <summary>
    /// Posts the update to the UI dispatcher, so the bound properties are set on the UI thread
    /// whichever thread raises the event.
    /// </summary>
    private void OnStreamingStatusChanged(object? sender, StreamingStatusChangedEventArgs e) =>
        Application.Current.Dispatcher.BeginInvoke(() => UpdateStreamingStatusDisplay(e.Status, e.Detail));

    /// <summary>
    /// Connecting, Connected and Reconnecting all count as broadcasting for the toggle button. Any
    /// other status uses the last branch; for example, Stopped with detail "timeout" shows
    /// "Desligado (timeout)".
    /// </summary>
    private void UpdateStreamingStatusDisplay(StreamingStatus status, string? detail)
    {
        IsBroadcasting = status is StreamingStatus.Connecting or StreamingStatus.Connected or StreamingStatus.Reconnecting;
        StreamingStatusText = status switch
        {
            StreamingStatus.Connected => "No ar",
            StreamingStatus.Connecting => "Conectando...",
            StreamingStatus.Reconnecting => $"Reconectando... {detail}",
            _ => detail == null ? "Desligado" : $"Desligado ({detail})"
        };
    }

    /// <summary>
    /// Toggles between starting and stopping based on the service's current status. Stopping needs
    /// no license, while starting requires the "streaming" feature. Starting persists the form as
    /// the output source and the ffmpeg path, then passes the returned id to StartAsync.
    /// </summary>
    [RelayCommand]
    private async Task ToggleBroadcast()
    {
        // The license is checked only on the start path, so an active broadcast can still be
        // stopped without the feature.
        if (_streamingOutputService.CurrentStatus == StreamingStatus.Stopped && !_licenseService.HasFeature("streaming"))
        {
            StreamingStatusText = "Transmissão disponível na versão completa (plano com streaming). Ative sua licença.";
            return;
        }

        if (_streamingOutputService.CurrentStatus != StreamingStatus.Stopped)
        {
            await _streamingOutputService.StopAsync();
            return;
        }

        // Built from the current form fields, reusing the stored id so the same record is written
        // again.
        var output = new StreamingSource
        {
            Id = _streamingSourceId,
            Name = "Transmissão principal",
            Kind = StreamingSourceKind.ShoutcastOut,
            IsOutput = true,
            Host = StreamingHost,
            Port = StreamingPort,
            Mount = StreamingMount,
            Username = StreamingUsername,
            Password = StreamingPassword,
            BitrateKbps = StreamingBitrateKbps,
            AudioFormat = StreamingFormat,
        };
        // The returned id is kept, so the next start passes it to UpsertAsync again.
        _streamingSourceId = await _streamingSourceRepository.UpsertAsync(output);
        await _settingsStore.SetAsync(FfmpegPathSettingKey, StreamingFfmpegPath);

        // A start failure only changes the status text; the source and ffmpeg path saved above
        // stay written.
        try { await _streamingOutputService.StartAsync(_streamingSourceId); }
        catch (Exception ex) { StreamingStatusText = $"Erro ao iniciar: {ex.Message}"; }
    }

    /// <summary>
    /// Rebuilds the license labels from CurrentLicense. With no license the plan reads as inactive
    /// and the expiry line is cleared.
    /// </summary>
    private void RefreshLicenseDisplay()
    {
        var license = _licenseService.CurrentLicense;
        IsLicenseActive = license != null;
        LicensePlanText = license != null ? $"Plano {license.Plan}" : "Nenhuma licença ativa";
        LicenseExpiresText = license != null ? $"Válida até {license.ExpiresAt:dd/MM/yyyy}" : string.Empty;
    }

    /// <summary>
    /// Rejects a blank or whitespace-only key before calling the service, and trims the key before
    /// sending it. The display is refreshed whether activation succeeds or fails.
    /// </summary>
    [RelayCommand]
    private async Task ActivateLicense()
    {
        if (string.IsNullOrWhiteSpace(LicenseKeyInput))
        {
            LicenseStatusText = "Informe a chave de licença.";
            return;
        }

        LicenseStatusText = "Ativando...";
        var result = await _licenseService.ActivateAsync(LicenseKeyInput.Trim());
        LicenseStatusText = result.Success ? "Licença ativada com sucesso." : $"Falha: {result.ErrorMessage}";
        RefreshLicenseDisplay();
    }

    [ObservableProperty] private ObservableCollection<AudioOutputDeviceInfo> outputDevices = new();
    [ObservableProperty] private AudioOutputDeviceInfo? selectedDevice;
    [ObservableProperty] private ObservableCollection<BackupRecord> backupHistory = new();
    [ObservableProperty] private string statusText = string.Empty;

    /// <summary>
    /// Replaces the collection with the first ten entries, in the order the service returns them.
    /// </summary>
    private async Task ReloadBackupHistoryAsync()
    {
        var history = await _backupService.GetHistoryAsync();
        BackupHistory = new ObservableCollection<BackupRecord>(history.Take(10));
    }

    /// <summary>Texto exibido na seção de logotipo.</summary>
    public string LogoStatusText => Branding.HasLogo ? "Logotipo ativo" : "Sem logotipo";

    /// <summary>
    /// Opens the picker over the settings window if one is open. When Branding.Set rejects the file
    /// a warning is shown, and the status label is refreshed in either case after a file was
    /// picked.
    /// </summary>
    [RelayCommand]
    private void ChooseLogo()
    {
        var owner = Application.Current.Windows.OfType<SettingsWindow>().FirstOrDefault();
        var dialog = new OpenFileDialog
        {
            Title = "Escolha o logotipo da rádio",
            Filter = "Imagens (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif"
        };
        if (dialog.ShowDialog(owner) != true) return;
        if (!Branding.Set(dialog.FileName))
            MessageBox.Show(owner, "Não foi possível usar essa imagem. Escolha um arquivo PNG, JPG, BMP ou GIF válido.",
                "Logotipo", MessageBoxButton.OK, MessageBoxImage.Warning);
        OnPropertyChanged(nameof(LogoStatusText));
    }

    /// <summary>
    /// Clears the logo with persist set, then raises LogoStatusText because it is computed from
    /// Branding and not stored here.
    /// </summary>
    [RelayCommand]
    private void RemoveLogo()
    {
        Branding.Clear(persist: true);
        OnPropertyChanged(nameof(LogoStatusText));
    }

    /// <summary>
    /// Asks for the current password first when one is set, passing the stored value to Verify.
    /// Blank input removes an existing password and fewer than four characters is refused. A new
    /// password must be typed twice, and a null answer from Ask means cancel at either prompt.
    /// </summary>
    [RelayCommand]
    private async Task ChangePassword()
    {
        var owner = Application.Current.Windows.OfType<SettingsWindow>().FirstOrDefault();
        var current = await _settingsStore.GetAsync(PasswordKey);
        if (!string.IsNullOrEmpty(current)
            && !PasswordDialogs.Verify(owner, current, "a troca da senha"))
            return;   // senha atual errada — nada muda

        var typed = PasswordDialogs.Ask(owner, "Nova senha",
            string.IsNullOrEmpty(current)
                ? "Digite a nova senha (mínimo 4 caracteres)."
                : "Digite a nova senha (mínimo 4 caracteres). Deixe em branco para tirar a senha.");
        if (typed is null) return;                     // cancelou
        if (typed.Length == 0)                         // remover a senha
        {
            // With no password set, blank input simply returns without saving anything.
            if (!string.IsNullOrEmpty(current))
            {
                await _settingsStore.SetAsync(PasswordKey, string.Empty);
                HasPassword = false;
                MessageBox.Show(owner, "Senha removida.", "Senha",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return;
        }
        if (typed.Length < 4)
        {
            MessageBox.Show(owner, "Use pelo menos 4 caracteres.", "Senha",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A null second answer also returns, but without the mismatch message, because it means
        // the user cancelled.
        var again = PasswordDialogs.Ask(owner, "Nova senha", "Digite a senha de novo para confirmar.");
        if (again != typed)
        {
            if (again != null)
                MessageBox.Show(owner, "As duas senhas são diferentes.", "Senha",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Stores the result of PasswordProtection.Create rather than the typed text.
        await _settingsStore.SetAsync(PasswordKey, PasswordProtection.Create(typed));
        HasPassword = true;
        MessageBox.Show(owner,
            "Senha guardada. Ela será pedida para abrir as Opções e o Agendador de eventos.",
            "Senha", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public string PasswordStatusText => HasPassword ? "Senha ativa" : "Sem senha";

    /// <summary>
    /// A generated partial hook: PasswordStatusText depends on HasPassword, so it has to be raised
    /// here for the label to update.
    /// </summary>
    partial void OnHasPasswordChanged(bool value) => OnPropertyChanged(nameof(PasswordStatusText));

    /// <summary>
    /// Same pattern: switching the input selection re-raises IsStreamInputSelected, which the
    /// stream URL field depends on.
    /// </summary>
    partial void OnSelectedInputDeviceChanged(AudioOutputDeviceInfo? value) => OnPropertyChanged(nameof(IsStreamInputSelected));

    /// <summary>
    /// Applies each device choice to the live service before storing its id, then writes the
    /// remaining keys in order. An invalid stream URL returns after the output and preview devices
    /// were already applied and stored, but before any later key is written.
    /// </summary>
    [RelayCommand]
    private async Task Save()
    {
        if (_loadFailed)
        {
            StatusText = "As configurações não foram carregadas; nada foi salvo. Feche e abra as Opções de novo.";
            return;
        }
        // A null output selection skips both the engine call and the stored id.
        if (SelectedDevice != null)
        {
            _audioEngine.SetOutputDevice(SelectedDevice.DeviceId);
            await _settingsStore.SetAsync(OutputDeviceSettingKey, SelectedDevice.DeviceId);
        }

        // With no selection the id is empty, which the preview player receives as the default
        // device.
        var previewId = SelectedPreviewDevice?.DeviceId ?? string.Empty;
        _previewPlayer.SetDevice(previewId);
        await _settingsStore.SetAsync(PreviewDeviceSettingKey, previewId);

        var inputId = SelectedInputDevice?.DeviceId ?? string.Empty;
        if (LineInputOptions.IsStream(inputId))
        {
            // Endereço do stream: tem que ser http(s) de verdade, senão a
            // entrada escolhida vira o prefixo "stream:" sozinho.
            var sUrl = (SatelliteStreamUrl ?? string.Empty).Trim();
            // Only absolute http or https URLs pass. A bare host name with no scheme is not
            // absolute and fails, and other schemes fail the scheme check.
            if (!Uri.TryCreate(sUrl, UriKind.Absolute, out var sUri)
                || (sUri.Scheme != "http" && sUri.Scheme != "https"))
            {
                MessageBox.Show(
                    "Satélite / entrada de linha: digite o endereço da rádio da internet começando com http:// ou https:// (ex.: http://servidor:8000/stream).",
                    "Endereço do stream", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Stored as the prefix plus the trimmed URL, the form that IsStream detects when the
            // window is opened again.
            inputId = "stream:" + sUrl;
        }
        _lineInput.SetDevice(inputId);
        // The percent becomes a fraction, so 100 gives 1.0f.
        _lineInput.Volume = LineInputVolumePercent / 100f;
        await _settingsStore.SetAsync(LineInputDeviceSettingKey, inputId);
        await _settingsStore.SetAsync(LineInputVolumeSettingKey, LineInputVolumePercent.ToString());

        var micId = SelectedMicDevice?.DeviceId ?? string.Empty;
        _liveMic.SetDevice(micId);
        _liveMic.Volume = MicVolumePercent / 100f;
        await _settingsStore.SetAsync(MicDeviceSettingKey, micId);
        await _settingsStore.SetAsync(MicVolumeSettingKey, MicVolumePercent.ToString());
        // Only the stored value is clamped: 95 is written as 90, while the property keeps 95 until
        // the next load.
        await _settingsStore.SetAsync(MicDuckPercentKey, Math.Clamp(MicDuckPercent, 0, 90).ToString());
        // Seconds to rounded milliseconds; 1.2 s is written as "1200".
        await _settingsStore.SetAsync(MicDuckFadeDownMsKey, ((int)Math.Round(MicDuckFadeDownSeconds * 1000)).ToString());
        await _settingsStore.SetAsync(MicDuckFadeUpMsKey, ((int)Math.Round(MicDuckFadeUpSeconds * 1000)).ToString());
        await _settingsStore.SetAsync(MicApplyToAnnouncementsKey, MicApplyToAnnouncements ? "1" : "0");
        await _settingsStore.SetAsync(CartDuckFadeDownMsKey, ((int)Math.Round(CartDuckFadeDownSeconds * 1000)).ToString());
        await _settingsStore.SetAsync(CartDuckFadeUpMsKey, ((int)Math.Round(CartDuckFadeUpSeconds * 1000)).ToString());
        await _settingsStore.SetAsync(CartDuckPercentKey, Math.Clamp(CartDuckPercent, 0, 90).ToString());

        // pasta das locuções de temperatura
        await _settingsStore.SetAsync("temperatura.directory", TemperatureDirectory);

        // tempos de mixagem guardados em milissegundos
        await _settingsStore.SetAsync(CrossfadeMsKey, ((int)Math.Round(CrossfadeSeconds * 1000)).ToString());
        await _settingsStore.SetAsync(FadeOutMsKey, ((int)Math.Round(FadeOutSeconds * 1000)).ToString());
        await _settingsStore.SetAsync(NextFadeMsKey, ((int)Math.Round(NextFadeSeconds * 1000)).ToString());
        await _settingsStore.SetAsync(StopFadeMsKey, ((int)Math.Round(StopFadeSeconds * 1000)).ToString());
        await _settingsStore.SetAsync(PauseFadeMsKey, ((int)Math.Round(PauseFadeSeconds * 1000)).ToString());
        // These clamps apply to the stored strings only. ApplyMixing, called later in Save, reads
        // the clamped values back.
        await _settingsStore.SetAsync(SilenceSecondsKey, Math.Clamp(SilenceSeconds, 0, 600).ToString());
        await _settingsStore.SetAsync(EndDetectSecondsKey, Math.Clamp(EndDetectSeconds, 0, 60).ToString());
        await _settingsStore.SetAsync(ProcessorPresetKey, Math.Clamp(ProcessorPreset, 0, 3).ToString());
        await _settingsStore.SetAsync(AutoVinhetaEveryKey, Math.Clamp(AutoVinhetaEvery, 1, 20).ToString());
        await _settingsStore.SetAsync(EndDetectSensitivityKey, Math.Clamp(EndDetectSensitivity, 1, 30).ToString());
        await _settingsStore.SetAsync(GeneralFadeMsKey, Math.Clamp(GeneralFadeMs, 200, 10000).ToString());
        await _settingsStore.SetAsync(EventAlertMinutesKey, Math.Clamp(EventAlertMinutes, 1, 60).ToString());
        await _settingsStore.SetAsync(ProcessorGainKey, Math.Clamp(ProcessorGain, 0, 9).ToString());
        // Trimmed before storing; an empty path is stored as empty.
        await _settingsStore.SetAsync(MixerPathKey, MixerPath.Trim());

        // Por padrão o programa é de uma janela só; o arquivo de marca na pasta
        // de dados libera abrir várias ao mesmo tempo.
        var flag = Path.Combine(Infrastructure.AppPaths.DataDirectory, MultiInstanceFlag);
        // The file content is not used; InitializeAsync checks only whether the file exists.
        if (AllowMultipleInstances) File.WriteAllText(flag, "1");
        else if (File.Exists(flag)) File.Delete(flag);

        // Each flag is written as "1" or "0", matching what InitializeAsync compares against.
        await _settingsStore.SetAsync(AutoPlayKey, AutoPlayOnStart ? "1" : "0");
        await _settingsStore.SetAsync(ConfirmExitKey, ConfirmExit ? "1" : "0");
        await _settingsStore.SetAsync(RestoreGridKey, RestoreGrid ? "1" : "0");
        await _settingsStore.SetAsync(AllowListProgramsKey, AllowListPrograms ? "1" : "0");
        await _settingsStore.SetAsync(NoMixFoldersKey, NoMixFolders.Trim());
        await _settingsStore.SetAsync(NoMixWordsKey, NoMixWords.Trim());
        // Track minutes are capped at 10080 and artist minutes at 1440.
        await _settingsStore.SetAsync("separation.track_minutes", Math.Clamp(SeparationTrackMinutes, 0, 10080).ToString());
        await _settingsStore.SetAsync("separation.artist_minutes", Math.Clamp(SeparationArtistMinutes, 0, 1440).ToString());
        await _settingsStore.SetAsync("separation.artist_separators", SeparationSeparators);
        await _settingsStore.SetAsync("separation.main_artist_only", SeparationMainArtistOnly ? "1" : "0");
        await _settingsStore.SetAsync("hotkeys.single_keys", SingleKeyShortcuts ? "1" : "0");

        // aplica no motor de mixagem
        ApplyMixing(_settingsStore, _audioEngine);

        // The now-playing and weather settings are saved after ApplyMixing and are not passed to
        // the engine here.
        await _settingsStore.SetAsync("nowplaying.enabled", NowPlayingEnabled ? "1" : "0");
        await _settingsStore.SetAsync("nowplaying.file_path", NowPlayingFilePath.Trim());
        // A blank template is stored as the default format, so the key is never left empty.
        await _settingsStore.SetAsync("nowplaying.format", string.IsNullOrWhiteSpace(NowPlayingFormat) ? "{artista} - {titulo}" : NowPlayingFormat.Trim());
        await _settingsStore.SetAsync("nowplaying.ignore_categories", NowPlayingIgnoreCategories.Trim());
        await _settingsStore.SetAsync("nowplaying.server_type", NowPlayingServerType);
        await _settingsStore.SetAsync("nowplaying.server_url", NowPlayingServerUrl.Trim());
        // The server password is stored untrimmed, unlike the URL, mount and user fields around
        // it.
        await _settingsStore.SetAsync("nowplaying.server_password", NowPlayingServerPassword);
        await _settingsStore.SetAsync("nowplaying.server_mount", NowPlayingServerMount.Trim());
        await _settingsStore.SetAsync("nowplaying.server_user", NowPlayingServerUser.Trim());
        await _settingsStore.SetAsync("weather_html.enabled", WeatherHtmlEnabled ? "1" : "0");
        await _settingsStore.SetAsync("weather_html.file_path", WeatherHtmlFilePath.Trim());
        // Clamped to 1–60 minutes, so 0 is stored as 1.
        await _settingsStore.SetAsync("weather_html.interval_minutes", Math.Clamp(WeatherHtmlIntervalMinutes, 1, 60).ToString());

        // Reached only when every write above completed; an exception from any of them leaves the
        // previous status text in place.
        StatusText = "Configurações salvas.";
    }

    public const string AutoPlayKey = "startup.autoplay";
    public const string ConfirmExitKey = "startup.confirm_exit";
    public const string RestoreGridKey = "startup.restore_grid";
    /// <summary>Lida por ListCommandService antes de "Executar programa" da lista.</summary>
    public const string AllowListProgramsKey = "lista.permitir_executar";

    /// <summary>
    /// Only picks a path: OverwritePrompt is off so an existing file can be chosen without a
    /// warning. Nothing is written until Save stores the path.
    /// </summary>
    [RelayCommand]
    private void BrowseNowPlayingFile()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Arquivo com o nome da música (o encoder do streaming lê este arquivo)",
            FileName = "currentsong.txt",
            Filter = "Texto|*.txt",
            OverwritePrompt = false,
        };
        if (dialog.ShowDialog() == true)
            NowPlayingFilePath = dialog.FileName;
    }

    /// <summary>
    /// Same pattern for the weather page: picking a file only updates the field, and Save stores
    /// the trimmed path.
    /// </summary>
    [RelayCommand]
    private void BrowseWeatherHtmlFile()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Arquivo HTML do clima (abra no OBS/vMix como fonte de navegador)",
            FileName = "weather.html",
            Filter = "HTML|*.html",
            OverwritePrompt = false,
        };
        if (dialog.ShowDialog() == true)
            WeatherHtmlFilePath = dialog.FileName;
    }

    /// <summary>
    /// Only sets the field. The folder is stored by Save or by TestTemperature.
    /// </summary>
    [RelayCommand]
    private void BrowseTemperatureDirectory()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pasta com as locuções de temperatura (ex.: 25.mp3, menos 3.mp3)"
        };
        if (dialog.ShowDialog() == true)
            TemperatureDirectory = dialog.FolderName;
    }

    /// <summary>
    /// Resolves the typed query to a place and stores its coordinates and name at once, without
    /// waiting for Save. It then runs TestTemperature, so a successful search also shows the
    /// current reading.
    /// </summary>
    [RelayCommand]
    private async Task FindTemperatureCity()
    {
        TemperatureTestText = "Procurando cidade...";
        try
        {
            var city = await _temperature.FindCityAsync(TemperatureCityQuery);
            if (city is null)
            {
                TemperatureTestText = "Cidade não encontrada — tente \"Cidade, Estado\".";
                return;
            }
            // Coordinates are formatted by TemperatureService before storing, so they use the same
            // text form that InitializeAsync loads back.
            _temperatureLatitude = TemperatureService.FormatCoordinate(city.Value.Latitude);
            _temperatureLongitude = TemperatureService.FormatCoordinate(city.Value.Longitude);
            await _settingsStore.SetAsync("temperatura.latitude", _temperatureLatitude);
            await _settingsStore.SetAsync("temperatura.longitude", _temperatureLongitude);
            await _settingsStore.SetAsync("temperatura.cidade", city.Value.Name);
            TemperatureCityLabel = city.Value.Name;
            // Runs inside the try, so an exception from the test is reported by the same catch as
            // a failed lookup.
            await TestTemperature();
        }
        catch (Exception ex)
        {
            TemperatureTestText = $"Sem conexão com o serviço de clima: {ex.Message}";
        }
    }

    /// <summary>
    /// Reports the current temperature and the file that would play for it. The folder in the field
    /// is stored first, ahead of Save, before asking the service to resolve a file. A null reading
    /// stops with a message.
    /// </summary>
    [RelayCommand]
    private async Task TestTemperature()
    {
        var temp = await _temperature.GetCurrentTemperatureAsync();
        if (temp == null)
        {
            TemperatureTestText = "Não foi possível obter a temperatura (cidade não configurada ou sem internet).";
            return;
        }
        await _settingsStore.SetAsync("temperatura.directory", TemperatureDirectory);
        var file = await _temperature.ResolveTemperatureFileAsync(temp.Value);
        // For a reading of 25 with no matching file the text names "25.mp3"; otherwise it shows
        // only the resolved file's name.
        TemperatureTestText = file is null
            ? $"Agora: {temp} °C — falta o arquivo \"{temp}.mp3\" na pasta de temperatura."
            : $"Agora: {temp} °C — vai tocar \"{Path.GetFileName(file)}\".";
    }

    /// <summary>Backup manual na hora.</summary>
    [RelayCommand]
    private async Task BackupNow()
    {
        // Passes "manual" to the service and shows the returned path, then reloads the history so
        // the new backup appears. No exception here is caught.
        StatusText = "Gerando backup...";
        var file = await _backupService.CreateBackupAsync("manual");
        StatusText = "Backup salvo em " + file;
        await ReloadBackupHistoryAsync();
    }

    /// <summary>Milissegundos guardados → o que o campo mostra em segundos.</summary>
    internal static double MillisecondsToSeconds(string? ms, double fallback)
        => int.TryParse(ms, out var v) ? v / 1000.0 : fallback;

    /// <summary>
    /// True for any stream id, whether it is the bare prefix entry or a stored "stream:" plus URL.
    /// </summary>
    public bool IsStreamInputSelected => LineInputOptions.IsStream(SelectedInputDevice?.DeviceId);
}
