/// <summary>
/// Renders every map index, the classic at 0 included, into its own texture with a temporary camera
/// copied from a reference camera. The landscape target is 512×288 and framed on the first slot
/// through ArenaCameraPreset. The portrait target is 560×760, seen from a fixed point looking at
/// (-1.5, 12, 0) with left as up. For each index the code shows that skin, renders, reads the
/// target into a new RGB24 texture marked HideAndDontSave and applies it as no longer readable. The
/// finally block restores the active render texture, destroys the camera and target, and shows the
/// previously visible skin again, even when rendering throws. Nothing here destroys the returned
/// textures.
/// </summary>
internal static class ArenaMapPictures {
    // Renders each skin, as the round's camera frames it, straight into textures.
    internal static UnityEngine.Texture2D[] Render(UnityEngine.Camera reference, ArenaMapSkins skins) {
        return Render(reference, skins, false);
    }

    // The side menu's tall pictures, taken from a fixed camera.
    internal static UnityEngine.Texture2D[] RenderPortraits(UnityEngine.Camera reference, ArenaMapSkins skins) {
        return Render(reference, skins, true);
    }

    private static UnityEngine.Texture2D[] Render(UnityEngine.Camera reference, ArenaMapSkins skins, bool portrait) {
        var pictures = new UnityEngine.Texture2D[skins.Count];
        int shown = skins.Shown;
        var cameraObject = new UnityEngine.GameObject("Arena map picture camera");
        var camera = cameraObject.AddComponent<UnityEngine.Camera>();
        var target = portrait
            ? new UnityEngine.RenderTexture(560, 760, 24, UnityEngine.RenderTextureFormat.ARGB32) {
                name = "Arena map portrait", antiAliasing = 4
            }
            : new UnityEngine.RenderTexture(512, 288, 24, UnityEngine.RenderTextureFormat.ARGB32) {
                name = "Arena map picture", antiAliasing = 4
            };
        var saved = UnityEngine.RenderTexture.active;
        try {
            camera.CopyFrom(reference);
            camera.rect = new UnityEngine.Rect(0, 0, 1, 1);
            camera.forceIntoRenderTexture = false;
            camera.enabled = false;
            camera.targetTexture = target;
            camera.aspect = target.width / (float)target.height;
            if (portrait) {
                camera.fieldOfView = 56f;
                camera.farClipPlane = 400f;
                camera.transform.position = new UnityEngine.Vector3(31f, 84f, 0f);
                camera.transform.rotation = UnityEngine.Quaternion.LookRotation(
                    new UnityEngine.Vector3(-1.5f, 12f, 0f) - camera.transform.position, UnityEngine.Vector3.left);
            } else {
                // Frame the first slot.
                camera.fieldOfView = ArenaCameraPreset.FieldOfView(16f / 9f);
                camera.transform.position = ArenaCameraPreset.Position(0);
                camera.transform.rotation = UnityEngine.Quaternion.Euler(
                    49.369366f, ArenaCameraPreset.Yaw(0), 0f);
            }

            for (int m = 0; m < pictures.Length; m++) {
                skins.Show(m);
                camera.clearFlags = reference.clearFlags;
                camera.backgroundColor = reference.backgroundColor;
                camera.Render();
                UnityEngine.RenderTexture.active = target;
                var copy = new UnityEngine.Texture2D(target.width, target.height, UnityEngine.TextureFormat.RGB24, false) {
                    name = "Arena map picture " + m,
                    hideFlags = UnityEngine.HideFlags.HideAndDontSave
                };
                copy.ReadPixels(new UnityEngine.Rect(0, 0, target.width, target.height), 0, 0);
                copy.Apply(false, true);
                pictures[m] = copy;
            }
        } finally {
            UnityEngine.RenderTexture.active = saved;
            camera.targetTexture = null;
            UnityEngine.Object.Destroy(cameraObject);
            target.Release();
            UnityEngine.Object.Destroy(target);
            skins.Show(shown);
        }

        return pictures;
    }
}
