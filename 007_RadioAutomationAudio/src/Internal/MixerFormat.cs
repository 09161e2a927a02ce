/*
 * Defines the mixer's 44.1 kHz stereo float format and adapts any sample provider to it: channel
 * mapping comes first, then WDL resampling when the rate differs.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RadioAutomation.Audio.Internal;

internal static class MixerFormat
{
    public static readonly WaveFormat Master = WaveFormat.CreateIeeeFloatWaveFormat(44_100, 2);
}

internal static class SampleProviderConversion
{
    public static ISampleProvider ToMasterFormat(this ISampleProvider source)
    {
        var master = MixerFormat.Master;
        ISampleProvider result = source;

        // Only mono/stereo mapping is handled; any other channel count that differs from the
        // master throws NotSupportedException.
        if (result.WaveFormat.Channels == 1 && master.Channels == 2)
            result = new MonoToStereoSampleProvider(result);
        else if (result.WaveFormat.Channels == 2 && master.Channels == 1)
            result = new StereoToMonoSampleProvider(result);
        else if (result.WaveFormat.Channels != master.Channels)
            throw new NotSupportedException($"Contagem de canais não suportada: {result.WaveFormat.Channels}.");

        if (result.WaveFormat.SampleRate != master.SampleRate)
            result = new WdlResamplingSampleProvider(result, master.SampleRate);

        return result;
    }
}
