/*
 * Draws a translucent circle, scaled by the blueprint's radius, at a point for one camera only.
 */
using UnityEngine;
using UnityEngine.Rendering;

// Single shared renderer for the bomb indicator.
internal static class ArenaBombPreview {
	static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

	internal static void Draw(Camera camera, int side, Landfall.TABS.UnitBlueprint bp, Vector3 point) {
		var reference = ArenaSession.Current?.CameraForSide(0);
		float radius = ArenaCardStats.Radius(bp);
		float alpha = 0.75f;
		// The side-0 camera always uses layer 30; any other camera uses 30 plus side, so side 2
		// gives 32.
		int layer = camera == reference ? 30 : 30 + side;
		var mesh = ArenaBombAssets.Circle;
		var material = ArenaBombAssets.CircleMaterial;
		// A slight lift keeps the circle above the ground surface.
		var matrix = Matrix4x4.TRS(point + Vector3.up * 0.025f, Quaternion.identity, Vector3.one * radius);

		block.SetColor("_Color", new Color(1f, 0.8f, 0.4f, alpha)); 
		Graphics.DrawMesh(mesh, matrix, material, layer, camera, 0, block, ShadowCastingMode.Off, false);
	}
}
