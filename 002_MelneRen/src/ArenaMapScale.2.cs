/// <summary>
/// Converts asset coordinates to arena ones: Horizontal multiplies by Factor, and Height scales
/// about OriginY so that height stays fixed, e.g. Height(22) = 12 + 10 × 0.7344 = 19.344.
/// </summary>
internal static class ArenaMapScale {
    internal const float Factor = 0.7344f;
    internal const float AssetScale = 0.9f;
    internal const float Total = 0.66095996f;
    internal const float OriginY = 12f;
    internal const float GroundY = 12.088128f;

    internal static float Horizontal(float value) {
        return value * Factor;
    }

    internal static float Height(float value) {
        return OriginY + (value - OriginY) * Factor;
    }
}
