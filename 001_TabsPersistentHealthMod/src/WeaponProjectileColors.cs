/*
 * Replaces materials on a weapon or projectile display with copies this component owns, and puts
 * the originals back later. Tint clones every eligible material slot, keeping each slot's own
 * surface but using the selected color. Apply clones one slot, and Refresh writes the owned copies
 * back after something else has overwritten them. Restore puts the original materials back,
 * destroys the copies and restores the mesh leases; it runs before each Tint and whenever the
 * component is disabled or destroyed. The Harmony patches below forward the game's item, material,
 * prop-data, projectile and team-color hooks to WeaponModelColors.
 */
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class WeaponProjectileColors : MonoBehaviour
    {
        /// <summary>
        /// One entry per replaced material slot; the Owned materials are created here and destroyed
        /// in Restore.
        /// </summary>
        private readonly List<Surface> _surfaces = new();
        /// <summary>
        /// Leases from WeaponColorMesh plans, at most one per renderer, and all of them are
        /// restored in Restore.
        /// </summary>
        private readonly List<WeaponColorMesh.Lease> _meshes = new();
        /// <summary>
        /// The material and color of the last Tint; MatchesTint compares against them.
        /// </summary>
        private Material _tintSource;
        private Color _tintColor;

        private sealed class Surface
        {
            internal Renderer Renderer;
            internal int Index;
            internal Material Original;
            internal Material Owned;
        }

        /// <summary>
        /// A renderer that already has a lease is skipped, and a null lease from the plan is not
        /// stored.
        /// </summary>
        internal void BindMesh(Renderer renderer, WeaponColorMesh.Plan plan)
        {
            if (_meshes.Any(lease => lease.Renderer == renderer))
            {
                return;
            }
            var lease = plan.Bind(renderer);
            if (lease != null)
            {
                _meshes.Add(lease);
            }
        }

        /// <summary>
        /// True only when the last Tint replaced at least one slot and was made from this same
        /// material with the same color, so changing the selected material's color counts as a
        /// mismatch.
        /// </summary>
        internal bool MatchesTint(Material selected)
        {
            return _surfaces.Count > 0 && _tintSource == selected && _tintColor.Equals(selected.color);
        }

        /// <summary>
        /// Restores first so tints never stack. Only mesh and skinned-mesh renderers are
        /// considered, and each non-null slot that passes WeaponColorRules.CanTint gets its own
        /// owned copy.
        /// </summary>
        internal void Tint(GameObject display, Material selected)
        {
            Restore();
            // Recorded even when no slot qualifies; MatchesTint still returns false then, because
            // no surfaces were added.
            _tintSource = selected;
            _tintColor = selected.color;
            foreach (Renderer renderer in display.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                {
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                for (int index = 0; index < materials.Length; index++)
                {
                    if (materials[index] == null
                        || !WeaponColorRules.CanTint(materials[index].shader?.name, materials[index].renderQueue, materials[index].HasProperty("_Color")))
                    {
                        continue;
                    }
                    Apply(renderer, index, selected, true);
                }
            }
        }

        /// <summary>
        /// Puts an owned material in one slot; an out-of-range index or a null selected material
        /// does nothing. With preserveSurface and a _Color property, the original material is
        /// cloned and takes the selected color with its own alpha: selected (1,0,0,1) on an
        /// original with alpha 0.3 gives (1,0,0,0.3). Otherwise the selected material is cloned.
        /// </summary>
        internal void Apply(Renderer renderer, int index, Material selected, bool preserveSurface = false)
        {
            Material[] materials = renderer.sharedMaterials;
            if (index < 0 || index >= materials.Length || selected == null)
            {
                return;
            }

            Material original = materials[index];
            var owned = new Material(preserveSurface && original.HasProperty("_Color") ? original : selected)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            if (preserveSurface && original.HasProperty("_Color"))
            {
                Color color = selected.color;
                color.a = original.color.a;
                owned.color = color;
            }
            // The slot's material from before replacement is what Restore writes back.
            _surfaces.Add(new Surface
            {
                Renderer = renderer,
                Index = index,
                Original = materials[index],
                Owned = owned
            });
            // sharedMaterials hands out a copy of the array, so the changed array has to be
            // assigned back for the renderer to use it.
            materials[index] = owned;
            renderer.sharedMaterials = materials;
        }

        /// <summary>
        /// Writes the owned copies back into this renderer's slots, skipping slots past the end of
        /// the current material array.
        /// </summary>
        internal void Refresh(Renderer renderer)
        {
            foreach (Surface surface in _surfaces)
            {
                if (surface.Renderer == renderer && surface.Owned != null)
                {
                    Material[] materials = renderer.sharedMaterials;
                    if (surface.Index < materials.Length)
                    {
                        materials[surface.Index] = surface.Owned;
                        renderer.sharedMaterials = materials;
                    }
                }
            }
        }

        /// <summary>
        /// Writes back originals only where the renderer still exists and the slot is still in
        /// range, but always destroys the owned copies. Both lists are cleared, so a second call
        /// finds nothing to do.
        /// </summary>
        internal void Restore()
        {
            _tintSource = null;
            foreach (Surface surface in _surfaces)
            {
                if (surface.Renderer != null)
                {
                    Material[] materials = surface.Renderer.sharedMaterials;
                    if (surface.Index < materials.Length)
                    {
                        materials[surface.Index] = surface.Original;
                        surface.Renderer.sharedMaterials = materials;
                    }
                }
                if (surface.Owned != null)
                {
                    Object.Destroy(surface.Owned);
                }
            }
            _surfaces.Clear();
            foreach (WeaponColorMesh.Lease lease in _meshes)
            {
                lease.Restore();
            }
            _meshes.Clear();
        }

        /// <summary>
        /// Disabling the display also brings back its original materials and meshes.
        /// </summary>
        private void OnDisable() { Restore(); }
        private void OnDestroy() { Restore(); }
    }

    [HarmonyLib.HarmonyPatch(typeof(WeaponItem), nameof(WeaponItem.Initialize))]
    internal static class WeaponModelInitializePatch
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Postfix(WeaponItem __instance, Team team)
        {
            WeaponModelColors.Initialize(__instance, team);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CharacterItem), nameof(CharacterItem.SetMaterialViaIndexer))]
    internal static class WeaponProjectileIndexedColorPatch
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the game's method, so the game's indexed
        /// material call runs only when WeaponModelColors.IndexedColor did not handle it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool Prefix(CharacterItem __instance, int submeshIndex, UnityEngine.Material materialToSet, int colorIndex, bool hasTeamColor)
        {
            return !WeaponModelColors.IndexedColor(__instance, submeshIndex, materialToSet, colorIndex, hasTeamColor);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CharacterItem), nameof(CharacterItem.SetTemporaryMaterial))]
    internal static class WeaponRegionHighlightPatch
    {
        /// <summary>
        /// Skips the game's temporary material when WeaponModelColors.TemporaryColor handles the
        /// highlight itself.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool Prefix(CharacterItem __instance, Material mat, int index)
        {
            return !WeaponModelColors.TemporaryColor(__instance, index, mat);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CharacterItem), nameof(CharacterItem.ResetTemporaryMaterial))]
    internal static class WeaponRegionHighlightResetPatch
    {
        /// <summary>
        /// A reset is passed on as a temporary color with a null material.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool Prefix(CharacterItem __instance, int index)
        {
            return !WeaponModelColors.TemporaryColor(__instance, index, null);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CharacterItem.RendererMaterialWrapper), nameof(CharacterItem.RendererMaterialWrapper.SetMaterial),
        new[] { typeof(UnityEngine.Material), typeof(int), typeof(bool) })]
    internal static class WeaponModelTintPatch
    {
        // Select can swap the material by reference before the wrapper applies it.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Prefix(CharacterItem.RendererMaterialWrapper __instance, ref Material mat, int paletteIndex, bool teamColor)
        {
            WeaponModelColors.Select(__instance, ref mat, paletteIndex, teamColor);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CharacterItem), nameof(CharacterItem.SetPropData))]
    internal static class WeaponModelSavedColorsPatch
    {
        /// <summary>
        /// PrepareSavedData can rewrite the prop data before the game applies it, and the postfix
        /// passes the data on to SavedData afterwards.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Prefix(CharacterItem __instance, ref PropItemData propData)
        {
            WeaponModelColors.PrepareSavedData(__instance, ref propData);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Postfix(CharacterItem __instance, PropItemData propData)
        {
            WeaponModelColors.SavedData(__instance, propData);
        }
    }

    /// <summary>
    /// ShowProjectile.Start's private spawner and spawned fields reach the postfix and finalizer
    /// through Harmony's triple-underscore field injection.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ShowProjectile), "Start")]
    internal static class WeaponModelHeldColorsPatch
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Postfix(RangeWeapon ___spawner, UnityEngine.GameObject ___spawned)
        {
            WeaponModelColors.Bind(___spawner, ___spawned);
        }

        /// <summary>
        /// A finalizer runs even when Start throws, so on a normal return Bind runs twice: once
        /// from the postfix and once here.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Finalizer(RangeWeapon ___spawner, UnityEngine.GameObject ___spawned)
        {
            WeaponModelColors.Bind(___spawner, ___spawned);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(RangeWeapon), "SetProjectileStats")]
    internal static class WeaponModelFiredColorsPatch
    {
        /// <summary>
        /// Priority Last runs this postfix after the other postfixes on SetProjectileStats, passing
        /// in the newly spawned projectile.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Postfix(RangeWeapon __instance, UnityEngine.GameObject spawnedObject)
        {
            WeaponModelColors.Fired(__instance, spawnedObject);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(TeamColor), nameof(TeamColor.UpdateTeamColors), new[] { typeof(int) })]
    internal static class WeaponModelTeamColorsPatch
    {
        // Tells WeaponModelColors after the game updates team colors through the int overload of
        // UpdateTeamColors.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Postfix(TeamColor __instance)
        {
            WeaponModelColors.TeamChanged(__instance);
        }
    }
}
