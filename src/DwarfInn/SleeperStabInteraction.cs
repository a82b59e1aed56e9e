/*
 * Runs a held, server-decided kill on a sleeping guest, by knife thrusts or one committed axe
 * chop. When it starts, the server copies the held item, the chest and head points, the body axis,
 * the side and the axe foot point into SyncVars. It sets the attacker last. Every client's Update
 * watches the synced attacker to apply poses, grips and collision guarding. Only the local
 * attacker's Update turns mouse or stick motion into ThrustServerRpc or AxeChopServerRpc calls.
 * The server checks each call, deals damage through ApplyMountedDamage, and sends observer RPCs
 * for sound and blood. An axe hit is scheduled and resolved later in the server's Update.
 * ServerFinish clears the shared state, wakes a wounded survivor and charges at most one use of
 * wear.
 */
using PurrNet;
using PurrNet.Packing;
using UnityEngine;
using UnityEngine.Scripting;
using InteractionController                = Interaction.InteractionController;
using InteractionChannel                   = Interaction.InteractionChannel;
using InteractionMode                      = Interaction.InteractionMode;
using NetworkInteraction                   = Interaction.NetworkInteraction;
using MeleeInteraction                     = Physical.MeleeInteraction;
using PhysicalItem                         = Physical.PhysicalItem;
using NetworkHealth                        = Physical.NetworkHealth;
using NetworkDismemberment                 = Physical.NetworkDismemberment;
using NetworkRagdoll                       = Physical.NetworkRagdoll;
using DamageHit                            = Physical.DamageHit;
using DismembermentRegion                  = Physical.DismembermentRegion;
using ActorHitbox                          = Actors.ActorHitbox;
using ActorPresentation                    = Actors.ActorPresentation;
using NetworkPlayer                        = Player.NetworkPlayer;
using PlayerMotor                          = Player.PlayerMotor;
using PlayerPresentation                   = Player.PlayerPresentation;

namespace DwarfInn {
    /// <summary>An unconscious guest can be killed here.</summary>
    /// <remarks>
    /// Held secondary on them. While held the attacker is pinned over the body. A knife
    /// strikes with each downward gesture; an axe commits a single chop at the neck.
    /// A guest who was wounded but is still alive when it ends wakes screaming.
    /// </remarks>
    [Preserve] public sealed class SleeperStabInteraction : NetworkInteraction {

        /// <summary>
        /// Filled from the parents in Awake when left empty in the inspector.
        /// </summary>
        [SerializeField]
        private GuestActor guest;

        [SerializeField]
        private NetworkHealth health;

        [SerializeField]
        private GuestWaking waking;

        [Tooltip("Noise each thrust makes. Other guests can hear it; the victim is past hearing anything.")]
        [SerializeField]
        private Perception.PerceptionStimulus noise;

        /// <summary>
        /// Server-side only: the controller whose attack is running, or null between attacks. Every
        /// server RPC checks the caller against its owner.
        /// </summary>
        private InteractionController stabber;
        /// <summary>
        /// Records whether any attack this mount drew blood; ServerFinish turns that into a single
        /// wear charge.
        /// </summary>
        private MountedWearBudget mountedWear;
        /// <summary>
        /// True only while health is taking a hit, so a ServerFinish reached from inside that call
        /// is put off until the damage returns.
        /// </summary>
        private bool applyingMountedDamage;
        private bool finishAfterMountedDamage;
        /// <summary>
        /// This client's copy of the last synced attacker it acted on; Update compares it with
        /// mountedAttacker to notice starts and ends.
        /// </summary>
        private InteractionController shownAttacker;
        private bool shownAxePose;
        private float startedAt;
        /// <summary>
        /// Server time of the last thrust that landed, used to hold the server-side gap between
        /// thrusts.
        /// </summary>
        private float lastThrustAt;
        private bool wounded;
        private bool axeCommitted;
        /// <summary>
        /// Strength and duration saved when a chop is committed, read back by ResolveAxeImpact at
        /// impact time.
        /// </summary>
        private float pendingAxeStrength;
        private float pendingAxeSeconds;
        /// <summary>
        /// Local-client caches filled by LocalPlayer(); they can be null until that runs.
        /// </summary>
        private InteractionController localPlayer;
        private PlayerMotor localMotor;
        /// <summary>
        /// Gesture tracker for the local attacker: set once speed passes the start threshold,
        /// cleared when the stroke resolves.
        /// </summary>
        private bool thrusting;
        private bool awaitingKnifeWithdrawal;
        private float thrustPeak;
        private float thrustBeganAt;
        /// <summary>
        /// Reset only when this client's mounted state flips, so the local player can send at most
        /// one chop per mount.
        /// </summary>
        private bool localAxeCommitted;
        private PlayerPresentation localPresentation;
        private bool mounted;
        /// <summary>
        /// Trigger sphere created on demand by UpdateKillTarget and destroyed in OnDisable.
        /// </summary>
        private SphereCollider killTarget;
        /// <summary>
        /// Blade gripped by the local attacker (localBlade) and blade shown as gripped for whoever
        /// is mounted (shownBlade); they can be the same item.
        /// </summary>
        private PhysicalItem localBlade;
        private PhysicalItem shownBlade;

        /// <summary>Attacker and the selected item, shared so every client draws the same scene.</summary>
        [SerializeField]
        private SyncVar<NetworkIdentity> mountedAttacker = new SyncVar<NetworkIdentity>(null);

        /// <summary>
        /// The server rewrites these in LateUpdate while an attack runs, so clients follow the
        /// simulated body.
        /// </summary>
        [SerializeField]
        private SyncVar<Vector3> mountedChest = new SyncVar<Vector3>();

        [SerializeField]
        private SyncVar<Vector3> mountedHead = new SyncVar<Vector3>();

        /// <summary>
        /// Flat body axis for the current attack; ServerFinish puts it back to forward.
        /// </summary>
        [SerializeField]
        private SyncVar<Vector3> mountedBodyForward = new SyncVar<Vector3>(Vector3.forward);

        /// <summary>
        /// Either 1 or -1, from ClosestSideFromDirection or the flipped axe choice.
        /// </summary>
        [SerializeField]
        private SyncVar<float> mountedSide = new SyncVar<float>(1f);

        /// <summary>
        /// The item that was held when the attack began; CanContinueInteraction ends the attack if
        /// the player holds anything else.
        /// </summary>
        [SerializeField]
        private SyncVar<NetworkIdentity> blade = new SyncVar<NetworkIdentity>(null);

        /// <summary>Server times of the committed chop's impact and end; -1 when none is pending.</summary>
        private float axeImpactAt = -1f;
        /// <summary>
        /// Set to -1 by OnInteractionStarted and ServerFinish; AdvanceInteraction only trusts it
        /// when it is positive.
        /// </summary>
        private float axeFinishAt = -1f;

        /// <summary>Seconds from climbing on until they wake.</summary>
        [Tooltip("Seconds from climbing on until they wake.")]
        [SerializeField, Min(0.5f)]
        private float stabSeconds = 15f;

        /// <summary>Share of the weapon's damage a weak thrust and a full thrust do.</summary>
        [Tooltip("Share of the weapon's damage a weak thrust and a full thrust do.")]
        [SerializeField]
        private Vector2 damageShare = new Vector2(0.25f, 0.6f);

        /// <summary>
        /// Downward speed (1080p-equivalent pixels/s)
        /// that counts as a thrust and the speed that counts as a full one.
        /// </summary>
        [Tooltip(
            "Forward speed in 1080p-equivalent pixels/second " +
            "that starts a thrust and reaches full strength.")]
        [SerializeField]
        private Vector2 thrustSpeed = new Vector2(1400f, 5200f);

        /// <summary>
        /// Shortest gap the server accepts between two thrusts, so a
        /// flicking mouse cannot burn through.
        /// </summary>
        [Tooltip("Shortest gap the server accepts between two thrusts.")]
        [SerializeField, Min(0.02f)]
        private float minimumThrustGap = 0.14f;

        /// <summary>
        /// Passed as the second argument to noise.Emit on every landed thrust or chop.
        /// </summary>
        [SerializeField, Min(0f)]
        private float thrustLoudness = 11f;

        /// <summary>How alarming it is to hear. Enough to investigate, not a scream.</summary>
        [Tooltip("How alarming it is to hear. Enough to investigate, not a scream.")]
        [SerializeField, Range(0f, 1f)]
        private float thrustSeverity = 0.45f;

        /// <summary>Seconds allowed for one mounted axe execution.</summary>
        [Tooltip("Seconds allowed for an axe execution.")]
        [SerializeField, Min(0.5f)]
        private float axeExecutionSeconds = 10f;

        /// <summary>Downward speed that begins an axe chop, and the effectively immediate full chop.</summary>
        [Header("Mounted axe chop")] [Tooltip(
            "Downward speed in 1080p-equivalent pixels/second that starts " +
            "a slow chop and reaches full strength.")]
        [SerializeField]
        private Vector2 axePullSpeed = new Vector2(120f, 1800f);

        /// <summary>Duration of the weakest and strongest downward pull.</summary>
        [Tooltip(
            "Duration of the slowest and fastest axe chops. A fast, " +
            "ordinary pull reaches the short end.")]
        [SerializeField]
        private Vector2 axeChopSeconds = new Vector2(0.8f, 0.28f);


        /// <summary>Damage of the weakest axe pull. The fast end deals the victim's maximum health.</summary>
        [Tooltip(
            "A weak chop deals this share of the axe's normal damage. " +
            "A full chop deals the victim's full health.")]
        [SerializeField, Range(0f, 1f)]
        private float weakAxeDamageShare = 0.5f;

        /// <summary>Added only when a severed head needs to clear the neck.</summary>
        [SerializeField, Min(0f)]
        private float axeHeadSeparationImpulse = 2.5f;

        /// <summary>Horizontal separation from the neck to the player's feet.</summary>
        [Tooltip("Horizontal distance from the neck to the player's feet. This clears the bed plus the player capsule.")]
        [SerializeField, Min(0.5f)]
        private float axeSideOffset = 1.25f;

        /// <summary>
        /// Shared overlap buffer for IsAxeStanceClear; a full buffer counts as not clear.
        /// </summary>
        private readonly Collider[] axeStanceOverlaps = new Collider[24];

        /// <summary>Hit buffer for the downward probe under an axe stance.</summary>
        private readonly RaycastHit[] axeGroundHits = new RaycastHit[24];

        /// <summary>Standing point for the snapshotted axe side, shared by every client.</summary>
        [SerializeField]
        private SyncVar<Vector3> mountedAxeFeet = new SyncVar<Vector3>();
        /// <summary>Where the blade is held to: the chest for a knife, the neck for an axe.</summary>
        private Vector3 StrikePoint {
            // Uses the synced chest and head while an attacker is set, so every client grips at
            // the same point. Otherwise it uses the live body. The 0.78 lerp is the neck point,
            // which the axe code also uses.
            get {
                Vector3 chest = mountedAttacker.value ? mountedChest.value : Chest;
                Vector3 head = mountedAttacker.value ? mountedHead.value : Head;
                return UsesAxeChop ? Vector3.Lerp(chest, head, 0.78f) : chest;
            }
        }

        /// <summary>
        /// Starts far in the past so the first local stroke is never held back by minimumThrustGap.
        /// </summary>
        private float lastLocalThrustAt = -10f;

        /// <summary>
        /// Null when nothing is synced or the synced identity is not a PhysicalItem.
        /// </summary>
        private PhysicalItem stabbingBlade => blade.value as PhysicalItem;

        public override string Prompt => "Kill";

        public override InteractionChannel Channel =>
            InteractionChannel.Secondary;

        /// <summary>Held; the attacker is bound for the whole of it and needs to know when it ends.</summary>
        public override InteractionMode Mode => InteractionMode.Continuous;

        /// <summary>Releasing the button does not end the attack or undo the thrusts already done.</summary>
        public override bool CancelsOnRelease => false;

        public override bool ShowsProgress => false;

        /// <summary>
        /// The deeply asleep flag fills the drugged argument, so a guest counts when alive and
        /// either asleep or deeply asleep.
        /// </summary>
        public override bool IsActionable =>
            IsStabbable(
                guest && !guest.IsDead,
                guest && guest.IsAsleep,
                guest && guest.IsDeeplyAsleep);

        public float StabSeconds => stabSeconds;
        public float AxeExecutionSeconds => axeExecutionSeconds;

        /// <summary>
        /// Depends on the synced blade, so it only reports the axe length while an axe attack is
        /// bound.
        /// </summary>
        public float ExecutionSeconds =>
            ExecutionDuration(UsesAxeChop, stabSeconds, axeExecutionSeconds);

        /// <summary>
        /// The displayed task length. Axe chops are discrete commitments
        /// rather than infinitely reversible thrust balance.
        /// </summary>
        public static float ExecutionDuration(
            bool axe, float knifeSeconds, float axeSeconds)
        {
            // Floors at half a second: a knife setting of 0.3 yields 0.5, while the axe default of
            // 10 yields 10.
            return Mathf.Max(
                0.5f, axe ? axeSeconds : knifeSeconds);
        }

        /// <summary>A knife's return stroke will not damage, but must not start a second thrust.</summary>
        public bool AwaitingKnifeWithdrawal => awaitingKnifeWithdrawal;

        /// <summary>
        /// Read from the synced blade, so the knife or axe choice agrees across clients once the
        /// SyncVar arrives.
        /// </summary>
        public bool UsesAxeChop =>
            stabbingBlade && stabbingBlade.UsesMountedChop;

        /// <summary>
        /// Unlike UsesAxeChop, this checks what a given player holds now, before any attack is
        /// bound.
        /// </summary>
        public bool UsesAxeChopFor(InteractionController player) =>
            player && player.HeldItem && player.HeldItem.UsesMountedChop;

        public NetworkHealth VictimHealth => health;

        /// <summary>Strength of a thrust or chop made by the local player.</summary>
        public static event System.Action<float> LocalThrust;

        /// <summary>
        /// Inspector references win; the parent search only fills gaps.
        /// </summary>
        private void Awake() {

            if (!guest) {
                guest = GetComponentInParent<GuestActor>();
            }

            if (!health) {
                health = GetComponentInParent<NetworkHealth>();
            }

            if (!waking) {
                waking = GetComponentInParent<GuestWaking>();
            }

            if (!noise) {
                noise = GetComponentInParent<Perception.PerceptionStimulus>();
            }
        }

        /// <summary>
        /// The live chest, not the synced one, so the prompt follows the body even when no attack
        /// runs.
        /// </summary>
        public override Vector3 InteractionPosition => Chest;

        /// <summary>The sleeping chest, or a point above this object.</summary>
        private Vector3 Chest {

            // Tries the body visual's torso first (raised 0.18), then the first torso hitbox, then
            // a point 0.6 above this object.
            get {
                var body  = guest ? guest.GetComponent<GoblinBodyVisual>() : null;

                if (body && body.Torso) {
                    return body.Torso.position + Vector3.up * 0.18f;
                }

                if (guest) {

                    // Takes the first child hitbox with the Torso region; the order of
                    // GetComponentsInChildren decides which one if several exist.
                    foreach (var box in guest.GetComponentsInChildren<ActorHitbox>()) {

                        if (box.Region == DismembermentRegion.Torso) {
                            return box.transform.position;
                        }
                    }
                }

                return transform.position + Vector3.up * 0.6f;
            }
        }

        private Vector3 Head {

            // Tries the visual's head, then a head hitbox, then the actor presentation's head.
            // Last, it goes 0.5 along the guest's up axis from the chest.
            get {
                var body  = guest ? guest.GetComponent<GoblinBodyVisual>() : null;

                if (body && body.Head) {
                    return body.Head.position;
                }

                if (guest) {

                    foreach (var box in guest.GetComponentsInChildren<ActorHitbox>()) {

                        if (box.Region == DismembermentRegion.Head) {
                            return box.transform.position;
                        }
                    }

                    var presentation  = guest.GetComponent<ActorPresentation>();

                    if (presentation && presentation.Head) {
                        return presentation.Head.position;
                    }
                }

                // Without a guest, Chest is already the 0.6 point above this object, and the head
                // sits 0.5 further along world forward.
                return Chest + (guest ? guest.transform.up : Vector3.forward) * 0.5f;
            }
        }

        /// <summary>Chest to head on the floor. The pose is built from this, so the two stay together.</summary>
        public static Vector3 DirectionToHead(
            Vector3 chest, Vector3 head, Vector3 fallback)
        {
            // A horizontal chest-to-head gap under 0.1 m (squared length 0.01) counts as too
            // short, and the fallback is flattened instead. If that is also too short, world
            // forward is returned.
            var forward  = Vector3.ProjectOnPlane(head - chest, Vector3.up);

            if (forward.sqrMagnitude < 0.01f) {
                forward = Vector3.ProjectOnPlane(fallback, Vector3.up);
            }

            return forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
        }

        /// <summary>
        /// Downward pitch from the eye to the chest, in degrees, kept between 0 and 85.
        /// </summary>
        public static float PitchToChest(Vector3 eye, Vector3 chest) {

            // Example: an eye 1 m above the chest and 1 m away horizontally gives Atan2(1, 1),
            // which is 45 degrees. A point straight below gives 90, clamped to 85.
            float drop     = eye.y - chest.y;
            float forward  = Vector3.ProjectOnPlane(chest - eye, Vector3.up).magnitude;

            return Mathf.Clamp(Mathf.Atan2(drop, forward) * Mathf.Rad2Deg, 0f, 85f);
        }

        protected override bool CanInteractWith(
            InteractionController player, out string reason)
        {
            // The reason text covers any non-actionable case, including a dead guest.
            if (!IsActionable) {
                reason = "They are awake.";
                return false;
            }

            // The thrust uses whatever the player is holding, so there has to be a blade.
            var blade        = player.HeldItem
                ? player.HeldItem.GetComponent<MeleeInteraction>()
                : null;

            // A held item without a MeleeInteraction gets the "need a blade" text; a blade whose
            // mounted strike is unavailable gets the worn-out text.
            if (!blade || !blade.MountedStrikeAvailable) {
                reason = blade ? "This weapon is worn out." : "You need a blade in hand.";
                return false;
            }

            // One attacker at a time; the same player asking again is allowed through.
            if (stabber && stabber != player) {
                reason = "Someone is already at it.";
                return false;
            }

            // An axe also needs a clear, grounded stance on at least one side of the neck.
            if (player.HeldItem.UsesMountedChop &&
                    !TryChooseAxeMount(
                    player, out _, out _, out reason)) {
                return false;
            }

            reason = string.Empty;
            return true;
        }

        protected override void OnInteractionStarted(
            InteractionController player)
        {
            // All the state below is server-owned; clients learn of the attack only through the
            // SyncVars.
            if (!isServer) {
                return;
            }

            stabber            = player;
            // Paired with MountedCollisionGuard.Release in ServerFinish.
            MountedCollisionGuard.Begin(player, guest.transform);
            startedAt          = Time.time;
            // Zero lets the first thrust pass the gap check once server time is past
            // minimumThrustGap.
            lastThrustAt       = 0f;
            wounded            = false;
            mountedWear = default;
            finishAfterMountedDamage = false;
            axeCommitted = false;
            axeImpactAt = -1f;
            axeFinishAt = -1f;
            guest.ServerSetUnderBlade(true);
            // Bind the stroke to this held item and the sleeping pose.
            blade.value        = player.HeldItem;
            mountedChest.value = Chest;
            mountedHead.value  = Head;
            mountedBodyForward.value = SleepingBodyForward();

            // The stance is picked again here, since the room beside the neck can differ from the
            // moment CanInteractWith ran.
            if (player.HeldItem.UsesMountedChop &&
                    TryChooseAxeMount(
                        player, out var axeDirection, out var axeSide, out _)) {
                mountedBodyForward.value = axeDirection;
                mountedSide.value = axeSide;
                // The grounded foot point is synced so every client puts the attacker's feet at
                // the same height.
                mountedAxeFeet.value = GroundAxeStance(
                    player,
                    AxeStandingPoseFromDirection(
                        Chest, Head, axeDirection, axeSide, axeSideOffset)).position;
            } else {
                // For a knife, only the side is kept; the seated pose itself comes from chest and
                // head.
                mountedSide.value  = ClosestSideFromDirection(
                    player.transform.position,
                    mountedChest.value,
                    mountedHead.value,
                    mountedBodyForward.value);
            }

            // Last, so an observer has the pose before it sees the attacker.
            mountedAttacker.value = player;
        }

        /// <summary>
        /// A dead guest still passes, so the attack ends through AdvanceInteraction rather than
        /// being cancelled. A living guest needs to stay stabbable, and the player must still be
        /// able to interact and hold the bound blade.
        /// </summary>
        public override bool CanContinueInteraction(
            InteractionController player, out string reason)
        {
            // Wakes mid-thrust, the body gets up and the attack has nothing left.
            if (player && player == stabber && guest
                && (guest.IsDead
                    || (IsActionable
                        && player.CanStartInteraction
                        && player.HeldItem
                        && player.HeldItem == stabbingBlade))) {

                reason = string.Empty;
                return true;
            }

            reason = "The mounted attack ended.";
            return false;
        }

        protected override bool AdvanceInteraction(
            InteractionController player,
            float deltaTime,
            ref float progress)
        {
            // Progress is time-based only; damage dealt does not shorten it.
            float elapsed  = Time.time - startedAt;
            progress       = Mathf.Clamp01(elapsed / ExecutionSeconds);

            // Completes on a missing or dead guest or at the full duration. It also completes once
            // a committed chop's finish time has passed, even if the axe time remains.
            return !guest || guest.IsDead || elapsed >= ExecutionSeconds
                // The interactor may finish before its committed chop can complete.
                || (axeCommitted && axeFinishAt > 0f && Time.time >= axeFinishAt);
        }

        protected override void OnInteractionCompleted(
            InteractionController player)
        {
            ServerFinish();
        }

        protected override void OnInteractionCancelled(
            InteractionController player)
        {
            ServerFinish();
        }

        /// <summary>Called from the owner's death, when the guest is removed mid-thrust.</summary>
        public void ServerEndForDeath() => ServerFinish();

        /// <summary>
        /// The shared end path for completion, cancel and death. It runs on the server and works
        /// when no attack is bound.
        /// </summary>
        private void ServerFinish() {

            if (!isServer) {
                return;
            }

            // Example: a thrust kills the guest, the death handler calls ServerEndForDeath, and
            // this returns. The thrust RPC then finishes the mount after ApplyMountedDamage is
            // done.
            if (applyingMountedDamage) {
                // Damage may trigger death and consequently end the mount. Finish
                // only after the damage has been applied.
                finishAfterMountedDamage = true;
                return;
            }

            finishAfterMountedDamage = false;

            // Read before the mount is cleared; afterwards the binding is gone.
            var steel          = stabbingBlade;

            // A mount that drew blood costs one use of the blade.
            float cost = mountedWear.TakeCost();

            // Read before waking or clearing, to tell a survivor from a kill.
            bool alive         = guest && !guest.IsDead;

            MountedCollisionGuard.Release(stabber);

            if (guest) {
                guest.ServerSetUnderBlade(false);
            }

            // Clearing blade and attacker makes every client drop the grip and pose on its next
            // Update.
            blade.value        = null;
            mountedAttacker.value  = null;
            mountedBodyForward.value = Vector3.forward;
            axeCommitted = false;
            axeImpactAt = -1f;
            axeFinishAt = -1f;

            // A guest who survived without a landed hit just keeps sleeping; no waking call is
            // made.
            bool finishedWithoutKilling = alive && wounded;

            // A wounded survivor wakes screaming instead of simply waking.
            if (finishedWithoutKilling && waking) {
                waking.ServerWakeScreaming();
            }

            wounded            = false;

            stabber            = null;

            // Wear is charged after the binding is cleared, through the item's condition component
            // if it has one.
            if (cost > 0f && steel) {
                steel.GetComponent<Physical.ItemCondition>()
                    ?.ServerConsume(cost);
            }
        }

        /// <summary>
        /// Returns the damage health reported as applied; any positive amount marks the guest as
        /// wounded and the wear as due. The finally block always clears the flag, even if the
        /// damage call throws.
        /// </summary>
        private float ApplyMountedDamage(DamageHit hit) {

            applyingMountedDamage = true;

            try {
                float applied  = health.ServerApplyDamage(hit);
                mountedWear.RecordDamage(applied);

                if (applied > 0f) {
                    wounded = true;
                }

                return applied;
            } finally {
                applyingMountedDamage = false;
            }
        }

        /// <summary>
        /// requireOwnership is off so the attacker's client may call it on an object it does not
        /// own; the sender check below limits it to the bound attacker.
        /// </summary>
        [ServerRpc(requireOwnership: false)]
        private void ThrustServerRpc(float strength, RPCInfo info = default) {

            // Only the interactor may thrust.
            if (!stabber
                || !stabber.owner.HasValue || info.sender != stabber.owner.Value) {

                return;
            }

            if (!guest || guest.IsDead || !health) {
                return;
            }

            // The server keeps its own gap between thrusts.
            if (Time.time - lastThrustAt < minimumThrustGap) {
                return;
            }

            // Thrusts after the duration are ignored even if the interaction has not been finished
            // yet.
            if (Time.time - startedAt >= ExecutionSeconds) {
                return;
            }

            // The item may have been let go or swapped since the last check.
            var held = stabber.HeldItem;
            var blade = held
                ? held.GetComponent<MeleeInteraction>()
                : null;
            // Rejects a swapped item, an axe (which must use AxeChopServerRpc) and a blade whose
            // mounted strike is refused for this player.
            if (!blade || held != stabbingBlade || held.UsesMountedChop || !blade.CanMountedStrike(stabber)) {
                return;
            }


            // Client-supplied strength is clamped inside ThrustDamage. Example: a weapon damage of
            // 20 at strength 0.5 deals 20 × Lerp(0.25, 0.6, 0.5), which is 8.5.
            float applied = ThrustDamage(
                blade.EffectiveDamage,
                strength,
                damageShare.x,
                damageShare.y);

            // Zero weapon damage, or shares of zero, leave no thrust to apply.
            if (applied <= 0f) {
                return;
            }

            var where          = Chest;

            // When nothing was applied, the gap clock does not advance, so another thrust is
            // accepted at once.
            if (ApplyMountedDamage(new DamageHit(applied, where, Vector3.down, DismembermentRegion.None)) <= 0f) {
                if (finishAfterMountedDamage) {
                    ServerFinish();
                }
                return;
            }

            lastThrustAt       = Time.time;
            wounded = true;

            if (noise) {
                noise.Emit(thrustSeverity, thrustLoudness);
            }
            // Strength is clamped again before it reaches the observers, who scale the echo by it.
            ThrustObserversRpc(where, Mathf.Clamp01(strength));

            if (finishAfterMountedDamage) {
                ServerFinish();
            }
        }

        /// <summary>
        /// Commits the single chop for this mount and deals no damage now. Example: strength 0.5
        /// gives Lerp(0.8, 0.28, 0.5), which is 0.54 s. Impact comes 0.216 s after commit and the
        /// finish 0.54 s after it.
        /// </summary>
        [ServerRpc(requireOwnership: false)]
        private void AxeChopServerRpc(float strength, RPCInfo info = default) {
            if (axeCommitted || !stabber || !stabber.owner.HasValue || info.sender != stabber.owner.Value) return;
            if (!guest || guest.IsDead || !health || Time.time - startedAt >= ExecutionSeconds) return;
            var held = stabber.HeldItem;
            var blade = held ? held.GetComponent<MeleeInteraction>() : null;
            if (!blade || held != stabbingBlade || !held.UsesMountedChop || !blade.CanMountedStrike(stabber)) return;
            // Clamped once here so the stored strength, duration and broadcast all use the same
            // value.
            strength = Mathf.Clamp01(strength);
            pendingAxeStrength = strength;
            pendingAxeSeconds = AxeChopDuration(strength, axeChopSeconds.x, axeChopSeconds.y);
            axeCommitted = true;
            axeImpactAt = Time.time + AxeImpactDelay(pendingAxeSeconds);
            axeFinishAt = Time.time + pendingAxeSeconds;
            AxeChopObserversRpc(strength, pendingAxeSeconds);
        }

        /// <summary>
        /// Polled by the server's Update, so impact lands on the first frame at or after
        /// axeImpactAt. The time is cleared first, so a failed check never triggers the same impact
        /// twice.
        /// </summary>
        private void ResolveAxeImpact() {
            axeImpactAt = -1f;
            // Checks again at impact: the guest, the holder and the blade may have changed since
            // the chop was committed.
            if (!isServer || !stabber || !guest || guest.IsDead || !health || Time.time - startedAt >= ExecutionSeconds) return;
            var player = stabber;
            var held = player.HeldItem;
            var blade = held ? held.GetComponent<MeleeInteraction>() : null;
            if (!blade || held != stabbingBlade || !held.UsesMountedChop || !blade.CanMountedStrike(player)) return;
            // Uses the live neck point at impact, not the synced one, so the hit lands on the body
            // as simulated now.
            var impactNeck = Vector3.Lerp(Chest, Head, 0.78f);
            float applied = AxeChopDamage(blade.EffectiveDamage, health.MaximumHealth, pendingAxeStrength, weakAxeDamageShare);
            if (ApplyMountedDamage(new DamageHit(applied, impactNeck, Vector3.down, DismembermentRegion.None)) <= 0f) {
                if (finishAfterMountedDamage) ServerFinish();
                return;
            }
            wounded = true;
            if (noise) noise.Emit(thrustSeverity, thrustLoudness);
            AxeImpactObserversRpc(impactNeck, pendingAxeStrength);
            // The head is cut off only when this chop left the guest dead.
            var dismemberment = health.IsDead ? guest.GetComponent<NetworkDismemberment>() : null;
            if (dismemberment) {
                // The impulse points along the body axis tilted upward. With the default 2.5,
                // (forward + 0.6 up) normalised has length 1, so the impulse is 2.5 long.
                var bodyForward = mountedBodyForward.value.sqrMagnitude > 0.01f
                    ? mountedBodyForward.value.normalized : SleepingBodyForward();
                dismemberment.ServerSeverRegion(DismembermentRegion.Head,
                    ((bodyForward + Vector3.up * 0.6f).normalized) * axeHeadSeparationImpulse);
            }
            if (finishAfterMountedDamage) ServerFinish();
        }

        /// <summary>
        /// runLocally also plays it on the caller. The local attacker is skipped because AxeChop
        /// already played the swing, but a client without a resolved localPlayer plays it.
        /// </summary>
        [ObserversRpc(runLocally: true)]
        private void AxeChopObserversRpc(float strength, float seconds) {
            if (stabbingBlade && (!localPlayer || localPlayer.ActiveInteraction != this)) {
                stabbingBlade.PlayMountedChopLocally(strength, seconds);
            }
        }

        [ObserversRpc(runLocally: true)]
        private void AxeImpactObserversRpc(Vector3 neck, float strength) {
            InnSounds.PlayAt("FleshImpact", neck, Mathf.Lerp(.75f, 1f, strength), .05f, 1f);
            InnSounds.PlayAt(InnSounds.Variant("PainGrunt", GuestPainVoice.GruntTakes), neck, .55f, .12f, 1f);
            InnEffects.Play("BloodSplash", neck);
            // LocalPlayer() refreshes the caches so the camera feedback reaches the attacker even
            // if this client has not set them up yet.
            var local = LocalPlayer();
            if (!local || local.ActiveInteraction != this || !localPresentation) return;
            localPresentation.AddCameraImpulse(Mathf.Lerp(.55f, 1.25f, strength));
            localPresentation.AddTrauma(Mathf.Lerp(.12f, .28f, strength));
            InnFeedbackView.Pulse(Mathf.Lerp(.28f, .7f, strength));
        }

        /// <summary>
        /// Sound and blood play on every client, the attacker included; only the blade echo is
        /// skipped for the one who made the thrust.
        /// </summary>
        [ObserversRpc(runLocally: true)]
        private void ThrustObserversRpc(Vector3 chest, float strength) {
            // The attacker has played the thrust already.
            if (stabbingBlade && (!localPlayer || localPlayer.ActiveInteraction != this)) {
                stabbingBlade.PlayThrustEcho(strength);
            }
            // The grunt plays 0.3 above the chest point it was given.
            InnSounds.PlayAt(InnSounds.Variant("PainGrunt", GuestPainVoice.GruntTakes), chest + Vector3.up * 0.3f, 0.4f, 0.12f, 1f);
            InnEffects.Play("BloodSplash", chest);
        }

        /// <summary>
        /// Undoes this client's pose, view and grip state, and removes the generated kill target,
        /// so a disabled component leaves nothing bound.
        /// </summary>
        private void OnDisable() {
            ClearAttacker();
            if (mounted && localMotor) localMotor.SetStabbing(false);
            if (mounted && localPresentation) localPresentation.SetMountedView(false);
            if (mounted) Grip(localBlade, false); mounted = false; Grip(shownBlade, false); shownBlade = null;
            if (killTarget) global::PurrNet.UnityProxy.Destroy(killTarget.gameObject);
            killTarget = null;
        }
        /// <summary>
        /// Passes the current StrikePoint each time, so repeated calls keep the grip on a moving
        /// target.
        /// </summary>
        private void Grip(PhysicalItem item, bool value) {
            if (item) item.SetStabGrip(value, StrikePoint);
        }

        /// <summary>
        /// Runs on every client. It resolves due axe impacts on the server, mirrors the synced
        /// attacker and grip, and turns the local attacker's input into strokes.
        /// </summary>
        private void Update() {
            if (isServer && axeImpactAt > 0f && Time.time >= axeImpactAt) ResolveAxeImpact();
            // A synced identity that is not an InteractionController reads as no attacker.
            var syncedAttacker = mountedAttacker.value as InteractionController;
            if (syncedAttacker != shownAttacker) {
                ClearAttacker(); shownAttacker = syncedAttacker;
                if (shownAttacker) {
                    // Clients start the collision guard too; ClearAttacker releases it when the
                    // synced attacker changes or clears.
                    MountedCollisionGuard.Begin(shownAttacker, guest.transform);
                    var presentation = shownAttacker.GetComponent<PlayerPresentation>();
                    // An axe uses a standing pose, so the mounted body is only turned on for a
                    // knife.
                    shownAxePose = UsesAxeChop;
                    if (presentation) presentation.SetMountedBody(!shownAxePose);
                }
            }
            UpdateKillTarget();
            // When the synced blade changes, the old one is let go unless it is also the local
            // player's blade, which the mount transition below manages.
            if (shownBlade != stabbingBlade) { if (shownBlade != localBlade) Grip(shownBlade, false); shownBlade = stabbingBlade; Grip(shownBlade, true); }
            bool wantsAxePose = UsesAxeChop;
            // Follows the synced blade switching between knife and axe after the attacker was
            // first shown.
            if (shownAttacker && shownAxePose != wantsAxePose) { shownAxePose = wantsAxePose; var pres = shownAttacker.GetComponent<PlayerPresentation>(); if (pres) pres.SetMountedBody(!shownAxePose); }
            var local = LocalPlayer();
            var isMounting = local && local == shownAttacker;
            // Runs once per change of local mount state: switching the motor and view, moving the
            // grip to the item held now, and clearing all gesture state.
            if (localMotor && isMounting != mounted) {
                mounted = isMounting; localMotor.SetStabbing(isMounting);
                if (localPresentation) localPresentation.SetMountedView(isMounting);
                Grip(localBlade, false); localBlade = isMounting ? local.HeldItem : null; Grip(localBlade, true);
                thrusting = false; awaitingKnifeWithdrawal = false; thrustPeak = 0f;
                localAxeCommitted = false;
            }
            // Called every frame with the weapon kind, so the view follows a late-arriving blade
            // SyncVar.
            if (mounted && localPresentation) localPresentation.SetMountedView(true, UsesAxeChop);
            // Gripping again each frame keeps blades following StrikePoint as the synced chest and
            // head move.
            Grip(shownBlade, true); if (mounted && localBlade != shownBlade) Grip(localBlade, true);
            // Everything below is only for the local attacker, and only on frames with a positive
            // delta time.
            if (!isMounting || !localMotor || Time.deltaTime <= 0f) return;
            bool axeView = UsesAxeChop;
            Vector2 gestureSpeed = axeView ? axePullSpeed : thrustSpeed;
            float downward = axeView
                ? DownwardGestureSpeed(localMotor.StabDelta, localMotor.StabInputIsPointer, Time.deltaTime, gestureSpeed.y)
                : DownwardGestureSpeed(localMotor.StabDelta, localMotor.StabInputIsPointer, Time.deltaTime, gestureSpeed.y);
            // After a knife thrust, a new thrust waits until an upward motion passes the
            // withdrawal threshold. With the default 1400 start speed that threshold is 350.
            if (!axeView && awaitingKnifeWithdrawal) {
                float withdrawal = ForwardGestureSpeed(localMotor.StabDelta, localMotor.StabInputIsPointer, Time.deltaTime, gestureSpeed.y);
                if (withdrawal >= KnifeWithdrawalThreshold(gestureSpeed.x)) {
                    awaitingKnifeWithdrawal = false;
                    if (localBlade) localBlade.ReleaseThrustLocally();
                }
                return;
            }
            // A chop this client already committed blocks further gestures until the mount ends.
            if (axeView && localAxeCommitted) return;
            // The first frame at or above the start speed opens a stroke; its speed is the first
            // peak.
            if (downward >= gestureSpeed.x && !thrusting) { thrusting = true; thrustPeak = downward; thrustBeganAt = Time.time; return; }
            if (!thrusting) return;
            // The peak keeps rising for at most 0.1 s after the stroke began. A slower frame or
            // the end of that window resolves the stroke.
            if (downward > thrustPeak && Time.time - thrustBeganAt < 0.1f) { thrustPeak = downward; return; }
            thrusting = false;
            // A stroke inside minimumThrustGap of the last one is dropped locally without reaching
            // the server.
            if (Time.time - lastLocalThrustAt < minimumThrustGap) { thrustPeak = 0f; return; }
            lastLocalThrustAt = Time.time;
            // Example with the knife defaults: a peak of 3300 gives InverseLerp(1400, 5200, 3300),
            // which is 0.5.
            float strength = ThrustStrength(thrustPeak, gestureSpeed.x, gestureSpeed.y);
            if (axeView) { localAxeCommitted = true; AxeChop(strength); }
            else { awaitingKnifeWithdrawal = true; Thrust(strength); }
            thrustPeak = 0f;
        }

        /// <summary>
        /// Undoes what Update applied for the shown attacker; the pose release only reaches the
        /// motor of a locally controlled player.
        /// </summary>
        private void ClearAttacker() {
            if (!shownAttacker) return;
            MountedCollisionGuard.Release(shownAttacker);
            var presentation = shownAttacker.GetComponent<PlayerPresentation>();
            if (presentation) presentation.SetMountedBody(false);
            if (shownAttacker.IsLocallyControlled) {
                var motor = shownAttacker.GetComponent<PlayerMotor>();
                if (motor) motor.ReleaseMountedPose();
            }
            shownAttacker = null; shownAxePose = false;
        }

        /// <summary>
        /// The seat is 0.45 back from the chest away from the head, and 0.12 up, facing the head.
        /// </summary>
        public static Pose SeatedPose(Vector3 chest, Vector3 head, Vector3 fallback) {
            var forward = DirectionToHead(chest, head, fallback);
            return new Pose(chest - forward * 0.45f + Vector3.up * 0.12f, Quaternion.LookRotation(forward, Vector3.up));
        }
        /// <summary>
        /// The eye is 0.85 above the seat line and aims a quarter of the way from chest to head.
        /// </summary>
        public static Pose MountedEyePose(Vector3 chest, Vector3 head, Vector3 fallback) {
            var forward = DirectionToHead(chest, head, fallback);
            var eye = chest - forward * 0.45f + Vector3.up * 0.85f;
            var aim = Vector3.Lerp(chest, head, 0.25f);
            return new Pose(eye, Quaternion.LookRotation(aim - eye, Vector3.up));
        }
        /// <summary>Side of the sleeper's left hand that the player is on. -1 is the right.</summary>
        public static float ClosestSide(Vector3 player, Vector3 chest, Vector3 head, Vector3 fallback) {
            var forward = DirectionToHead(chest, head, fallback);
            return ClosestSideFromDirection(player, chest, head, forward);
        }

        /// <summary>
        /// The side vector is up crossed with the flat body axis; for a body facing +z it is +x. A
        /// player on that side of the neck point (the 0.78 lerp) gets 1, and the other side gets
        /// -1. Exactly on the line counts as 1.
        /// </summary>
        public static float ClosestSideFromDirection(
            Vector3 player, Vector3 chest, Vector3 head, Vector3 bodyForward) {
            var direction = DirectionToHead(Vector3.zero, bodyForward, Vector3.forward);
            var left = Vector3.Cross(Vector3.up, direction).normalized;
            return Vector3.Dot(player - Vector3.Lerp(chest, head, 0.78f), left) < 0f ? -1f : 1f;
        }

        /// <summary>
        /// Uses a fixed 1.25 offset rather than the axeSideOffset field.
        /// </summary>
        public static Pose AxeStandingPose(Vector3 chest, Vector3 head, Vector3 fallback, float sideSign) {
            var forward = DirectionToHead(chest, head, fallback);
            return AxeStandingPoseFromDirection(
                chest,
                head,
                forward,
                sideSign,
                1.25f);
        }

        /// <summary>
        /// The feet go out from the neck along the side vector by the offset, never less than 0.5,
        /// and 0.62 below the neck. The stance faces back toward the body. A sideSign of zero gives
        /// no sideways offset, since Mathf.Sign(0) is 1 only for positive zero.
        /// </summary>
        public static Pose AxeStandingPoseFromDirection(
            Vector3 chest,
            Vector3 head,
            Vector3 bodyForward,
            float sideSign,
            float sideOffset) {
            var forward = DirectionToHead(Vector3.zero, bodyForward, Vector3.forward);
            var left = Vector3.Cross(Vector3.up, forward).normalized * Mathf.Sign(sideSign);
            var neck = Vector3.Lerp(chest, head, 0.78f);
            return new Pose(neck + left * Mathf.Max(0.5f, sideOffset) - Vector3.up * 0.62f,
                Quaternion.LookRotation(-left, Vector3.up));
        }

        /// <summary>Eye pose for the same side, so turning does not change which one is alongside.</summary>
        public static Pose AxeEyePose(Vector3 chest, Vector3 head, Vector3 fallback, float sideSign) {
            var stance = AxeStandingPose(chest, head, fallback, sideSign);
            return AxeEyePoseFromStance(chest, head, stance);
        }

        public static Pose AxeEyePoseFromDirection(Vector3 chest, Vector3 head, Vector3 bodyForward, float sideSign, float sideOffset) {
            var stance = AxeStandingPoseFromDirection(chest, head, bodyForward, sideSign, sideOffset);
            return AxeEyePoseFromStance(chest, head, stance);
        }

        /// <summary>
        /// The eye is 1.48 above the foot point, looking straight at the neck.
        /// </summary>
        private static Pose AxeEyePoseFromStance(Vector3 chest, Vector3 head, Pose stance) {
            var eye = stance.position + Vector3.up * 1.48f;
            var neck = Vector3.Lerp(chest, head, 0.78f);
            return new Pose(eye, Quaternion.LookRotation(neck - eye, Vector3.up));
        }

        /// <summary>The long axis the sleeping goblin is lying along.</summary>
        /// <remarks>
        /// The room's sleep anchor names the direction while the body is not ragdolled.
        /// Otherwise, or without an anchor, the head/chest direction serves.
        /// </remarks>
        private Vector3 SleepingBodyForward() {
            var anchor   = guest && guest.Room ? guest.Room.SleepAnchor : null;
            var ragdoll  = guest ? guest.GetComponent<NetworkRagdoll>() : null;
            bool ragdolled = ragdoll && ragdoll.IsRagdolled;

            if (anchor && !ragdolled) {
                var forward  = Vector3.ProjectOnPlane(-anchor.forward, Vector3.up);

                if (forward.sqrMagnitude > 0.01f) {
                    return forward.normalized;
                }
            }

            return DirectionToHead(Chest, Head,
                guest ? guest.transform.forward : Vector3.forward);
        }

        /// <summary>
        /// Tries both sides of the neck, each laid on the ground. It fails only when neither has
        /// room.
        /// </summary>
        private bool TryChooseAxeMount(
            InteractionController player,
            out Vector3 bodyForward,
            out float sideSign,
            out string reason) {
            bodyForward = SleepingBodyForward();
            sideSign = ClosestSideFromDirection(
                player.transform.position, Chest, Head, bodyForward);
            var preferred = GroundAxeStance(player,
                AxeStandingPoseFromDirection(Chest, Head, bodyForward, sideSign, axeSideOffset));
            var weakHand = GroundAxeStance(player,
                AxeStandingPoseFromDirection(Chest, Head, bodyForward, -sideSign, axeSideOffset));
            // Each side is probed independently; the player's capsule, the guest and the held item
            // are ignored in both probes.
            bool preferredClear  = IsAxeStanceClear(player, preferred);
            bool weakHandClear = IsAxeStanceClear(player, weakHand);
            if (!preferredClear && !weakHandClear) {
                reason = "There is no room beside their neck.";
                return false;
            }

            // Prefer the nearer side, but never choose a pose that has no room.
            if (!preferredClear || weakHandClear &&
                    (player.transform.position - weakHand.position).sqrMagnitude <
                    (player.transform.position - preferred.position).sqrMagnitude) {
                sideSign = -sideSign;
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>Rests the requested standing point on the nearest walkable surface below it.</summary>
        private Pose GroundAxeStance(InteractionController player, Pose stance) {
            const float probeHalfHeight = 0.75f, probeDistance = 4f;
            var origin = stance.position + Vector3.up * (probeHalfHeight + 0.75f);
            int hitCount = Physics.RaycastNonAlloc(origin, Vector3.down, axeGroundHits, probeDistance, ~0,
                QueryTriggerInteraction.Ignore);
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < hitCount; i++) {
                var hit = axeGroundHits[i];
                // Skips the player, guest and held item. It also skips surfaces steeper than about
                // 53 degrees (normal dot up under 0.6) and anything farther than the nearest
                // accepted hit.
                if (!hit.collider || hit.transform.IsChildOf(player.transform)
                    || (guest && hit.transform.IsChildOf(guest.transform))
                    || (player.HeldItem && hit.transform.IsChildOf(player.HeldItem.transform))
                    || Vector3.Dot(hit.normal, Vector3.up) < 0.6f || hit.distance >= nearest) continue;
                nearest = hit.distance;
                // Only the height changes, raised 0.04 above the hit so the feet do not start
                // inside the floor.
                stance.position = new Vector3(stance.position.x, hit.point.y + 0.04f, stance.position.z);
            }
            return stance;
        }

        /// <summary>
        /// Tests the player's CharacterController capsule, scaled by the transform, at the stance.
        /// Without a controller it uses a 0.35 radius and 1.8 height.
        /// </summary>
        private bool IsAxeStanceClear(InteractionController player, Pose stance) {
            var body = player.GetComponent<CharacterController>();
            var scale = player.transform.lossyScale;
            float radius = body ? body.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)) : 0.35f;
            float height = body ? Mathf.Max(radius * 2f, body.height * Mathf.Abs(scale.y)) : 1.8f;
            var center = stance.position
                + stance.rotation * (body
                    ? Vector3.Scale(body.center, scale)
                    : Vector3.up * (height * 0.5f));
            var axis = stance.rotation * Vector3.up;
            float halfSegment = Mathf.Max(0f, height * 0.5f - radius);
            int overlapCount = Physics.OverlapCapsuleNonAlloc(
                center - axis * halfSegment,
                center + axis * halfSegment,
                Mathf.Max(0.05f, radius - 0.02f),
                axeStanceOverlaps,
                ~0,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < overlapCount; i++) {
                var overlap = axeStanceOverlaps[i];
                // Entries are cleared as they are read, so the shared buffer holds no stale
                // colliders.
                axeStanceOverlaps[i] = null;
                if (!overlap || overlap.transform.IsChildOf(player.transform)
                    || (guest && overlap.transform.IsChildOf(guest.transform))
                    || (player.HeldItem && overlap.transform.IsChildOf(player.HeldItem.transform))) continue;
                return false;
            }
            // A full buffer may have missed colliders, so it is treated as blocked.
            return overlapCount < axeStanceOverlaps.Length;
        }

        /// <summary>
        /// The server refreshes the synced points after animation and physics. The locally
        /// controlled attacker then places its own body from the synced values.
        /// </summary>
        private void LateUpdate() {
            // While mounted the server keeps the shared chest and head
            // following the body it actually simulates.
            if (isServer && stabber && guest) {
                mountedChest.value = Chest;
                mountedHead.value = Head;
            }

            if (!shownAttacker || !shownAttacker.IsLocallyControlled || !guest) return;
            var motor = shownAttacker.GetComponent<PlayerMotor>();
            var presentation = shownAttacker.GetComponent<PlayerPresentation>();
            if (!motor) return;
            // A player who can no longer interact is let go of the pose at once, without waiting
            // for the server to end the mount.
            if (!shownAttacker.CanStartInteraction) { motor.ReleaseMountedPose(); return; }
            var chest = mountedChest.value;
            var aimHead = mountedHead.value;
            // The view and the feet can only agree if the feet are laid out
            // for the side the view is for.
            if (UsesAxeChop) {
                var bodyForward = mountedBodyForward.value;
                var axeDirection = bodyForward.sqrMagnitude > 0.01f
                    ? mountedBodyForward.value
                    : SleepingBodyForward();
                var pose = AxeStandingPoseFromDirection(
                    chest, aimHead,
                    axeDirection,
                    mountedSide.value, axeSideOffset);
                pose.position = mountedAxeFeet.value;
                motor.SetMountedPose(
                    pose, AxeEyePoseFromStance(chest, aimHead, pose));
                return;
            }
            // The guest's up axis is the fallback when chest and head lie nearly on top of each
            // other.
            var seated = SeatedPose(chest, aimHead, guest.transform.up);
            if (presentation && presentation.Pelvis) {
                // Shifts the seat by the pelvis's local offset so the pelvis, not the player's
                // root, lands on the seat.
                seated.position -= seated.rotation * shownAttacker.transform.InverseTransformPoint(presentation.Pelvis.position);
            }
            motor.SetMountedPose(seated, MountedEyePose(chest, aimHead, guest.transform.up));
        }

        /// <summary>
        /// Keeps a small trigger sphere at the chest while the guest is stabbable, on this object's
        /// layer, presumably as something for aiming to hit. It is created once and then only moved
        /// or disabled.
        /// </summary>
        private void UpdateKillTarget() {
            if (!guest) return;
            if (!killTarget) {
                var child = new GameObject("Kill Target");
                child.layer = gameObject.layer;
                child.transform.SetParent(transform, false);
                killTarget = child.AddComponent<SphereCollider>();
                killTarget.radius = 0.28f;
                killTarget.isTrigger = true;
            }
            killTarget.enabled = IsActionable;
            if (killTarget.enabled) killTarget.transform.position = Chest;
        }

        /// <summary>
        /// Local feedback plays before the RPC, so the attacker sees the thrust even if the server
        /// later rejects it.
        /// </summary>
        private void Thrust(float strength) {
            if (localPlayer && localPlayer.HeldItem) localPlayer.HeldItem.PlayThrustLocally(strength, true);
            if (localPresentation) {
                localPresentation.AddCameraImpulse(Mathf.Lerp(0.4f, 1f, strength));
                localPresentation.AddTrauma(Mathf.Lerp(0.08f, 0.2f, strength));
            }
            InnFeedbackView.Pulse(Mathf.Lerp(0.22f, 0.55f, strength));
            LocalThrust?.Invoke(strength);
            ThrustServerRpc(strength);
        }

        /// <summary>
        /// The local swing uses the same duration formula as the server, so its animation matches
        /// the scheduled impact.
        /// </summary>
        private void AxeChop(float strength) {
            float seconds = AxeChopDuration(strength, axeChopSeconds.x, axeChopSeconds.y);
            if (localPlayer && localPlayer.HeldItem) localPlayer.HeldItem.PlayMountedChopLocally(strength, seconds);
            LocalThrust?.Invoke(strength);
            AxeChopServerRpc(strength);
        }

        /// <summary>
        /// Keeps the cached player while it is still locally controlled. Otherwise it searches live
        /// players for the first one this client owns and refreshes all three caches.
        /// </summary>
        private InteractionController LocalPlayer() {
            if (localPlayer && localPlayer.IsLocallyControlled) return localPlayer;
            localPlayer = null; localMotor = null; localPresentation = null;
            foreach (var player in NetworkPlayer.LivePlayers) {
                if (player && player.isOwner) {
                    localPlayer = player.GetComponent<InteractionController>();
                    localMotor = player.GetComponent<PlayerMotor>();
                    localPresentation = player.GetComponent<PlayerPresentation>();
                    break;
                }
            }
            return localPlayer;
        }

        /// <summary>A guest you can stab is alive and asleep.</summary>
        /// <remarks>Dead alone is not: bodies stay in the scene to be carried out.</remarks>
        public static bool IsStabbable(bool alive, bool asleep, bool drugged) {

            return alive && (asleep || drugged);
        }

        /// <summary>
        /// 0 up to 1 at the fastest downward thrust.
        /// </summary>
        /// <remarks>
        /// Below the threshold does nothing
        /// at all: halving your deliberate thrust would halve the damage with nothing
        /// to show why, which is the game lying about what you did.
        /// </remarks>
        public static float ThrustStrength(
            float downwardSpeed, float minimum, float full) {

            if (downwardSpeed < minimum) {
                return 0f;
            }

            // The upper end is at least minimum + 1, so a full speed set at or below the minimum
            // never divides by zero. At the minimum the strength is 0, not a small positive value.
            return Mathf.Clamp01(Mathf.InverseLerp(
                minimum, Mathf.Max(minimum + 1f, full), downwardSpeed));
        }

        /// <summary>
        /// Downward speed (1080p-equivalent px/s) of this frame's input. A stick's
        /// deflection is scaled to the full speed; a pointer's delta is divided by
        /// the frame time.
        /// </summary>
        public static float DownwardGestureSpeed(
            Vector2 input, bool pointer, float deltaTime, float fullSpeed) {
            // Example: a stick at -0.5 with a full speed of 5200 gives 2600. A pointer moving 20
            // pixels down in 0.01 s gives 2000.
            if (!pointer) {
                return Mathf.Max(0f, -input.y) * Mathf.Max(0f, fullSpeed);
            }
            return deltaTime > 0f ? Mathf.Max(0f, -input.y) / deltaTime : 0f;
        }

        /// <summary>
        /// Mirrors DownwardGestureSpeed for upward input, used to detect the knife being drawn
        /// back.
        /// </summary>
        public static float ForwardGestureSpeed(
            Vector2 input, bool pointer, float deltaTime, float fullSpeed) {
            if (!pointer) {
                return Mathf.Max(0f, input.y) * Mathf.Max(0f, fullSpeed);
            }
            return deltaTime > 0f ? Mathf.Max(0f, input.y) / deltaTime : 0f;
        }

        /// <summary>
        /// A quarter of the thrust start speed, never below 1.
        /// </summary>
        public static float KnifeWithdrawalThreshold(float thrustMinimum) {
            return Mathf.Max(1f, thrustMinimum * 0.25f);
        }

        /// <summary>The blade's damage, scaled by how hard the thrust was.</summary>
        /// <remarks>
        /// The weak end is a share of it rather than a flat number, so a heavier blade
        /// gains from a forceful stab as well as a harder one.
        /// </remarks>
        public static float ThrustDamage(
            float weaponDamage, float strength, float weakShare, float fullShare) {

            // Negative weapon damage counts as zero. Strength is clamped, so strengths above 1
            // deal the full share.
            return Mathf.Max(0f, weaponDamage)
                * Mathf.Lerp(
                    weakShare, fullShare, Mathf.Clamp01(strength));
        }

        /// <summary>
        /// Slow and fast ends are each floored at 0.05 s. Strength 0 takes the slow end (0.8 by
        /// default) and strength 1 the fast end (0.28).
        /// </summary>
        public static float AxeChopDuration(
            float strength, float slowSeconds, float fastSeconds) {
            return Mathf.Lerp(
                Mathf.Max(0.05f, slowSeconds),
                Mathf.Max(0.05f, fastSeconds),
                Mathf.Clamp01(strength));
        }

        /// <summary>The committed swing's physical impact, not its start, controls when it kills.</summary>
        public static float AxeImpactDelay(float duration) =>
            Mathf.Max(0.05f, duration) * 0.4f;

        /// <summary>The slow pull is weak, but the fast pull is effectively instantaneous.</summary>
        public static float AxeChopDamage(
            float weaponDamage, float victimMaximumHealth, float strength, float weakShare) {
            // Example: weapon 20, maximum health 100, weak share 0.5. Strength 0 deals 10,
            // strength 0.5 deals 55, and strength 1 deals 100. The top end is whichever of weapon
            // damage and maximum health is larger.
            return Mathf.Lerp(
                Mathf.Max(0f, weaponDamage) * Mathf.Clamp01(weakShare),
                Mathf.Max(Mathf.Max(0f, weaponDamage), Mathf.Max(0f, victimMaximumHealth)),
                Mathf.Clamp01(strength));
        }

        /// <summary>
        /// One flag per mount: any positive damage marks it. TakeCost returns 1 once and resets, so
        /// a mount costs at most one use however many hits landed.
        /// </summary>
        public struct MountedWearBudget : IPurrEquatable<SleeperStabInteraction.MountedWearBudget> {
            private bool used;
            // Accessors that the generated serializer calls (the library's weaver would add them).
            internal bool Purrnet_Get_used() => used;
            internal void Purrnet_Set_used(bool value) => used = value;
            public void RecordDamage(float applied) { if (applied > 0f) used = true; }
            public float TakeCost() { float cost = used ? 1f : 0f; used = false; return cost; }
            /// <summary>
            /// Two budgets are equal when their flags match.
            /// </summary>
            public bool PurrEquals(MountedWearBudget other) { return other.used == used; }
        }
    }
}
