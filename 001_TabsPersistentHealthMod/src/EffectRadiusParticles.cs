/*
 * Captures the live particles of an effect hierarchy, then rescales them and their emission
 * settings about a centre point. Capture keeps every ParticleSystem under the root that
 * EffectRadiusVisuals.Owned accepts. For each one it copies the current particles and the matrix
 * of its simulation space at that moment. Resize reads the simulation space again, so a transform
 * change made between the two calls is absorbed. Each saved particle goes to world space through
 * the old matrix, is scaled about the centre, and comes back through the inverse of the new one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class EffectRadiusParticles
    {
        /// <summary>
        /// Pairs a system with the space matrix and particle array taken at capture; Resize edits
        /// the array in place and writes it back.
        /// </summary>
        internal sealed class State
        {
            internal ParticleSystem System;
            internal Matrix4x4 Space;
            internal ParticleSystem.Particle[] Particles;
        }

        internal static List<State> Capture(GameObject root)
        {
            var states = new List<State>();
            foreach (var system in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!EffectRadiusVisuals.Owned(root.transform, system.transform)) continue;
                // The array is sized to particleCount at capture time, and that length is the
                // count later handed to SetParticles.
                var particles = new ParticleSystem.Particle[system.particleCount];
                system.GetParticles(particles);
                states.Add(new State { System = system, Space = Space(system), Particles = particles });
            }
            return states;
        }

        /// <summary>
        /// World simulation needs no conversion, so identity. Custom uses the custom transform's
        /// matrix when one is set. Local, and Custom without a transform, fall back to the system's
        /// own transform.
        /// </summary>
        private static Matrix4x4 Space(ParticleSystem system)
        {
            var main = system.main;
            if (main.simulationSpace == ParticleSystemSimulationSpace.World) return Matrix4x4.identity;
            if (main.simulationSpace == ParticleSystemSimulationSpace.Custom && main.customSimulationSpace != null)
                return main.customSimulationSpace.localToWorldMatrix;
            return system.transform.localToWorldMatrix;
        }

        internal static void Resize(List<State> systems, Vector3 center, float factor)
        {
            foreach (var state in systems)
            {
                var system = state.System;
                // A system destroyed since Capture compares equal to null in Unity and is skipped.
                if (system == null) continue;

                var main = system.main;
                // The flag is true whenever the scaling mode is anything but Hierarchy. Only then
                // are the module settings below and the per-particle start sizes multiplied.
                bool hierarchical = main.scalingMode != ParticleSystemScalingMode.Hierarchy;
                if (hierarchical)
                {
                    main.startSizeX = Scale(main.startSizeX, factor);
                    if (main.startSize3D)
                    {
                        main.startSizeY = Scale(main.startSizeY, factor);
                        main.startSizeZ = Scale(main.startSizeZ, factor);
                    }
                    main.startSpeed = Scale(main.startSpeed, factor);
                    main.gravityModifier = Scale(main.gravityModifier, factor);

                    var shape = system.shape;
                    shape.scale *= factor;
                    shape.position *= factor;

                    var velocity = system.velocityOverLifetime;
                    velocity.x = Scale(velocity.x, factor);
                    velocity.y = Scale(velocity.y, factor);
                    velocity.z = Scale(velocity.z, factor);
                    velocity.radial = Scale(velocity.radial, factor);
                    velocity.orbitalOffsetX = Scale(velocity.orbitalOffsetX, factor);
                    velocity.orbitalOffsetY = Scale(velocity.orbitalOffsetY, factor);
                    velocity.orbitalOffsetZ = Scale(velocity.orbitalOffsetZ, factor);

                    var force = system.forceOverLifetime;
                    force.x = Scale(force.x, factor);
                    force.y = Scale(force.y, factor);
                    force.z = Scale(force.z, factor);

                    var limit = system.limitVelocityOverLifetime;
                    if (limit.separateAxes)
                    {
                        limit.limitX = Scale(limit.limitX, factor);
                        limit.limitY = Scale(limit.limitY, factor);
                        limit.limitZ = Scale(limit.limitZ, factor);
                    }
                    else limit.limit = Scale(limit.limit, factor);

                    var noise = system.noise;
                    noise.strengthX = Scale(noise.strengthX, factor);
                    if (noise.separateAxes)
                    {
                        noise.strengthY = Scale(noise.strengthY, factor);
                        noise.strengthZ = Scale(noise.strengthZ, factor);
                    }

                    var trails = system.trails;
                    // Trail width is scaled on its own only when it does not already follow
                    // particle size, which is scaled above.
                    if (!trails.sizeAffectsWidth) trails.widthOverTrail = Scale(trails.widthOverTrail, factor);
                }

                // The inverse is taken now, not at capture, so it reflects the current transform.
                // Example: centre (0,0,0) and a particle saved at world (2,0,0) with factor 1.5
                // end at world (3,0,0), whatever the new local matrix is.
                var inverse = Space(system).inverse;
                for (int i = 0; i < state.Particles.Length; i++)
                {
                    var particle = state.Particles[i];
                    var world = state.Space.MultiplyPoint3x4(particle.position);
                    particle.position = inverse.MultiplyPoint3x4(center + (world - center) * factor);
                    // Velocity is a direction, so it goes through MultiplyVector, with no
                    // translation, both into and out of world space.
                    particle.velocity = inverse.MultiplyVector(state.Space.MultiplyVector(particle.velocity) * factor);
                    if (hierarchical)
                    {
                        // Only the size field matching the system's startSize3D setting is scaled.
                        if (main.startSize3D) particle.startSize3D *= factor;
                        else particle.startSize *= factor;
                    }
                    state.Particles[i] = particle;
                }
                system.SetParticles(state.Particles, state.Particles.Length);
            }
        }

        /// <summary>
        /// Scales a curve in whatever mode it uses. Example: TwoConstants 1..3 with factor 2
        /// becomes 2..6, while curve modes keep their shape and only their multiplier changes.
        /// </summary>
        private static ParticleSystem.MinMaxCurve Scale(ParticleSystem.MinMaxCurve curve, float factor)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    curve.constant *= factor;
                    break;
                case ParticleSystemCurveMode.TwoConstants:
                    curve.constantMin *= factor;
                    curve.constantMax *= factor;
                    break;
                default:
                    curve.curveMultiplier *= factor;
                    break;
            }
            return curve;
        }
    }
}
