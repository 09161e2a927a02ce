/*
 * Feeds a capture device into the master bus mixer while the microphone is on. Start opens a
 * WASAPI capture on DeviceId, or on the default communications capture device when it is null,
 * pushes its bytes into a buffer, and adds that buffer, converted by ToMasterFormat and behind a
 * volume stage, as a mixer input. StopInternal undoes both steps. Start, Stop and SetDevice change
 * the capture under _lock. A device that cannot be opened is logged and leaves the service
 * inactive.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RadioAutomation.Audio.Internal;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using Serilog;

namespace RadioAutomation.Audio;

/// <summary>
/// Microfone ao vivo: a captura da placa de entrada escolhida entra no barramento master enquanto o
/// microfone está ligado.
/// </summary>
public sealed class LiveMicService : ILiveMicService, IDisposable
{
    private readonly MasterBus _masterBus;
    private readonly object _lock = new();
    private WasapiCapture? _capture;
    private VolumeSampleProvider? _volume;
    /// <summary>
    /// Kept apart from the provider so the chosen volume survives Stop/Start; each new
    /// VolumeSampleProvider starts from it.
    /// </summary>
    private float _volumeValue = 1f;

    public LiveMicService(MasterBus masterBus)
    {
        _masterBus = masterBus;
    }

    /// <summary>O microfone está aberto e no barramento (Start não conseguiu abrir: false).</summary>
    public bool IsActive => _capture is not null;

    /// <summary>Device do microfone. null = o padrão atual do Windows.</summary>
    public string? DeviceId { get; private set; }

    /// <summary>Volume do microfone, de 0 a 2 — aplicado na hora se a captura estiver aberta.</summary>
    public float Volume
    {
        get => _volumeValue;
        set
        {
            // Example: 3 becomes 2 and -1 becomes 0; with no open capture the value only waits for
            // the next Start.
            _volumeValue = Math.Clamp(value, 0f, 2f);
            if (_volume is not null)
                _volume.Volume = _volumeValue;
        }
    }

    public IReadOnlyList<AudioOutputDeviceInfo> GetInputDevices()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            string? defaultId = null;
            try
            {
                // If there is no default capture device this throws, defaultId stays null and no
                // entry is marked IsDefault.
                defaultId = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications).ID;
            }
            catch (Exception)
            {
                // sem microfone padrão.
            }

            return enumerator
                .EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(d => new AudioOutputDeviceInfo { DeviceId = d.ID, FriendlyName = d.FriendlyName, IsDefault = d.ID == defaultId })
                .ToList();
        }
        catch (Exception)
        {
            // Sem WASAPI (nenhuma placa de som): lista vazia.
            return [];
        }
    }

    public void SetDevice(string? deviceId)
    {
        bool wasOn;
        lock (_lock)
        {
            // Remembers whether the mic was on, so the change of device reopens it only in that
            // case; Start takes the lock itself after it is released here.
            wasOn = _capture is not null;
            StopInternal();
            // Empty or whitespace ids become null, which Start reads as the system default.
            DeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
        }
        if (wasOn)
            Start();
    }

    public void Start()
    {
        lock (_lock)
        {
            // A second Start while the capture is open does nothing.
            if (_capture is not null)
                return;

            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var device = DeviceId is null
                    ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
                    : enumerator.GetDevice(DeviceId);

                // Shared capture with event sync and a 50 ms buffer.
                var capture = new WasapiCapture(device, true, 50);
                // Holds up to 2 s; when the mixer falls behind, extra samples are dropped instead
                // of throwing, and ReadFully pads short reads with silence so the mixer always
                // gets a full buffer and keeps this input.
                var buffer = new BufferedWaveProvider(capture.WaveFormat)
                {
                    DiscardOnBufferOverflow = true,
                    BufferDuration = TimeSpan.FromSeconds(2),
                    ReadFully = true
                };
                // Runs on the capture thread; the mixer reads the same buffer on the audio thread.
                capture.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
                _volume = new VolumeSampleProvider(buffer.ToSampleProvider().ToMasterFormat()) { Volume = _volumeValue };
                _masterBus.AddInput(_volume);
                // Set before StartRecording so that a failure there reaches the catch with the
                // capture and the mixer input both known, and StopInternal can release them.
                _capture = capture;
                capture.StartRecording();
                Log.Information("Microfone ligado: {Device}", device.FriendlyName);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Microfone: não foi possível abrir a entrada de áudio");
                // Removes whatever part of the setup already happened, so the service ends
                // inactive.
                StopInternal();
            }
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            StopInternal();
        }
    }

    private void StopInternal()
    {
        if (_volume is not null)
        {
            // The input leaves the mixer before the capture stops, so the bus no longer reads this
            // buffer.
            _masterBus.RemoveInput(_volume);
            _volume = null;
        }
        if (_capture is not null)
        {
            try
            {
                // Errors from stopping are ignored so that Dispose and clearing the field still
                // run.
                _capture.StopRecording();
            }
            catch (Exception)
            {
                // a captura pode já ter parado.
            }
            _capture.Dispose();
            _capture = null;
            Log.Information("Microfone desligado");
        }
    }

    public void Dispose() => Stop();
}
