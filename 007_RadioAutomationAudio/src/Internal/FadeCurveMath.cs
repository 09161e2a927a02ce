/*
 * Crossfade gains for a progress in [0,1]: either linear ramps, or cosine/sine equal-power curves
 * where both gains are ≈0.707 at the midpoint.
 */
namespace RadioAutomation.Audio.Internal;

internal enum FadeCurve
{
    Linear = 0,
    EqualPower = 1,
}

internal static class FadeCurveMath
{
    public static (float OutGain, float InGain) Compute(FadeCurve curve, double progress)
    {
        progress = Math.Clamp(progress, 0.0, 1.0);
        if (curve == FadeCurve.Linear)
            return ((float)(1.0 - progress), (float)progress);

        var angle = progress * Math.PI / 2.0;
        return ((float)Math.Cos(angle), (float)Math.Sin(angle));
    }
}
