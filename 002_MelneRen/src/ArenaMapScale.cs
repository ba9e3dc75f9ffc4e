using UnityEngine;

// The scale the arena's maps are built at.
internal static class ArenaMapScale {
	internal const float Factor = 0.7344f;
	internal const float AssetScale = 0.9f; // the maps' own pull-back, on top of the factor
	/// <summary>
	/// 0.7344 × 0.9 = 0.66096.
	/// </summary>
	internal const float Total = Factor * AssetScale;
	internal const float OriginY = 12f; // the ground plane the maps sit on
	internal const float GroundY = 12.088128f;

	// Horizontal lengths measured from 0,0,0 grow with the factor.
	internal static float Horizontal(float value) {
		// Horizontal(10) = 7.344.
		return value * Factor;
	}

	// Heights of the world grow about the ground plane.
	internal static float Height(float value) {
		// Height(22) = 12 + 10 × 0.7344 = 19.344, while 12 itself stays put.
		return OriginY + (value - OriginY) * Factor;
	}
}
