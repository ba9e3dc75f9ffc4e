/*
 * Tints placement hologram colours: valid previews lean slightly toward a side colour, pink-red
 * for side 0 and blue otherwise, while invalid ones lean strongly toward red and turn more
 * transparent.
 */
using UnityEngine;

static class ArenaHologramStyle
{
    internal static Color Color(Color original, int side, bool valid)
    {
        var tint = valid ? side == 0 ? new Color(1f, 0.48f, 0.52f) : new Color(0.40f, 0.72f, 1f)
            : new Color(1f, 0.22f, 0.24f);
        // The tint is then lightened 10% toward white and every channel, alpha included, scaled by
        // 0.85 before alpha is overwritten.
        var color = UnityEngine.Color.Lerp(original, tint, valid ? 0.18f : 0.65f);
        color = UnityEngine.Color.Lerp(color, UnityEngine.Color.white, 0.10f);
        color *= 0.85f;
        color.a = valid ? 0.6f : 0.42f;
        return color;
    }

    internal static Color BuildingColor(Color original, bool valid)
    {
        var color = valid ? original : UnityEngine.Color.Lerp(original, new Color(1f, 0.12f, 0.14f), 0.68f);
        color.a = valid ? 0.88f : 0.55f;
        return color;
    }
}
