using System.Collections.Generic;
using Interaction;
using Player;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    ///     Keeps the two bodies apart while one is mid-animation on top of the other: the ragdoll
    ///     and a mounted attacker otherwise try to occupy the same place, and either edge sucks
    ///     the other off or straight through the floor.
    /// </summary>
    [DefaultExecutionOrder(10210)]
    public sealed class MountedCollisionGuard : MonoBehaviour
    {
        /// <summary>
        /// Set by Release; suppression is kept until the attacker dismounts and the bodies
        /// separate.
        /// </summary>
        private bool released;

        private PlayerMotor motor;
        private readonly List<Pair> pairs = new List<Pair>();

        /// <summary>Starts guarding <paramref name="attacker"/>'s own body against <paramref name="victim"/>'s.</summary>
        public static void Begin(InteractionController attacker, Transform victim)
        {
            if (!attacker || !victim)
            {
                return;
            }

            var guard = attacker.GetComponent<MountedCollisionGuard>();
            if (!guard)
            {
                guard = attacker.gameObject.AddComponent<MountedCollisionGuard>();
            }

            // Restoring first hands back any pairs from an earlier mount, so a new Begin starts
            // from the real ignore state.
            guard.Restore();
            guard.motor = attacker.GetComponent<PlayerMotor>();
            guard.released = false;

            var victimColliders = victim.GetComponentsInChildren<Collider>(true);
            guard.AddPairs(attacker.GetComponentsInChildren<Collider>(true), victimColliders);

            if (attacker.HeldItem)
            {
                guard.AddPairs(attacker.HeldItem.GetComponentsInChildren<Collider>(true), victimColliders);
            }

            // Suppression starts at once instead of waiting for the next LateUpdate, so no physics
            // step runs with the bodies colliding.
            guard.Suppress();
        }

        private void AddPairs(Collider[] attackers, Collider[] victims)
        {
            foreach (var attacker in attackers)
            foreach (var body in victims)
            {
                // Triggers are skipped since they do not push bodies apart.
                if (!attacker || !body || attacker.isTrigger || body.isTrigger)
                {
                    continue;
                }

                // Without this check, a duplicate would record wasIgnored as true after
                // suppression and keep the pair ignored forever.
                if (pairs.Exists(pair => pair.attacker == attacker && pair.victim == body))
                {
                    continue;
                }

                pairs.Add(new Pair
                {
                    attacker = attacker,
                    victim = body,
                    wasIgnored = Physics.GetIgnoreCollision(attacker, body)
                });
            }
        }

        /// <summary>
        ///     The animation has finished. Marks the guard released; the collisions come back
        ///     once the attacker is off the body and the two no longer overlap.
        /// </summary>
        public static void Release(InteractionController attacker)
        {
            if (!attacker)
            {
                return;
            }

            var guard = attacker.GetComponent<MountedCollisionGuard>();
            if (guard)
            {
                guard.released = true;
            }
        }

        private void LateUpdate()
        {
            // Released, no longer mounted and clear of the body: hand the collisions back.
            if (released && (!motor || !motor.HasMountedPose) && IsSeparated())
            {
                Restore();
                Destroy(this);
                return;
            }

            // Suppression is reapplied every frame, because colliders can be re-enabled or
            // reconfigured by other code while mounted.
            Suppress();
        }

        /// <summary>
        ///     Whether none of the guarded pairs still overlap.
        /// </summary>
        private bool IsSeparated()
        {
            foreach (var pair in pairs)
            {
                // Disabled or destroyed colliders count as separated, so they cannot hold the
                // guard open forever.
                if (pair.attacker && pair.victim && pair.attacker.enabled && pair.victim.enabled
                    && Physics.ComputePenetration(pair.attacker,
                        pair.attacker.transform.position, pair.attacker.transform.rotation,
                        pair.victim,
                        pair.victim.transform.position, pair.victim.transform.rotation,
                        out _, out _))
                {
                    return false;
                }
            }

            return true;
        }

        private void Suppress()
        {
            foreach (var pair in pairs)
            {
                if (pair.attacker && pair.victim)
                {
                    Physics.IgnoreCollision(pair.attacker, pair.victim, true);
                }
            }
        }

        private void Restore()
        {
            foreach (var pair in pairs)
            {
                if (pair.attacker && pair.victim)
                {
                    Physics.IgnoreCollision(pair.attacker, pair.victim, pair.wasIgnored);
                }
            }

            pairs.Clear();
        }

        private void OnDestroy()
        {
            // Covers a destroyed attacker, so ignored pairs are handed back even without a
            // release.
            Restore();
        }

        private struct Pair
        {
            public Collider attacker;
            public Collider victim;
            public bool wasIgnored;
        }
    }
}
