using System;
using UnityEngine;

// Map menu card pictures, one per map, rendered by a temporary camera.
internal static class ArenaMapPictures {
	// The arena framed from the first camera preset, one picture per map. The
	// render camera copies the reference camera's settings, and each map is
	// shown in turn while it renders; the map shown before is restored after.
	internal static Texture2D[] Render(Camera reference, ArenaMapSkins skins) {
		return Render(reference, skins, false);
	}

	// A tall portrait per map for the cards, 560 x 760.
	internal static Texture2D[] RenderPortraits(Camera reference, ArenaMapSkins skins) {
		return Render(reference, skins, true);
	}

	/// <summary>
	/// Pictures come out in map number order, Classic at 0. HideAndDontSave keeps them through
	/// scene loads, so whoever takes the array must destroy them.
	/// </summary>
	private static Texture2D[] Render(Camera reference, ArenaMapSkins skins, bool portrait) {
		Texture2D[] maps = new Texture2D[skins.Count];
		int shown = skins.Shown;
		GameObject go = new GameObject("Arena map picture camera");
		Camera cam = go.AddComponent<Camera>();
		RenderTexture rt = portrait
			? new RenderTexture(560, 760, 24, RenderTextureFormat.ARGB32) { name = "Arena map portrait", antiAliasing = 4 }
			: new RenderTexture(512, 288, 24, RenderTextureFormat.ARGB32) { name = "Arena map picture", antiAliasing = 4 };
		RenderTexture previous = RenderTexture.active;
		try {
			cam.CopyFrom(reference);
			cam.rect = new Rect(0, 0, 1, 1);
			cam.forceIntoRenderTexture = false;
			// Disabled so it draws only on the explicit Render calls below.
			cam.enabled = false;
			cam.targetTexture = rt;
			cam.aspect = (float)rt.width / rt.height;
			if (portrait) {
				// A fixed high view looking down onto the arena centre.
				cam.fieldOfView = 56f;
				cam.farClipPlane = 400f;
				cam.transform.position = new Vector3(31f, 84f, 0f);
				cam.transform.rotation = Quaternion.LookRotation(new Vector3(-1.5f, 12f, 0f) - cam.transform.position, Vector3.left);
			} else {
				cam.fieldOfView = ArenaCameraPreset.FieldOfView(16f / 9f);
				cam.transform.position = ArenaCameraPreset.Position(0);
				cam.transform.rotation = Quaternion.Euler(49.369366f, ArenaCameraPreset.Yaw(0), 0f);
			}
			for (int i = 0; i < maps.Length; i++) {
				skins.Show(i);
				cam.clearFlags = reference.clearFlags;
				cam.backgroundColor = reference.backgroundColor;
				cam.Render();
				RenderTexture.active = rt;
				Texture2D t = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false) { name = "Arena map picture " + i, hideFlags = HideFlags.HideAndDontSave };
				t.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
				// No mipmaps, and the CPU copy is dropped, so the picture can't be read back
				// later.
				t.Apply(false, true);
				maps[i] = t;
			}
		} finally {
			RenderTexture.active = previous;
			cam.targetTexture = null;
			UnityEngine.Object.Destroy(go);
			rt.Release();
			UnityEngine.Object.Destroy(rt);
			// Runs even when a render throws, so the player's map comes back. A Shown of -1 falls
			// back to Classic.
			skins.Show(shown);
		}
		return maps;
	}
}
