/*
 * Applies saved base colors to one spawned unit instance and keeps them in step with its team.
 * Apply first undoes earlier changes, then resolves each catalog region named in the settings to
 * renderers on this GameObject. It creates one Binding per renderer that remembers the original
 * shared materials, and Refresh swaps each recolored slot for a cached tinted copy of a source
 * material. A static weak table maps renderers back to their binding, so TeamChanged, driven by
 * the TeamColor patch, can re-tint every binding of the owning component. Restore, which also runs
 * on destroy, puts the original materials back and destroys the copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class UnitBaseColors : MonoBehaviour
    {
        /// <summary>
        /// Shared across all instances, so TeamChanged can go from a renderer to the component that
        /// tinted it.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Renderer, Binding> Bindings = new System.Runtime.CompilerServices.ConditionalWeakTable<Renderer, Binding>();
        private readonly List<Binding> _bindings = new List<Binding>();
        /// <summary>
        /// Holds every tinted material this component created, all destroyed in Restore.
        /// </summary>
        private readonly List<Material> _materials = new List<Material>();
        /// <summary>
        /// Tint cache that maps a source material, then a packed color, to its tinted copy.
        /// </summary>
        private readonly Dictionary<Material, Dictionary<int, Material>> _tints = new Dictionary<Material, Dictionary<int, Material>>();
        internal void Apply(GameObject asset, UnitBaseSettings data, Team team)
        {
            // Restore runs first so a repeated Apply starts from the original materials with no
            // stale bindings.
            Restore();
            // Settings are indexed by region key, and duplicate keys make ToDictionary throw.
            var settings = data?.colors?.ToDictionary(color => color.key, color => color);
            if (settings == null || settings.Count == 0)
                return;
            // Takes the first palette material with a _Color property as the tint template for
            // slots whose own material cannot take a color.
            Material palette = DM.ContentDatabase.Instance().GetUnitEditorColorPalette().Colors.Select(color => color.m_material).FirstOrDefault(material => material != null && material.HasProperty("_Color"));
            var regions = UnitBaseColorCatalog.For(asset);
            // Every part of a configured region is resolved to a renderer on this instance up
            // front. Unresolved parts map to null and are skipped below.
            var parts = regions.Where(region => settings.ContainsKey(region.Key)).SelectMany(region => region.Parts).ToDictionary(part => part, part => UnitBaseColorCatalog.Find(gameObject, part));
            foreach (UnitBaseColorCatalog.Region region in regions)
            {
                if (!settings.TryGetValue(region.Key, out BaseColorValue color)) continue;
                foreach (UnitBaseColorCatalog.Part part in region.Parts)
                {
                    Renderer renderer = parts[part];
                    if (renderer == null) continue;
                    // A renderer shared by several regions gets a single binding, so Original
                    // holds the materials from before any tint.
                    Binding binding = _bindings.FirstOrDefault(current => current.Renderer == renderer);
                    if (binding == null)
                    {
                        if (!UnitBaseStatCatalog.Owned(transform, renderer) || (part.Source != null && WeaponColorMesh.MeshOf(renderer) != part.Source))
                            continue;
                        binding = new Binding { Owner = this, Renderer = renderer, Original = renderer.sharedMaterials };
                        binding.Mesh = part.Mesh?.Bind(renderer);
                        _bindings.Add(binding);
                        // ConditionalWeakTable.Add throws on an existing key, so any binding from
                        // another component is removed first.
                        Bindings.Remove(renderer);
                        Bindings.Add(renderer, binding);
                    }
                    var materials = renderer.sharedMaterials;
                    if (part.Slot >= materials.Length) continue;
                    Material materialAsset = materials[part.Slot];
                    // Vertex-colored regions and slots whose material lacks _Color use the palette
                    // template. If that template is also missing, the slot is left unchanged.
                    Material source = region.Vertex == null && materialAsset != null && materialAsset.HasProperty("_Color") ? materialAsset : palette;
                    if (source != null)
                        binding.Surfaces.Add(new Surface { Slot = part.Slot, Material = source, Color = color.Clone() });
                }
            }
            foreach (Binding binding in _bindings)
                Refresh(binding, team, FlipColors());
        }
        private static bool FlipColors()
        {
            SettingsInstance flip = ServiceLocator.GetService<GlobalSettingsHandler>()?.GetSettingsInstance("GAMEPLAY_FLIP_COLORS");
            return flip != null && flip.currentValue == 1;
        }
        private Material Tint(Material source, int packed)
        {
            if (!_tints.TryGetValue(source, out Dictionary<int, Material> byColor))
                _tints.Add(source, byColor = new Dictionary<int, Material>());
            if (byColor.TryGetValue(packed, out Material tinted))
                return tinted;
            tinted = new Material(source)
            {
                name = source.name + " (base color)",
                hideFlags = HideFlags.HideAndDontSave
            };
            var color = UnitBaseColorCatalog.Unpack(packed);
            color.a = source.HasProperty("_Color") ? source.color.a : 1f;
            tinted.color = color;
            byColor.Add(packed, tinted);
            _materials.Add(tinted);
            return tinted;
        }
        private void Refresh(Binding binding, Team team, bool flip)
        {
            if (binding.Renderer == null)
                return;
            var materials = binding.Renderer.sharedMaterials;
            foreach (Surface surface in binding.Surfaces)
            {
                if (surface.Slot >= materials.Length)
                    continue;
                // Uses blue when the team is Blue or flip is on, but not both; e.g. a Red unit
                // with flip on uses the blue value. Colors without the team flag always use red.
                bool blue = (team == Team.Blue) != flip;
                int color = surface.Color.team && blue ? surface.Color.blue : surface.Color.red;
                materials[surface.Slot] = Tint(surface.Material, color);
            }
            // sharedMaterials returns a copy of the array, so the edited array must be assigned
            // back.
            binding.Renderer.sharedMaterials = materials;
        }
        internal static void TeamChanged(TeamColor component, Team team, int flip)
        {
            // Only the renderer on the TeamColor's own GameObject is looked up. The flip value
            // arrives as an int, where 1 means flipped.
            Renderer renderer = component != null ? component.GetComponent<Renderer>() : null;
            if (renderer == null || !Bindings.TryGetValue(renderer, out Binding binding) || binding.Owner == null)
                return;
            foreach (Binding current in binding.Owner._bindings)
                binding.Owner.Refresh(current, team, flip == 1);
        }
        private void Restore()
        {
            foreach (Binding binding in _bindings)
            {
                if (binding.Renderer != null)
                {
                    // Removing the entry stops TeamChanged from reaching this component through a
                    // renderer it no longer tints.
                    Bindings.Remove(binding.Renderer);
                    binding.Mesh?.Restore();
                    binding.Renderer.sharedMaterials = binding.Original;
                }
                else
                    binding.Mesh?.Restore();
            }
            _bindings.Clear();
            // Tinted copies are destroyed only after the original materials are back in place.
            foreach (Material material in _materials)
            {
                if (material != null)
                    UnityEngine.Object.Destroy(material);
            }
            _materials.Clear();
            // The tint cache is cleared as well, so Tint cannot return a destroyed material.
            _tints.Clear();
        }
        private void OnDestroy() => Restore();
        /// <summary>
        /// Describes one recolored material slot: the template material and the color value to
        /// choose from.
        /// </summary>
        private sealed class Surface { internal int Slot; internal Material Material; internal BaseColorValue Color; }
        /// <summary>
        /// Holds per-renderer state: the owning component, the original shared materials to restore
        /// and the optional mesh lease.
        /// </summary>
        private sealed class Binding { internal UnitBaseColors Owner; internal Renderer Renderer; internal Material[] Original; internal WeaponColorMesh.Lease Mesh; internal readonly List<Surface> Surfaces = new List<Surface>(); }
    }
}
