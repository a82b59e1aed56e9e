/*
 * Ends particles of its system that cross a stain surface between frames, tracking each particle's
 * last position by its random seed. Each LateUpdate reads every particle and traces from the last
 * recorded position to the current one, pins a hit particle just off the surface and ends its
 * life. The system's built-in collision is switched off. Profiling is labeled separately when the
 * effect sits under a potion impact area.
 */
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;

namespace DwarfInn
{
    [RequireComponent(typeof(ParticleSystem))]
    public sealed class BloodParticleCollision : MonoBehaviour
    {
        private static readonly ProfilerMarker CollisionMarker = new("DwarfInn.BloodParticles");
        private static readonly ProfilerMarker PotionMarker = new("DwarfInn.PotionParticles");
        /// <summary>
        /// Position maps keyed by particle random seed: previous holds last frame's positions,
        /// current collects this frame's.
        /// </summary>
        private Dictionary<uint, Vector3> previous = new(), current = new();
        private ParticleSystem.Particle[] particles;
        private ParticleSystem system;
        private bool potion;

        private void Awake()
        {
            system = GetComponent<ParticleSystem>();
            potion = GetComponentInParent<PotionImpactArea>();
            var collider = system.collision; collider.enabled = false;
            var main = system.main; main.simulationSpace = ParticleSystemSimulationSpace.World;
            particles = new ParticleSystem.Particle[main.maxParticles];
        }
        /// <summary>Forgets travel history after an effect is pooled or respawned.</summary>
        public void ResetHistory() { previous.Clear(); current.Clear(); }
        private void OnDisable() => ResetHistory();
        private void LateUpdate()
        {
            using var marker = (potion ? PotionMarker : CollisionMarker).Auto();
            if (!system) return;
            // The buffer grows if the system's maximum particle count rises after Awake.
            if (particles.Length < system.main.maxParticles) particles = new ParticleSystem.Particle[system.main.maxParticles];
            int count = system.GetParticles(particles);
            current.Clear();
            for (int i = 0; i < count; i++)
            {
                var particle = particles[i];
                // A particle seen for the first time is traced from the emitter's position.
                var start = previous.TryGetValue(particle.randomSeed, out var last) ? last : transform.position;
                var travel = particle.position - start;
                if (StainSurface.TryBarrier(start, travel, travel.magnitude, null, true, out var hit))
                {
                    particle.position = hit.point + hit.normal * 0.002f;
                    // A negative remaining lifetime makes the system remove the particle on its
                    // next update.
                    particle.remainingLifetime = -1f;
                    particles[i] = particle;
                }
                else current[particle.randomSeed] = particle.position;
            }
            // Only particles that did not hit are recorded, and the maps then swap so the next
            // frame reads this frame's positions without allocating.
            system.SetParticles(particles, count);
            (previous, current) = (current, previous);
        }
    }
}
