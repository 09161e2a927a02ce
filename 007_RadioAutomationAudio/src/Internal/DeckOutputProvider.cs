/*
 * Wraps a deck's source so the mixer always gets a full buffer: silence while paused, and silence
 * padding once the source runs short.
 */
using NAudio.Wave;

namespace RadioAutomation.Audio.Internal;

internal sealed class DeckOutputProvider : ISampleProvider
{
    private readonly ISampleProvider _source;

    public bool IsPaused { get; set; }

    public bool ReachedEndOfStream { get; private set; }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public DeckOutputProvider(ISampleProvider source)
    {
        _source = source;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        if (IsPaused)
        {
            Array.Clear(buffer, offset, count);
            return count;
        }

        var samplesRead = _source.Read(buffer, offset, count);
        if (samplesRead < count)
        {
            // The end flag is sticky, since nothing here clears it, and the padded read still
            // reports count.
            ReachedEndOfStream = true;
            Array.Clear(buffer, offset + samplesRead, count - samplesRead);
            samplesRead = count;
        }

        return samplesRead;
    }
}
