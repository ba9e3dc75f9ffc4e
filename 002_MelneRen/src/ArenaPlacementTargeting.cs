/*
 * Provides placement targeting and see-through tower rendering for two player sides, each viewed
 * through its own camera. Cursor rays go through TryFloorPoint, which records each side's cursor
 * and the towers in front of the floor. Placement queries turn a floor point into a valid spot
 * through TryAnchorNear, TryPlacementNear and ArenaPlacementSearch. Hover, preview-occlusion and
 * melee sets are kept between frames and read by the camera callbacks. Those callbacks swap
 * materials and meshes on tower renderers just before a tracked camera culls and swap them back
 * after it renders, so the changes never outlive one render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Owns every material, texture and cutout it creates, so Dispose must be called to release them
/// and to detach the global camera callbacks.
/// </summary>
internal sealed class ArenaPlacementTargeting : IDisposable
{
    /// <summary>
    /// Side 0 and side 1 index the per-side arrays below; cameras must hold one camera per view
    /// that ArenaSession.View can return.
    /// </summary>
    internal ArenaPlacementTargeting(IList<ArenaTower> towers, Camera[] cameras, ArenaDeploymentTerritory territory)
    {
        this.towers = towers;
        this.cameras = cameras;
        this.territory = territory;
        // Camera.onPreCull and onPostRender fire for every camera, so BeforeCamera filters by
        // identity.
        Camera.onPreCull += BeforeCamera;
        Camera.onPostRender += AfterCamera;
    }

    internal void PrepareTowers()
    {
        foreach (var tower in towers)
        {
            if (!tower)
                continue;
            // Towers whose Index is not a multiple of 3 use the side caches and the fainter tint,
            // e.g. indexes 1, 2, 4 and 5 but not 0 or 3. The flag is read inside FadeMaterial and
            // OpaqueMaskMaterial while Prepare runs, and is reset so lazy Prepare calls from Fade
            // use the main caches.
            preparingSide = tower.Index % 3 != 0;
            Prepare(tower.Visual);
            if (tower.Cannon)
                Prepare(tower.Cannon);
            preparingSide = false;
        }
    }

    /// <summary>
    /// Hover, preview and melee sets only grow between calls, so this is the single point that
    /// empties them, and it also puts back any swapped renderers.
    /// </summary>
    internal void ClearHover()
    {
        hovered[0].Clear();
        hovered[1].Clear();
        previewOccluded[0].Clear();
        previewOccluded[1].Clear();
        meleeAttacked.Clear();
        Restore();
    }

    internal void ClearPreview(int side)
    {
        previewOccluded[side].Clear();
    }

    /// <summary>
    /// Marks live towers that stand between this side's camera and any formation member, so
    /// BeforeCamera can fade them while the pointer is owned.
    /// </summary>
    internal void RevealPreview(int side, IList<Bounds> members)
    {
        previewOccluded[side].Clear();
        // A formation of fewer than two members never marks a tower.
        if (members.Count < 2)
            return;
        var origin = cameras[ArenaSession.View(side)].transform.position;
        foreach (var tower in towers)
        {
            if (!tower || tower.Destroyed)
                continue;
            var occluded = false;
            foreach (var member in members)
            {
                // Members with an almost zero size are skipped, since their corners would all sit
                // at the centre.
                if (member.size.sqrMagnitude < 1e-5f)
                    continue;
                // Corners 0 to 7 take the sign of each axis from bits 0, 1 and 2, e.g. corner 5 is
                // (+x, -y, +z); index 8 tests the centre.
                for (var corner = 0; corner < 9; corner++)
                {
                    var point = corner == 8 ? member.center
                        : member.center + Vector3.Scale(member.extents, new Vector3((corner & 1) == 0 ? -1 : 1,
                            (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    var direction = point - origin;
                    var distance = direction.magnitude;
                    // The tower blocks a point only if the ray meets its bounds at least 0.04
                    // units before reaching the point, so a point lying on the tower's surface
                    // does not count.
                    if (distance > 0.01f
                        && tower.VisualBounds.IntersectRay(new Ray(origin, direction / distance), out var hitDistance)
                        && hitDistance + 0.04f < distance)
                    {
                        occluded = true;
                        break;
                    }
                }
                if (occluded)
                    break;
            }
            if (occluded)
                previewOccluded[side].Add(tower);
        }
    }

    /// <summary>
    /// Called only for its side effects: TryFloorPoint stores the cursor position and adds any
    /// tower in front of the floor to the hovered set.
    /// </summary>
    internal void TrackHover(int side, Ray ray)
    {
        Vector3 point;
        TryFloorPoint(side, ray, out point);
    }

    internal void RevealMelee(ArenaTower tower)
    {
        if (tower && !tower.Destroyed)
            meleeAttacked.Add(tower);
    }

    internal int HoveredCount(int side)
    {
        return hovered[side].Count;
    }

    internal void ToggleBuildings(int side, bool typing = false)
    {
        visibility.Toggle(side, typing);
    }

    internal void ResetBuildings(int side)
    {
        visibility.Reset(side);
    }

    /// <summary>
    /// Casts the ray through everything and returns the nearest floor hit behind any towers, adding
    /// each tower passed on the way to hovered[side].
    /// </summary>
    internal bool TryFloorPoint(int side, Ray ray, out Vector3 point)
    {
        point = default(Vector3);
        // The screen position of a point 10 units along the ray becomes the cursor centre later
        // used by Fade and IntersectsCursor.
        var cursor = cameras[ArenaSession.View(side)].WorldToScreenPoint(ray.GetPoint(10f));
        this.cursor[side] = new Vector2(cursor.x, cursor.y);
        // Layer mask 512 keeps only layer 9 colliders, triggers are ignored, and RaycastAll gives
        // no order, hence the sort by distance.
        var hits = Physics.RaycastAll(ray, 800f, 512, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            // Unit boundary and river barrier colliders are looked through, not treated as floor.
            if (hit.collider.GetComponent<ArenaUnitBoundary>()
                || hit.collider.GetComponent<ArenaRiverBarrier>())
                continue;
            // A hit counts as a tower if it sits under the tower's visual, its cannon or the tower
            // itself; destroyed towers never match, so their hits end the search as floor.
            var tower = towers.FirstOrDefault(current => current && !current.Destroyed
                && (hit.transform.IsChildOf(current.Visual.transform)
                    || current.Cannon && hit.transform.IsChildOf(current.Cannon.transform)
                    || hit.transform.IsChildOf(current.transform)));
            if (tower)
                hovered[side].Add(tower);
            else
            {
                point = hit.point;
                return true;
            }
        }
        // False when the ray met nothing but towers and ignored colliders.
        return false;
    }

    /// <summary>
    /// Tests overlap in X and Z only, with the footprint half sizes and a margin added to the
    /// tower's damage extents. Example: extents 2 by 2 at the origin, half sizes 0.5 and a
    /// non-building margin 0.15 overlap whenever both |dx| and |dz| are below 2.65.
    /// </summary>
    internal static bool OverlapsTower(ArenaTower tower, UnitFootprint footprint, Vector3 point)
    {
        if (!tower || tower.Destroyed)
            return false;
        var bounds = tower.DamageBounds;
        var gap = footprint.Building ? 0.5f : 0.15f;
        return Mathf.Abs(point.x - bounds.center.x) < bounds.extents.x + footprint.HalfX + gap
            && Mathf.Abs(point.z - bounds.center.z) < bounds.extents.z + footprint.HalfZ + gap;
    }

    internal bool TryPlacementPoint(int side, UnitBlueprint blueprint, Ray ray,
        Func<Vector3, bool> canPlace, out Vector3 point)
    {
        point = default(Vector3);
        if (!blueprint || !blueprint.UnitBase)
            return false;
        // Spells placed over buildings take their own path: the exact point first, then, unless
        // the blueprint may go anywhere, a territory search around the aim point.
        if (ArenaSpellPlacement.OverBuildings(blueprint))
        {
            if (ArenaSpellPlacement.TryPoint(ray, canPlace, out point))
                return true;
            return !ArenaSpellPlacement.Anywhere(blueprint) && ArenaSpellPlacement.TryAim(ray, out var aim)
                && TrySpellNear(side, aim, canPlace, out point);
        }
        Vector3 floor;
        // With no floor hit, the ray is met with the plane y = 12 instead. Example: origin y 30
        // and direction y -0.5 give distance 36; a ray that is level, or points away from the
        // plane, gives no point.
        if (!TryFloorPoint(side, ray, out floor))
        {
            if (Mathf.Abs(ray.direction.y) < 1e-5f)
                return false;
            var distance = (12f - ray.origin.y) / ray.direction.y;
            if (distance < 0f)
                return false;
            floor = ray.GetPoint(distance);
        }
        return TryAnchorNear(side, blueprint, floor, canPlace, out point);
    }

    /// <summary>
    /// Moves the formation so its first member, not its origin, is the spot searched for, then
    /// shifts the result back by the same offset.
    /// </summary>
    internal bool TryAnchorNear(int side, UnitBlueprint blueprint, Vector3 floor,
        Func<Vector3, bool> canPlace, out Vector3 point)
    {
        point = default(Vector3);
        if (!blueprint || !blueprint.UnitBase)
            return false;
        if (ArenaSpellPlacement.OverBuildings(blueprint))
        {
            point = ArenaSpellPlacement.Floor(floor);
            return ArenaSpellPlacement.Allows(point) && canPlace(point);
        }
        var members = ArenaPreviewFormation.Read(blueprint);
        if (members.Count == 0)
            return false;
        var anchor = members[0];
        // The anchor offset is turned a quarter turn about Y, opposite ways for the two sides.
        // Example: on side 0, an anchor at (1, 0, 0) becomes (0, 0, -1).
        var offset = Quaternion.Euler(0f, side == 0 ? 90f : -90f, 0f) * anchor.Position;
        var footprint = new UnitFootprint(blueprint);
        // Clearance is half the smaller footprint half size, at least 0.35, plus 0.05. Example:
        // half sizes 1 and 2 give 0.55; half sizes of 0.35 give 0.4.
        var clearance = Mathf.Max(0.35f, Mathf.Min(footprint.HalfX, footprint.HalfZ) * 0.5f) + 0.05f;
        Vector3 anchorPoint;
        // Each candidate anchor spot must let canPlace accept the formation origin and must keep
        // all four clearance points inside this side's territory.
        if (!TryPlacementNear(side, blueprint, floor + offset, p => canPlace(p - offset)
            && territory.Allows(side, p + Vector3.right * clearance)
            && territory.Allows(side, p - Vector3.right * clearance)
            && territory.Allows(side, p + Vector3.forward * clearance)
            && territory.Allows(side, p - Vector3.forward * clearance), out anchorPoint))
            return false;
        point = anchorPoint - offset;
        return true;
    }

    /// <summary>
    /// Tries the floor point itself first; failing that, it searches the side's territory, seeding
    /// candidates just outside each live tower.
    /// </summary>
    internal bool TryPlacementNear(int side, UnitBlueprint blueprint, Vector3 floor,
        Func<Vector3, bool> canPlace, out Vector3 point)
    {
        point = default(Vector3);
        if (!blueprint || !blueprint.UnitBase)
            return false;
        float exact;
        if (TryFloorAt(floor.x, floor.z, canPlace, out exact))
        {
            point = new Vector3(floor.x, exact, floor.z);
            return true;
        }
        var footprint = new UnitFootprint(blueprint);
        var anchors = new List<ArenaPlacementSearch.Point>();
        foreach (var tower in towers)
        {
            if (!tower || tower.Destroyed)
                continue;
            var bounds = tower.DamageBounds;
            // The extra 0.001 puts the seeds just past the margin OverlapsTower uses, so a seed on
            // an edge does not count as overlapping. Example: bounds x from -2 to 2, half X 0.5
            // and non-building margin 0.151 give minX -2.651 and maxX 2.651.
            var gap = (footprint.Building ? 0.5f : 0.15f) + 0.001f;
            var minX = bounds.min.x - footprint.HalfX - gap;
            var maxX = bounds.max.x + footprint.HalfX + gap;
            var minZ = bounds.min.z - footprint.HalfZ - gap;
            var maxZ = bounds.max.z + footprint.HalfZ + gap;
            // Each tower gives four seeds, one on each side of the grown box, and each slides
            // along its edge to the point nearest the floor point through the clamp.
            anchors.Add(new ArenaPlacementSearch.Point(minX, Mathf.Clamp(floor.z, minZ, maxZ), 12f));
            anchors.Add(new ArenaPlacementSearch.Point(maxX, Mathf.Clamp(floor.z, minZ, maxZ), 12f));
            anchors.Add(new ArenaPlacementSearch.Point(Mathf.Clamp(floor.x, minX, maxX), minZ, 12f));
            anchors.Add(new ArenaPlacementSearch.Point(Mathf.Clamp(floor.x, minX, maxX), maxZ, 12f));
        }
        ArenaPlacementSearch.Point result;
        if (!ArenaPlacementSearch.Find(new ArenaPlacementSearch.Point(floor.x, floor.z, 12f),
            territory.Regions(side), anchors,
            (float x, float z, out float height) => TryFloorAt(x, z, canPlace, out height), out result))
            return false;
        point = new Vector3(result.X, result.Y, result.Z);
        return true;
    }

    /// <summary>
    /// Searches the territory around the aim point with no tower seeds, measuring height and
    /// validity with ArenaSpellPlacement instead of a physics cast.
    /// </summary>
    private bool TrySpellNear(int side, Vector3 aim, Func<Vector3, bool> canPlace, out Vector3 point)
    {
        point = default(Vector3);
        ArenaPlacementSearch.Point result;
        if (!ArenaPlacementSearch.Find(new ArenaPlacementSearch.Point(aim.x, aim.z, 12f),
            territory.Regions(side), Array.Empty<ArenaPlacementSearch.Point>(), (float x, float z, out float height) =>
            {
                var previous = ArenaSpellPlacement.Floor(new Vector3(x, 0f, z));
                height = previous.y;
                return ArenaSpellPlacement.Allows(previous) && canPlace(previous);
            }, out result))
            return false;
        point = new Vector3(result.X, result.Y, result.Z);
        return true;
    }

    /// <summary>
    /// Shared scratch buffer for TryFloorAt, so it is reused on every call rather than allocated.
    /// </summary>
    private static readonly RaycastHit[] floorHits = new RaycastHit[64];

    /// <summary>
    /// Finds the height of walkable ground at (x, z), or false if none. The column must first pass
    /// canPlace at y 12 or, failing that, at the scaled height.
    /// </summary>
    private static bool TryFloorAt(float x, float z, Func<Vector3, bool> canPlace, out float y)
    {
        var fallback = 12f;
        y = fallback;
        var above = new Vector3(x, 12f, z);
        if (!canPlace(above))
        {
            above.y = ArenaMapScale.Height(12.279f);
            if (!canPlace(above))
                return false;
        }
        // The ray starts at y 50 and runs 45 units, so only surfaces between y 50 and y 5 are
        // found.
        var ray = new Ray(new Vector3(x, 50f, z), Vector3.down);
        var count = Physics.RaycastNonAlloc(ray, floorHits, 45f, 512, QueryTriggerInteraction.Ignore);
        var hits = floorHits;
        // A full buffer may have dropped hits, so the cast is redone with RaycastAll to get every
        // one.
        if (count >= floorHits.Length)
        {
            hits = Physics.RaycastAll(ray, 45f, 512, QueryTriggerInteraction.Ignore);
            count = hits.Length;
        }
        // Only the first count entries are sorted, since the rest of the shared buffer holds hits
        // from earlier calls.
        Array.Sort<RaycastHit>(hits, 0, count, FloorHitOrder.Instance);
        for (var index = 0; index < count; index++)
        {
            var hit = hits[index];
            if (hit.collider.GetComponent<ArenaUnitBoundary>()
                || hit.collider.GetComponent<ArenaRiverBarrier>())
                continue;
            // The highest surface that is not ignored decides the result: a slope with normal y
            // below 0.8 (steeper than about 37 degrees), or a point canPlace rejects, fails at
            // once rather than trying lower surfaces.
            if (hit.normal.y < 0.8f || !canPlace(hit.point))
                return false;
            y = hit.point.y;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Half sizes of a unit's placement area, used as margins around towers; Building selects the
    /// wider 0.5 margin.
    /// </summary>
    internal struct UnitFootprint
    {
        internal float HalfX, HalfZ;
        internal bool Building;

        internal UnitFootprint(UnitBlueprint blueprint)
        {
            Building = ArenaBuildingUnits.Is(blueprint);
            MelneRenLocal.BuildingMovement movement;
            Building |= MelneRenLocal.BuildingKinds.TryMovement(blueprint, out movement);
            // A spell unit is never treated as a building, whichever check above matched.
            Building &= !ArenaSpellUnits.Is(blueprint);
            var unit = blueprint.UnitBase.GetComponent<Unit>();
            var size = unit ? unit.PlacementSquare.Size : Vector3.one;
            // Axes are swapped: HalfX comes from the square's z size and HalfZ from its x size,
            // each at least 0.35. Example: size (1, 1, 3) and multiplier 2 give HalfX 3 and HalfZ
            // 1.
            HalfX = Mathf.Max(0.35f, Mathf.Abs(size.z * blueprint.sizeMultiplier) * 0.5f);
            HalfZ = Mathf.Max(0.35f, Mathf.Abs(size.x * blueprint.sizeMultiplier) * 0.5f);
            var placeable = unit ? unit.GetComponent<ArenaPlaceableBuilding>() : null;
            // A placeable building replaces both with the larger absolute local bound on the
            // matching axis, scaled, and drops the 0.35 floor.
            if (placeable)
            {
                HalfX = Mathf.Max(Mathf.Abs(placeable.LocalMin.z), Mathf.Abs(placeable.LocalMax.z))
                    * Mathf.Abs(blueprint.sizeMultiplier);
                HalfZ = Mathf.Max(Mathf.Abs(placeable.LocalMin.x), Mathf.Abs(placeable.LocalMax.x))
                    * Mathf.Abs(blueprint.sizeMultiplier);
            }
        }
    }

    private sealed class FloorHitOrder : IComparer<RaycastHit>
    {
        internal static readonly FloorHitOrder Instance = new FloorHitOrder();
        public int Compare(RaycastHit a, RaycastHit b)
        {
            return a.distance.CompareTo(b.distance);
        }
    }

    /// <summary>
    /// Undoes any earlier swap first, so cameras that are neither side's camera render the original
    /// towers.
    /// </summary>
    private void BeforeCamera(Camera camera)
    {
        Restore();
        var side = camera == cameras[0] ? 0
            : camera == cameras[1] ? 1 : -1;
        if (side < 0)
            return;
        var previewHides = ArenaSession.Current && ArenaSession.Current.OwnsPointer
            && previewOccluded[side].Count > 0;
        // Whole towers are faded when this side has hidden buildings, when the tower was hit in
        // melee, or when it blocks the preview while the session owns the pointer.
        if (visibility.Enabled(side) || meleeAttacked.Count > 0 || previewHides)
        {
            foreach (var tower in towers)
            {
                if (!tower || tower.Destroyed)
                    continue;
                if (visibility.FadesTower(side, tower.Index) || meleeAttacked.Contains(tower)
                    || previewHides && previewOccluded[side].Contains(tower))
                {
                    var sideTower = tower.Index % 3 != 0;
                    FadeWhole(tower.Visual, sideTower);
                    if (tower.Cannon)
                        FadeWhole(tower.Cannon, sideTower);
                }
            }
        }
        if (hovered[side].Count == 0)
            return;
        Vector2 scale, offset;
        // Texture scale and offset are stored on the shared cached materials, so they are set
        // right before each side's render to centre the feather mask on that side's cursor.
        ArenaCursorCutout.MaskTransform(cursor[side], out scale, out offset);
        foreach (var inside in materials.Values.Concat(sideMaterials.Values))
        {
            inside.mainTextureScale = scale;
            inside.mainTextureOffset = offset;
        }
        foreach (var outside in opaqueMasks.Values.Concat(sideOpaqueMasks.Values))
        {
            outside.mainTextureScale = scale;
            outside.mainTextureOffset = offset;
        }
        foreach (var tower in hovered[side])
        {
            if (!tower || tower.Destroyed)
                continue;
            // Towers already faded whole are skipped so their flat tint is not replaced by the
            // cursor cutout.
            if (visibility.FadesTower(side, tower.Index) || meleeAttacked.Contains(tower))
                continue;
            if (previewHides && previewOccluded[side].Contains(tower))
                continue;
            Fade(tower.Visual, side);
            if (tower.Cannon)
                Fade(tower.Cannon, side);
        }
}

    /// <summary>
    /// Applies the cursor cutout to one root's renderers near the cursor, swapping in the side's
    /// cutout mesh and the mask-plus-X-ray material list built in Prepare.
    /// </summary>
    private void Fade(GameObject root, int side)
    {
        if (!rootRenderers.TryGetValue(root, out var renderers))
        {
            Prepare(root);
            renderers = rootRenderers[root];
        }
        foreach (var renderer in renderers)
        {
            MeshFilter filter;
            // Renderers whose screen rectangle misses the cutout square, and renderers without a
            // recorded filter, keep their normal look.
            if (!renderer || !renderer.enabled || !IntersectsCursor(renderer.bounds,
                cameras[ArenaSession.View(side)], cursor[side]) || !filters.TryGetValue(renderer, out filter) || !filter)
                continue;
            var cutout = cutouts[renderer][side];
            cutout.Update(cameras[ArenaSession.View(side)], renderer.transform);
            filter.sharedMesh = cutout.Mesh;
            renderer.sharedMaterials = faded[renderer];
            applied.Add(renderer);
        }
    }

    /// <summary>
    /// Gives every active renderer under the root a flat translucent tint and puts back the
    /// original mesh in case a cutout mesh was set.
    /// </summary>
    private void FadeWhole(GameObject root, bool sideTower = false)
    {
        if (!rootRenderers.TryGetValue(root, out var renderers))
        {
            Prepare(root);
            renderers = rootRenderers[root];
        }
        foreach (var renderer in renderers)
        {
            if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy
                || !originals.ContainsKey(renderer))
                continue;
            Material[] full;
            // The tinted array is built once per renderer and reused on later frames.
            if (!fullyFaded.TryGetValue(renderer, out full))
                fullyFaded[renderer] = full = originals[renderer].Select(m => FullFadeMaterial(m, sideTower)).ToArray();
            filters[renderer].sharedMesh = meshes[renderer];
            renderer.sharedMaterials = full;
            applied.Add(renderer);
        }
    }

    /// <summary>
    /// Records each renderer's original materials, mesh and filter under a root and builds its
    /// faded materials and one cutout per side; repeat calls for the same root do nothing.
    /// </summary>
    private void Prepare(GameObject root, bool cursorCutout = true)
    {
        if (!root || rootRenderers.ContainsKey(root))
            return;
        // Renderers that ArenaTowerDamage reports as fragments are left out, so they are never
        // faded or restored.
        var live = root.GetComponentsInChildren<Renderer>(true).Where(r => !ArenaTowerDamage.IsFragment(r)).ToArray();
        rootRenderers[root] = live;
        foreach (var renderer in live)
        {
            var filter = renderer.GetComponent<MeshFilter>();
            // Renderers without a mesh, or already recorded under another root, are skipped;
            // FadeWhole and Fade later skip them too through their originals and filters checks.
            if (!filter || !filter.sharedMesh || filters.ContainsKey(renderer))
                continue;
            var original = renderer.sharedMaterials;
            originals[renderer] = original;
            meshes[renderer] = filter.sharedMesh;
            filters[renderer] = filter;
            if (!cursorCutout)
                continue;
            // The array holds one opaque mask per original material followed by one X-ray copy per
            // original material, so it is twice as long as the original.
            faded[renderer] = original.Select(OpaqueMaskMaterial).Concat(original.Select(FadeMaterial)).ToArray();
            var rendererCutouts = new ArenaCursorCutout[2];
            cutouts[renderer] = rendererCutouts;
            for (var side = 0; side < 2; side++)
            {
                rendererCutouts[side] = new ArenaCursorCutout(filter.sharedMesh);
                rendererCutouts[side].Update(cameras[ArenaSession.View(side)], renderer.transform);
            }
        }
    }

    /// <summary>
    /// Projects the eight corners of the bounds and checks the screen rectangle against a square
    /// around the cursor; any corner at or behind the camera counts as a hit.
    /// </summary>
    private static bool IntersectsCursor(Bounds bounds, Camera camera, Vector2 cursor)
    {
        var minX = float.PositiveInfinity;
        var maxX = float.NegativeInfinity;
        var minY = float.PositiveInfinity;
        var maxY = float.NegativeInfinity;
        for (var corner = 0; corner < 8; corner++)
        {
            var point = bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1,
                (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
            var screen = camera.WorldToScreenPoint(point);
            if (screen.z <= 0f)
                return true;
            minX = Mathf.Min(minX, screen.x);
            maxX = Mathf.Max(maxX, screen.x);
            minY = Mathf.Min(minY, screen.y);
            maxY = Mathf.Max(maxY, screen.y);
        }
        const float mask = 52f;
        // The half size grows with screen height, is clamped to between 32 and 90 pixels, and is
        // divided by the feather's start radius. Example: at 1080 pixels tall, 52 / 0.5531915
        // gives about 94 pixels.
        var cutout = Mathf.Clamp(mask * Screen.height / 1080f, 32f, 90f) / 0.5531915f;
        return maxX >= cursor.x - cutout && minX <= cursor.x + cutout
            && maxY >= cursor.y - cutout && minY <= cursor.y + cutout;
    }

    /// <summary>
    /// Makes a cached, alpha-blended copy of the material with no depth writes in the transparent
    /// queue, using Standard-shader property names, textured with a radial feather.
    /// </summary>
    private Material FadeMaterial(Material original)
    {
        if (!original)
            return original;
        var cache = preparingSide ? sideMaterials : materials;
        Material faded;
        if (cache.TryGetValue(original, out faded))
            return faded;
        faded = new Material(original) {name = "Arena placement X-ray - " + original.name};
        faded.SetFloat("_Mode", 2f);
        faded.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        faded.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        faded.SetInt("_ZWrite", 0);
        faded.DisableKeyword("_ALPHATEST_ON");
        faded.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        faded.EnableKeyword("_ALPHABLEND_ON");
        faded.SetOverrideTag("RenderType", "Transparent");
        faded.renderQueue = 3000;
        const int size = 256;
        var feather = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Arena X-ray feather" };
        feather.wrapMode = TextureWrapMode.Clamp;
        feather.filterMode = FilterMode.Bilinear;
        var pixels = new Color[size * size];
        // Inside the feather the tint is faint, with alpha 0.06 on side towers and 0.15 otherwise;
        // toward the rim it blends into the original colour at full alpha.
        var soft = new Color(0.78f, 0.84f, 0.9f, preparingSide ? 0.06f : 0.15f);
        var strong = original.color;
        strong.a = 1f;
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var centered = new Vector2((x + 0.5f) / size * 2f - 1f, (y + 0.5f) / size * 2f - 1f);
                var distance = centered.magnitude;
                const float start = 0.5531915f;
                // The blend stays at zero up to 0.5531915 of the half width and is full at 0.99.
                // Example: distance 0.775 gives an inverse lerp of about 0.508 and a smoothstep of
                // about 0.51.
                var strength = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, 0.99f, distance));
                pixels[y * size + x] = Color.Lerp(soft, strong, strength);
            }
        feather.SetPixels(pixels);
        // Passing true makes the texture non-readable after upload, which frees its CPU copy.
        feather.Apply(false, true);
        featherMasks.Add(feather);
        faded.color = Color.white;
        faded.mainTexture = feather;
        faded.mainTextureScale = Vector2.one;
        faded.mainTextureOffset = Vector2.zero;
        faded.SetFloat("_Metallic", 0f);
        faded.SetFloat("_Glossiness", 0f);
        faded.DisableKeyword("_EMISSION");
        cache.Add(original, faded);
        return faded;
    }

    private Material OpaqueMaskMaterial(Material original)
    {
        if (!original)
            return original;
        var cache = preparingSide ? sideOpaqueMasks : opaqueMasks;
        Material mask;
        if (cache.TryGetValue(original, out mask))
            return mask;
        // The copy shares the feather texture but draws as alpha-tested at a 0.9999 cutoff with
        // depth writes. Only the fully opaque rim survives and hides what lies behind it, while
        // the faint centre is discarded and left to the X-ray pass.
        mask = new Material(FadeMaterial(original)) { name = "Arena cursor opaque exterior - " + original.name };
        mask.SetFloat("_Mode", 1f);
        mask.SetFloat("_Cutoff", 0.9999f);
        mask.SetInt("_SrcBlend", (int)BlendMode.One);
        mask.SetInt("_DstBlend", (int)BlendMode.Zero);
        mask.SetInt("_ZWrite", 1);
        mask.DisableKeyword("_ALPHABLEND_ON");
        mask.EnableKeyword("_ALPHATEST_ON");
        mask.SetOverrideTag("RenderType", "TransparentCutout");
        mask.renderQueue = 2450;
        cache.Add(original, mask);
        return mask;
    }

    /// <summary>
    /// An untextured copy of the X-ray material with the same faint tint, so the whole mesh looks
    /// like the centre of the cursor cutout.
    /// </summary>
    private Material FullFadeMaterial(Material original, bool sideTower)
    {
        if (!original)
            return original;
        var cache = sideTower ? fullSideMaterials : fullMaterials;
        Material faded;
        if (cache.TryGetValue(original, out faded))
            return faded;
        faded = new Material(FadeMaterial(original)) { name = "Arena whole building X-ray - " + original.name };
        faded.mainTexture = null;
        faded.mainTextureScale = Vector2.one;
        faded.mainTextureOffset = Vector2.zero;
        faded.color = new Color(0.78f, 0.84f, 0.9f, sideTower ? 0.06f : 0.15f);
        cache.Add(original, faded);
        return faded;
    }

    private void AfterCamera(Camera camera)
    {
        Restore();
    }

    /// <summary>
    /// Puts back the original materials and mesh on every renderer swapped since the last call;
    /// destroyed renderers are skipped, and the list is always emptied.
    /// </summary>
    private void Restore()
    {
        foreach (var renderer in applied)
            if (renderer)
            {
                renderer.sharedMaterials = originals[renderer];
                filters[renderer].sharedMesh = meshes[renderer];
            }
        applied.Clear();
    }

    /// <summary>
    /// Unsubscribes before restoring, so no callback can swap materials again, then destroys every
    /// created material and texture and disposes the cutouts.
    /// </summary>
    public void Dispose()
    {
        Camera.onPreCull -= BeforeCamera;
        Camera.onPostRender -= AfterCamera;
        Restore();
        ClearHover();
        foreach (var material in materials.Values.Concat(sideMaterials.Values))
            if (material)
                UnityEngine.Object.Destroy(material);
        foreach (var mask in opaqueMasks.Values.Concat(sideOpaqueMasks.Values))
            if (mask)
                UnityEngine.Object.Destroy(mask);
        sideMaterials.Clear();
        sideOpaqueMasks.Clear();
        foreach (var material in fullMaterials.Values.Concat(fullSideMaterials.Values))
            if (material)
                UnityEngine.Object.Destroy(material);
        fullMaterials.Clear();
        fullSideMaterials.Clear();
        fullyFaded.Clear();
        opaqueMasks.Clear();
        foreach (var feather in featherMasks)
            if (feather)
                UnityEngine.Object.Destroy(feather);
        featherMasks.Clear();
        foreach (var rendererCutouts in cutouts.Values)
            foreach (var cutout in rendererCutouts)
                cutout?.Dispose();
        cutouts.Clear();
        meshes.Clear();
        filters.Clear();
        rootRenderers.Clear();
        materials.Clear();
        originals.Clear();
        faded.Clear();
}

    private readonly IList<ArenaTower> towers;
    private readonly Camera[] cameras;
    private readonly ArenaDeploymentTerritory territory;
    /// <summary>
    /// Per side, the towers a cursor ray has passed through since the last ClearHover.
    /// </summary>
    private readonly HashSet<ArenaTower>[] hovered = { new HashSet<ArenaTower>(), new HashSet<ArenaTower>() };
    private readonly HashSet<ArenaTower>[] previewOccluded = { new HashSet<ArenaTower>(), new HashSet<ArenaTower>() };
    /// <summary>
    /// Shared by both sides; any tower in it is faded whole for both cameras.
    /// </summary>
    private readonly HashSet<ArenaTower> meleeAttacked = new HashSet<ArenaTower>();
    private readonly Dictionary<Renderer, Material[]> originals = new Dictionary<Renderer, Material[]>();
    private readonly Dictionary<Renderer, Material[]> faded = new Dictionary<Renderer, Material[]>();
    private readonly Dictionary<Renderer, Material[]> fullyFaded = new Dictionary<Renderer, Material[]>();
    private readonly Dictionary<Material, Material> fullMaterials = new Dictionary<Material, Material>();
    private readonly Dictionary<Material, Material> fullSideMaterials = new Dictionary<Material, Material>();
    private readonly ArenaBuildingVisibility visibility = new ArenaBuildingVisibility();
    private readonly Dictionary<Renderer, Mesh> meshes = new Dictionary<Renderer, Mesh>();
    private readonly Dictionary<Renderer, MeshFilter> filters = new Dictionary<Renderer, MeshFilter>();
    private readonly Dictionary<Renderer, ArenaCursorCutout[]> cutouts = new Dictionary<Renderer, ArenaCursorCutout[]>();
    /// <summary>
    /// Per-side cursor position in screen pixels, written by TryFloorPoint.
    /// </summary>
    private readonly Vector2[] cursor = new Vector2[2];
    private readonly Dictionary<Material, Material> materials = new Dictionary<Material, Material>();
    private readonly Dictionary<Material, Material> opaqueMasks = new Dictionary<Material, Material>();
    private readonly Dictionary<Material, Material> sideMaterials = new Dictionary<Material, Material>();
    private readonly Dictionary<Material, Material> sideOpaqueMasks = new Dictionary<Material, Material>();
    private readonly List<Texture2D> featherMasks = new List<Texture2D>();
    /// <summary>
    /// Renderers changed during the current camera's render, which Restore walks to undo the
    /// changes.
    /// </summary>
    private readonly List<Renderer> applied = new List<Renderer>();
    private readonly Dictionary<GameObject, Renderer[]> rootRenderers = new Dictionary<GameObject, Renderer[]>();
    /// <summary>
    /// True only while PrepareTowers prepares a side tower, choosing the side material caches.
    /// </summary>
    private bool preparingSide;
}
