/*
 * Turns a thrown bottle's impact into its potion effect on the server and a shatter on every peer.
 * ServerThrownImpact drops the impact unless this peer is the server and the hit was fast enough.
 * It then applies the splash at the first contact, broadcasts the break along with whether a room
 * section was finished, and despawns the bottle. Sleeping, exploding and generous potions act on
 * living guests in range that have a clear line from just off the hit surface. The cleaning potion
 * instead scours dirty Cleanables and compares each touched room section's mess before and after.
 */
using System.Collections.Generic;
using Physical;
using PurrNet;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>What a bottle does when it breaks against something.</summary>
    [Preserve]
    [RequireComponent(typeof(PhysicalItem))]
    public sealed class ThrownPotion : NetworkBehaviour
    {
        /// <summary>
        /// If left unassigned, Awake falls back to the PhysicalItem on this object, which
        /// RequireComponent guarantees.
        /// </summary>
        [SerializeField] private PhysicalItem item;
        [SerializeField] private PotionEffect effect = PotionEffect.Generous;
        [Tooltip("How far the splash reaches from where the bottle broke."), SerializeField, Min(0.5f)]
        private float radius = 5f;
        [Tooltip("Seconds of deep sleep, for the sleeping draught."), SerializeField, Min(0f)]
        private float deepSleepSeconds = 120f;
        [Tooltip("Impact speed below which the bottle survives the knock."), SerializeField, Min(0f)]
        private float minimumBreakSpeed = 2f;

        [Tooltip("Seconds a splashed guest swells before they come apart."), SerializeField, Min(0.1f)]
        private float explodeSeconds = 3.5f;
        /// <summary>
        /// Both blood Cleanables are handed to every guest that starts exploding.
        /// </summary>
        [Tooltip("Blood left across the room the guest bursts in.")]
        [SerializeField] private Cleanable roomBloodFloor;
        [SerializeField] private Cleanable roomBloodWall;
        /// <summary>
        /// Passed through NetworkHealth.CombatKnockback before it reaches the guest.
        /// </summary>
        [Tooltip("How hard the parts leave the body."), SerializeField, Min(0f)]
        private float blastImpulse = 4f;

        /// <summary>
        /// Profiler markers that time the guest checks, the cleaning pass and the despawn.
        /// </summary>
        private static readonly ProfilerMarker TargetChecks = new ProfilerMarker(
            "DwarfInn.PotionGameplayTargetChecks");
        private static readonly ProfilerMarker CleanerProcessing = new ProfilerMarker(
            "DwarfInn.PotionCleanerProcessing");
        private static readonly ProfilerMarker NetworkDespawn = new ProfilerMarker(
            "DwarfInn.PotionNetworkDespawn");

        public PotionEffect Effect => effect;
        public float Radius => radius;
        public float DeepSleepSeconds => deepSleepSeconds;
        public float ExplodeSeconds => explodeSeconds;

        private void Awake()
        {
            if (!item)
            {
                item = GetComponent<PhysicalItem>();
            }
        }

        /// <summary>Called by PhysicalItem when a thrown bottle hits something.</summary>
        internal void ServerThrownImpact(Collision collision, Vector3 incomingVelocity)
        {
            // Clients and empty collisions stop here, so only the server breaks bottles and
            // applies effects.
            if (!isServer || !item || collision == null || collision.contactCount == 0)
            {
                return;
            }

            // The larger of the two speeds is used. For example, incoming 1.5, relative 2.4 and
            // minimum 2 breaks the bottle.
            if (!BreaksAtSpeed(
                Mathf.Max(incomingVelocity.magnitude, collision.relativeVelocity.magnitude),
                minimumBreakSpeed))
            {
                return;
            }

            // Only the first contact point and normal place the splash.
            var contact = collision.GetContact(0);
            var point = contact.point;
            // The splash runs before the broadcast so the RPC can carry whether a section was
            // finished.
            bool completedSection = ServerSplash(point, contact.normal);

            // The radius is sent so every peer shows the splash at the server's size.
            BreakObserversRpc(point, contact.normal, radius, completedSection);
            using (NetworkDespawn.Auto())
            {
                item.ServerPrepareForDespawn();
                item.Despawn();
            }
        }

        /// <summary>
        /// Applies the splash to the guests it reaches, or cleans what it
        /// reaches if it is a cleaning potion. Returns whether the splash
        /// finished cleaning a section of the room.
        /// </summary>
        private bool ServerSplash(Vector3 point, Vector3 normal)
        {
            using (TargetChecks.Auto())
            {
            // The cleaning potion never touches guests.
            if (effect == PotionEffect.Clean)
            {
                return ServerScour(point, normal);
            }

            var guests = GuestActor.Live;
            for (int i = 0; i < guests.Count; i++)
            {
                var guest = guests[i];
                if (guest && !guest.IsDead
                    && PotionCoverage.TryAffectedPoint(guest, point, radius, out var center)
                    && StainSurface.HasCoverage(point + normal.normalized * 0.025f, center, transform))
                {
                    if (effect == PotionEffect.DeepSleep)
                    {
                        guest.ServerBeginDeepSleep(deepSleepSeconds);
                    }
                    else if (effect == PotionEffect.Explode)
                    {
                        guest.ServerBeginExplode(explodeSeconds, roomBloodFloor, roomBloodWall, NetworkHealth.CombatKnockback(blastImpulse));
                    }
                    else
                    {
                        // Generous, and any effect value other than the ones above, makes the
                        // guest generous.
                        guest.ServerMakeGenerous();
                    }
                }
            }
            // Guest potions never report a finished section.
            return false;
            }
        }

        /// <summary>
        /// Scour: cleans the dirty things the splash reaches. Returns whether
        /// the room sections it touched reached a perfect clean because of it.
        /// </summary>
        private bool ServerScour(Vector3 point, Vector3 normal)
        {
            using (CleanerProcessing.Auto())
            {
                // Pooled lists are released in the finally block, including on the early return
                // below.
                var dirty = CollectionPool<List<Cleanable>, Cleanable>.Get();
                var sections = CollectionPool<List<Bounds>, Bounds>.Get();
                var before = CollectionPool<List<float>, float>.Get();
                try
                {
            // Works on a copy of Cleanable.Active, so any change to that collection made while
            // cleaning does not disturb this loop.
            dirty.AddRange(Cleanable.Active);
            for (int i = 0; i < dirty.Count; i++)
            {
                var target = dirty[i];
                if (target && target.IsDirty
                    && InSplash(target.transform.position, point, radius)
                    && StainSurface.HasCoverage(point + normal.normalized * 0.025f, target.transform.position - target.transform.forward * 0.01f, transform))
                {
                    if (RoomCleanlinessZone.TryFindSection(target.transform.position, out var section))
                    {
                        // Sections are matched by equal center and size, so each is recorded once,
                        // with its mess measured before anything in it is cleaned here. before[i]
                        // always belongs to sections[i].
                        bool seen = false;
                        for (int s = 0; s < sections.Count; s++)
                        {
                            if (sections[s].center == section.center
                                && sections[s].size == section.size)
                            { seen = true; break; }
                        }
                        if (!seen)
                        {
                            sections.Add(section);
                            before.Add(RoomCleanlinessZone.MessIn(section));
                        }
                    }
                    // Targets outside any section are still cleaned; they just add nothing to the
                    // chime check.
                    target.ServerClean(1f);
                }
            }

            for (int i = 0; i < sections.Count; i++)
            {
                // One section crossing to perfect clean is enough to report true.
                if (RoomCleanlinessZone.ReachedPerfectClean(
                    before[i], RoomCleanlinessZone.MessIn(sections[i])))
                {
                    return true;
                }
            }
            return false;
                }
                finally
                {
                    CollectionPool<List<Cleanable>, Cleanable>.Release(dirty);
                    CollectionPool<List<Bounds>, Bounds>.Release(sections);
                    CollectionPool<List<float>, float>.Release(before);
                }
            }
        }

        public static bool InSplash(Vector3 guest, Vector3 point, float radius)
        {
            // The edge counts: a point exactly 5 away with radius 5 is in the splash. Comparing
            // squares avoids a square root.
            return (guest - point).sqrMagnitude <= radius * radius;
        }

        public static bool BreaksAtSpeed(float incomingSpeed, float minimumSpeed)
        {
            // NaN or infinite speeds never break the bottle, and a negative minimum is treated as
            // zero. For example, speed 2 against minimum 2 breaks it.
            return float.IsFinite(incomingSpeed)
                && incomingSpeed >= Mathf.Max(0f, minimumSpeed);
        }

        /// <summary>The shatter, on every peer, the server's own included.</summary>
        [ObserversRpc(runLocally: true)]
        private void BreakObserversRpc(Vector3 point, Vector3 normal, float splashRadius, bool completedSection)
        {
            PotionSplashPresentation.Play(effect, point, normal, splashRadius);
            InnSounds.PlayAt("Potions/GlassBreak", point, 0.85f, 0.06f);
            if (completedSection)
            {
                // A section the splash finished gets the clean chime.
                InnSounds.PlayAt("Cleaning/CleanChime", point, 0.7f, 0f);
            }
        }
    }
}
