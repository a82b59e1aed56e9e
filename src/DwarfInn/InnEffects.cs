/*
 * Plays named particle effects loaded once from Resources/Effects, instantiated under a root
 * object that persists across scene loads in play mode. Each name keeps up to 24 instances. Take
 * hands out an inactive instance, creates a new one while under capacity, or else recycles one in
 * round-robin order. Play stops, moves, activates and replays whatever Take returns, resetting
 * blood collision helpers first. All static caches are cleared at subsystem registration, so each
 * play session starts empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// Plays short-lived world effects from Resources prefabs, reusing a bounded set
    /// of instances.
    /// </summary>
    public static class InnEffects
    {
        /// <summary>
        /// Per-effect-name limit on pooled instances.
        /// </summary>
        public const int Capacity = 24;

        private sealed class Pool
        {
            public readonly List<ParticleSystem> Instances = new List<ParticleSystem>();
            /// <summary>
            /// Round-robin cursor, used modulo the pool size once the pool is full.
            /// </summary>
            public int NextToReuse;
        }

        private static readonly Dictionary<string, ParticleSystem> Prefabs =
            new Dictionary<string, ParticleSystem>();
        private static readonly Dictionary<string, Pool> Pools = new Dictionary<string, Pool>();
        /// <summary>
        /// Collision helpers found on each instance at creation, reset before each replay.
        /// </summary>
        private static readonly Dictionary<ParticleSystem, BloodParticleCollision[]> CollisionHelpers =
            new Dictionary<ParticleSystem, BloodParticleCollision[]>();
        private static Transform root;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Prefabs.Clear(); Pools.Clear(); CollisionHelpers.Clear(); root = null;
        }

        public static void Play(string effect, Vector3 position) =>
            Play(effect, position, Quaternion.identity);

        /// <summary>Creates and prepares every potion effect and its impact area ahead of use.</summary>
        public static void PreparePotions()
        {
            using var timing = Creator.StartupTiming.Measure("potion-effects-preparation");
            // Indexes 0 through 3, cast to PotionEffect, give the effect names to prepare.
            for (int index = 0; index < 4; index++)
            {
                var effect = PotionSplashPresentation.EffectName((PotionEffect)(byte)index);
                // Effects that already have a live instance are skipped, so calling this again
                // creates nothing.
                if (CountOf(effect) > 0) continue;
                var instance = Take(effect);
                if (!instance)
                    throw new InvalidOperationException("Missing potion effect: " + effect);
                // The instance is cleared, its impact area prepared, and then deactivated so Take
                // can hand it out later.
                instance.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var area = instance.GetComponent<PotionImpactArea>();
                if (!area)
                    throw new InvalidOperationException("Missing potion boundary: " + effect);
                area.Prepare();
                instance.gameObject.SetActive(false);
            }
        }

        public static ParticleSystem Play(string effect, Vector3 position, Quaternion rotation)
        {
            var instance = Take(effect);
            // Returns null when the name is empty or no prefab loads.
            if (!instance) return null;
            // Clearing before the move keeps a recycled instance from showing old particles at the
            // new position.
            instance.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            instance.transform.SetPositionAndRotation(position, rotation);
            instance.gameObject.SetActive(true);
            // Clear each collision helper's history before a pooled burst plays again.
            if (CollisionHelpers.TryGetValue(instance, out var overlays))
            {
                foreach (var overlay in overlays)
                    if (overlay) overlay.ResetHistory();
            }
            instance.Play(true);
            return instance;
        }

        // Number of live pooled instances of an effect.
        public static int CountOf(string effect)
        {
            // An unknown name has no pool and counts 0.
            if (!Pools.TryGetValue(effect, out var pool)) return 0;
            int count = 0;
            foreach (var instance in pool.Instances) if (instance) count++;
            return count;
        }

        public static void ReleaseAll()
        {
            // Destroys pooled instances and the root; the prefab cache is kept, so prefabs are not
            // loaded again.
            foreach (var pool in Pools.Values)
                foreach (var instance in pool.Instances)
                    if (instance) UnityEngine.Object.DestroyImmediate(instance.gameObject);
            Pools.Clear();
            CollisionHelpers.Clear();
            if (root) UnityEngine.Object.DestroyImmediate(root.gameObject);
            root = null;
        }

        private static ParticleSystem Take(string effect)
        {
            if (string.IsNullOrEmpty(effect)) return null;
            if (!Prefabs.TryGetValue(effect, out var prefab))
            {
                // A failed load is cached as well, so a missing effect is not looked up again on
                // later calls.
                prefab = Resources.Load<ParticleSystem>("Effects/" + effect);
                Prefabs[effect] = prefab;
            }
            if (!prefab) return null;
            if (!Pools.TryGetValue(effect, out var pool)) Pools[effect] = pool = new Pool();

            // Destroyed instances are removed from the pool before any is chosen.
            pool.Instances.RemoveAll(instance => {
                if (instance) return false;
                if (instance != null) CollisionHelpers.Remove(instance);
                return true;
            });
            // The first inactive instance is preferred.
            foreach (var instance in pool.Instances)
                if (!instance.gameObject.activeSelf) return instance;
            if (pool.Instances.Count < Capacity)
            {
                var created = global::PurrNet.UnityProxy.Instantiate(prefab, Root());
                // Only these two names get world-space simulation and collision helpers.
                if (effect == "BloodSplash" || effect == "BloodMist")
                {
                    foreach (var particle in created.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var main = particle.main;
                        // Simulate in world space so emitted particles stay where they were spawned.
                        main.simulationSpace = ParticleSystemSimulationSpace.World;
                        // Blood particles report their collisions through a helper component.
                        if (!particle.GetComponent<BloodParticleCollision>())
                            particle.gameObject.AddComponent<BloodParticleCollision>();
                    }
                }
                pool.Instances.Add(created);
                CollisionHelpers[created] = created.GetComponentsInChildren<BloodParticleCollision>(true);
                return created;
            }
            // Once full, instances are recycled in turn: with 24 instances and NextToReuse at 25,
            // index 1 is reused. It stays active and is only stopped and cleared.
            var reused = pool.Instances[pool.NextToReuse++ % pool.Instances.Count];
            reused.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return reused;
        }

        private static Transform Root()
        {
            // Created lazily on first use, and again after ReleaseAll or a static reset.
            if (root) return root;
            var holder = new GameObject("Inn Effects");
            // Kept across scene loads only in play mode.
            if (Application.isPlaying) global::PurrNet.UnityProxy.DontDestroyOnLoad(holder);
            root = holder.transform;
            return root;
        }
    }
}
