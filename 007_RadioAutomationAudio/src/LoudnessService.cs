using System.Collections.Concurrent;
using System.Threading.Channels;
using NAudio.Dsp;
using NAudio.Wave;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using Serilog;

namespace RadioAutomation.Audio;

/// <summary>
/// Normalização de volume: mede em segundo plano o loudness integrado (LUFS, ITU-R BS.1770) e o pico
/// de cada faixa, e dá aos decks o ganho fixo que leva a faixa ao nível alvo.
/// </summary>
public sealed class LoudnessService
{
    private readonly Channel<Track> _pending = Channel.CreateUnbounded<Track>(new UnboundedChannelOptions { SingleReader = true });
    private readonly ConcurrentDictionary<string, (double Lufs, double PeakDb)> _measured = new(StringComparer.OrdinalIgnoreCase);

    private readonly ITrackRepository? _tracks;

    public LoudnessService(ITrackRepository? tracks = null)
    {
        _tracks = tracks;
        _ = Task.Run(AnalyzeLoopAsync);
    }

    public bool Enabled { get; private set; }

    public double TargetLufs { get; private set; } = -23.0;

    public void Configure(bool enabled, double targetLufs)
    {
        TargetLufs = targetLufs;
        Enabled = enabled;
    }

    /// <summary>Enfileira a medição; o resultado fica na própria faixa (IntegratedLufs, PeakDb) e na biblioteca.</summary>
    public void QueueAnalysis(IEnumerable<Track> tracks)
    {
        foreach (var track in tracks)
            _pending.Writer.TryWrite(track);
    }

    /// <summary>Ganho linear da faixa para o alvo; 1 com a normalização desligada ou faixa não medida.</summary>
    public float GainFor(Track track)
    {
        if (!Enabled)
            return 1f;

        double? lufs = track.IntegratedLufs;
        double? peak = track.PeakDb;
        if (lufs is null && _measured.TryGetValue(track.FilePath, out var m))
        {
            lufs = m.Lufs;
            peak = m.PeakDb;
        }
        if (lufs is null || double.IsInfinity(lufs.Value))
            return 1f;

        var gainDb = TargetLufs - lufs.Value;
        // O ganho não leva o pico da faixa acima de 0 dBFS.
        if (peak is { } p && !double.IsInfinity(p))
            gainDb = Math.Min(gainDb, -p);
        return (float)Math.Pow(10, gainDb / 20.0);
    }

    private async Task AnalyzeLoopAsync()
    {
        await foreach (var track in _pending.Reader.ReadAllAsync())
        {
            try
            {
                var (lufs, peakDb) = _measured.TryGetValue(track.FilePath, out var known) ? known : Measure(track.FilePath);
                _measured[track.FilePath] = (lufs, peakDb);
                track.IntegratedLufs = lufs;
                track.PeakDb = peakDb;
                if (_tracks is not null)
                    await _tracks.UpdateLoudnessAsync(track.Id, lufs, peakDb);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Normalização: não foi possível medir {File}", track.FilePath);
            }
        }
    }

    /// <summary>Loudness integrado com filtro K e portas absoluta (-70 LUFS) e relativa (-10 LU), em
    /// blocos de 400 ms com passo de 100 ms.</summary>
    internal static (double Lufs, double PeakDb) Measure(string filePath)
    {
        using var reader = new AudioFileReader(filePath);
        var rate = reader.WaveFormat.SampleRate;
        var channels = reader.WaveFormat.Channels;
        var filters = Enumerable.Range(0, channels).Select(_ => new[]
        {
            BiQuadFilter.HighShelf(rate, 1681.97f, 1f, 4f),
            BiQuadFilter.HighPassFilter(rate, 38.135f, 0.5003f),
        }).ToArray();

        var step = rate / 10; // 100 ms por canal
        var buffer = new float[step * channels];
        var steps = new List<double>(); // soma dos quadrados médios dos canais em cada passo de 100 ms
        var peak = 0f;
        int read;
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            var sum = 0.0;
            for (var i = 0; i < read; i++)
            {
                var s = buffer[i];
                peak = Math.Max(peak, Math.Abs(s));
                var f = filters[i % channels];
                var k = f[1].Transform(f[0].Transform(s));
                sum += k * k;
            }
            if (read == buffer.Length)
                steps.Add(sum / step);
        }

        var blocks = new List<double>();
        for (var i = 0; i + 4 <= steps.Count; i++)
            blocks.Add((steps[i] + steps[i + 1] + steps[i + 2] + steps[i + 3]) / 4);

        static double Loudness(double z) => -0.691 + 10 * Math.Log10(z);
        var gated = blocks.Where(z => Loudness(z) > -70).ToList();
        var lufs = double.NegativeInfinity;
        if (gated.Count > 0)
        {
            var relative = Loudness(gated.Average()) - 10;
            var kept = gated.Where(z => Loudness(z) > relative).ToList();
            if (kept.Count > 0)
                lufs = Loudness(kept.Average());
        }
        return (lufs, 20 * Math.Log10(peak));
    }
}
