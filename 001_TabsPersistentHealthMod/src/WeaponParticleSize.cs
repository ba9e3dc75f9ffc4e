/*
 * Scales the start size of the particle systems under a weapon visual by a per-axis multiplier,
 * and can undo that scaling exactly. Apply adds this component on the first call with a
 * non-identity multiplier. It records each system's authored start-size settings once, undoes any
 * earlier scaling, then writes scaled start sizes and rescales particles that are already alive.
 * Restore applies the inverse multiplier to live particles and writes the recorded settings back.
 * Restore runs at the start of every Apply on an existing component and again when the component
 * is destroyed, so the recorded originals, _applied and _changed stay consistent across calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class WeaponParticleSize : MonoBehaviour
    {
        /// <summary>
        /// Holds one system's authored start-size settings; Active and AppliedSeparate record what
        /// Apply last wrote, so Restore knows which systems to undo and in which size mode their
        /// live particles now are.
        /// </summary>
        private sealed class Original
        {
            internal ParticleSystem System;
            internal bool Separate, Active, AppliedSeparate;
            internal ParticleSystem.MinMaxCurve X, Y, Z;
        }

        /// <summary>
        /// Filled once, by the first Apply with a non-identity multiplier; later calls reuse this
        /// list instead of searching the children again.
        /// </summary>
        private readonly List<Original> _originals = new();
        /// <summary>
        /// Shared particle buffer, replaced only when a system has more live particles than it can
        /// hold.
        /// </summary>
        private ParticleSystem.Particle[] _buffer = Array.Empty<ParticleSystem.Particle>();
        /// <summary>
        /// The multiplier currently in effect; Restore divides live particle sizes by it, so
        /// applying 2 on an axis is undone with 0.5.
        /// </summary>
        private Vector3 _applied = Vector3.one;
        private bool _changed;

        internal static void Apply(GameObject visual, Vector3 multiplier)
        {
            if (visual == null)
            {
                return;
            }
            var state = visual.GetComponent<WeaponParticleSize>();
            // With no component and an identity multiplier there is nothing to undo, so no
            // component is added.
            if (state == null && multiplier == Vector3.one)
            {
                return;
            }
            state ??= visual.AddComponent<WeaponParticleSize>();
            // Undoing first keeps scaling from compounding: Apply with (2,2,2) and then with
            // (3,3,3) leaves sizes at 3 times the authored value, not 6.
            state.Restore();
            // An identity multiplier only restores the authored sizes.
            if (multiplier == Vector3.one)
            {
                return;
            }
            if (state._originals.Count == 0)
            {
                foreach (var system in visual.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = system.main;
                    // Systems in Hierarchy scaling mode are never recorded, and they are skipped
                    // again at apply time in case their mode changed after recording.
                    if (main.scalingMode != ParticleSystemScalingMode.Hierarchy)
                    {
                        state._originals.Add(new Original
                        {
                            System = system,
                            Separate = main.startSize3D,
                            X = main.startSizeX,
                            Y = main.startSizeY,
                            Z = main.startSizeZ
                        });
                    }
                }
            }

            bool changed = false;
            foreach (var original in state._originals)
            {
                if (original.System == null)
                {
                    continue;
                }
                ParticleSystem.MainModule main = original.System.main;
                if (main.scalingMode == ParticleSystemScalingMode.Hierarchy)
                {
                    continue;
                }
                // Per-axis sizes are needed if the system already used them or the multiplier
                // differs between axes: (2,2,2) on a uniform system keeps it uniform, while
                // (1,2,1) switches it to 3D sizes.
                bool separate = original.Separate || multiplier.x != multiplier.y || multiplier.y != multiplier.z;
                // Live particles are resized before the main module changes; Restore has just put
                // the system back in its authored mode, so original.Separate describes how those
                // particles are stored.
                state.ResizeLive(original.System, multiplier, original.Separate, separate);
                main.startSize3D = separate;
                main.startSizeX = Scale(original.X, multiplier.x);
                // When a uniform system turns 3D, Y and Z start from the X curve, which holds the
                // uniform size: X constant 0.5 with multiplier (1,2,1) gives X 0.5, Y 1.0 and Z
                // 0.5.
                main.startSizeY = separate ? Scale(original.Separate ? original.Y : original.X, multiplier.y) : original.Y;
                main.startSizeZ = separate ? Scale(original.Separate ? original.Z : original.X, multiplier.z) : original.Z;
                original.AppliedSeparate = separate;
                original.Active = true;
                changed = true;
            }
            state._applied = multiplier;
            state._changed = changed;
        }

        /// <summary>
        /// Scales a copy of the curve: constant modes multiply their values, and every other mode
        /// multiplies curveMultiplier, so a curve's shape is kept and only its height changes.
        /// </summary>
        private static ParticleSystem.MinMaxCurve Scale(ParticleSystem.MinMaxCurve curve, float multiplier)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    curve.constant *= multiplier;
                    break;
                case ParticleSystemCurveMode.TwoConstants:
                    curve.constantMin *= multiplier;
                    curve.constantMax *= multiplier;
                    break;
                default:
                    curve.curveMultiplier *= multiplier;
                    break;
            }
            return curve;
        }

        /// <summary>
        /// Copies the live particles out, multiplies each start size by the multiplier and writes
        /// them back. separateBefore chooses whether to read the 3D size or the uniform size, and
        /// separateAfter chooses which one to write.
        /// </summary>
        private void ResizeLive(ParticleSystem system, Vector3 multiplier, bool separateBefore, bool separateAfter)
        {
            int count = system.particleCount;
            if (count == 0)
            {
                return;
            }
            if (_buffer.Length < count)
            {
                _buffer = new ParticleSystem.Particle[count];
            }
            // GetParticles returns how many it actually copied, and only that many are changed and
            // written back.
            count = system.GetParticles(_buffer);
            for (int index = 0; index < count; index++)
            {
                // A uniform size is spread onto all three axes so that a non-uniform multiplier
                // can act on it.
                Vector3 size = separateBefore ? _buffer[index].startSize3D : Vector3.one * _buffer[index].startSize;
                size = Vector3.Scale(size, multiplier);
                if (separateAfter)
                {
                    _buffer[index].startSize3D = size;
                }
                else
                {
                    // A uniform result takes only x. For example, undoing (1,2,1) on a 3D size of
                    // (0.5,1,0.5) gives (0.5,0.5,0.5), and 0.5 is written back.
                    _buffer[index].startSize = size.x;
                }
            }
            system.SetParticles(_buffer, count);
        }

        /// <summary>
        /// Does nothing unless a scaling is in effect. Otherwise it undoes live particle sizes with
        /// the inverse of _applied, rewrites the recorded settings, and clears Active so that the
        /// next restore skips these systems.
        /// </summary>
        private void Restore()
        {
            if (!_changed)
            {
                return;
            }
            foreach (var original in _originals)
            {
                if (!original.Active || original.System == null)
                {
                    continue;
                }
                ResizeLive(original.System, new Vector3(1f / _applied.x, 1f / _applied.y, 1f / _applied.z), original.AppliedSeparate, original.Separate);
                ParticleSystem.MainModule main = original.System.main;
                main.startSize3D = original.Separate;
                main.startSizeX = original.X;
                main.startSizeY = original.Y;
                main.startSizeZ = original.Z;
                original.Active = false;
            }
            _changed = false;
            _applied = Vector3.one;
        }

        /// <summary>
        /// Destroying the component puts the systems back to their authored sizes.
        /// </summary>
        private void OnDestroy() { Restore(); }
    }
}
