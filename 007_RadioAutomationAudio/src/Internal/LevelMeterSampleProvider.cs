/*
 * Pass-through meter that measures in two ways at once. Per-channel peaks and sums of squares
 * build up until a poll reads and zeroes them through ReadAndReset*. Meanwhile, an all-channel RMS
 * is raised through LevelMeasured from inside Read every tenth of a second of audio.
 */
using NAudio.Wave;

namespace RadioAutomation.Audio.Internal;

internal sealed class LevelMeterSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _samplesPerReport;
    private float _sumOfSquares;
    private int _sampleCount;
    private readonly int _channels;
    private float _peakLeft;
    private float _peakRight;
    private float _sumSqLeft;
    private float _sumSqRight;
    private int _countLeft;
    private int _countRight;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public event Action<float>? LevelMeasured;

    public LevelMeterSampleProvider(ISampleProvider source)
    {
        _source = source;
        _channels = Math.Max(1, source.WaveFormat.Channels);
        // The rate is integer-divided first; 44.1 kHz stereo gives 4410 × 2 = 8820 samples per
        // report.
        _samplesPerReport = Math.Max(1, source.WaveFormat.SampleRate / 10 * _channels);
    }

    public (float Left, float Right) ReadAndResetPeaks()
    {
        var left = Interlocked.Exchange(ref _peakLeft, 0f);
        var right = Interlocked.Exchange(ref _peakRight, 0f);
        // Mono meters report the left value on both sides.
        return (left, _channels == 1 ? left : right);
    }

    public (float Left, float Right) ReadAndResetRms()
    {
        var sumLeft = Interlocked.Exchange(ref _sumSqLeft, 0f);
        var countLeft = Interlocked.Exchange(ref _countLeft, 0);
        var sumRight = Interlocked.Exchange(ref _sumSqRight, 0f);
        var countRight = Interlocked.Exchange(ref _countRight, 0);
        // A poll with no new samples returns zero instead of dividing by zero.
        var left = countLeft > 0 ? MathF.Sqrt(sumLeft / countLeft) : 0f;
        var right = countRight > 0 ? MathF.Sqrt(sumRight / countRight) : 0f;
        return (left, _channels == 1 ? left : right);
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        for (var i = 0; i < read; i++)
        {
            var sample = buffer[offset + i];
            var abs = Math.Abs(sample);
            var square = sample * sample;
            // The channel is taken from the index within this read, so reads must start on a frame
            // boundary; channels past the second feed only the combined RMS.
            if (_channels == 1 || i % _channels == 0)
            {
                if (abs > _peakLeft)
                    _peakLeft = abs;
                _sumSqLeft += square;
                _countLeft++;
            }
            else if (i % _channels == 1)
            {
                if (abs > _peakRight)
                    _peakRight = abs;
                _sumSqRight += square;
                _countRight++;
            }

            _sumOfSquares += square;
            _sampleCount++;
            if (_sampleCount >= _samplesPerReport)
            {
                var rms = MathF.Sqrt(_sumOfSquares / _sampleCount);
                // Raised on the thread that calls Read.
                LevelMeasured?.Invoke(rms);
                _sumOfSquares = 0;
                _sampleCount = 0;
            }
        }

        return read;
    }
}
