/*
 * Computes the tallest point of a one-dimensional cubic Bezier from its four control values,
 * builds a non-negative scaled radius from such a peak, and gives a guarded size ratio that falls
 * back to 1 for unusable input.
 */
using System;

// Peak of a cubic Bezier curve over its interval: the endpoints plus any
// interior critical values.
internal static class ArenaPreviewDimensions
{
    internal static float CubicPeak(float a, float b, float c, float d)
    {
        double peak = Math.Max(a, d);
        void At(double t)
        {
            if (t <= 0 || t >= 1) return;
            double u = 1 - t;
            peak = Math.Max(peak, u * u * u * a + 3 * u * u * t * b + 3 * u * t * t * c + t * t * t * d);
        }
        // These are the coefficients of the derivative's quadratic (B'(t)/3 = cubic·t² +
        // quadratic·t + linear), so its roots in (0, 1) are the interior extrema. For example,
        // a=0, b=1, c=1, d=0 gives cubic 0, quadratic -2 and linear 1, so t=0.5 and the peak is
        // 0.75.
        double cubic = -a + 3 * b - 3 * c + d;
        double quadratic = 2 * (a - 2 * b + c);
        double linear = b - a;
        if (Math.Abs(cubic) < 1e-12)
        {
            if (Math.Abs(quadratic) > 1e-12) At(-linear / quadratic);
        }
        else
        {
            double discriminant = quadratic * quadratic - 4 * cubic * linear;
            if (discriminant >= 0)
            {
                double root = Math.Sqrt(discriminant);
                At((-quadratic - root) / (2 * cubic));
                At((-quadratic + root) / (2 * cubic));
            }
        }
        return (float)peak;
    }

    internal static float Radius(float basis, float curvePeak, float curveScale, float unitSize)
    {
        // The sum is clamped at zero before scaling, so basis 1, peak -2 and scale 1 give radius 0
        // rather than a negative size.
        return Math.Max(0, basis + curvePeak * curveScale) * unitSize;
    }

    internal static float Ratio(float current, float captured)
    {
        // A non-positive or non-finite capture, or a non-finite current value, yields 1; otherwise
        // a negative current clamps to 0, and current 3 over captured 2 gives 1.5.
        return captured <= 0 || !ArenaSpellPlacementRules.Finite(current) || !ArenaSpellPlacementRules.Finite(captured)
            ? 1
            : Math.Max(0, current) / captured;
    }
}
