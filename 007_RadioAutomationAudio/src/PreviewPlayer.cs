using NAudio.CoreAudioApi;
using NAudio.Wave;
using RadioAutomation.Core.Interfaces;
using Serilog;

namespace RadioAutomation.Audio;

/// <summary>
/// Reprodutor simples, sem processador, dedicado à pré-escuta de músicas e comerciais nos cards.
/// Usa uma saída própria em vez do MasterBus, para que a pré-escuta não passe pelo processador nem
/// interfira na transmissão ao vivo. O dispositivo de saída é escolhido pelo operador.
/// </summary>
public sealed class PreviewPlayer : IPreviewPlayer, IDisposable
{
    /// <summary>
    /// Guards the output and reader, which playback, stop and the device callback replace or
    /// dispose from different threads.
    /// </summary>
    private readonly object _lock = new();
    private WasapiOut? _output;
    private AudioFileReader? _reader;
    private float _volume = 1f;

    public bool IsPlaying { get; private set; }

    public string? CurrentTitle { get; private set; }

    /// <summary>Id do dispositivo de saída da pré-escuta; nulo = padrão do sistema.</summary>
    public string? DeviceId { get; private set; }

    public event EventHandler? StateChanged;

    public float Volume
    {
        get => _volume;
        set
        {
            // The volume is clamped to 0..1, so 1.5 becomes 1. It is applied to a live reader
            // under the lock, so that reader cannot be disposed mid-assignment.
            _volume = Math.Clamp(value, 0f, 1f);
            lock (_lock)
            {
                if (_reader != null)
                {
                    _reader.Volume = _volume;
                }
            }
        }
    }

    /// <summary>Define o dispositivo de saída da pré-escuta; entra em vigor na próxima audição.</summary>
    public void SetDevice(string? deviceId)
    {
        DeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
        // Stop closes the current output. The new device is resolved only by the next Play, so a
        // change never hops a running preview to another output.
        Stop();
    }

    public void Play(string filePath, string title)
    {
        lock (_lock)
        {
            // Any previous preview is torn down first, so at most one output and one reader exist
            // at a time.
            StopInternal();
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var device = ResolveDevice(enumerator, DeviceId);

                _reader = new AudioFileReader(filePath) { Volume = _volume };
                // The output uses shared mode so that other applications, including the live
                // chain, keep the device. It asks for roughly 100 ms of latency with event-driven
                // callbacks.
                _output = new WasapiOut(device, AudioClientShareMode.Shared, true, 100);
                // The handler is attached before Play, so a stop that happens immediately is still
                // seen.
                _output.PlaybackStopped += OnPlaybackStopped;
                _output.Init(_reader);
                _output.Play();
                IsPlaying = true;
                CurrentTitle = title;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Falha na pré-escuta de {File}", filePath);
                // On failure the half-built output and reader are released before the exception is
                // rethrown to the caller.
                StopInternal();
                throw;
            }
        }

        // The event is raised outside the lock, so a handler that calls back into Play or Stop
        // does not deadlock.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        bool wasPlaying;
        lock (_lock)
        {
            wasPlaying = IsPlaying;
            StopInternal();
        }

        // The event fires only on a real transition, so calling Stop while idle produces no
        // notification.
        if (wasPlaying)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        lock (_lock)
        {
            // Descarta evento de uma saída já substituída.
            if (!ReferenceEquals(sender, _output))
            {
                return;
            }
            StopInternal();
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void StopInternal()
    {
        if (_output != null)
        {
            // The handler is detached before Stop, so the Stop call does not re-enter
            // OnPlaybackStopped for this instance.
            _output.PlaybackStopped -= OnPlaybackStopped;
            _output.Stop();
            _output.Dispose();
            _output = null;
        }

        _reader?.Dispose();
        _reader = null;
        IsPlaying = false;
        CurrentTitle = null;
    }

    /// <summary>
    /// A saved device id that can no longer be opened falls back to the default multimedia render
    /// endpoint.
    /// </summary>
    private static MMDevice ResolveDevice(MMDeviceEnumerator enumerator, string? deviceId)
    {
        if (deviceId != null)
        {
            try
            {
                return enumerator.GetDevice(deviceId);
            }
            catch (Exception)
            {
                // Dispositivo salvo não existe mais — cai no padrão do sistema.
            }
        }
        return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            StopInternal();
        }
    }
}
