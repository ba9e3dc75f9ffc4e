/*
 * Finds and validates world points for spell placement and chooses the preview model and size for
 * a spell blueprint. TryAim intersects a ray with the floor given by Height, refining the hit a
 * fixed number of times. TryPoint also requires the point to pass ArenaSpellPlacementRules and the
 * caller's predicate. Preview dispatches on the blueprint's kind, building boulder and whirlpool
 * ghosts here and delegating the others.
 */
using System;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

internal static class ArenaSpellPlacement
{
    internal static bool Allows(Vector3 point)
    {
        return ArenaSpellPlacementRules.Allows(point.x, point.y, point.z);
    }

    /// <summary>
    /// A floor value cached by the simulation wins regardless of x and z. Otherwise, points inside
    /// the band |x| &lt; 2.974 and 5.288 &lt; |z| &lt; 9.253 (thresholds times 0.7344) use the mask
    /// height lowered by 0.05508, and everything else gets 12.
    /// </summary>
    internal static float Height(float x, float z)
    {
        if (ArenaSpellSimulation.TryFloor(out float cached)) return cached;

        float a = Mathf.Abs(x) / 0.7344f;
        float b = Mathf.Abs(z) / 0.7344f;
        return a < 4.05f && b > 7.2f && b < 12.6f
            ? ArenaPlacementMask.Height(x, x, z) - 0.05508f
            : 12f;
    }

    internal static Vector3 Floor(Vector3 point)
    {
        return new Vector3(point.x, Height(point.x, point.z), point.z);
    }

    internal static bool TryPoint(Ray ray,
        Func<Vector3, bool> canPlace, out Vector3 point)
    {
        return TryAim(ray, out point) && Allows(point) && canPlace(point);
    }

    /// <summary>
    /// Fails for near-horizontal rays or for any hit behind the ray origin. It starts from the y =
    /// 12 plane, then re-intersects four times with the height at the latest candidate, so it
    /// follows height changes under the ray.
    /// </summary>
    internal static bool TryAim(Ray ray, out Vector3 point)
    {
        point = default;
        if (Mathf.Abs(ray.direction.y) < 1e-5f) return false;
        float t = (12f - ray.origin.y) /
            ray.direction.y;
        if (t < 0f) return false;
        var candidate = ray.GetPoint(t);
        for (int index = 0; index < 4; ++index)
        {
            t = (Height(candidate.x, candidate.z) - ray.origin.y) / ray.direction.y;
            if (t < 0f) return false;
            candidate = ray.GetPoint(t);
        }
        point = Floor(candidate);
        return true;
    }

    /// <summary>
    /// Plain spell units scale with their card radius, for example radius 6.6 gives size 2.
    /// Boulder, bomb, lightning, solar and orbital units use their native size.
    /// </summary>
    internal static float Size(UnitBlueprint blueprint)
    {
        return ArenaSpellUnits.Is(blueprint) && !ArenaBoulderUnits.Is(blueprint) &&
            !ArenaBombUnits.Is(blueprint) && !ArenaLightningUnits.Is(blueprint) &&
            !ArenaSolarUnits.Is(blueprint) && !ArenaOrbitalUnits.Is(blueprint)
            ? ArenaCardStats.Radius(blueprint) / 3.3f
            : ArenaCardStats.NativeSize(blueprint);
    }

    internal static ArenaPlacementModel Preview(UnitBlueprint blueprint)
    {
        if (ArenaSolarUnits.Is(blueprint))
            return ArenaSolarAssets.Preview(blueprint);
        if (ArenaRadioactiveUnits.Is(blueprint))
            return ArenaRadioactiveAssets.Preview(blueprint);
        if (ArenaOrbitalUnits.Is(blueprint))
            return ArenaOrbitalAssets.Preview(blueprint);
        if (ArenaLightningUnits.Is(blueprint))
            return ArenaLightningAssets.Preview(blueprint);
        if (ArenaBombUnits.Is(blueprint))
            return ArenaBombAssets.Preview(blueprint);
        // The boulder ghost is scaled to 0.88 of Size and raised by the boulder's support height
        // at that scale; it shares the boulder mesh but owns its material copy.
        if (ArenaBoulderUnits.Is(blueprint))
        {
            ArenaBoulderAssets.Ensure();
            float scale = Size(blueprint) * 0.88f;
            var model = new ArenaPlacementModel();
            model.Members.Add(new ArenaPreviewFormation.Member
            {
                Blueprint = blueprint,
                Position = Vector3.zero,
                Facing = Quaternion.identity,
            });
            model.UnitPositions.Add(Vector3.zero);
            model.Parts.Add(new ArenaPlacementModel.Part
            {
                Mesh = ArenaBoulderAssets.Mesh,
                OwnsMesh = false,
                Member = 0, Name = "Boulder",
                Matrix = Matrix4x4.TRS(Vector3.up * (ArenaBoulderAssets.Support(0f) * scale),
                    Quaternion.identity, Vector3.one * scale),
                Materials = new[] { new Material(ArenaBoulderAssets.Material)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                } },
            });
            model.Ready = true;
            return model;
        }
        ArenaWhirlpoolAssets.Ensure();
        var result = new ArenaPlacementModel();
        // If building the whirlpool model throws, the partly built model is disposed before the
        // exception continues.
        try
        {
            result.Members.Add(new ArenaPreviewFormation.Member
            {
                Blueprint = blueprint,
                Position = Vector3.zero,
                Facing = Quaternion.identity,
            });
            result.UnitPositions.Add(Vector3.zero);
            foreach (ArenaWhirlpoolAssets.Batch batch in ArenaWhirlpoolAssets.Batches)
                result.Parts.Add(new ArenaPlacementModel.Part
                {
                    Mesh = batch.Mesh, OwnsMesh = false, Member = 0,
                    Name = batch.Mesh.name,
                    Matrix = Matrix4x4.Scale(Vector3.one * Size(blueprint)),
                    // Every ghost owns its material instances.
                    Materials = new[] { new Material(batch.Material)
                    {
                        hideFlags = HideFlags.HideAndDontSave,
                    } },
                });
            result.Ready = true;
            return result;
        }
        catch { result.Dispose(); throw; }
    }

    /// <summary>
    /// Every spell unit except bombs.
    /// </summary>
    internal static bool OverBuildings(UnitBlueprint blueprint)
    {
        return ArenaSpellUnits.Is(blueprint) && !ArenaBombUnits.Is(blueprint);
    }

    /// <summary>
    /// Every spell unit except boulders and bombs.
    /// </summary>
    internal static bool Anywhere(UnitBlueprint blueprint)
    {
        return ArenaSpellUnits.Is(blueprint) && !ArenaBoulderUnits.Is(blueprint) &&
            !ArenaBombUnits.Is(blueprint);
    }
}
