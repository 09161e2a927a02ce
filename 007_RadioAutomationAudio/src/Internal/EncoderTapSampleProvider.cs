/*
 * Passes audio through unchanged while copying each block, as little-endian 32-bit floats, into a
 * bounded channel for a single encoder reader. Attach installs a new channel and Detach completes
 * it, which ends the reader's loop. With no channel attached, Read is a plain pass-through.
 */
using System.Buffers.Binary;
using System.Threading.Channels;
using NAudio.Wave;

namespace RadioAutomation.Audio.Internal;

internal sealed class EncoderTapSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private Channel<byte[]>? _channel;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public EncoderTapSampleProvider(ISampleProvider source)
    {
        _source = source;
    }

    public ChannelReader<byte[]> Attach()
    {
        // The channel holds 64 blocks with DropOldest, so writes never wait on the audio thread
        // and a slow reader loses the oldest blocks.
        var channel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(capacity: 64)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = true,
        });
        _channel = channel;
        return channel.Reader;
    }

    public void Detach()
    {
        _channel?.Writer.TryComplete();
        _channel = null;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        var channel = _channel;
        if (channel is not null && read > 0)
        {
            var bytes = new byte[read * sizeof(float)];
            for (var i = 0; i < read; i++)
                BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * sizeof(float), sizeof(float)), buffer[offset + i]);

            channel.Writer.TryWrite(bytes);
        }

        return read;
    }
}
