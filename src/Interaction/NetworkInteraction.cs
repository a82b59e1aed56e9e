using System;
using System.Collections.Generic;
using PurrNet;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// Server-authoritative entry point for world actions. Press starts, Hold watches a
    /// shared clock, and Continuous runs its own step every tick; all of them use the
    /// same player, distance, and visibility checks.
    /// </summary>
    public abstract class NetworkInteraction : NetworkBehaviour
    {
        [SerializeField] private string prompt = "Interact";
        [SerializeField] private InteractionChannel channel;
        [SerializeField] private InteractionMode mode;
        [SerializeField] private int priority;
        /// <summary>
        /// Lower bound keeps EffectiveDuration from dividing by zero in progress.
        /// </summary>
        [SerializeField, Min(0.01f)] private float duration = 1f;
        [SerializeField, Min(1)] private int maxUsers = 1;
        [SerializeField, Min(0.25f)] private float maxDistance = 3f;
        [SerializeField, Range(0, 2)] private int requiredHands;
        [SerializeField] private bool requireLineOfSight = true;
        [SerializeField] private Transform interactionPoint;

        private readonly HashSet<InteractionController> users = new();
        private readonly Dictionary<InteractionController, float> elapsed = new();
        private readonly RaycastHit[] visibilityHits = new RaycastHit[16];

        /// <summary>
        /// Hold actions run shorter than authored: a 2 second duration completes after 1.2 seconds.
        /// </summary>
        public const float HoldDurationMultiplier = 0.6f;

        /// <summary>
        /// Room-wide prompt gate. It is evaluated where the remote request is accepted, so
        /// differing clients cannot make different local decisions about the same item.
        /// </summary>
        public static Func<NetworkInteraction, string> Lock;
        public virtual string Prompt => prompt;

        /// <summary>Optional name displayed above the prompt while this action is targeted.</summary>
        public virtual string TargetDisplayName => string.Empty;
        public virtual InteractionChannel Channel => channel;
        public virtual InteractionMode Mode => mode;
        public int Priority => priority;
        public virtual float Duration => duration;
        /// <summary>
        /// Example: 0.01 authored seconds scales to 0.006, which the floor raises to 0.01.
        /// </summary>
        public static float ScaleHoldDuration(float authoredSeconds) =>
            Mathf.Max(0.01f, authoredSeconds * HoldDurationMultiplier);

        public float EffectiveDuration => Mode == InteractionMode.Hold
            ? ScaleHoldDuration(Duration)
            : Mathf.Max(0.01f, Duration);
        public int ActiveUsers => users.Count;

        /// <summary>How many of a player's two hands this action occupies while it runs.</summary>
        public virtual int RequiredHands => requiredHands;

        protected virtual int MaxUsers => maxUsers;

        public virtual Vector3 InteractionPosition => interactionPoint
            ? interactionPoint.position
            : transform.position;

        protected bool LockedByRule(out string reason)
        {
            // A null or empty reason means unlocked; the out value is then always the empty
            // string, never null.
            reason = Lock?.Invoke(this);
            if (!string.IsNullOrEmpty(reason)) return true;
            reason = string.Empty;
            return false;
        }

        public virtual bool CanInteract(InteractionController player, out string reason) =>
            CanInteractAt(player, InteractionPosition, out reason);

        public virtual bool CanInteractAt(
            InteractionController player,
            Vector3 position,
            out string reason)
        {
            // Checks run cheapest first; the raycast is last so rejected requests skip physics.
            if (!player || !player.CanStartInteraction)
            {
                reason = "Player cannot interact right now.";
                return false;
            }

            if (LockedByRule(out reason)) return false;

            // A player already using the action passes the user limit, so continue checks do not
            // reject current users.
            if (!users.Contains(player) && users.Count >= MaxUsers)
            {
                reason = "In use.";
                return false;
            }

            if (player.AvailableHands < RequiredHands)
            {
                reason = RequiredHands == 1 ? "A hand is required." : "Two hands are required.";
                return false;
            }

            var offset = position - player.ActionOrigin;
            // Squared compare avoids a square root; distance is from the player's action origin to
            // the given point.
            if (offset.sqrMagnitude > maxDistance * maxDistance)
            {
                reason = "Too far away.";
                return false;
            }

            if (requireLineOfSight && IsBlocked(player, offset))
            {
                reason = "Blocked.";
                return false;
            }

            return CanInteractWith(player, out reason);
        }

        protected virtual bool CanInteractWith(
            InteractionController player,
            out string reason)
        {
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Out-of-range actions end when the owner releases input. Actions that
        /// still make sense after the player walks away — e.g. a cab the boy has
        /// already entered — override this to false and end themselves instead,
        /// so the player can't grief them by walking off mid-entry.
        /// </summary>
        public virtual bool CancelsOnRelease => true;

        /// <summary>
        /// Whether the world reticle's radial fill is the right progress display.
        /// Item-driven actions say no their item carries its own bar, often with the
        /// clock paused for dials and gestures that must never time out.
        /// </summary>
        public virtual bool ShowsProgress => Mode == InteractionMode.Hold;

        /// <summary>
        /// Whether this action starts (its prompt is even computed) right now.
        /// Overridable because full-hand rules differ: soft interactions
        /// (a look, swinging furniture) still work holding something, while
        /// hard ones (a verb on the thing held, pulling a load) can't.
        /// </summary>
        public virtual bool IsActionable => true;

        /// <summary>
        /// Navigational focus that is normally shown but never sent as an interaction.
        /// Radar owns its display so an enlarged target cannot cover its ship.
        /// </summary>
        public virtual bool FocusOnly => false;

        /// <summary>
        /// Converts a client's aimed ray hit into a stable target/part identity and a local
        /// hit point. The default contract accepts the root as target zero. Overrides should
        /// confirm the child still belongs to this behaviour when the request reaches the server.
        /// </summary>
        public virtual bool TryCreateInteractionHit(RaycastHit hit, out ushort subTargetId,
            out Vector3 localHitPoint)
        {
            subTargetId = 0;
            localHitPoint = Vector3.zero;
            return true;
        }

        /// <summary>
        /// Recovers the referenced part and a fresh world point from the server's current
        /// world after packet delay. A valid subtarget that has been despawned, detached,
        /// repaired, or otherwise invalidated must return false.
        /// </summary>
        public virtual bool TryResolveInteractionHit(ushort subTargetId, Vector3 localHitPoint,
            Vector3 requestedWorldPoint, out Vector3 worldPoint, out Rigidbody hitBody)
        {
            worldPoint = requestedWorldPoint;
            hitBody = null;
            return subTargetId == 0;
        }

        public virtual bool CanContinueInteraction(InteractionController player, out string reason) =>
            CanInteract(player, out reason);

        private bool IsBlocked(InteractionController player, Vector3 delta)
        {
            // Returns up to 16 hits in arbitrary order, so the nearest is found by distance below.
            var hitCount = Physics.RaycastNonAlloc(
                player.ActionOrigin,
                delta.normalized,
                visibilityHits,
                delta.magnitude,
                ~0,
                QueryTriggerInteraction.Ignore);
            var blockedDistance = float.PositiveInfinity;
            Transform blocker = null;
            for (var i = 0; i < hitCount; i++)
            {
                var hit = visibilityHits[i];
                var hitTransform = hit.transform;
                // The player's own colliders and the held item never block the view.
                if (!hitTransform || hitTransform == player.transform ||
                    hitTransform.IsChildOf(player.transform)) continue;
                var held = player.HeldItem;
                if (held && (hitTransform == held.transform || hitTransform.IsChildOf(held.transform)))
                    continue;
                if (IgnoreInteractionOccluder(hitTransform)) continue;
                if (hit.distance >= blockedDistance) continue;
                blockedDistance = hit.distance;
                blocker = hitTransform;
            }

            // The nearest blocker counts only when it is not part of this object or a parent of
            // it.
            return blocker && !blocker.IsChildOf(transform) && !transform.IsChildOf(blocker);
        }

        protected virtual bool IgnoreInteractionOccluder(Transform occluder) => false;

        internal bool ServerBegin(
            InteractionController player,
            Vector3 hitPoint,
            Rigidbody hitBody,
            out bool completed)
        {
            completed = false;
            // Adding to the set fails for a player already in it, so a repeated begin is rejected.
            if (!isServer ||
                !CanInteractAt(player, hitPoint, out _) ||
                !users.Add(player))
                return false;

            elapsed[player] = 0f;
            OnInteractionStarted(player, hitPoint, hitBody);
            // Instant actions start and complete in one call; false with completed set tells the
            // caller nothing keeps running.
            if (Mode == InteractionMode.Instant)
            {
                OnInteractionCompleted(player);
                Remove(player);
                completed = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Continuous actions manage their own stopping conditions (a locker door finds its
        /// rest pose; the loader gates force on whether the boy still holds it).
        /// </summary>
        internal bool ServerTick(InteractionController player, float deltaTime,
            out float progress, out bool completed)
        {
            progress = 0f;
            completed = false;
            // A user who fails the continue checks is cancelled, not completed.
            if (!isServer ||
                !users.Contains(player) ||
                !CanContinueInteraction(player, out _))
            {
                ServerCancel(player);
                return false;
            }

            var done = AdvanceInteraction(player, deltaTime, ref progress);
            // A subclass may cancel during its own step; completed is then reported so the caller
            // stops ticking.
            if (!users.Contains(player))
            {
                // The action ended itself through ServerCancel (its owner was locked
                // out) — an actor that is still uncompleted would freeze in place.
                completed = true;
                return false;
            }
            if (!done) return true;

            OnInteractionCompleted(player);
            Remove(player);
            completed = true;
            return false;
        }

        internal void ServerCancel(InteractionController player)
        {
            // Cancel for a player not in the action does nothing, so repeated cancels are
            // harmless.
            if (!users.Contains(player))
                return;
            OnInteractionCancelled(player);
            Remove(player);
        }

        protected virtual bool AdvanceInteraction(
            InteractionController player,
            float deltaTime,
            ref float progress)
        {
            // Continuous actions never finish here; they end through cancel or CompleteAllUsers.
            if (Mode == InteractionMode.Continuous)
            {
                OnContinuousInteraction(player, deltaTime);
                return false;
            }

            // Progress is elapsed over the effective duration, clamped; completion happens once it
            // reaches one.
            var next = elapsed[player] + deltaTime;
            elapsed[player] = next;
            progress = Mathf.Clamp01(next / EffectiveDuration);
            return progress >= 1f;
        }

        /// <summary>
        /// Server time a player has spent in this interaction — what an override
        /// needs to pace an authored track that plays out in order.
        /// </summary>
        protected float ElapsedFor(InteractionController player) =>
            player && elapsed.TryGetValue(player, out var value) ? value : 0f;

        protected virtual void OnInteractionStarted(InteractionController player) { }

        protected virtual void OnInteractionStarted(
            InteractionController player,
            Vector3 hitPoint,
            Rigidbody hitBody) => OnInteractionStarted(player);

        protected virtual void OnContinuousInteraction(
            InteractionController player,
            float deltaTime)
        {
        }

        protected virtual void OnInteractionCompleted(InteractionController player) { }
        protected virtual void OnInteractionCancelled(InteractionController player) { }

        /// <summary>
        /// End the action for every player currently working it: authored props call
        /// this the instant the whole thing finishes (the cab door closed) instead of
        /// counting down a requested duration that only exists to be hand-tuned.
        /// </summary>
        protected void CompleteAllUsers()
        {
            if (!isServer)
                return;
            // Iterates a copy because Remove changes the set during the loop.
            foreach (var player in new List<InteractionController>(users))
            {
                OnInteractionCompleted(player);
                player.ServerInteractionCompleted(this);
                Remove(player);
            }
        }

        private void Remove(InteractionController player)
        {
            users.Remove(player);
            elapsed.Remove(player);
        }

        protected override void OnDespawned()
        {
            // Players are told the action ended before the tables are dropped, so none stay bound
            // to a despawned object.
            foreach (var player in new List<InteractionController>(users))
                player.ServerInteractionCompleted(this);
            users.Clear();
            elapsed.Clear();
        }
    }
}
