/*
 * Declares what a playback engine offers the rest of the program: transport, the main queue and
 * injected blocks, ducking, seeking, fades and mixing settings, level readings, and events for
 * track changes, position, list wraps and errors. PlaybackEngine in this document implements it.
 * There, every command runs synchronously and returns a completed task, except pause and stop,
 * whose tasks complete only when their fade ends.
 */
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface IAudioEngine
{
    bool IsPlaying { get; }
    bool IsDucked { get; }
    bool IsLoopEnabled { get; }
    bool IsStopAfterCurrentEnabled { get; }
    bool SupportsSmoothFade { get; }
    NowPlayingInfo? OnAir { get; }
    NowPlayingInfo? Next { get; }
    ListMode ListMode { get; set; }
    float MasterVolume { get; set; }
    string? CurrentOutputDeviceId { get; }
    IReadOnlyList<AudioOutputDeviceInfo> GetAvailableOutputDevices();
    void SetOutputDevice(string deviceId);
    Task PlayAsync();
    Task PauseAsync();
    Task StopAsync();
    Task NextAsync();
    /// <summary>
    /// PlaybackEngine looks the Id up in the main queue first, then among injected items, and
    /// ignores an item without a track.
    /// </summary>
    Task PlayItemNowAsync(int playlistItemId);
    void SetQueue(IReadOnlyList<PlaylistItem> items);
    void SetNext(int playlistItemId);
    void RequestNoNext();
    /// <summary>
    /// PlaybackEngine clamps targetVolume into 0..1 and keeps releaseMs for the later ReleaseDuck
    /// call.
    /// </summary>
    void RequestDuck(float targetVolume, int fadeToMs = 300, int releaseMs = 500);
    void ReleaseDuck();
    /// <summary>
    /// A null fadeMs uses the fade-out time set through ConfigureMixing.
    /// </summary>
    void RequestFadeOut(int? fadeMs = null);
    void SeekTo(TimeSpan position);
    void SeekRelative(TimeSpan delta);
    (float Left, float Right) ReadPeakLevels();
    (float Left, float Right) ReadRmsLevels();
    void ToggleLoop();
    void ToggleStopAfterCurrent();
    void InjectAfterCurrent(IReadOnlyList<PlaylistItem> items, bool playNow);
    void CancelInjected();
    void ConfigureMixing(int crossfadeMs, int fadeOutMs, int nextFadeMs);
    void ConfigureStopFade(int ms);
    void ConfigurePauseFade(int ms);
    void ConfigureSilenceSkip(int seconds);
    void ConfigureEndDetector(int seconds);
    void ConfigureEndDetectorSensitivity(int level);
    void ConfigureProcessor(int preset, int gain);
    void ConfigureNoMix(IReadOnlyList<string> folders, IReadOnlyList<string> words);
    event EventHandler<TrackStartedEventArgs>? TrackStarted;
    event EventHandler<TrackEndedEventArgs>? TrackEnded;
    event EventHandler<PlaybackPositionChangedEventArgs>? PositionChanged;
    event EventHandler<ListWrappedEventArgs>? ListWrapped;
    event EventHandler? InjectionFinished;
    event EventHandler<AudioEngineErrorEventArgs>? ErrorOccurred;
}
