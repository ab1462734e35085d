/*
 * Easing clamps normalized time and maps it through a chosen curve. Tween uses that curve to move
 * between From and To over a whole number of ticks.
 */
namespace SceneMaker;

public static class Easing
{
    /// <summary>Map a normalized time <paramref name="t"/> in [0, 1] onto an
    /// eased progress value.</summary>
    public static double Apply(Ease ease, double t)
    {
        // Clamping comes first, so callers may pass an elapsed time beyond the duration.
        // SmoothStep at 0.25 gives 0.0625 * 2.5 = 0.15625. InOutQuad reaches 0.5 at t = 0.5 from
        // both sides. Unlisted curves stay linear.
        t = t <= 0 ? 0 : t >= 1 ? 1 : t;
        return ease switch
        {
            Ease.SmoothStep => t * t * (3 - 2 * t),
            Ease.InQuad => t * t,
            Ease.OutQuad => t * (2 - t),
            Ease.InOutQuad => t < 0.5 ? 2 * t * t : 1 - 2 * (1 - t) * (1 - t),
            _ => t,
        };
    }
}

public readonly struct Tween
{
    public readonly int Ticks;
    public readonly Ease Curve;
    public readonly double From;
    public readonly double To;

    public Tween(int ticks, Ease curve = Ease.SmoothStep, double from = 0, double to = 1)
    {
        Ticks = ticks; Curve = curve; From = from; To = to;
    }

    public double Progress(int elapsed) =>
        Ticks <= 0 ? 1.0 : Easing.Apply(Curve, (double)elapsed / Ticks);

    /// <summary>
    /// Example: From 10, To 20, 4 ticks, SmoothStep, elapsed 1 gives t = 0.25, progress 0.15625 and
    /// value 11.5625.
    /// </summary>
    public double At(int elapsed) => From + (To - From) * Progress(elapsed);

    /// <summary>
    /// With Ticks 0, elapsed 0 already counts as done, which matches Progress.
    /// </summary>
    public bool Done(int elapsed) => elapsed >= Ticks;

    /// <summary>
    /// Unlike At, t is not clamped here, so values outside 0..1 extrapolate.
    /// </summary>
    public static double Lerp(double from, double to, double t) => from + (to - from) * t;
}
