/*
 * Runs the mixer's float stream through a per-channel three-band EQ, a stereo-linked peak
 * compressor, makeup gain and a hold limiter, and finishes with a hard clip. Configure builds a
 * new Settings record and a fresh filter bank and publishes them by swapping references. Read
 * snapshots both once per call and processes whole frames. Envelope, compressor gain and limiter
 * gain are fields carried from one Read to the next, so gain moves smoothly across buffers and
 * preset changes.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace RadioAutomation.Audio.Internal;

/// <summary>
/// Processador de áudio do par broadcast: EQ de 3 bandas + compressor de áudio
/// + makeup gain + teto digital, em cascata no fluxo estéreo do mixer. Sempre
/// ativo (ProcessorPreset.Desligado quando não usado), para trocar de preset
/// mesmo no ar sem reinicio. A atualização de configuração é imediata, sem
/// lock, para caber no contrato realtime.
/// </summary>
public sealed class AudioProcessor : ISampleProvider
{
    /// <summary>
    /// Immutable, so Read can hold one consistent snapshot; levels are in dB, times in
    /// milliseconds, and Ceiling is linear full scale.
    /// </summary>
    private sealed record Settings(
        bool Enabled,
        float LowDb,
        float MidDb,
        float HighDb,
        float ThresholdDb,
        float Ratio,
        float AttackMs,
        float ReleaseMs,
        float MakeupDb,
        float Ceiling)
    {
        public static readonly Settings Bypass =
            new(false, 0, 0, 0, 0, 1, 10, 100, 0, 1f);
    }

    private readonly ISampleProvider _source;
    private readonly int _sampleRate;
    private readonly int _channels;

    /// <summary>
    /// Peak envelope of the EQ'd signal, kept between reads; Configure does not reset it.
    /// </summary>
    private float _env;
    private volatile Settings _cfg = Settings.Bypass;
    private BiQuadFilter[][] _filters = Array.Empty<BiQuadFilter[]>();
    private float _compGain = 1f;
    private float _limGain = 1f;

    public AudioProcessor(ISampleProvider source)
    {
        _source = source;
        _sampleRate = source.WaveFormat.SampleRate;
        _channels = source.WaveFormat.Channels;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public ProcessorPreset Preset { get; private set; }

    public float ExtraGainDb { get; private set; }

    public void Configure(ProcessorPreset preset, float extraGainDb)
    {
        // Extra gain is clamped to 0–9 dB and only added to makeup; Bypass ignores it, although
        // the value is still stored in ExtraGainDb.
        extraGainDb = Math.Clamp(extraGainDb, 0f, 9f);
        var cfg = preset switch
        {
            ProcessorPreset.Suave => new Settings(true, 1.0f, 0.5f, 1.5f, -18f, 2f, 15f, 200f, 3f + extraGainDb, 0.95f),
            ProcessorPreset.RadioFm => new Settings(true, 2.5f, 1.5f, 3.0f, -20f, 3.5f, 10f, 150f, 6f + extraGainDb, 0.95f),
            ProcessorPreset.Forte => new Settings(true, 3.0f, 2.0f, 3.5f, -24f, 4.5f, 6f, 120f, 9f + extraGainDb, 0.95f),
            _ => Settings.Bypass,
        };
        // A new bank is built on every call, so filter history restarts at each preset change
        // instead of being retuned in place.
        var filters = new BiQuadFilter[_channels][];
        for (var ch = 0; ch < _channels; ch++)
        {
            filters[ch] =
            [
                BiQuadFilter.LowShelf(_sampleRate, 110f, 1f, cfg.LowDb),
                BiQuadFilter.PeakingEQ(_sampleRate, 3200f, 0.9f, cfg.MidDb),
                BiQuadFilter.HighShelf(_sampleRate, 9000f, 1f, cfg.HighDb),
            ];
        }
        _filters = filters;
        Preset = preset;
        ExtraGainDb = extraGainDb;
        _cfg = cfg; // publicar por último, com a cadeia de filtros já pronta
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        var cfg = _cfg;
        if (!cfg.Enabled || read == 0)
            return read;

        var filters = _filters; // 1 vez por leitura
        var channels = _channels;

        // These are one-pole smoothing coefficients. For example, a 10 ms attack at 44.1 kHz spans
        // 441 samples, giving exp(-1/441) ≈ 0.9977.
        var attackCoef = MathF.Exp(-1f / (cfg.AttackMs * 0.001f * _sampleRate));
        var releaseCoef = MathF.Exp(-1f / (cfg.ReleaseMs * 0.001f * _sampleRate));
        var holdCoef = MathF.Exp(-1f / (0.080f * _sampleRate)); // ~80 ms
        var makeup = MathF.Pow(10f, cfg.MakeupDb / 20f);
        var threshold = MathF.Pow(10f, cfg.ThresholdDb / 20f);

        // Only complete frames are processed; a trailing partial frame is left as read.
        for (var s = 0; s + channels <= read; s += channels)
        {
            // EQ + pico do quadro
            var peak = 0f;
            for (var ch = 0; ch < channels; ch++)
            {
                var v = buffer[offset + s + ch];
                var f = filters[ch];
                v = f[0].Transform(v);
                v = f[1].Transform(v);
                v = f[2].Transform(v);
                buffer[offset + s + ch] = v;
                var abs = MathF.Abs(v);
                if (abs > peak)
                    peak = abs;
            }

            // detector de pico
            _env = peak > _env
                ? attackCoef * _env + (1f - attackCoef) * peak
                : releaseCoef * _env + (1f - releaseCoef) * peak;

            // ganho alvo do compressor (<= 1)
            var target = 1f;
            if (_env > threshold)
            {
                // The cut is the over-threshold dB times (1 - 1/ratio). For RadioFm, with
                // threshold 0.1 and envelope 0.4: 12.04 dB × 0.714 ≈ 8.6 dB cut, so the target is
                // ≈ 0.37.
                var gainDb = 20f * MathF.Log10(_env / threshold) * (1f - 1f / cfg.Ratio);
                target = MathF.Pow(10f, -gainDb / 20f);
            }
            // Falling gain follows the attack time and rising gain follows the release time.
            _compGain = target < _compGain
                ? attackCoef * _compGain + (1f - attackCoef) * target
                : releaseCoef * _compGain + (1f - releaseCoef) * target;

            var gain = _compGain * makeup;

            // teto digital por hold + hard clip como rede de segurança
            var outPeak = peak * gain;
            // Limiter gain drops at once to whatever keeps the frame peak at the ceiling, then
            // recovers with the ~80 ms hold coefficient. For example, an output peak of 1.9
            // against a 0.95 ceiling gives 0.5.
            var wanted = outPeak > cfg.Ceiling ? cfg.Ceiling / outPeak : 1f;
            _limGain = wanted < _limGain
                ? wanted
                : holdCoef * _limGain + (1f - holdCoef) * wanted;
            gain *= _limGain;

            for (var ch = 0; ch < channels; ch++)
            {
                var v = buffer[offset + s + ch] * gain;
                // The final clamp to ±0.99 catches anything the smoothed stages let through.
                buffer[offset + s + ch] = Math.Clamp(v, -0.99f, 0.99f);
            }
        }

        return read;
    }
}
