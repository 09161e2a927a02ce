namespace RadioAutomation.Core.Models;

/// <summary>
/// Decide quando a próxima música deve começar: a janela começa quando restam
/// <c>windowMs</c> da música atual e termina no ponto de mix; dentro dela, o áudio
/// acima do limiar por tempo suficiente dispara o início da próxima.
/// </summary>
public sealed class EndOfSongDetector
{
    private readonly float _threshold;
    /// <summary>
    /// This gate's own 0.003 level is separate from _threshold, which is passed on each call.
    /// </summary>
    private readonly SilenceGate _gate = new(SilenceGate.DefaultThreshold);

    /// <param name="threshold">Nível de áudio (pico normalizado) que conta como som presente.</param>
    public EndOfSongDetector(float threshold = 0.01f)
    {
        _threshold = threshold;
    }

    /// <summary>Desarma a observação (sem transição preparada).</summary>
    public void Reset() => _gate.Reset();

    /// <summary>
    /// True quando a próxima música deve começar: a música atual está na janela final
    /// (mixMs &lt; remaining &lt;= windowMs) e o áudio segue acima do limiar por meio segundo.
    /// Fora da janela a observação é desarmada.
    /// </summary>
    public bool ShouldStartNext(float level, double remainingMs, int windowMs, int mixMs, DateTime nowUtc)
    {
        // Outside the window, or with the window disabled, the gate is reset so that sound heard
        // earlier never counts toward the half-second. For example, with windowMs 5000 and mixMs
        // 1000, only 1000 < remaining <= 5000 is watched.
        if (windowMs <= 0 || remainingMs > windowMs || remainingMs <= mixMs)
        {
            _gate.Reset();
            return false;
        }

        // This is true only after the level has stayed above the threshold for 0.5 s in a row
        // within the window.
        return _gate.UpdateAbove(level, _threshold, nowUtc, seconds: 0.5);
    }
}
