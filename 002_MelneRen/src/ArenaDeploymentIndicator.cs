/*
 * Draws a small clock face above the floor point of each waiting deployment, on each enabled
 * camera, during the IMGUI repaint pass. Textures are cached per team side and per progress step,
 * 33 steps from 0 to 32, so each face is painted only once. The public Draw filters the active
 * deployments, the private Draw projects each one and clips it to the viewport, and CreateFace
 * paints the pixels.
 */
using Landfall.TABS;
using UnityEngine;

internal static class ArenaDeploymentIndicator
{
    private static readonly Texture2D[,] faces = new Texture2D[2, 33];

    internal static void Draw(Camera[] cameras)
    {
        // OnGUI also runs for layout and input events, so drawing is limited to the repaint pass.
        if (Event.current.type != EventType.Repaint) return;

        foreach (var deployment in ArenaUnitDeployment.Active)
            if (deployment && deployment.Waiting && deployment.Troop && !deployment.Troop.data.Dead)
                Draw(cameras, (int)deployment.Troop.Team, deployment.Floor, deployment.Progress);
    }

    private static void Draw(Camera[] cameras, int side, Vector3 floor, float progress)
    {
        if (side < 0 || side > 1) return;
        // Progress is rounded to 32nds, so 0.5 uses step 16 and any out-of-range value is clamped
        // to the first or last face.
        int step = Mathf.Clamp(Mathf.RoundToInt(progress * 32), 0, 32);
        var face = faces[side, step];
        if (!face) faces[side, step] = face = CreateFace(side, step / 32f);

        foreach (var camera in cameras)
        {
            if (!camera || !camera.enabled) continue;
            // The clock sits 0.65 above the floor point; a point with z at or below 0 is behind
            // the camera.
            var point = camera.WorldToScreenPoint(floor + Vector3.up * .65f);
            if (point.z <= 0) continue;
            // The size is 3.3% of the screen height, kept between 24 and 42 pixels, so a screen
            // 1080 pixels high gives about 35.6.
            float diameter = Mathf.Clamp(Screen.height * .033f, 24f, 42f);
            var view = camera.pixelRect;
            if (point.x - diameter / 2 < view.xMin || point.x + diameter / 2 > view.xMax ||
                point.y - diameter / 2 < view.yMin || point.y + diameter / 2 > view.yMax) continue;
            // The GUI y axis runs downward, so the screen y is flipped.
            GUI.DrawTexture(new Rect(point.x - diameter / 2, Screen.height - point.y - diameter / 2, diameter, diameter), face);
        }
    }

    /// <summary>
    /// Paints a 64×64 face centred at (31.5, 28.5) with ink, rim and ink rings, a dial filled
    /// clockwise from the top up to the progress in the side's accent colour, an 18-pixel hand and
    /// a hub. A small ring near the top, at y 56, is drawn in the rim colour.
    /// </summary>
    private static Texture2D CreateFace(int side, float progress)
    {
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Arena deploy clock" };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        var colors = new Color[64 * 64];
        var ink = new Color(.1f, .13f, .17f, 1);
        var rim = new Color(.92f, .72f, .25f, 1);
        var accent = side == 0 ? new Color(.96f, .24f, .28f, 1) : new Color(.24f, .51f, 1, 1);
        float angle = progress * Mathf.PI * 2;
        var hand = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * 18;

        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                var p = new Vector2(x - 31.5f, y - 28.5f);
                float distance = p.magnitude;
                Color pixel = Color.clear;
                if (distance < 27) pixel = ink;
                if (distance < 24.5f) pixel = rim;
                if (distance < 21) pixel = ink;
                if (distance < 18.5f)
                {
                    // Atan2(x, y) measures the angle clockwise from +y, which is then wrapped into
                    // 0 to 1 so it can be compared directly with progress.
                    float sweep = Mathf.Repeat(Mathf.Atan2(p.x, p.y), 2 * Mathf.PI) / (2 * Mathf.PI);
                    pixel = sweep <= progress ? accent : new Color(.94f, .93f, .83f, 1);
                    // Projects the pixel onto the hand segment; pixels within about 1.5 pixels of
                    // it are drawn in ink.
                    var closest = hand * Mathf.Clamp01(Vector2.Dot(p, hand) / (18 * 18));
                    if ((p - closest).sqrMagnitude < 2.3f) pixel = ink;
                }
                if (distance < 3) pixel = ink;
                float keyDistance = new Vector2(x - 31.5f, y - 56f).magnitude;
                if (keyDistance < 6 && keyDistance > 3) pixel = rim;
                colors[y * 64 + x] = pixel;
            }
        }

        texture.SetPixels(colors);
        texture.Apply(false, true);
        return texture;
    }
}
