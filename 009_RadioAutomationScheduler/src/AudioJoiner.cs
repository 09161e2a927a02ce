using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RadioAutomation.Scheduler;

/// <summary>
/// Concatena vários arquivos de áudio em um único WAV (44.1 kHz / 16-bit / estéreo) para toca-los
/// como um bloco contínuo (ex.: bloco InicioHora que toca em sequência sem intervalo entre notícias).
/// </summary>
public static class AudioJoiner
{
    private const int SampleRate = 44100;

    /// <summary>Concatena os arquivos na ordem dada e grava em <paramref name="outputPath"/> (WAV).
    /// Retorna a duração total. Lança se a lista estiver vazia ou um arquivo não puder ser lido.</summary>
    public static TimeSpan JoinToWav(IReadOnlyList<string> files, string outputPath)
    {
        if (files.Count == 0) throw new ArgumentException("Nenhum arquivo para juntar.", nameof(files));

        var readers = new List<AudioFileReader>();
        try
        {
            var providers = new List<ISampleProvider>();
            foreach (var path in files)
            {
                var reader = new AudioFileReader(path);
                readers.Add(reader);
                ISampleProvider p = reader;
                // Sources at another rate are resampled to 44.1 kHz, and mono becomes stereo,
                // because the concatenating provider needs every input in one format.
                if (p.WaveFormat.SampleRate != SampleRate) p = new WdlResamplingSampleProvider(p, SampleRate);
                if (p.WaveFormat.Channels == 1) p = new MonoToStereoSampleProvider(p);
                providers.Add(p);
            }

            // The output folder is created first, so a new path does not make the write fail.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
            var concat = new ConcatenatingSampleProvider(providers);
            WaveFileWriter.CreateWaveFile16(outputPath, concat);
            // The duration is read back from the written file, so it reflects the final 16-bit
            // output.
            using var result = new AudioFileReader(outputPath);
            return result.TotalTime;
        }
        finally
        {
            // Readers are disposed even when a later file fails to open, so no earlier file stays
            // locked.
            foreach (var r in readers) r.Dispose();
        }
    }
}
