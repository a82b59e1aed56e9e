/*
 * Runs server-side explosions: calls to QueueExplosion buffer blasts, and FixedUpdate drains at
 * most four per physics tick. For each blast it gathers health, cargo, loot and rigidbody targets
 * inside the radius and damages them with linear falloff. It then raises the server-only Explosion
 * event, which hulls subscribe to, and sends an observers RPC that spawns a short particle burst
 * and a 3D sound on every client.
 */
using Physical;
using PurrNet;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;

namespace Lorrenix
{
    [Preserve] public sealed class LorrenixHazards : NetworkBehaviour
    {
        /// <summary>
        /// Explosion sounds; one is picked at random per blast, and none plays when this is null or
        /// empty.
        /// </summary>
        public AudioClip[] explosionClips;
        public event Action<Vector3, float, float> Explosion;
        /// <summary>
        /// The blast queue holds pending explosions between ticks. The contact buffer is reused by
        /// every overlap query, so a sphere touching more than 1024 colliders only reports the
        /// first 1024.
        /// </summary>
        readonly Queue<(Vector3 position, float radius, float damage)> blasts = new(); readonly Collider[] contacts = new Collider[1024];
        /// <summary>
        /// Reused per blast so that a target with several colliders is damaged once, not once per
        /// collider.
        /// </summary>
        readonly HashSet<NetworkHealth> healthTargets = new(); readonly HashSet<LorrenixCargo> cargoTargets = new(); readonly HashSet<LorrenixLoot> lootTargets = new(); readonly HashSet<Rigidbody> bodies = new();

        /// <summary>Explosion history is authoritative runtime state, never a retained client effect.</summary>
        public void Clear() { if (isServer) blasts.Clear(); }
        /// <summary>
        /// Server-only. Blasts are dropped once 64 are pending, and also when damage is non-finite
        /// or not positive. Radius is clamped to 0.1–10 and damage capped at 300, so a request of
        /// (radius 25, damage 500) is stored as (10, 300).
        /// </summary>
        public void QueueExplosion(Vector3 position, float radius, float damage)
        { if (!isServer || blasts.Count >= 64 || !float.IsFinite(damage) || damage <= 0) return; blasts.Enqueue((position, Mathf.Clamp(radius, .1f, 10), Mathf.Min(damage, 300))); }
        void FixedUpdate()
        {
            // Blasts stay queued while there is no session or it is transitioning, and are
            // processed once play resumes.
            var session = LorrenixSessionState.Current; if (!isServer || !isSpawned || !session || session.IsTransitioning) return;
            // The cap of four spreads a burst of queued blasts over several ticks instead of
            // resolving all of them in one frame.
            for (var explosion = 0; explosion < 4 && blasts.Count > 0; explosion++)
            {
                var blast = blasts.Dequeue(); healthTargets.Clear(); cargoTargets.Clear(); lootTargets.Clear(); bodies.Clear();
                // Uses every layer and skips trigger colliders.
                int count = Physics.OverlapSphereNonAlloc(blast.position, blast.radius, contacts, ~0, QueryTriggerInteraction.Ignore);
                for (var index = 0; index < count; index++) { var collider = contacts[index]; if (!collider) continue;
                    var health = collider.GetComponentInParent<NetworkHealth>(); if (health) healthTargets.Add(health);
                    var cargo = collider.GetComponentInParent<LorrenixCargo>(); if (cargo) cargoTargets.Add(cargo);
                    var loot = collider.GetComponentInParent<LorrenixLoot>(); if (loot) lootTargets.Add(loot);
                    if (collider.attachedRigidbody && !collider.attachedRigidbody.isKinematic) bodies.Add(collider.attachedRigidbody); }
                // Falloff is measured from each target's transform position, not from the contact
                // point. At 2 m from a radius-5 blast with 100 damage, the target takes 100 × (1 −
                // 0.4) = 60. A target whose origin lies outside the radius clamps to zero.
                foreach (var health in healthTargets) { float falloff = Mathf.Clamp01(1 - Vector3.Distance(health.transform.position, blast.position) / blast.radius); health.ServerApplyDamage(new DamageHit(blast.damage * falloff, health.transform.position, (health.transform.position - blast.position).normalized, DismembermentRegion.Torso)); }
                // An ostrich attached to the cargo is frightened before the cargo takes the same
                // falloff damage as health targets.
                foreach (var cargo in cargoTargets) if (cargo) { cargo.GetComponent<LorrenixOstrich>()?.Frighten(.6f); cargo.Damage(blast.damage * Mathf.Clamp01(1 - Vector3.Distance(cargo.transform.position, blast.position) / blast.radius), true); }
                foreach (var loot in lootTargets) if (loot) loot.Damage(blast.damage * Mathf.Clamp01(1 - Vector3.Distance(loot.transform.position, blast.position) / blast.radius));
                // Force scales with damage (100 damage gives 500). The 0.3 upward modifier lifts
                // bodies slightly as they are pushed away.
                foreach (var body in bodies) if (body) body.AddExplosionForce(blast.damage * 5, blast.position, blast.radius, .3f);
                // The event reaches server subscribers only. The RPC carries just position and
                // radius, because clients need nothing more for the visuals.
                Explosion?.Invoke(blast.position, blast.radius, blast.damage); ExplosionObserversRpc(blast.position, blast.radius);
            }
        }
        /// <summary>
        /// runLocally makes the calling server run the effect too, so a host sees its own
        /// explosions.
        /// </summary>
        [ObserversRpc(runLocally: true)]
        void ExplosionObserversRpc(Vector3 position, float radius)
        {
            var burst = new GameObject("Gunpowder burst"); burst.transform.position = position; var particles = burst.AddComponent<ParticleSystem>();
            // A newly added ParticleSystem starts playing, and its duration can only be set while
            // stopped, so it is stopped and cleared before configuring.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main; main.loop = false; main.duration = .3f; main.startLifetime = .8f;
            // Particle speed grows with radius, so a radius-5 blast throws particles at 10 units
            // per second.
            main.startSpeed = radius * 2; main.startSize = .35f; main.startColor = new Color(1, .4f, .08f, .8f);
            var emission = particles.emission; emission.rateOverTime = 0;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0, 50) }); var presentation = GetComponent<LorrenixPresentation>();
            if (presentation) particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = presentation.splashMaterial;
            // Destroying after 2 seconds outlasts the 0.3 s emission plus the 0.8 s particle
            // lifetime.
            particles.Play(); UnityProxy.Destroy(burst, 2);
            if (explosionClips != null && explosionClips.Length > 0 && Mosaic.Audios.Runtime.AudioSystem.Service != null)
                Mosaic.Audios.Runtime.AudioSystem.Service.Play(new Mosaic.Audios.Runtime.Core.Requests.Abstractions.AudioRequest
                { Key = "Lorrenix/Explosion", ChannelKey = "SFX", Clip = explosionClips[UnityEngine.Random.Range(0, explosionClips.Length)],
                    SourceData = new Mosaic.Audios.Runtime.Core.Requests.Abstractions.AudioSourceData { SpatialBlend = 1, Position = position, BaseVolume = 0.7f, MinDistance = 5, MaxDistance = 120 } });
        }
    }
}
