/*
 * Builds, once per unit base asset, a list of recolorable regions. Each region groups the renderer
 * material slots, or vertex-colored surfaces, that share one material and one vertex color. For
 * each occurrence it records a sibling-index path and a renderer index so the same renderer can be
 * found again on a spawned instance. For caches the list per asset, and Find resolves a stored
 * part to a renderer on a live instance. Pack and Unpack convert colors to and from the 24-bit
 * sRGB integer used as the settings value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitBaseColorCatalog
    {
        /// <summary>
        /// Keyed weakly by the asset object, so the regions are built once per asset and dropped
        /// along with it.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GameObject, Regions> Cache = new System.Runtime.CompilerServices.ConditionalWeakTable<GameObject, Regions>();

        internal static int Pack(Color color)
        {
            // Packs in gamma (sRGB) space at 8 bits per channel and drops alpha; e.g. sRGB (1, 0,
            // 0.2) gives 255, 0, 51, which is 0xFF0033.
            Color srgb = color.gamma;
            int r = Mathf.RoundToInt(Mathf.Clamp01(srgb.r) * 255f);
            int g = Mathf.RoundToInt(Mathf.Clamp01(srgb.g) * 255f);
            int b = Mathf.RoundToInt(Mathf.Clamp01(srgb.b) * 255f);
            return (r << 16) | (g << 8) | b;
        }
        internal static Color Unpack(int color)
        {
            // Reverses Pack by splitting the three bytes into an sRGB color and converting it to
            // linear, so a Pack/Unpack round trip keeps only 8-bit precision.
            return new Color(((color >> 16) & 255) / 255f, ((color >> 8) & 255) / 255f, (color & 255) / 255f).linear;
        }
        internal static Region[] For(GameObject asset)
        {
            return asset == null ? Array.Empty<Region>() : Cache.GetValue(asset, root => new Regions { Values = Build(root) }).Values;
        }
        private static Region[] Build(GameObject root)
        {
            var result = new List<Region>();
            // Includes inactive children, but only mesh and skinned mesh renderers that the root
            // owns are used.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer) || !UnitBaseStatCatalog.Owned(root.transform, renderer))
                    continue;
                var materials = renderer.sharedMaterials;
                var plan = WeaponColorMesh.Inspect(renderer, true);
                // Without a mesh plan, every material slot becomes one surface whose material
                // index and slot index are equal.
                var slots = plan?.Surfaces ?? Enumerable.Range(0, materials.Length).Select(index => new WeaponColorMesh.Surface { Material = index, Index = index }).ToArray();
                foreach (WeaponColorMesh.Surface surface in slots)
                {
                    if (surface.Material >= materials.Length)
                        continue;
                    Material material = materials[surface.Material];
                    // Slots get no region when they have no shader, a render queue of 2500 or
                    // more, or a shader whose name contains particle or additive.
                    if (material?.shader == null || material.renderQueue >= 2500 || material.shader.name.IndexOf("particle", StringComparison.OrdinalIgnoreCase) >= 0 || material.shader.name.IndexOf("additive", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    // Surfaces with the same material and vertex color merge into one region
                    // across renderers, so one setting recolors all of them.
                    var region = result.FirstOrDefault(candidate => candidate.Material == material && candidate.Vertex.Equals(surface.Color));
                    var path = new List<int>();
                    // Collects sibling indexes from the renderer up to the root, then reverses
                    // them so Find can descend from the instance root.
                    for (Transform current = renderer.transform; current != root.transform && current != null; current = current.parent) path.Add(current.GetSiblingIndex());
                    path.Reverse();
                    if (region == null)
                    {
                        // At most 256 regions are created. Later new combinations are skipped, but
                        // parts are still added to regions that already exist.
                        if (result.Count >= 256) continue;
                        Color original = surface.Color ?? (material.HasProperty("_Color") ? material.color : Color.white);
                        string name = material.name.Replace("(Instance)", "").Replace("MAT_", "").Replace("_", " ").Trim();
                        // The key comes from the first renderer and slot that created the region.
                        // Vertex-colored regions also get their packed color in hex appended to
                        // the name.
                        region = new Region { Key = "c:" + UnitWeaponCatalog.ComponentPath(root.transform, renderer) + "/" + surface.Index, Name = name + (surface.Color.HasValue ? " · #" + Pack(original).ToString("X6") : ""), Material = material, Vertex = surface.Color, Original = original };
                        result.Add(region);
                    }
                    // Renderer is this renderer's index among the renderers on its own GameObject,
                    // which Find uses to pick the same component again.
                    region.Parts.Add(new Part { Path = path.ToArray(), Name = renderer.gameObject.name, Renderer = Array.IndexOf(renderer.GetComponents<Renderer>(), renderer), Slot = surface.Index, Source = WeaponColorMesh.MeshOf(renderer), Mesh = plan });
                }
            }
            // Regions with equal names are numbered in list order; e.g. two "Steel" regions become
            // "Steel 1" and "Steel 2".
            foreach (var duplicate in result.GroupBy(region => region.Name).Where(group => group.Count() > 1))
            {
                int index = 0;
                foreach (Region region in duplicate)
                    region.Name += " " + ++index;
            }
            return result.ToArray();
        }
        internal static Renderer Find(GameObject instance, Part part)
        {
            if (instance == null)
                return null;
            Transform current = instance.transform;
            foreach (int i in part.Path)
            {
                // An index out of range means the hierarchy differs from the asset. The direct
                // lookup then fails, and the fallback search is tried instead.
                if (i < 0 || i >= current.childCount)
                {
                    current = null;
                    break;
                }
                current = current.GetChild(i);
            }
            var renderers = current?.GetComponents<Renderer>();
            Renderer direct = renderers != null && part.Renderer >= 0 && part.Renderer < renderers.Length ? renderers[part.Renderer] : null;
            // A candidate must be owned by the instance and, when the part recorded a mesh, must
            // render that same mesh.
            System.Func<Renderer, bool> owned = renderer =>
                renderer != null &&
                UnitBaseStatCatalog.Owned(instance.transform, renderer) &&
                (part.Source == null || WeaponColorMesh.MeshOf(renderer) == part.Source);
            if (owned(direct))
                return direct;
            if (part.Source == null)
                return null;
            // The fallback matches by GameObject name, ownership, mesh and renderer index. Take(2)
            // detects ambiguity, so more than one match returns null.
            Renderer[] candidates = instance.GetComponentsInChildren<Renderer>(true).Where(renderer => renderer.gameObject.name == part.Name && owned(renderer) && Array.IndexOf(renderer.GetComponents<Renderer>(), renderer) == part.Renderer).Take(2).ToArray();
            return candidates.Length == 1 ? candidates[0] : null;
        }
        /// <summary>
        /// Path, Renderer and Slot locate one occurrence of a region. Source is the mesh used for
        /// matching, and Mesh is the plan that UnitBaseColors binds to the renderer.
        /// </summary>
        internal sealed class Part { internal int[] Path; internal int Renderer; internal int Slot; internal string Name; internal Mesh Source; internal WeaponColorMesh.Plan Mesh; }
        /// <summary>
        /// Original is the color shown before any setting is applied. Vertex is set only for
        /// vertex-colored surfaces.
        /// </summary>
        internal sealed class Region { internal string Key; internal string Name; internal Material Material; internal Color Original; internal Color? Vertex; internal readonly List<Part> Parts = new List<Part>(); }
        private sealed class Regions { internal Region[] Values; }
    }
}
