namespace RadioAutomation.Core.Models;

/// <summary>
/// Detector DTMF (dual-tone multi-frequency) por Goertzel, em C# puro. Blocos de 25 ms (mínimo de
/// 160 amostras); um dígito é emitido após dois blocos seguidos do mesmo tom, uma vez por toque.
/// Trabalha sobre amostras mono.
/// </summary>
public sealed class DtmfDetector
{
    /// <summary>
    /// Tones for rows 697 to 941 Hz and columns 1209 to 1633 Hz. The coefficient index k runs 0 to
    /// 3 for the low group and 4 to 7 for the high group.
    /// </summary>
    private static readonly double[] LowFreqs = [697, 770, 852, 941];
    private static readonly double[] HighFreqs = [1209, 1336, 1477, 1633];

    // Matriz do teclado DTMF: linha (697–941 Hz) × coluna (1209–1633 Hz).
    private static readonly char[,] Keys =
    {
        { '1', '2', '3', 'A' },
        { '4', '5', '6', 'B' },
        { '7', '8', '9', 'C' },
        { '*', '0', '#', 'D' },
    };

    private readonly int _blockSize;
    private readonly float[] _block;
    private readonly double[] _coeff = new double[8];
    private int _fill;
    private char _candidate;
    private int _candidateBlocks;
    private int _quietBlocks;
    /// <summary>
    /// Starts armed so that the first tone heard can be emitted.
    /// </summary>
    private bool _armed = true;

    /// <summary>
    /// Piso de energia média por amostra abaixo do qual o bloco é tratado como silêncio.
    /// </summary>
    public double MinPower { get; set; } = 1e-5;

    public DtmfDetector(int sampleRate)
    {
        // Below 8000 Hz, the 1633 Hz column would be near the Nyquist limit.
        if (sampleRate < 8000)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate), "A taxa de amostragem precisa ser de pelo menos 8000 Hz.");
        }
        // 8000 Hz gives 200 samples and 48000 Hz gives 1200. The 160 minimum can never apply,
        // because rates below 8000 are rejected above.
        _blockSize = Math.Max(160, sampleRate / 40); // 25 ms
        _block = new float[_blockSize];
        var freqs = LowFreqs.Concat(HighFreqs).ToArray();
        for (var i = 0; i < 8; i++)
        {
            // Goertzel coefficient 2·cos(2πf/fs) for each of the 8 frequencies.
            _coeff[i] = 2.0 * Math.Cos(2.0 * Math.PI * freqs[i] / sampleRate);
        }
    }

    /// <summary>
    /// Samples are buffered across calls, so a block may span several spans. Any partial block is
    /// kept until it fills.
    /// </summary>
    public void Process(ReadOnlySpan<float> mono, Action<char> onDigit)
    {
        foreach (var sample in mono)
        {
            _block[_fill++] = sample;
            if (_fill >= _blockSize)
            {
                _fill = 0;
                HandleBlock(onDigit);
            }
        }
    }

    private void HandleBlock(Action<char> onDigit)
    {
        var digit = Analyze();
        if (digit == '\0')
        {
            // A silent block resets the count, so a tone interrupted by one silent block must
            // build up its two blocks again; the same digit is not re-armed by it.
            _candidateBlocks = 0;
            // Rearma só depois de dois blocos de silêncio entre toques.
            if (++_quietBlocks >= 2)
            {
                _armed = true;
            }
            return;
        }
        _quietBlocks = 0;
        if (digit == _candidate)
        {
            _candidateBlocks++;
        }
        else
        {
            _candidate = digit;
            _candidateBlocks = 1;
            // A different digit re-arms at once, so two tones back to back with no gap are both
            // emitted.
            _armed = true;
        }
        // Dois blocos seguidos do mesmo dígito (50 ms) = toque (nunca emite no primeiro, que pode
        // ser o fade-in do tom); emite só uma vez por toque (rearmado após silêncio ou outro dígito).
        if (_armed && _candidateBlocks >= 2)
        {
            _armed = false;
            onDigit(digit);
        }
    }

    /// <summary>Analisa o bloco atual por Goertzel: dígito detectado ou '\0'.</summary>
    private char Analyze()
    {
        // Energia total do bloco, para descartar silêncio/ruído fraco.
        double total = 0;
        for (var i = 0; i < _blockSize; i++)
        {
            total += _block[i] * (double)_block[i];
        }
        // Uses mean energy per sample, so MinPower does not depend on the block size.
        if (total / _blockSize < MinPower)
        {
            return '\0';
        }

        var power = new double[8];
        for (var k = 0; k < 8; k++)
        {
            double s = 0, s1 = 0;
            for (var i = 0; i < _blockSize; i++)
            {
                var st = _block[i] + _coeff[k] * s - s1;
                s1 = s;
                s = st;
            }
            // The squared magnitude of the frequency's bin at the end of the block.
            power[k] = s * s + s1 * s1 - _coeff[k] * s * s1;
        }

        var lo = ArgMax(power, 0);
        var hi = ArgMax(power, 4);
        var powLo = power[lo];
        var powHi = power[4 + hi];
        // Vencedor claro em cada grupo (uma única frequência proeminente, sem meio-termo)...
        if (!IsClearWinner(power, 0, lo) || !IsClearWinner(power, 4, hi))
        {
            return '\0';
        }
        // ...e as duas frequências precisam concentrar boa parte da energia total do bloco.
        if (powLo + powHi < 0.45 * total * _blockSize / 2.0)
        {
            return '\0';
        }
        // A power ratio of 8 is about 9 dB of imbalance between the two tones.
        var ratio = powLo > powHi ? powLo / powHi : powHi / powLo;
        // Duas frequências muito desbalanceadas (> ~9 dB) não é um dígito válido.
        return ratio > 8 ? '\0' : Keys[lo, hi];
    }

    private static int ArgMax(double[] p, int start)
    {
        var best = start;
        for (var i = start + 1; i < start + 4; i++)
        {
            if (p[i] > p[best])
            {
                best = i;
            }
        }
        // Returns the index inside the group (0 to 3), not the absolute position in the array.
        return best - start;
    }

    private static bool IsClearWinner(double[] p, int start, int winner)
    {
        for (var i = 0; i < 4; i++)
        {
            // Every other tone in the group must have less than 1/6 of the winner's power, about
            // 7.8 dB lower.
            if (i != winner && p[start + i] * 6.0 > p[start + winner])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Tom DTMF sintetizado (mono) — derivado das mesmas tabelas de frequência do detector, então o
    /// tom tocado é detectado como o mesmo dígito. Amplitude 0,2 (-14 dBFS) por componente.
    /// </summary>
    public static float[] GenerateTone(char digit, int sampleRate, int milliseconds)
    {
        var (lo, hi) = Locate(digit);
        // Integer arithmetic truncates. 8000 Hz for 100 ms gives 800 samples, and zero
        // milliseconds gives an empty array.
        var count = sampleRate * milliseconds / 1000;
        var output = new float[count];
        for (var n = 0; n < count; n++)
        {
            var t = (double)n / sampleRate;
            // Two components of 0.2 each keep the peak at 0.4, well below clipping at 1.0.
            output[n] = (float)(0.2 * Math.Sin(2.0 * Math.PI * LowFreqs[lo] * t)
                              + 0.2 * Math.Sin(2.0 * Math.PI * HighFreqs[hi] * t));
        }
        return output;
    }

    private static (int Lo, int Hi) Locate(char digit)
    {
        // Lower-case a to d are accepted as A to D.
        digit = char.ToUpperInvariant(digit);
        for (var r = 0; r < 4; r++)
        {
            for (var c = 0; c < 4; c++)
            {
                if (Keys[r, c] == digit)
                {
                    return (r, c);
                }
            }
        }
        throw new ArgumentException($"'{digit}' não é um tom DTMF (use 0-9, *, #, A-D).", nameof(digit));
    }
}
