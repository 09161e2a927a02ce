namespace RadioAutomation.Core;

/// <summary>Quarentena do detector de silêncio: só decide em cima da leitura RMS por bloco.</summary>
public sealed class SilenceGate
{
    /// <summary>0,003 de RMS normalizado ≈ -50 dBFS.</summary>
    public const float DefaultThreshold = 0.003f;

    private readonly float _threshold;
    private DateTime? _silentSince;

    public SilenceGate(float threshold = DefaultThreshold) => _threshold = threshold;

    /// <summary>
    /// Clears the count, for example after a track change, so old quiet time is not carried over.
    /// </summary>
    public void Reset() => _silentSince = null;

    /// <summary>Atualiza pelo RMS de um bloco (threshold configurado na construção); devolve true quando o silêncio completou <paramref name="seconds"/>.</summary>
    public bool Update(float level, DateTime nowUtc, double seconds) =>
        UpdateAbove(level, _threshold, nowUtc, seconds);

    /// <summary>Como <see cref="Update"/>, mas com <paramref name="threshold"/> escolhido a cada bloco.</summary>
    public bool UpdateAbove(float level, float threshold, DateTime nowUtc, double seconds)
    {
        // Sound above the threshold, or a non-positive duration, restarts the count and never
        // reports silence.
        if (seconds <= 0 || level > threshold)
        {
            _silentSince = null;
            return false;
        }

        // The first quiet block sets the start; later quiet blocks keep it.
        _silentSince ??= nowUtc;
        // Example: quiet from 10:00:00, seconds 5, at 10:00:05 returns true and keeps returning
        // true until sound returns or Reset.
        return (nowUtc - _silentSince.Value).TotalSeconds >= seconds;
    }
}
