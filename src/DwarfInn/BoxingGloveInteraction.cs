/*
 * Makes a held glove into a charged punch with a limited number of hits. Starting the interaction
 * records a local start time and a replicated windup tick. ServerReleasePunch then asks
 * InnUnarmedCombat to strike and, on success, stores the strike tick and charge fraction.
 * LateUpdate poses the glove's visual every frame through HeldVisualPose. The holder's own peer
 * uses local timing, while other peers rebuild ages from the replicated ticks. Hits live in a
 * server-written byte SyncVar, and ServerConsumeSuccessfulHit lowers it and despawns the glove at
 * zero, with Changed raised on each change.
 */
using Interaction;
using Physical;
using PurrNet;
using PurrNet.Modules;
using UnityEngine;
using UnityEngine.Scripting;
using System;

namespace DwarfInn
{
    /// <summary>
    /// A worn training glove: hold to wind up a short forward punch, then release to lunge.
    /// The glove begins with four hits and is destroyed when spent.
    /// </summary>
    [DefaultExecutionOrder(10020)]
    [RequireComponent(typeof(PhysicalItem))][Preserve]
    public sealed class BoxingGloveInteraction : HeldItemInteraction
    {
        public const int MaximumCharges = 4;
        public const float ChargeSeconds = 1f;
        public const float HeldForwardOffset = .16f;

        /// <summary>
        /// These server-written values let remote peers replay the windup and strike. A tick of -1
        /// means no tick was recorded.
        /// </summary>
        [SerializeField] private SyncVar<bool> windingUp = new(false, ownerAuth: false);
        [SerializeField] private SyncVar<double> windupTick = new(-1d, ownerAuth: false);
        [SerializeField] private SyncVar<double> strikeTick = new(-1d, ownerAuth: false);
        [SerializeField] private SyncVar<float> strikeCharge = new(0f, ownerAuth: false);
        /// <summary>
        /// Starts far in the past so the strike window of under .28 s has already ended before the
        /// first punch.
        /// </summary>
        private float localStrikeAt = -100f;
        [SerializeField] private SyncVar<byte> charges = new(MaximumCharges, ownerAuth: false);
        private InteractionController chargingPlayer;
        private float chargeStartedAt;
        private float localStrikeCharge;
        public int Charges => charges.value;
        public event Action Changed;
        private void OnChargesChanged(byte _) => Changed?.Invoke();

        /// <summary>
        /// For example, 1 remaining with a landed hit gives 0. A miss leaves the count unchanged,
        /// and the result never goes below zero.
        /// </summary>
        public static int ChargesAfterHit(int remaining, bool landedOnLivingNpc)
            => landedOnLivingNpc ? Mathf.Max(0, remaining - 1) : remaining;

        public override string Prompt => "Wind up glove";
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override InteractionMode Mode => InteractionMode.Continuous;
        public override bool ShowsProgress => true;
        public override float Duration => ChargeSeconds;
        public override int RequiredHands => 1;

        protected override void OnSpawned()
        {
            base.OnSpawned();
            charges.onChanged += OnChargesChanged;
            // On the server, a glove that spawns with zero hits is put back to four.
            if (isServer && charges.value == 0) charges.value = MaximumCharges;
        }

        protected override void OnDespawned()
        {
            charges.onChanged -= OnChargesChanged;
            base.OnDespawned();
        }

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            if (charges.value > 0) return true;
            reason = "Glove is spent.";
            return false;
        }

        protected override void OnInteractionStarted(InteractionController player)
        {
            chargingPlayer = player;
            chargeStartedAt = Time.time;
            // Falls back to -1 when there is no tick module, which AgeFromTick treats as having no
            // age.
            windupTick.value = networkManager?.tickModule?.syncedPreciseTick ?? -1d;
            windingUp.value = true;
        }

        protected override bool AdvanceInteraction(InteractionController player, float deltaTime, ref float progress)
        {
            // Progress is the charge fraction, so 0.5 s held gives 0.5. The method never returns
            // true, and holding past one second just stays at 1.
            progress = Charge01(Time.time - chargeStartedAt);
            return false;
        }

        protected override void OnInteractionCancelled(InteractionController player)
        {
            chargingPlayer = null;
            windingUp.value = false;
        }

        public static float Charge01(float seconds)
            => Mathf.Clamp01(seconds / ChargeSeconds);

        internal bool ServerReleasePunch(InteractionController player, Vector3 origin, Vector3 direction)
        {
            // The release must come from the same player who started the windup, while the glove
            // is still winding and has hits left.
            if (!isServer || chargingPlayer != player || !windingUp.value || !player
                || !CanContinueInteraction(player, out _) || charges.value == 0) return false;
            InnUnarmedCombat brawler = player.GetComponent<InnUnarmedCombat>();
            // The strike is recorded only if the combat component accepted it. Otherwise the
            // windup stays active.
            if (!brawler || !brawler.ServerGloveStrike(player, this, origin, direction)) return false;
            // Measured from the server's own start time, not from any time supplied by the client.
            strikeCharge.value = Charge01(Time.time - chargeStartedAt);
            strikeTick.value = networkManager?.tickModule?.syncedPreciseTick ?? -1d;
            windingUp.value = false;
            return true;
        }

        /// The local mirror of the authoritative strike tick, so the owner's release motion does not wait
        /// for its own SyncVar update.
        public void PredictRelease(float heldSeconds)
        {
            localStrikeCharge = Charge01(heldSeconds);
            localStrikeAt = Time.time;
        }

        private float AgeFromTick(double tick)
        {
            TickManager tickManager = networkManager?.tickModule;
            // Age is elapsed ticks times tickDelta. For example, 10 ticks at .02 s gives 0.2 s. A
            // missing tick or tick manager gives -1.
            return tick < 0d || tickManager == null ? -1f
                : Mathf.Max(0f, (float)((tickManager.syncedPreciseTick - tick) * tickManager.tickDelta));
        }

        private void LateUpdate()
        {
            if (!item || !item.Visual || item.State != PhysicalItemState.Carried) return;
            InteractionController holder = item.PrimaryHolder;
            if (!holder || holder.HeldItem != item) return;
            bool local = holder.IsLocallyControlled;
            // The local holder reads charge from its own active interaction age. Remote peers read
            // it from the replicated windup tick. Otherwise the charge is 0.
            float charge = local && holder.ActiveInteraction == this
                ? Charge01(holder.ActiveInteractionAge)
                : !local && windingUp.value ? Charge01(AgeFromTick(windupTick.value)) : 0f;
            // The holder's peer times the strike from PredictRelease, and other peers use the
            // replicated strike tick.
            float strike = local ? Time.time - localStrikeAt : AgeFromTick(strikeTick.value);
            float strikeStyle = local ? localStrikeCharge : strikeCharge.value;
            Pose pose = HeldVisualPose(holder.HandHoldPosition, holder.CarryRotation, item.HandGrip,
                item.Visual.lossyScale, strike, charge, strikeStyle);
            item.Visual.SetPositionAndRotation(pose.position, pose.rotation);
        }

        public static Pose HeldVisualPose(Vector3 restGrip, Quaternion frame, Vector3 grip,
            Vector3 scale, float age, float charge = 0f, float strikePower = 0f)
        {
            // Extension plays only during the first .28 s after release. A negative age means
            // there is no strike.
            float strike = age >= 0f && age < .28f ? InnCombatPose.Extension(age, false) : 0f;
            // Holds the wound-up look for .105 s after release, easing from strikePower down to 0.
            float releaseSnap = age >= 0f && age < .105f
                ? strikePower * (1f - Mathf.SmoothStep(0f, 1f, age / .105f)) : 0f;
            float visibleCharge = Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01(Mathf.Max(charge, releaseSnap)));
            Quaternion presentation = frame * Quaternion.Euler(
                85f - 12f * visibleCharge, -12f - 8f * visibleCharge, 0f);
            Vector3 fistRelative = new Vector3(.03f * visibleCharge, .02f * visibleCharge,
                HeldForwardOffset - .11f * visibleCharge + Mathf.Lerp(.30f, .48f, strikePower) * strike);
            // Subtracts the rotated, scaled grip offset so the grip point, not the pivot, sits at
            // the hand.
            Vector3 strikePosition = restGrip + frame * fistRelative
                - presentation * Vector3.Scale(grip, scale);
            return new Pose(strikePosition, presentation);
        }

        /// Spends one hit; the glove despawns once none remain.
        internal void ServerConsumeSuccessfulHit()
        {
            if (!isServer || charges.value == 0) return;
            // A byte cast of a value already floored at zero by ChargesAfterHit.
            charges.value = (byte)ChargesAfterHit(charges.value, true);
            // Despawns only on reaching zero, and only while the item is still spawned.
            if (charges.value != 0 || !item || !item.isSpawned) return;
            item.ServerPrepareForDespawn();
            if (item.isSpawned) item.Despawn();
        }
    }
}
