/*
 * Defines a timer-based objective requirement, a hold-to-work interaction that several players can
 * advance together, and a station that one player occupies. Workable keeps progress and completion
 * in networked values that only the server changes. Completion fires a server event, ends the
 * interaction for every current user, and starts a scale pulse wherever the completed flag turns
 * on. Workstation seats a player when the interaction completes. On the server it clears the
 * occupant when that player exits, is no longer among the live players, or the station despawns.
 */
using System;
using System.Collections.Generic;
using PurrNet;
using UnityEngine;
using UnityEngine.Events;
using Interaction;
using Physical;
using Player;

namespace Gameplay
{
    /// <summary>
    /// Passes once the phase timer reaches a threshold: ElapsedAtLeast counts elapsed seconds into the
    /// phase, the other mode waits until the remaining seconds drop to the threshold.
    /// </summary>
    public sealed class TimerRequirement : ObjectiveRequirement
    {
        [SerializeField] private TimerRequirementMode mode;
        [SerializeField, Min(0f)] private float seconds;
        private RunController lastRun;
        /// <summary>
        /// Progress reads the run cached by the last Evaluate, so it stays 0 until Evaluate has run
        /// once. Example: a 120 s phase with 90 s left and seconds = 60 gives elapsed 30 and
        /// progress 0.5 in ElapsedAtLeast; the other mode jumps straight from 0 to 1.
        /// </summary>
        public override float Progress { get { if (!lastRun || lastRun.CurrentPhase == null || seconds <= 0f) return 0f; float elapsed = Mathf.Max(0f, lastRun.CurrentPhaseDurationSeconds - lastRun.RemainingSeconds); return mode == TimerRequirementMode.ElapsedAtLeast ? Mathf.Clamp01(elapsed / seconds) : (lastRun.RemainingSeconds <= seconds ? 1f : 0f); } }
        /// <summary>
        /// The run is cached before any check, so a null run also makes Progress read 0.
        /// </summary>
        public override RequirementResult Evaluate(RunController run) { lastRun = run; if (!run || run.CurrentPhase == null) return RequirementResult.Pending; float elapsed = Mathf.Max(0f, run.CurrentPhaseDurationSeconds - run.RemainingSeconds); bool met = mode == TimerRequirementMode.ElapsedAtLeast ? elapsed >= seconds : run.RemainingSeconds <= seconds; return met ? RequirementResult.Met : RequirementResult.Pending; }
    }

    public sealed class Workable : NetworkInteraction
    {
        [SerializeField, Min(0.1f)] private float baseDuration = 3f;
        [SerializeField, Min(1)] private int maxContributors = 4;
        [SerializeField] private List<ItemTag> requiredToolTags = new();
        [SerializeField] private SyncVar<float> workProgress = new(0f);
        [SerializeField] private SyncVar<bool> completed = new(false);
        [SerializeField] private RunController run;
        [SerializeField] private Transform visual;
        [SerializeField] private UnityEvent completedOnServer;
        private Vector3 visualRestScale = Vector3.one;
        private float pulse;
        public override string Prompt => completed.value ? "Complete" : "Work";
        public override bool IsActionable => !completed.value;
        public override InteractionMode Mode => InteractionMode.Hold;
        /// <summary>
        /// The run's multiplier applies only while the run is Running and is floored at 0.01, with
        /// the result floored at 0.1 s; base 3 s with multiplier 0.5 gives 1.5 s.
        /// </summary>
        public override float Duration => Mathf.Max(.1f, baseDuration * Mathf.Max(.01f, run && run.State == RunState.Running ? run.WorkDurationMultiplier : 1f));
        protected override int MaxUsers => maxContributors;
        private void Awake() { visualRestScale = visual ? visual.localScale : Vector3.one; }
        public float Progress => workProgress.value;
        public bool IsComplete => completed.value;
        /// <summary>
        /// Falls back to the first RunController in the scene, so Duration stays at the base value
        /// when none exists.
        /// </summary>
        protected override void OnSpawned() { if (!run) run = FindFirstObjectByType<RunController>(); completed.onChanged += OnCompletedChanged; }
        protected override void OnDespawned() { completed.onChanged -= OnCompletedChanged; base.OnDespawned(); }
        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            if (completed.value) { reason = "Already complete."; return false; }
            // When tags are listed, the player must hold an item whose definition passes HasAnyTag
            // for them; an empty list places no demand on the held item.
            if (requiredToolTags.Count > 0 && (!player.HeldItem || !player.HeldItem.Definition || !player.HeldItem.Definition.HasAnyTag(requiredToolTags))) { reason = "Required tool is missing."; return false; }
            return true;
        }
        protected override bool AdvanceInteraction(InteractionController player, float deltaTime, ref float progress)
        {
            // Clients report done at once, and only the server advances progress; every call adds
            // to the one shared value, whichever player it is for.
            if (!isServer || completed.value) return true;
            float duration = EffectiveDuration;
            workProgress.value = AdvanceProgress(workProgress.value, deltaTime, duration);
            progress = workProgress.value;
            // Returning false keeps the hold going until the shared progress reaches 1.
            if (workProgress.value < 1f) return false;
            completed.value = true;
            completedOnServer?.Invoke();
            // Completion ends the interaction for every user, not only the one whose call finished
            // it.
            CompleteAllUsers();
            return true;
        }
        /// <summary>
        /// Server only; clearing both values lets the work be done again from zero.
        /// </summary>
        public void ResetWork() { if (!isServer) return; workProgress.value = 0f; completed.value = false; }
        /// <summary>
        /// Current 0.5, deltaTime 0.25 and duration 1.5 give about 0.667; a negative deltaTime adds
        /// nothing, and the result never exceeds 1.
        /// </summary>
        public static float AdvanceProgress(float current, float deltaTime, float duration) => Mathf.Clamp01(current + Mathf.Max(0f, deltaTime) / Mathf.Max(.01f, duration));
        private void OnCompletedChanged(bool value) { if (value) pulse = 1f; }
        /// <summary>
        /// pulse falls from 1 to 0 in a quarter second, and sin(pulse·π) peaks midway at 8% extra
        /// scale; the blend factor 1 − e^(−18·dt) eases the visual toward that target at a rate
        /// that does not depend on frame rate.
        /// </summary>
        private void Update() { if (!visual) return; pulse = Mathf.MoveTowards(pulse, 0f, Time.deltaTime * 4f); float scale = Mathf.Sin(pulse * Mathf.PI) * .08f; visual.localScale = Vector3.Lerp(visual.localScale, visualRestScale * (1f + scale), 1f - Mathf.Exp(-18f * Time.deltaTime)); }
    }

    public sealed class Workstation : OccupiedStation
    {
        [SerializeField] private UnityEvent enteredOnServer;
        [SerializeField] private UnityEvent exitedOnServer;
        public override string Prompt => occupant.value.HasValue ? "In use" : "Operate";
        public override bool IsActionable => !occupant.value.HasValue;
        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            // The current occupant can still interact; anyone else is refused.
            if (occupant.value.HasValue && occupant.value != player.OwnerId) { reason = "In use."; return false; }
            return true;
        }
        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Nothing happens when the station is already occupied, even for the occupant, or when
            // the player has no owner id.
            if (!isServer || occupant.value.HasValue || !player.OwnerId.HasValue) return;
            occupant.value = player.OwnerId;
            player.ServerSetStation(this);
            player.ServerPlaceAt(SeatAnchor, true);
            enteredOnServer?.Invoke();
        }
        internal override void ServerExit(InteractionController player)
        {
            // Only the current occupant can exit; calls for anyone else do nothing.
            if (!isServer || !player || occupant.value != player.OwnerId) return;
            occupant.value = null;
            player.ServerSetStation(null);
            exitedOnServer?.Invoke();
        }
        private void Update()
        {
            // Frees the seat once the occupant is gone from the live players, without clearing
            // that player's station or firing the exit event.
            if (isServer && occupant.value.HasValue && !FindOccupant()) occupant.value = null;
        }
        /// <summary>
        /// Matches live players by owner and returns null when none owns the seat.
        /// </summary>
        private InteractionController FindOccupant() { foreach (var candidate in NetworkPlayer.LivePlayers) if (candidate.owner == occupant.value) return candidate.GetComponent<InteractionController>(); return null; }
        /// <summary>
        /// Despawning runs the normal exit for a live occupant first, so that player's station is
        /// cleared and the exit event fires.
        /// </summary>
        protected override void OnDespawned() { if (isServer) { var existing = FindOccupant(); if (existing is not null) ServerExit(existing); } base.OnDespawned(); }
    }
}
