/*
 * Decides which weapon parameters have any effect for a given projectile, picks a fallback cast
 * sound, and splits vertex-colored meshes into one submesh per color region so each region gets
 * its own material slot. WeaponApplicability summarizes a projectile's components in a Shot and
 * drops parameter rows whose member that projectile cannot use. WeaponCastSound searches the sound
 * bank for clips and, when the weapon's own reference has none, falls back to a sound on the
 * projectile. WeaponColorMesh caches one Plan per mesh and eligibility mask; Plan.Bind swaps a
 * shared split mesh onto a renderer, and Lease.Restore undoes the swap, destroying the split mesh
 * when the last lease is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS.AI;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tabs.PersistentHealth.Mod
{
    internal static class WeaponApplicability
    {
        /// <summary>
        /// Removes rows in place. One Shot describes the given projectile, and the dictionary
        /// caches a Shot for each weapon's own ObjectToSpawn, so each one is built at most once per
        /// Filter call.
        /// </summary>
        internal static void Filter(List<WeaponParameter> rows, GameObject projectile)
        {
            var shot = new Shot(projectile);
            var parts = new Dictionary<RangeWeapon, Shot>();
            rows.RemoveAll(row => !Applies(row, shot, parts));
        }

        /// <summary>
        /// A RangeWeapon row is first checked against the given shot, then against the weapon's own
        /// spawned object unless that object is null or is the same root. RaycastTrail keeps
        /// "radius" only when sphere casts on units are on. AddForce needs a Rigidbody somewhere
        /// below it, inactive children included. Every other owner always applies.
        /// </summary>
        internal static bool Applies(WeaponParameter row, Shot shot, Dictionary<RangeWeapon, Shot> parts = null)
        {
            switch (row.Owner)
            {
                case RangeWeapon weapon:
                    if (RangeApplies(row.Member, weapon, shot)) return true;
                    var part = weapon.ObjectToSpawn;
                    if (part == null || part == shot.Root) return false;
                    // With no cache, a new Shot is built on every call.
                    if (parts == null) return RangeApplies(row.Member, weapon, new Shot(part));
                    if (!parts.TryGetValue(weapon, out var created)) parts[weapon] = created = new Shot(part);
                    return RangeApplies(row.Member, weapon, created);
                // For example, member "radius" with useSphereCastOnUnits false gives false, and
                // any other member gives true.
                case RaycastTrail trail: return row.Member != "radius" || trail.useSphereCastOnUnits;
                case AddForce impulse: return impulse.GetComponentInChildren<Rigidbody>(true) != null;
                default: return true;
            }
        }

        /// <summary>
        /// Maps member names to projectile or weapon capabilities, and unknown names apply.
        /// "parentToMe" never applies. fallTime needs a unit to spawn. torsoRecoil needs a Holdable
        /// on the weapon object itself, while shootRecoil accepts a Rigidbody on the weapon or any
        /// ancestor.
        /// </summary>
        private static bool RangeApplies(string member, RangeWeapon weapon, Shot shot)
        {
            switch (member)
            {
                case "spread":
                case "shotDirection": return shot.Moves;
                case "projectileSpeedSpread": return shot.Speed;
                case "extraSpreadInMelee":
                case "extraCDInMelee": return shot.Steered;
                case "force": return shot.Rigid;
                case "parentToMe": return false;
                // Charge matters when the projectile has a MoveTransform or a ProjectileHit.
                case "charge": return shot.Speed || shot.Hits;
                case "clampRange": return shot.Targeted;
                case "fallTime": return weapon.unitToSpawn != null;
                case "torsoRecoil": return weapon.GetComponent<Holdable>() != null;
                case "shootRecoil": return weapon.GetComponentInParent<Rigidbody>() != null;
                default: return true;
            }
        }

        /// <summary>
        /// Flags are computed once in the constructor. Targeted checks only the root's components,
        /// while the other flags also search inactive children. A null projectile leaves every flag
        /// false.
        /// </summary>
        internal sealed class Shot
        {
            internal readonly GameObject Root;
            internal bool Moves;
            internal bool Steered;
            internal bool Rigid;
            internal bool Hits;
            internal bool Targeted;
            internal bool Speed;

            internal Shot(GameObject projectile)
            {
                Root = projectile;
                if (projectile == null) return;
                var moving = projectile.GetComponentInChildren<MoveTransform>(true) != null;
                var forced = projectile.GetComponentInChildren<AddForce>(true) != null;
                Rigid = projectile.GetComponentInChildren<Rigidbody>(true) != null;
                Steered = projectile.GetComponentInChildren<Compensation>(true) != null;
                Hits = projectile.GetComponentInChildren<ProjectileHit>(true) != null;
                Targeted = projectile.GetComponents<TargetableEffect>().Length != 0;
                // Moves holds if any of the four movement sources is present, but Speed needs a
                // MoveTransform specifically.
                Moves = moving || forced || Rigid || Steered;
                Speed = moving;
            }
        }
    }
    internal static class WeaponCastSound
    {
        /// <summary>
        /// Returns null unless the projectile has a TargetableEffect on its root, a SoundPlayer
        /// with categories exists, and the weapon's own SoundRef has no clips. Otherwise it returns
        /// the first PlaySoundEffect under the projectile, inactive ones included, that plays on
        /// awake and has clips.
        /// </summary>
        internal static PlaySoundEffect Fallback(RangeWeapon weapon)
        {
            var projectile = weapon.ObjectToSpawn;
            if (projectile == null || projectile.GetComponent<TargetableEffect>() == null) return null;
            var bank = ServiceLocator.GetService<SoundPlayer>()?.soundBank;
            if (bank?.Categories == null || HasClips(bank, weapon.SoundRef)) return null;
            return projectile.GetComponentsInChildren<PlaySoundEffect>(true)
                .FirstOrDefault(sound => sound.PlayOnAwake && HasClips(bank, sound.SoundRef));
        }

        /// <summary>
        /// A path that passes ValidPath is split on '/': parts[0] must match a categoryName and
        /// parts[1] a soundRef, so "A/B" looks for sound "B" in category "A". The result is true
        /// only if a matching sound has a variation with at least one non-null clip.
        /// </summary>
        private static bool HasClips(SoundBank bank, string path)
        {
            if (!WeaponSoundNames.ValidPath(path)) return false;
            var parts = path.Split('/');
            return bank.Categories
                .Where(category => category != null && category.categoryName == parts[0])
                .SelectMany(category => category.soundEffects ?? Array.Empty<SoundEffectInstance>())
                .Where(sound => sound != null && sound.soundRef == parts[1])
                .Any(sound => sound.clipTypes != null && sound.clipTypes.Any(variation =>
                    variation != null && variation.clips?.Any(clip => clip != null) == true));
        }
    }

    internal static class WeaponColorMesh
    {
        /// <summary>
        /// Keys are held weakly, so a mesh is not kept alive by its entry. Each mesh holds a list
        /// of plans, one per distinct eligibility mask.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, Plans> Cache =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, Plans>();

        /// <summary>
        /// A skinned renderer carries its mesh itself; any other renderer needs a MeshFilter on the
        /// same object, or the result is null.
        /// </summary>
        internal static Mesh MeshOf(Renderer renderer)
        {
            return renderer is SkinnedMeshRenderer skinned
                ? skinned.sharedMesh
                : renderer.GetComponent<MeshFilter>()?.sharedMesh;
        }

        /// <summary>
        /// Does nothing for a non-skinned renderer without a MeshFilter.
        /// </summary>
        private static void SetMesh(Renderer renderer, Mesh mesh)
        {
            if (renderer is SkinnedMeshRenderer skinned)
            {
                skinned.sharedMesh = mesh;
                return;
            }
            var filter = renderer.GetComponent<MeshFilter>();
            if (filter != null) filter.sharedMesh = mesh;
        }

        /// <summary>
        /// Returns null if the mesh is missing or unreadable, the material count differs from the
        /// submesh count, no submesh is eligible, the colors are not per vertex, or any submesh is
        /// not triangles. A submesh is eligible if its shader is SimpleVertexColor (or, for unit
        /// bodies, one of the two Unit variants) and either CanTint accepts it or it is a unit body
        /// with a render queue below 2500.
        /// </summary>
        internal static Plan Inspect(Renderer renderer, bool unitBody = false)
        {
            var mesh = MeshOf(renderer);
            if (mesh == null || !mesh.isReadable) return null;
            var materials = renderer.sharedMaterials;
            if (materials.Length != mesh.subMeshCount) return null;
            var eligible = Enumerable.Range(0, mesh.subMeshCount).Select(index =>
                    index < materials.Length &&
                    (materials[index]?.shader?.name == "TFBG/SimpleVertexColor" ||
                        unitBody && materials[index]?.shader?.name == "TFBG/SimpleVertexColorUnit" ||
                        unitBody && materials[index]?.shader?.name == "TFBG/VertexColorNormalUnit") &&
                    (WeaponColorRules.CanTint(materials[index].shader.name, materials[index].renderQueue,
                         materials[index].HasProperty("_Color")) ||
                        unitBody && materials[index].renderQueue < 2500))
                .ToArray();
            if (!eligible.Any(value => value)) return null;
            // A plan with the same mask is reused, so the same mesh inspected with and without
            // unitBody can hold two plans.
            var plans = Cache.GetValue(mesh, _ => new Plans());
            var cached = plans.Values.FirstOrDefault(plan => plan.Eligible.SequenceEqual(eligible));
            if (cached != null) return cached;
            var colors = mesh.colors;
            // Meshes without one color per vertex are not eligible.
            if (colors.Length != mesh.vertexCount) return null;
            // eligible has one entry per submesh, so this checks every submesh.
            for (var index = 0; index < eligible.Length; index++)
                if (mesh.GetTopology(index) != MeshTopology.Triangles) return null;
            var result = Build(colors,
                Enumerable.Range(0, mesh.subMeshCount).Select(index => mesh.GetTriangles(index)).ToArray(),
                eligible);
            // Build only sees arrays, so the mesh and mask are attached here; Bind later relies on
            // Source.
            result.Source = mesh;
            result.Eligible = eligible;
            plans.Values.Add(result);
            return result;
        }

        /// <summary>
        /// Packs the quantized RGB into 24 bits and ignores alpha. For example, (1, 0.5, 0) gives
        /// channels 255, 128 and 0, which is 0xFF8000, or 16744448.
        /// </summary>
        internal static int Key(Color color)
        {
            return (Channel(color.r) << 16) | (Channel(color.g) << 8) | Channel(color.b);
        }

        /// <summary>
        /// Clamps to [0,1], then rounds half up: 1.2 gives 255, -0.1 gives 0, and 0.5 gives 128.
        /// </summary>
        private static int Channel(float value)
        {
            return (int)(Math.Max(0f, Math.Min(1f, value)) * 255f + 0.5f);
        }

        /// <summary>
        /// Inverse of Key with alpha forced to 1, so 16744448 becomes (1, 128/255, 0, 1).
        /// </summary>
        private static Color ColorOf(int key)
        {
            return new Color(((key >> 16) & 255) / 255f, ((key >> 8) & 255) / 255f,
                (key & 255) / 255f, 1f);
        }

        // Triangles partitioned by their dominant quantized vertex color. Bucket/order is
        // deterministic; reusing the authored submesh preserves the mesh's first region.
        internal static Plan Build(Color[] colors, int[][] submeshes, bool[] eligible)
        {
            // Starts with one uncolored surface per authored submesh using its own material. The
            // triangle arrays are copies, so the input arrays are never changed.
            var surfaces = Enumerable.Range(0, submeshes.Length)
                .Select(index => new Surface {Material = index, Index = index}).ToList();
            var triangles = submeshes.Select(indices => indices.ToArray()).ToList();
            for (var source = 0; source < submeshes.Length; source++)
            {
                // Ineligible submeshes stay exactly as authored.
                if (!eligible[source]) continue;
                var indices = submeshes[source];
                var groups = new Dictionary<int, List<int>>();
                // Steps one whole triangle at a time, so one or two trailing indices are ignored.
                for (var offset = 0; offset + 2 < indices.Length; offset += 3)
                {
                    var first = Key(colors[indices[offset]]);
                    var second = Key(colors[indices[offset + 1]]);
                    var third = Key(colors[indices[offset + 2]]);
                    // A key shared by two vertices wins; otherwise the smallest key wins. Keys
                    // 5,9,5 give 5, and keys 3,7,9 give 3.
                    var dominant = first == second || first == third ? first :
                        second == third ? second : Math.Min(first, Math.Min(second, third));
                    if (!groups.TryGetValue(dominant, out var values)) groups.Add(dominant, values = new List<int>());
                    values.Add(indices[offset]);
                    values.Add(indices[offset + 1]);
                    values.Add(indices[offset + 2]);
                }
                // Submeshes with no whole triangle or more than 16 color groups are left unsplit.
                if (groups.Count == 0 || groups.Count > 16) continue;
                var target = 0;
                // Groups are taken in ascending key order. The lowest key replaces the source slot
                // and the others are appended. For example, with three submeshes and submesh 1
                // holding keys 10, 20 and 30, key 10 goes to slot 1, 20 to slot 3 and 30 to slot
                // 4, all using material 1.
                foreach (var group in groups.OrderBy(pair => pair.Key))
                {
                    var index = target++ == 0 ? source : surfaces.Count;
                    var surface = new Surface {Material = source, Index = index, Color = ColorOf(group.Key)};
                    if (index == source)
                    {
                        surfaces[index] = surface;
                        triangles[index] = group.Value.ToArray();
                    }
                    else
                    {
                        surfaces.Add(surface);
                        triangles.Add(group.Value.ToArray());
                    }
                }
            }
            return new Plan {Surfaces = surfaces.ToArray(), Triangles = triangles.ToArray()};
        }

        /// <summary>
        /// Material indexes the renderer's original materials, Index is the submesh slot, and Color
        /// is the group color, or null for a submesh left as authored.
        /// </summary>
        internal sealed class Surface
        {
            internal int Material;
            internal int Index;
            internal Color? Color;
        }

        internal sealed class Plan
        {
            internal Mesh Source;
            internal Surface[] Surfaces;
            internal int[][] Triangles;
            internal bool[] Eligible;
            /// <summary>
            /// One split mesh is shared by every renderer bound to this plan, and _users counts its
            /// live leases.
            /// </summary>
            private Mesh _split;
            private int _users;

            /// <summary>
            /// Returns null if nothing was split, if the renderer is not currently showing Source
            /// (for example, a renderer already bound shows the split mesh), or if a surface points
            /// past the renderer's materials. The split mesh is built lazily by cloning Source and
            /// replacing its submesh triangles.
            /// </summary>
            internal Lease Bind(Renderer renderer)
            {
                if (Triangles.Length == Source.subMeshCount) return null;
                if (MeshOf(renderer) != Source) return null;
                var original = renderer.sharedMaterials;
                if (Surfaces.Any(surface => surface.Material >= original.Length)) return null;
                if (_split == null)
                {
                    _split = UnityEngine.Object.Instantiate(Source);
                    _split.name = Source.name + " (weapon color regions)";
                    // Unity will not save or unload this mesh on its own, so Release destroys it
                    // explicitly.
                    _split.hideFlags = HideFlags.HideAndDontSave;
                    _split.subMeshCount = Triangles.Length;
                    for (var index = 0; index < Triangles.Length; index++)
                        _split.SetTriangles(Triangles[index], index, false);
                }
                // Captures the original materials and mesh before the swap so Restore can put them
                // back.
                var lease = new Lease {Owner = this, Renderer = renderer, Materials = original, Mesh = Source};
                SetMesh(renderer, _split);
                // With original materials [A,B] and surface materials [0,1,1,1], the renderer gets
                // [A,B,B,B].
                renderer.sharedMaterials = Surfaces.Select(surface => original[surface.Material]).ToArray();
                _users++;
                return lease;
            }

            internal void Release()
            {
                // When the count reaches zero, the shared split mesh is destroyed, and the next
                // Bind rebuilds it.
                if (--_users != 0) return;
                if (_split != null) UnityEngine.Object.Destroy(_split);
                _split = null;
            }
        }

        internal sealed class Lease
        {
            internal Plan Owner;
            internal Renderer Renderer;
            internal Material[] Materials;
            internal Mesh Mesh;

            /// <summary>
            /// Clearing Owner makes a second call a no-op. If the renderer is already gone, the
            /// plan's user count is still released.
            /// </summary>
            internal void Restore()
            {
                if (Owner == null) return;
                if (Renderer != null)
                {
                    SetMesh(Renderer, Mesh);
                    Renderer.sharedMaterials = Materials;
                }
                Owner.Release();
                Owner = null;
            }
        }

        private sealed class Plans
        {
            internal readonly List<Plan> Values = new List<Plan>();
        }
    }
}
