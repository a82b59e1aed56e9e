/*
 * A held tool that binds, silences or puts a restraint target into deep sleep; bind and silence
 * also work when the item is thrown onto a guest. The held path captures the focused target on the
 * server, keeping the user, the target and the hit point in the target's local space. It rechecks
 * validity and reach on each continue and again on completion, then applies the effect and clears
 * the capture. ApplyToVictim serves both paths: bind and silence despawn the item, while deep
 * sleep keeps it and costs condition unless consumeOnUse is set. The consumed flag refuses further
 * uses until the item spawns again.
 */
using PurrNet;
using Actors;
using Gameplay;
using Interaction;
using Physical;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    [Preserve]
    [RequireComponent(typeof(PhysicalItem))]
    public sealed class VictimToolInteraction : HeldItemInteraction
    {
        [SerializeField] private VictimToolEffect effect;
        [SerializeField, Min(0f)] private float deepSleepSeconds = 30f;
        [Tooltip("Seconds a rope or plunger effect remains active on its victim.")]
        [SerializeField, Min(0f)] private float effectDurationSeconds;
        [SerializeField, Min(0.5f)] private float range = 3f;
        [SerializeField] private bool consumeOnUse;

        private InteractionController user;
        private ActorRestraintTarget target;
        private Vector3 localPoint;
        private bool consumed;

        public override string Prompt => effect switch
        {
            VictimToolEffect.Bind => "Bind",
            VictimToolEffect.Silence => "Silence",
            _ => "Apply sleep potion"
        };

        public override InteractionChannel Channel => InteractionChannel.Main;
        public override InteractionMode Mode => InteractionMode.Hold;
        public override int RequiredHands => 1;
        public override bool RequiresFocusedTarget => true;
        public VictimToolEffect Effect => effect;
        public float DeepSleepSeconds => deepSleepSeconds;
        /// <summary>
        /// Deep sleep reports zero here because its length comes from deepSleepSeconds. A negative
        /// stored value is clamped to zero.
        /// </summary>
        public float EffectDurationSeconds => effect != VictimToolEffect.DeepSleep
            ? Mathf.Max(0f, effectDurationSeconds)
            : 0f;

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            return base.CanInteractWith(player, out reason);
        }

        public override bool IsValidFocusedTarget(InteractionController player, InteractionOption option)
        {
            // Focus is accepted only on restraint targets that this tool can currently affect.
            return option.Target is ActorRestraintTarget candidate && Valid(candidate);
        }

        internal override bool ServerCaptureFocusedTarget(
            InteractionController player,
            NetworkInteraction focused,
            ushort subTargetId,
            Vector3 worldPoint,
            Rigidbody hitBody)
        {
            // Any earlier capture is dropped first, so a rejected attempt leaves nothing captured.
            Clear();
            var candidate = focused as ActorRestraintTarget;
            if (!Valid(candidate)
                || subTargetId != 0
                || !Reachable(candidate, player, worldPoint)) return false;

            user = player;
            target = candidate;
            // Kept in the target's local space so that later reach checks follow the victim if it
            // moves.
            localPoint = candidate.transform.InverseTransformPoint(worldPoint);
            return true;
        }

        internal override void ServerReleaseFocusedTarget() => Clear();

        public override bool CanContinueInteraction(InteractionController player, out string reason)
        {
            if (!base.CanContinueInteraction(player, out reason)) return false;
            // The same player must still be holding, the target must still qualify, and the
            // captured point, moved along with the target, must still be reachable.
            if (user == player && Valid(target)
                && Reachable(target, player, target.transform.TransformPoint(localPoint)))
                return true;
            reason = "Victim is no longer in reach.";
            return false;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Completion repeats every check, including the base continue check, because state may
            // have changed since the last continue. Failing any of them clears the capture without
            // applying the effect.
            if (!isServer || player != user || !Valid(target)
                || !base.CanContinueInteraction(player, out _)
                || !Reachable(target, player, target.transform.TransformPoint(localPoint)))
            {
                Clear();
                return;
            }
            ApplyToVictim(target, player);
            Clear();
        }

        internal bool ServerTryApplyThrown(Transform hit)
        {
            // The thrown path runs only while the thrown item is still Free and never for deep sleep.
            // Further down it also requires a guest.
            if (!isServer || consumed || !item || item.State != PhysicalItemState.Free || effect == VictimToolEffect.DeepSleep
                || !hit) return false;
            // The hit collider may be a child, so the target is looked up the hierarchy.
            var victim = hit.GetComponentInParent<ActorRestraintTarget>();
            if (!victim || !victim.Guest || !Valid(victim)) return false;
            // No user is passed. Deep sleep is excluded and the item is known to exist, so a
            // successful throw despawns the item and never reaches the condition cost.
            return ApplyToVictim(victim, null);
        }

        private bool ApplyToVictim(ActorRestraintTarget victim, InteractionController player)
        {
            if (consumed || !Valid(victim)) return false;
            // Bind and silence report whether the restraint took. Deep sleep counts as applied,
            // then starts the sleep on the guest that Valid requires.
            bool restraintApplied = effect == VictimToolEffect.Bind
                ? victim.Restraint.ServerBindBoth(EffectDurationSeconds)
                : effect == VictimToolEffect.Silence ? victim.Restraint.ServerSilence(EffectDurationSeconds) : true;
            if (restraintApplied && effect == VictimToolEffect.DeepSleep)
                victim.Guest.ServerBeginDeepSleep(deepSleepSeconds);
            // Example: a Bind rope despawns on success whatever consumeOnUse says, while a sleep
            // potion with consumeOnUse off stays and loses 1 condition per use.
            if (restraintApplied && (consumeOnUse || effect != VictimToolEffect.DeepSleep) && item)
            {
                // Set before despawning so that any later call is refused.
                consumed = true;
                item.ServerPrepareForDespawn();
                if (item.isSpawned) item.Despawn();
                return restraintApplied;
            }
            if (restraintApplied)
                ConsumeCondition(player, 1f);
            return restraintApplied;
        }

        protected override void OnInteractionCancelled(InteractionController player)
        {
            if (player == user) Clear();
        }

        private bool Valid(ActorRestraintTarget candidate)
        {
            // Bind stays valid until both hands and feet are bound, silence only while the target
            // is not yet silenced, and deep sleep needs a guest. A dead restraint or dead guest,
            // or a used-up tool, always fails.
            return !consumed && candidate && candidate.Restraint && !candidate.Restraint.IsDead
                && (!candidate.Guest || !candidate.Guest.IsDead)
                && (effect != VictimToolEffect.DeepSleep || candidate.Guest)
                && (effect != VictimToolEffect.Bind || !candidate.Restraint.HandsBound || !candidate.Restraint.FeetBound)
                && (effect != VictimToolEffect.Silence || !candidate.Restraint.Silenced);
        }

        private bool Reachable(ActorRestraintTarget candidate, InteractionController player, Vector3 point)
        {
            // Distance is measured from the aim ray's origin in squared units, so a range of 3
            // allows up to 9. The target then has its own say through CanInteractAt.
            return candidate && player && (point - player.AimRay.origin).sqrMagnitude <= range * range
                && candidate.CanInteractAt(player, point, out _);
        }

        private void Clear()
        {
            user = null;
            target = null;
            localPoint = Vector3.zero;
        }

        protected override void OnSpawned()
        {
            // Resetting consumed on spawn makes the item usable again.
            consumed = false;
            base.OnSpawned();
        }

        protected override void OnDespawned()
        {
            Clear();
            base.OnDespawned();
        }
    }
}
