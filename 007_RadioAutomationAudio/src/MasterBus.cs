/*
 * Builds at construction one fixed chain, mixer → AudioProcessor → master gain → level meter →
 * encoder tap, wrapped so that each read of it holds SyncRoot, and hands that chain to an output
 * player. The player pulls audio and drives every stage; inputs join or leave the mixer at any
 * time. OpenDevice swaps players under _deviceLock. If a named device fails it falls back to the
 * default, and if that also fails to NullSoundOutput, so the chain, meters and encoder tap keep
 * running without a sound card.
 */
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RadioAutomation.Audio.Internal;
using RadioAutomation.Core.Models;
using Serilog;

namespace RadioAutomation.Audio;

/// <summary>
/// Barramento master: o mixer no formato master e a cadeia
/// processador → ganho master → medidor → derivação do encoder → saída de áudio.
/// Decks, cartuchos, linha, microfone e retransmissão entram aqui por <see cref="AddInput"/>.
/// </summary>
public sealed class MasterBus : IDisposable
{
    private readonly MixingSampleProvider _mixer;
    private readonly VolumeSampleProvider _masterGain;
    private readonly LevelMeterSampleProvider _meter;
    private readonly EncoderTapSampleProvider _tap;
    private readonly IWaveProvider _output;
    private readonly object _deviceLock = new();
    private IWavePlayer? _device;

    public MasterBus()
    {
        // ReadFully makes the mixer return a full buffer of silence even with no inputs, so the
        // output never sees the stream end.
        _mixer = new MixingSampleProvider(MixerFormat.Master) { ReadFully = true };
        Processor = new AudioProcessor(_mixer);
        _masterGain = new VolumeSampleProvider(Processor);
        _meter = new LevelMeterSampleProvider(_masterGain);
        _tap = new EncoderTapSampleProvider(_meter);
        // The lock wraps the whole chain, so gain and processor changes taken under SyncRoot land
        // between buffers, never inside one.
        _output = new SampleToWaveProvider(new LockedSampleProvider(_tap, SyncRoot));
        // The bus starts playing on the default device as soon as it is built.
        OpenDevice(null);
    }

    /// <summary>RMS de todos os canais a cada 0,1 s, na thread de áudio.</summary>
    public event Action<float>? LevelMeasured
    {
        // Subscriptions go straight to the meter; handlers run on the audio thread and should
        // return quickly.
        add => _meter.LevelMeasured += value;
        remove => _meter.LevelMeasured -= value;
    }

    public WaveFormat EncoderFormat => MixerFormat.Master;

    /// <summary>Held while the chain is read, so gains changed together apply to the same buffer.</summary>
    internal object SyncRoot { get; } = new();

    internal AudioProcessor Processor { get; }

    internal float MasterVolume
    {
        get => _masterGain.Volume;
        // Limited to 0..1, so the master can attenuate but not boost: 1.5 becomes 1.
        set => _masterGain.Volume = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>MMDevice ID of the open output; null when the stand-in output is in use.</summary>
    internal string? CurrentOutputDeviceId { get; private set; }

    /// <summary>
    /// The input must already be in the mixer format: MixingSampleProvider rejects a different
    /// WaveFormat, which is why the mic is converted with ToMasterFormat first.
    /// </summary>
    public void AddInput(ISampleProvider input) => _mixer.AddMixerInput(input);

    public void RemoveInput(ISampleProvider input) => _mixer.RemoveMixerInput(input);

    public ChannelReader<byte[]> AttachEncoderTap() => _tap.Attach();

    public void DetachEncoderTap() => _tap.Detach();

    /// <summary>
    /// Both readers return the values gathered since the previous call and reset them.
    /// </summary>
    internal (float Left, float Right) ReadPeakLevels() => _meter.ReadAndResetPeaks();

    internal (float Left, float Right) ReadRmsLevels() => _meter.ReadAndResetRms();

    internal IReadOnlyList<AudioOutputDeviceInfo> GetOutputDevices()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            string? defaultId = null;
            try
            {
                // If there is no default render device this throws, defaultId stays null and no
                // entry is marked.
                defaultId = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID;
            }
            catch (Exception)
            {
                // sem saída padrão — nenhuma fica marcada.
            }

            return enumerator
                .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .Select(d => new AudioOutputDeviceInfo { DeviceId = d.ID, FriendlyName = d.FriendlyName, IsDefault = d.ID == defaultId })
                .ToList();
        }
        catch (Exception)
        {
            // Sem WASAPI (nenhuma placa de som): lista vazia.
            return [];
        }
    }

    /// <summary>Troca a saída; vazio ou nulo = padrão do sistema.</summary>
    internal void OpenDevice(string? deviceId)
    {
        lock (_deviceLock)
        {
            // The old player is stopped and disposed before the new one is opened, so two players
            // never pull the chain at once.
            if (_device is not null)
            {
                _device.Stop();
                _device.Dispose();
                _device = null;
            }

            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var device = string.IsNullOrEmpty(deviceId)
                    ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                    : enumerator.GetDevice(deviceId);
                // Shared mode with event sync and 100 ms latency.
                var output = new WasapiOut(device, AudioClientShareMode.Shared, true, 100);
                output.Init(_output);
                output.Play();
                _device = output;
                // Holds the real ID even when the default was chosen, so callers see which device
                // is open.
                CurrentOutputDeviceId = device.ID;
                Log.Information("Saída de áudio: {Device}", device.FriendlyName);
            }
            catch (Exception) when (!string.IsNullOrEmpty(deviceId))
            {
                OpenDevice(null);
            }
            catch (Exception ex)
            {
                Log.Warning("Nenhuma saída de áudio pôde ser aberta ({Reason}); o barramento segue sem placa de som", ex.Message);
                // A player that reads the chain with no sound card, so meters and the encoder tap
                // keep receiving audio.
                var output = new NullSoundOutput();
                output.Init(_output);
                output.Play();
                _device = output;
                CurrentOutputDeviceId = null;
            }
        }
    }

    public void Dispose()
    {
        // The player is stopped before the tap is detached.
        lock (_deviceLock)
        {
            _device?.Stop();
            _device?.Dispose();
            _device = null;
        }
        _tap.Detach();
    }

    /// <summary>
    /// Takes the lock on every Read, so one buffer is read entirely under SyncRoot.
    /// </summary>
    private sealed class LockedSampleProvider(ISampleProvider source, object sync) : ISampleProvider
    {
        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            lock (sync)
            {
                return source.Read(buffer, offset, count);
            }
        }
    }
}
