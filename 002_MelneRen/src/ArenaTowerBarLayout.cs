/*
 * Places UI bars for towers by projecting tower bounds to screen space, adjusting pixel positions
 * and converting back to world space at the same screen depth.
 */
using UnityEngine;

internal static class ArenaTowerBarLayout
{
    internal static Vector3 BehindOwnTower(Camera camera, Bounds body, int side)
    {
        // Side 0 puts the point 2 units past the body's min x; any other side puts it 2 units past
        // max x. In both cases it is 0.75 above the top.
        float view = side == 0 ?
            body.min.x - 2f : body.max.x + 2f;
        Vector3 world = new Vector3(view, body.max.y + .75f, body.center.z);
        Vector3 screen = camera.WorldToScreenPoint(world);
        Vector3 tower = camera.WorldToScreenPoint(new Vector3(
            body.center.x, body.max.y, body.center.z));
        // When both points are in front of the camera, the bar keeps its depth but moves to the
        // tower's screen x; otherwise the raw world point is returned.
        if (screen.z > 0f && tower.z > 0f)
        {
            screen.x = tower.x;
            world = camera.ScreenToWorldPoint(screen);
        }
        return world;
    }
    internal static Vector3 AboveSilhouette(Camera camera, Bounds bounds,
        Vector3 anchor, float halfHeight)
    {
        float objectTop = ProjectedTop(camera, bounds);
        Vector3 screen = camera.WorldToScreenPoint(anchor);
        // The bar's centre sits at least half its height plus a gap above the projected top. The
        // gap is 6 px or 0.9% of screen height, whichever is larger; at 1080 px it is about 9.7
        // px.
        screen.y = Mathf.Max(screen.y, objectTop + halfHeight +
            Mathf.Max(6f, Screen.height * .009f));
        return camera.ScreenToWorldPoint(screen);
    }
    internal static Vector3 AboveCannon(Camera camera, Bounds cannon,
        Bounds body, Vector2 halfSize)
    {
        Vector3 anchor = new Vector3(cannon.center.x, cannon.max.y, cannon.center.z);
        Vector3 screen = camera.WorldToScreenPoint(anchor);
        float gap = Mathf.Max(6f, Screen.height * .009f);
        screen.y = Mathf.Max(ProjectedTop(camera, cannon),
            ProjectedTop(camera, body)) + Mathf.Max(0f, halfSize.y) + gap;
        Rect viewport = camera.pixelRect;
        // Margins are capped at half the viewport, so the clamp's lower bound never exceeds its
        // upper bound.
        float marginX = Mathf.Min(viewport.width * .5f,
            Mathf.Max(0f, halfSize.x) + gap);
        float marginY = Mathf.Min(viewport.height * .5f,
            Mathf.Max(0f, halfSize.y) + gap);
        screen.x = Mathf.Clamp(screen.x,
            viewport.xMin + marginX, viewport.xMax - marginX);
        screen.y = Mathf.Clamp(screen.y,
            viewport.yMin + marginY, viewport.yMax - marginY);
        return camera.ScreenToWorldPoint(screen);
    }
    /// <summary>
    /// Returns the highest screen y among the box's eight corners that lie in front of the camera,
    /// with bits 0 to 2 of i choosing the sign on x, y and z. If all corners are behind the camera
    /// it returns negative infinity, which the callers' Max ignores.
    /// </summary>
    private static float ProjectedTop(Camera camera, Bounds bounds)
    {
        float auto = float.NegativeInfinity;
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = bounds.center + Vector3.Scale(bounds.extents,
                new Vector3((i & 1) == 0 ? -1f : 1f,
                    (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
            Vector3 screen = camera.WorldToScreenPoint(corner);
            if (screen.z > 0f)
            {
                auto = Mathf.Max(auto, screen.y);
            }
        }
        return auto;
    }
}
