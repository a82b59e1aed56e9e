/*
 * Lets players drag or carry the rigidbodies of a ragdoll or detached limb, with one grip per
 * player. On the server each grip pulls its grabbed point toward an anchor held in the player's
 * local space, using a mass-independent damped spring scaled by the mass of the chain behind it.
 * The same pass adds up outward pull per dismemberment seam, so sustained hauling builds drag
 * strain. A non-server client whose local player starts a drag runs one predicted grip through the
 * same ApplyGrip. Server snapshots, sent about 15 times a second, then nudge or snap that client's
 * bodies toward the server pose. Severing goes through the dismemberment component with alias
 * remapping, and after a sever the grips move onto the detached bodies or the piece is handed over
 * as an item.
 */
using System.Collections.Generic;
using Interaction;
using Player;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Physical
{
    /// <summary>
    /// Drag and carry interaction for ragdoll body parts and detached limbs. The server applies a compliant grip
    /// to the exact limb that was grabbed, while the dragging client predicts the same simulation and is corrected
    /// by server snapshots.
    /// </summary>
    [PreserveAttribute] public sealed class RagdollHandle : NetworkInteraction {
        /// <summary>
        /// Thresholds for IsYanked: the tether must be at least 0.85 m long and stretching at 1.6
        /// m/s or more.
        /// </summary>
        public const float YankSeparation = 0.85f;
        public const float YankStretchSpeed = 1.6f;
        /// <summary>
        /// Fixed magnitude of the snag vector passed with drag strain each step, pointed along the
        /// summed pull direction of the seam.
        /// </summary>
        const float SnagSeparationImpulse = 1.5f;
        /// <summary>
        /// One player's hold on one body. LocalPoint is in the body's space and AnchorLocalToPlayer
        /// is in the player's space, so both follow their owners as they move. LookAwaySince is -1
        /// while the player is looking at the grab point.
        /// </summary>
        public struct DragGrip : global::PurrNet.Packing.IPurrEquatable<DragGrip>, global::PurrNet.Packing.IDuplicate<DragGrip> {
            public InteractionController Player;
            public Rigidbody Body;
            public Vector3 LocalPoint;
            public Vector3 AnchorLocalToPlayer;
            public float LookAwaySince;
            public float StartedAt;
            public bool PurrEquals(DragGrip other) {
                if (global::PurrNet.Packing.PurrEquality<InteractionController>.Equals(other.Player, this.Player) && global::PurrNet.Packing.PurrEquality<UnityEngine.Rigidbody>.Equals(other.Body, Body) && other.LocalPoint == LocalPoint && other.AnchorLocalToPlayer == AnchorLocalToPlayer && other.LookAwaySince == LookAwaySince && other.StartedAt == StartedAt) { } else {
                    return false;
                }
                return true;
            }
            /// <summary>
            /// A struct copy with both object references passed through the PurrNet duplicator.
            /// </summary>
            public DragGrip Duplicate() {
                var raw = this;
                raw.Player = global::PurrNet.Packing.PurrCopy<InteractionController>.Duplicate(ref this.Player);
                raw.Body = global::PurrNet.Packing.PurrCopy<UnityEngine.Rigidbody>.Duplicate(ref Body);
                return raw;
            }
        }
        /// <summary>
        /// Server-side grips, at most one per player because OnInteractionStarted refuses a second.
        /// FixedUpdate walks the list backwards because it removes entries during the pass.
        /// </summary>
        readonly List<DragGrip> grips = new List<DragGrip>();
        /// <summary>
        /// Per-seam accumulator for one physics step: Force is the summed outward force, and
        /// Impulse is the tether directions weighted by that force.
        /// </summary>
        public struct SeamPull : global::PurrNet.Packing.IPurrEquatable<SeamPull> {
            public float Force;
            public Vector3 Impulse;
            public bool PurrEquals(SeamPull other) {
                if (other.Force == Force && other.Impulse == Impulse) { } else {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Cleared at the start of each server FixedUpdate, filled by SampleSeamPull and read by
        /// AdvanceSeamStrain, so it only ever holds the current step.
        /// </summary>
        readonly Dictionary<DismembermentPart, SeamPull> seamPulls = new();
        /// <summary>
        /// Client prediction state. ownerDragPrediction stays set from BeginOwnerDrag until a
        /// matching ConfirmOwnerDragEnd. ownerDragInputActive only gates whether force is applied,
        /// so snapshots still land after input stops.
        /// </summary>
        bool ownerDragPrediction;
        bool ownerDragInputActive;
        uint ownerDragActionId;
        DragGrip ownerGrip;
        /// <summary>
        /// In unscaled time, so the snapshot rate does not follow Time.timeScale.
        /// </summary>
        float nextDragSnapshotAt;

        [SerializeField] NetworkRagdoll ragdoll;
        [SerializeField] DetachedBodyPart detachedPart;
        [SerializeField] NetworkDismemberment dismemberment;
        [SerializeField] Rigidbody body;
        /// <summary>
        /// The order of this array defines subTargetIds (index + 1) and the layout of the snapshot
        /// arrays, so server and clients must agree on it.
        /// </summary>
        [SerializeField] Rigidbody[] draggableBodies;
        [SerializeField] bool carry;
        [Tooltip("Tracking stiffness, in 1/s^2. Mass-independent: every body reaches the anchor with the same response time, so a wrist and a torso feel identical."), Range(1f, 120f)] [SerializeField] float spring = 30f;
        [Tooltip("1 = critically damped, which means it settles without overshoot and so lands where you expect it to."), Range(0.2f, 2f)] [SerializeField] float dampingRatio = 1f;
        [Tooltip("Ceiling on tracking ACCELERATION in m/s^2, not force. Because the delivered force scales with the body being hauled, this ceiling means the same thing at every mass and cannot quietly become a constant-force mode the way a flat newton ceiling did."), Min(1f)] [SerializeField] float maximumAcceleration = 45f;
        [Tooltip("Ceiling on chainMass/grabbedMass. Without it, a chain-scaled force on a 0.5 kg wrist implies thousands of m/s^2 on that one bone before the joints transmit any of it, and light limbs snap about violently."), Range(1f, 40f)] [SerializeField] float maximumMassCompensation = 25f;
        [Tooltip("Hard ceiling on applied tether force in newtons. Drag tearing uses sustained outward load, not joint-force spikes."), Min(1f)]
        [SerializeField] float maximumForce = 360f;
        /// <summary>
        /// Distance from the player's position to the world grab point beyond which
        /// CanContinueInteraction ends the drag.
        /// </summary>
        [SerializeField, Min(1f)] float emergencyTetherDistance = 20f;
        /// <summary>
        /// At 0, looking outside the cone ends the drag on the first check.
        /// </summary>
        [SerializeField, Min(0f)] float lookAwayGrace = 0f;
        [Header("Dragging")]
        [SerializeField] bool cancelDragOnLookAway = true;
        [SerializeField, Range(15f, 180f)] float lookAwayAngle = 75f;
        [Tooltip("Speed multiplier applied to the dragger while hauling a body."), Range(0.1f, 1f)] [SerializeField] float dragMovementMultiplier = 0.6f;
        [SerializeField] bool allowSprintWhileDragging = false;
        [SerializeField, Min(0f)] float draggedAngularDamping = 4f;
        [SerializeField, Min(0.5f)] float draggedMaximumAngularVelocity = 8f;
        [SerializeField, Min(0f)] float restingAngularDamping = 0.35f;
        [SerializeField, Min(0.5f)] float restingMaximumAngularVelocity = 20f;
        [SerializeField, Min(0f)] float trunkAngularDamping = 14f;
        [SerializeField, Min(0.5f)] float trunkMaximumAngularVelocity = 2.5f;
        [Tooltip("The trunk: pelvis and torso. These get much stronger rotational damping while dragged, so the body slides instead of tipping over. Limbs keep their flop.")]
        [SerializeField] Rigidbody[] trunkBodies;
        [Tooltip("Bodies with no seam of their own that should cut at another body's seam instead.")]
        [SerializeField] Rigidbody[] severAliasSources;
        [SerializeField] Rigidbody[] severAliasTargets;
        /// <summary>
        /// Every DismembermentPart on this object, collected in Awake. AdvanceSeamStrain updates
        /// each one on every server step.
        /// </summary>
        DismembermentPart[] strainParts;
        /// <summary>
        /// Total active mass of the detached bodies after a rebind. ChainMass uses it once grips
        /// point at bodies outside draggableBodies. A new grip resets it to 0.
        /// </summary>
        float reboundChainMass;
        public override string Prompt => carry ? "Carry body" : "Drag body";
        public bool IsCarry => carry;
        /// <summary>
        /// Only a carry handle sitting on a NetworkPlayer counts. It pulls through the pelvis
        /// centre of mass and turns off owner prediction.
        /// </summary>
        public bool IsPlayerCarry => carry && GetComponent<NetworkPlayer>();
        public bool AllowsOwnerDragPrediction => !IsPlayerCarry;
        public bool IsHoldingPlayer => IsPlayerCarry && grips.Count > 0;
        public override int RequiredHands => carry ? 2 : 1;
        public override bool CancelsOnRelease => !carry;
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override Vector3 InteractionPosition => body ? body.worldCenterOfMass : base.InteractionPosition;
        public float EmergencyTetherDistance => emergencyTetherDistance;
        public override InteractionMode Mode => InteractionMode.Continuous;

        /// <summary>
        /// Fills unset references from this object. If draggableBodies is empty it takes the
        /// ragdoll's bodies, then the detached part's, then a one-element array of body. After
        /// that, body defaults to the first entry.
        /// </summary>
        void Awake() {
            if (!ragdoll) ragdoll = GetComponent<NetworkRagdoll>();
            if (!detachedPart) detachedPart = GetComponent<DetachedBodyPart>();
            if (!dismemberment) dismemberment = GetComponent<NetworkDismemberment>();
            strainParts = GetComponents<DismembermentPart>();
            if ((draggableBodies == null || draggableBodies.Length == 0))
                draggableBodies = ragdoll ? ragdoll.Bodies : detachedPart ? detachedPart.Bodies : new Rigidbody[] { body };
            if (!body && draggableBodies != null && draggableBodies.Length > 0) body = draggableBodies[0];
        }
        protected override void OnSpawned() {
            // Only the server adds the rollback component, and it keeps one that is already there.
            if (isServer && !GetComponent<global::PurrNet.ColliderRollback>()) gameObject.AddComponent<global::PurrNet.ColliderRollback>();
        }
        public override bool CanInteractAt(InteractionController player, Vector3 position, out string reason) {
            if (!base.CanInteractAt(player, position, out reason)) return false;
            if (!IsAvailable || !body) { reason = "Body is not ragdolled."; return false; }
            return true;
        }
        public override bool TryCreateInteractionHit(RaycastHit hit, out ushort subTargetId, out Vector3 localHitPoint) => TryCreateBodyReference(hit.rigidbody, hit.point, out subTargetId, out localHitPoint);
        /// <summary>
        /// Encodes a hit as index + 1 so that 0 means "no body"; the third draggable body gives 3.
        /// Bodies outside the list are rejected.
        /// </summary>
        internal bool TryCreateBodyReference(Rigidbody hitBody, Vector3 worldPoint, out ushort subTargetId, out Vector3 localHitPoint) {
            subTargetId = 0; localHitPoint = Vector3.zero;
            int index = IndexOf(hitBody);
            if (index < 0) return false;
            subTargetId = (ushort)(index + 1);
            localHitPoint = hitBody.transform.InverseTransformPoint(worldPoint);
            return true;
        }
        /// <summary>
        /// Maps a subTargetId back to a body and a world point. It succeeds only if an enabled
        /// collider on that body's own object lies within 5 cm of the point (0.0025 is 0.05
        /// squared).
        /// </summary>
        public override bool TryResolveInteractionHit(ushort subTargetId, Vector3 localHitPoint, Vector3 requestedWorldPoint, out Vector3 worldPoint, out Rigidbody hitBody) {
            worldPoint = default; hitBody = null;
            Rigidbody candidate = GetDraggableBody(subTargetId);
            if (!candidate || !IsAvailable) return false;
            worldPoint = candidate.transform.TransformPoint(localHitPoint);
            foreach (var collider in candidate.GetComponents<Collider>()) {
                if (!collider || !collider.enabled || (collider.ClosestPoint(worldPoint) - worldPoint).sqrMagnitude > 0.0025f) continue;
                hitBody = candidate;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Besides validating, this advances the look-away timer. The copy of the grip is written
        /// back because DragGrip is a struct, and TryGetGrip has already proven the index exists.
        /// </summary>
        public override bool CanContinueInteraction(InteractionController player, out string reason) {
            if (LockedByRule(out reason)) return false;
            if (!player || !player.CanStartInteraction || !IsAvailable || !TryGetGrip(player, out var grip) || !grip.Body) { reason = "Body drag is no longer valid."; return false; }
            var grabPoint = grip.Body.transform.TransformPoint(grip.LocalPoint);
            if (Vector3.Distance(player.transform.position, grabPoint) > emergencyTetherDistance) { reason = "Body tether exceeded."; return false; }
            float age = grip.LookAwaySince;
            bool held = HoldsLookAway(player, grabPoint, ref age);
            grip.LookAwaySince = age;
            grips[IndexOfGrip(player)] = grip;
            if (!held) { reason = "Looked away from the body."; return false; }
            reason = string.Empty; return true;
        }
        /// <summary>
        /// Carry and a disabled option always pass. Inside the cone the timer resets to -1. Outside
        /// it, the first call stamps the time. With a 0.5 s grace that starts at t=10, the check
        /// passes at 10.4 and fails at 10.5.
        /// </summary>
        bool HoldsLookAway(InteractionController player, Vector3 grabPoint, ref float lookAwaySince) {
            if (carry || !cancelDragOnLookAway) return true;
            var look = player.AimRay;
            if (IsWithinLookCone(look.direction, grabPoint - look.origin, lookAwayAngle)) {
                lookAwaySince = -1f;
                return true;
            }
            if (lookAwayGrace <= 0f) return false;
            if (lookAwaySince < 0f) lookAwaySince = Time.time;
            return Time.time - lookAwaySince < lookAwayGrace;
        }
        public static bool IsWithinLookCone(Vector3 lookDirection, Vector3 toGrabPoint, float maxAngle) {
            // A zero-length look or offset counts as inside the cone.
            if (toGrabPoint.sqrMagnitude < 1e-8f || lookDirection.sqrMagnitude < 1e-8f) return true;
            return Vector3.Angle(lookDirection, toGrabPoint) <= maxAngle;
        }
        /// <summary>
        /// Returns null for 0 or an index past the array. The guard on 0 keeps the -1 index from
        /// being used.
        /// </summary>
        public Rigidbody GetDraggableBody(ushort subTargetId) {
            int index = subTargetId - 1;
            if (subTargetId == 0 || draggableBodies == null || index >= draggableBodies.Length) return null;
            return draggableBodies[index];
        }
        /// <summary>
        /// Only draggable bodies qualify, and the alias-resolved body is the one the dismemberment
        /// component judges.
        /// </summary>
        public bool CanSeverFromImpact(Rigidbody target) => IsAvailable && dismemberment && IndexOf(target) >= 0 && dismemberment.CanSeverFromImpact(ResolveSeverBody(target));
        internal DismembermentResult ServerSeverFromImpact(Rigidbody target, Vector3 impulse) {
            if (!dismemberment || IndexOf(target) < 0) return DismembermentResult.InvalidPart;
            return dismemberment.ServerSeverFromImpact(ResolveSeverBody(target), impulse);
        }
        public bool CanSeverWithTool(Rigidbody target, PhysicalItem tool) => IsAvailable && dismemberment && IndexOf(target) >= 0 && dismemberment.CanSeverWithTool(ResolveSeverBody(target), tool);
        /// <summary>
        /// Treats the two arrays as index-matched pairs and ignores entries past the shorter one.
        /// The first source match whose target is set wins; otherwise the body itself is returned.
        /// </summary>
        Rigidbody ResolveSeverBody(Rigidbody target) {
            if (!target || severAliasSources == null || severAliasTargets == null) return target;
            int count = Mathf.Min(severAliasSources.Length, severAliasTargets.Length);
            for (int i = 0; i < count; i++) if (severAliasSources[i] == target && severAliasTargets[i]) return severAliasTargets[i];
            return target;
        }

        /// <summary>
        /// Checks how fast the point is pulling away along the tether. With offset (1,0,0) and
        /// relative velocity (-2,0,0), the stretch is 1 ≥ 0.85 and the separation speed is 2 ≥ 1.6,
        /// so it counts as yanked.
        /// </summary>
        public static bool IsYanked(Vector3 tetherOffset, Vector3 relativeVelocity) {
            float stretch = tetherOffset.magnitude;
            if (stretch < YankSeparation) return false;
            return -Vector3.Dot(relativeVelocity, tetherOffset / stretch) >= YankStretchSpeed;
        }

        int IndexOfGrip(InteractionController player) {
            for (int i = 0; i < grips.Count; i++) if (grips[i].Player == player) return i;
            return -1;
        }
        bool TryGetGrip(InteractionController player, out DragGrip grip) {
            int index = IndexOfGrip(player);
            grip = index >= 0 ? grips[index] : default;
            return index >= 0;
        }
        /// <summary>
        /// Server only: the anchor stored in the player's local space when the grip began.
        /// </summary>
        public bool TryGetServerDragAnchor(InteractionController player, out Vector3 anchor) {
            anchor = default;
            if (!isServer || !TryGetGrip(player, out var grip)) return false;
            anchor = grip.AnchorLocalToPlayer;
            return true;
        }
        /// <summary>
        /// Ignores bodies outside the draggable list and players who already hold a grip. A player
        /// carry swaps in the pelvis and its centre of mass. Because the anchor is taken at the hit
        /// point, the starting tether is zero. It then applies the movement penalty and dragged
        /// damping.
        /// </summary>
        protected override void OnInteractionStarted(InteractionController player, Vector3 hitPoint, Rigidbody hitBody) {
            Rigidbody rb = IndexOf(hitBody) >= 0 ? hitBody : null;
            if (!rb || IndexOfGrip(player) >= 0) return;
            if (IsPlayerCarry) { rb = PlayerCarryBody(rb); hitPoint = rb.worldCenterOfMass; }
            reboundChainMass = 0f;
            grips.Add(new DragGrip { Player = player, Body = rb, LocalPoint = rb.transform.InverseTransformPoint(hitPoint), AnchorLocalToPlayer = player.transform.InverseTransformPoint(hitPoint), LookAwaySince = -1f, StartedAt = Time.time });
            player.ServerSetBodyDrag(dragMovementMultiplier, allowSprintWhileDragging);
            SetDraggedDamping(true);
        }
        /// <summary>
        /// Zeroes the dragger's tension display, removes the grip and restores movement. Resting
        /// damping returns only when no grips remain.
        /// </summary>
        protected override void OnInteractionCancelled(InteractionController player) {
            int index = IndexOfGrip(player);
            if (index < 0) return;
            SendDragTension(player, 0f);
            grips.RemoveAt(index); ServerEndDragPenalty(player);
            if (grips.Count == 0) SetDraggedDamping(false);
        }
        /// <summary>
        /// After releasing, a hold longer than 0.2 s throws the body. Speed runs from 2 to 6 m/s by
        /// charge, so a charge of 0.5 gives 4 m/s along the aim. VelocityChange gives every
        /// non-kinematic limb the same speed whatever its mass.
        /// </summary>
        public bool ServerReleasePlayer(InteractionController player, float heldSeconds, Vector3 aim) {
            if (!isServer || !IsPlayerCarry || !TryGetGrip(player, out _)) return false;
            OnInteractionCancelled(player);
            if (heldSeconds > 0.2f && ragdoll) {
                Vector3 impulse = aim.normalized * Mathf.Lerp(2f, 6f, InteractionController.PlayerThrowCharge(heldSeconds));
                foreach (var limb in ragdoll.Bodies) if (limb && !limb.isKinematic) limb.AddForce(impulse, ForceMode.VelocityChange);
            }
            return true;
        }
        void FixedUpdate() {
            // Predicting client: it applies force only while input is active and skips seam
            // sampling. Losing a reference only stops input; the prediction state waits for
            // ConfirmOwnerDragEnd.
            if (!isServer && ownerDragPrediction) {
                if (!ownerGrip.Player || !ownerGrip.Body) { EndOwnerDrag(); return; }
                if (ownerDragInputActive) ApplyGrip(ownerGrip, true);
                return;
            }
            if (!isServer) return;
            seamPulls.Clear();
            // Iterates backwards because both branches below remove entry i.
            for (int i = grips.Count - 1; i >= 0; i--) {
                var grip = grips[i];
                var draggerPlayer = grip.Player ? grip.Player.GetComponent<NetworkPlayer>() : null;
                // OnInteractionCancelled removes this same entry. That is safe here because of the
                // backward loop.
                if (draggerPlayer && draggerPlayer.IsSleeping) { OnInteractionCancelled(grip.Player); continue; }
                if (!grip.Player || !grip.Body) {
                    SendDragTension(grip.Player, 0f);
                    ServerEndDragPenalty(grip.Player);
                    grips.RemoveAt(i);
                    if (grips.Count == 0) SetDraggedDamping(false);
                    continue;
                }
                ApplyGrip(grip);
            }
            AdvanceSeamStrain();
            // Throttles snapshots and tension updates to 15 per second.
            if (Time.unscaledTime >= nextDragSnapshotAt) {
                nextDragSnapshotAt = Time.unscaledTime + 1f / 15f;
                SendOwnerDragSnapshots();
            }
        }
        void ApplyGrip(DragGrip grip, bool predicting = false) {
            var dragger = grip.Player; var rigidbody = grip.Body;
            // A carry aims 0.35 m above the carry position; a drag uses the player's anchor
            // mapping.
            Vector3 anchor = carry
                ? dragger.CarryPosition + Vector3.up * 0.35f
                : dragger.DragAnchorWorld(grip.AnchorLocalToPlayer);
            // A player carry eases from the original grab anchor to the carry anchor over 0.3 s
            // with smoothstep. At 0.15 s the input is 0.5, so the anchor sits halfway.
            if (IsPlayerCarry) anchor = Vector3.Lerp(dragger.transform.TransformPoint(grip.AnchorLocalToPlayer), anchor, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - grip.StartedAt) / 0.3f)));
            Vector3 world = rigidbody.transform.TransformPoint(grip.LocalPoint);
            Vector3 tether = anchor - world;
            Vector3 relativeVelocity = rigidbody.GetPointVelocity(world) - dragger.DragAnchorVelocity(anchor - dragger.transform.position);
            // A drag pulls only horizontally, so vertical tether and velocity are dropped.
            if (!carry) { tether = Vector3.ProjectOnPlane(tether, Vector3.up); relativeVelocity = Vector3.ProjectOnPlane(relativeVelocity, Vector3.up); }
            // Mass-independent tracking, scaled up by the chain behind this body.
            Vector3 tracking = TetherAcceleration(tether, relativeVelocity, spring, dampingRatio, maximumAcceleration);
            // For a 0.5 kg wrist on a 60 kg chain with a cap of 25, the hauling mass is clamp(60,
            // 0.5, 12.5) = 12.5. A full 45 m/s² then gives 562.5 N, which maximumForce clamps to
            // 360.
            float compensation = HaulingMass(rigidbody.mass, ChainMass(rigidbody), maximumMassCompensation);
            Vector3 impulse = Vector3.ClampMagnitude(tracking * compensation, maximumForce);
            // A carried player is lifted through the centre of mass so the force does not twist the body;
            // a drag pulls at the grabbed point.
            if (IsPlayerCarry) rigidbody.AddForce(impulse, ForceMode.Force);
            else rigidbody.AddForceAtPosition(impulse, world, ForceMode.Force);
            // Seam strain comes only from server-side grips.
            if (!predicting) SampleSeamPull(grip, world, tether, impulse);
        }
        // Owner prediction: the dragger is on this machine, so the drag tracks keystrokes with no network round-trip in it.
        // The server still decides who can grab what and what every other client sees, and it corrects us if we drift.
        public void BeginOwnerDrag(InteractionController player, ushort subTargetId, Vector3 localHitPoint, uint actionId) {
            // Refused on the server, for player carry, when a prediction is already running, and
            // for non-local players. The anchor is rebuilt from the local point, and the snapshot
            // tick is reset so the first snapshot may snap the bodies.
            if (!AllowsOwnerDragPrediction || isServer || ownerDragPrediction || !player || !player.IsLocallyControlled || !IsAvailable) return;
            var candidate = GetDraggableBody(subTargetId);
            if (!candidate) return;
            ownerGrip = new DragGrip { Player = player, Body = candidate, LocalPoint = localHitPoint, AnchorLocalToPlayer = player.transform.InverseTransformPoint(candidate.transform.TransformPoint(localHitPoint)), LookAwaySince = -1f, StartedAt = Time.time };
            ownerDragActionId = actionId;
            lastOwnerSnapshotTick = double.NegativeInfinity;
            ownerDragPrediction = true; ownerDragInputActive = true;
            if (ragdoll) ragdoll.SetOwnerDragPrediction(true);
            if (detachedPart) detachedPart.SetOwnerDragPrediction(true);
            SetDraggedDamping(true);
            InteractionLatencyTelemetry.Record(actionId, "body.drag.visible", this, 0f);
        }
        /// <summary>
        /// Prefers the ragdoll pelvis if it is draggable, then the handle's main body, then the
        /// clicked one.
        /// </summary>
        Rigidbody PlayerCarryBody(Rigidbody clicked) {
            var pelvisBody = ragdoll && ragdoll.Pelvis ? ragdoll.Pelvis.GetComponent<Rigidbody>() : null;
            if (pelvisBody && IndexOf(pelvisBody) >= 0) return pelvisBody;
            return body ? body : clicked;
        }
        /// <summary>
        /// Only stops applying force. Prediction and snapshot blending continue until
        /// ConfirmOwnerDragEnd.
        /// </summary>
        public void EndOwnerDrag() { if (!ownerDragPrediction) return; ownerDragInputActive = false; }
        /// <summary>
        /// Swaps the predicted anchor for the server's, and only for the current action id.
        /// </summary>
        public void ConfirmOwnerDragAnchor(uint actionId, Vector3 anchor) { if (!ownerDragPrediction || actionId != ownerDragActionId) return; ownerGrip.AnchorLocalToPlayer = anchor; }
        /// <summary>
        /// Full teardown of prediction, ignored for any other action id. It also restores resting
        /// damping and the components' prediction flags.
        /// </summary>
        public void ConfirmOwnerDragEnd(uint actionId) {
            if (!ownerDragPrediction || actionId != ownerDragActionId) return;
            ownerDragPrediction = false; ownerDragInputActive = false; ownerDragActionId = 0; ownerGrip = default; SetDraggedDamping(false);
            if (ragdoll) ragdoll.SetOwnerDragPrediction(false);
            if (detachedPart) detachedPart.SetOwnerDragPrediction(false);
        }
        // The server sends its pose of every body to each dragger on an unreliable channel at a gentle rate, so the
        // dragger's predicted copy is pulled toward the authority instead of snapping onto it.
        void SendOwnerDragSnapshots() {
            // Builds one set of pose arrays for all draggers. Missing bodies leave zero entries at
            // their index so the layout still matches.
            if (draggableBodies == null || draggableBodies.Length == 0) return;
            var positions = new Vector3[draggableBodies.Length];
            var rotations = new Quaternion[draggableBodies.Length];
            var velocities = new Vector3[draggableBodies.Length];
            for (int i = 0; i < draggableBodies.Length; i++) {
                var rigidbody = draggableBodies[i];
                if (!rigidbody) continue;
                positions[i] = rigidbody.position; rotations[i] = rigidbody.rotation; velocities[i] = rigidbody.linearVelocity;
            }
            // Falls back to tick 0 when there is no tick module.
            double tick = networkManager?.tickModule?.syncedPreciseTick ?? 0;
            foreach (var grip in grips) {
                if (!grip.Player || grip.Player.OwnerId == null) continue;
                // The tension shown is the drag strain of the seam behind the gripped body, or 0
                // without one.
                var severPart = dismemberment && grip.Body ? dismemberment.GetPart(ResolveSeverBody(grip.Body)) : null;
                SendDragTension(grip.Player, severPart ? severPart.DragStrain : 0f);
                DragSnapshotTargetRpc(grip.Player.OwnerId.Value, grip.Player.ActiveServerActionId, tick, positions, rotations, velocities);
            }
        }
        [TargetRpc(global::PurrNet.Transports.Channel.Unreliable)] void DragSnapshotTargetRpc(PlayerID player, uint actionId, double tick, Vector3[] positions, Quaternion[] rotations, Vector3[] velocities) {
            // Drops snapshots for other actions, stale or repeated ticks, and arrays whose lengths
            // do not match this handle's bodies.
            if (!ownerDragPrediction || actionId != ownerDragActionId || tick <= lastOwnerSnapshotTick || draggableBodies == null || positions == null || rotations == null || velocities == null || positions.Length != draggableBodies.Length || rotations.Length != draggableBodies.Length || velocities.Length != draggableBodies.Length) return;
            bool firstSnapshot = double.IsNegativeInfinity(lastOwnerSnapshotTick);
            lastOwnerSnapshotTick = tick;
            var tickModule = networkManager?.tickModule;
            // How old the snapshot is, used to extrapolate the server pose. Three ticks behind at
            // 0.02 s per tick gives 0.06 s; the age is clamped to 0–0.15 s.
            float packetAge = tickModule != null ? Mathf.Clamp((float)((tickModule.syncedPreciseTick - tick) * tickModule.tickDelta), 0f, 0.15f) : 0f;
            InteractionLatencyTelemetry.Record(actionId, "body.drag.packet.age", this, packetAge); float worstBlend = 0f, gripBlend = 0f;
            bool snapAll = false;
            // On the first snapshot, any body more than 1 m off its extrapolated target snaps
            // every body at once.
            if (firstSnapshot)
                for (int i = 0; i < draggableBodies.Length; i++)
                    if (draggableBodies[i] && Vector3.Distance(draggableBodies[i].position, positions[i] + velocities[i] * packetAge) > 1f) { snapAll = true; break; }
            for (int index = 0; index < draggableBodies.Length; index++) {
                var rigidbody = draggableBodies[index]; if (!rigidbody) continue;
                // Carry the body where the authority has it by now, then blend through the gap instead of teleporting.
                var target = positions[index] + velocities[index] * packetAge;
                float blend = Vector3.Distance(rigidbody.position, target);
                worstBlend = Mathf.Max(worstBlend, blend); if (rigidbody == ownerGrip.Body) gripBlend = blend;
                // Bodies more than 3 m off snap. Otherwise each snapshot moves at most 0.04 m and
                // 3 degrees and closes 15% of the velocity gap, which at 15 Hz corrects up to 0.6
                // m/s of drift.
                if (blend > 3f || snapAll) { rigidbody.position = target; rigidbody.rotation = rotations[index]; rigidbody.linearVelocity = velocities[index]; }
                else { rigidbody.position = Vector3.MoveTowards(rigidbody.position, target, 0.04f); rigidbody.rotation = Quaternion.RotateTowards(rigidbody.rotation, rotations[index], 3f); rigidbody.linearVelocity = Vector3.Lerp(rigidbody.linearVelocity, velocities[index], 0.15f); }
            }
            InteractionLatencyTelemetry.Record(actionId, "body.drag.correction", this, worstBlend);
            InteractionLatencyTelemetry.Record(actionId, "body.drag.grip.correction", this, gripBlend);
        }
        /// <summary>
        /// Clamps the chain mass between the grabbed mass and grabbed × compensation. The grabbed
        /// mass is floored at 0.01 and the compensation at 1.
        /// </summary>
        public static float HaulingMass(float grabbedMass, float chainMass, float maximumCompensation) {
            grabbedMass = Mathf.Max(0.01f, grabbedMass);
            float ceiling = grabbedMass * Mathf.Max(1f, maximumCompensation);
            return Mathf.Clamp(chainMass, grabbedMass, ceiling);
        }

        /// <summary>
        /// The player grabbing at <paramref name="anchorOffset"/> from their own origin while turning at
        /// <paramref name="yawDegreesPerSecond"/> is also translating by <paramref name="dragger"/>, so the held point's
        /// velocity is that plus the rotation's (omega cross r) contribution. Ignoring the second term makes the spring
        /// chase forever during any turn and reads as the body lagging.
        /// </summary>
        public static Vector3 AnchorVelocity(Vector3 dragger, float yawDegreesPerSecond, Vector3 anchorOffset) {
            // Yaw is taken about world up. At 90°/s with offset (0,0,1), omega is about 1.571
            // rad/s and the turn adds about (1.571,0,0) m/s.
            var omega = Vector3.up * (yawDegreesPerSecond * Mathf.Deg2Rad);
            return dragger + Vector3.Cross(omega, anchorOffset);
        }

        /// <summary>
        /// Damped spring acceleration toward <paramref name="offset"/>, clamped. Mass-independent on purpose:
        /// a feather and a log both reach the anchor with the same response time.
        /// </summary>
        public static Vector3 TetherAcceleration(Vector3 offset, Vector3 relativeVelocity, float stiffness, float ratio, float maximumAcceleration) {
            // With stiffness 30 and ratio 1, the damping coefficient is 2√30 ≈ 10.95. A 1 m offset
            // at rest gives 30 m/s², and 2 m gives 60, clamped to 45.
            stiffness = Mathf.Max(0f, stiffness);
            float natural = Mathf.Sqrt(stiffness);
            var acceleration = offset * stiffness - relativeVelocity * (2f * natural * Mathf.Max(0f, ratio));
            return Vector3.ClampMagnitude(acceleration, Mathf.Max(0f, maximumAcceleration));
        }
        /// <summary>
        /// A body outside the draggable list, such as a rebound detached limb, uses
        /// reboundChainMass when set, else its own mass. Otherwise the mass of active draggable
        /// bodies is summed, with a fallback to the body or 1 kg.
        /// </summary>
        float ChainMass(Rigidbody activeBody) {
            if (activeBody && IndexOf(activeBody) < 0) return reboundChainMass > 0.01f ? reboundChainMass : activeBody.mass;
            if (draggableBodies == null) return activeBody ? activeBody.mass : 1f;
            float mass = 0f;
            for (int i = 0; i < draggableBodies.Length; i++) { var body = draggableBodies[i]; if (body && body.gameObject.activeInHierarchy) mass += body.mass; }
            return mass > 0.01f ? mass : (activeBody ? activeBody.mass : 1f);
        }

        void SampleSeamPull(DragGrip grip, Vector3 grabPoint, Vector3 offset, Vector3 force) {
            // Samples only when drag tearing is allowed and DragTearState accepts this grip's age
            // and stretch.
            if (!dismemberment || !dismemberment.CanTearByDragging || !DragTearState.EligiblePull(Time.time - grip.StartedAt, offset.magnitude)) return;
            var severPart = dismemberment.GetPart(ResolveSeverBody(grip.Body));
            if (!severPart || dismemberment.IsSevered(severPart.Region) || !severPart.DragSeamAvailable) return;
            // Several grips on the same seam add their pull together in one step.
            seamPulls.TryGetValue(severPart, out var pull);
            float outward = severPart.OutwardDragForce(force, grabPoint, offset);
            pull.Force += outward;
            pull.Impulse += offset.normalized * outward;
            seamPulls[severPart] = pull;
        }

        /// <summary>
        /// Every part gets a call each step. Ineligible parts are reset, and parts with no pull
        /// this step are passed zero force and zero snag. The first source body keys the part in
        /// the strain call.
        /// </summary>
        void AdvanceSeamStrain() {
            if (strainParts == null || !dismemberment) return;
            foreach (var part in strainParts) {
                if (!part) continue;
                if (!dismemberment.CanTearByDragging || dismemberment.IsSevered(part.Region) || !part.DragSeamAvailable) { part.ResetDragStrain(); continue; }
                seamPulls.TryGetValue(part, out var pull);
                var snag = pull.Impulse.sqrMagnitude > 1e-6f ? pull.Impulse.normalized * SnagSeparationImpulse : Vector3.zero;
                dismemberment.ServerApplyDragStrain(part.SourceBodies[0], pull.Force, Time.fixedDeltaTime, snag);
            }
        }
        /// <summary>
        /// Resets all strain and the per-step pulls; called on despawn.
        /// </summary>
        void ClearStrain() {
            if (strainParts != null) foreach (var part in strainParts) if (part) part.ResetStrain();
            seamPulls.Clear();
        }

        /// <summary>
        /// Skipped for players without an owner connection, since the RPC targets that owner.
        /// </summary>
        void SendDragTension(InteractionController player, float progress) {
            if (!player || player.OwnerId == null) return;
            DragTensionTargetRpc(player.OwnerId.Value, player, progress);
        }
        /// <summary>
        /// Only the locally controlled player's presentation shows the tension.
        /// </summary>
        [TargetRpc(global::PurrNet.Transports.Channel.Unreliable)] void DragTensionTargetRpc(PlayerID owner, InteractionController player, float progress) {
            if (!player || !player.IsLocallyControlled) return;
            var presentation = player.GetComponent<PlayerPresentation>();
            if (presentation) presentation.SetDragTension(progress);
        }
        /// <summary>
        /// Restores full speed and sprint.
        /// </summary>
        void ServerEndDragPenalty(InteractionController player) { if (player) player.ServerSetBodyDrag(1f, true); }

        // While dragged, bodies get stronger angular damping and a lower spin cap, the trunk stronger still, so the
        // body slides instead of spinning or tipping over. The resting values return on release.
        void SetDraggedDamping(bool dragged) {
            // The client's prediction also uses this method, so its bodies get the same damping
            // while dragging.
            if (draggableBodies == null) return;
            for (int i = 0; i < draggableBodies.Length; i++) {
                var rigidbody = draggableBodies[i]; if (!rigidbody) continue;
                bool trunk = dragged && IsTrunk(rigidbody);
                rigidbody.angularDamping = !dragged ? restingAngularDamping : trunk ? trunkAngularDamping : draggedAngularDamping;
                rigidbody.maxAngularVelocity = !dragged ? restingMaximumAngularVelocity : trunk ? trunkMaximumAngularVelocity : draggedMaximumAngularVelocity;
            }
        }
        bool IsTrunk(Rigidbody candidate) {
            if (trunkBodies == null) return false;
            for (int i = 0; i < trunkBodies.Length; i++) if (trunkBodies[i] == candidate) return true;
            return false;
        }

        // After a sever, grips on the severed part move onto the detached bodies so the draggers keep holding the limb.
        internal void ServerRebindSeveredPart(DismembermentPart part, DetachedBodyPart detached) {
            if (!part || !detached || detached.Bodies == null) return;
            var item = detached.GetComponent<PhysicalItem>();
            if (item && item.Definition && item.Definition.CarryMode != CarryMode.DragOnly) {
                // A carriable severed piece goes to the first dragger of that part who can take it;
                // the other draggers of the part let go.
                var fromGrip = new List<InteractionController>();
                // The handover loops below walk this copy rather than grips.
                foreach (var grip in grips)
                    if (grip.Player && grip.Body && part.Contains(ResolveSeverBody(grip.Body))) fromGrip.Add(grip.Player);
                InteractionController tookPiece = null;
                foreach (var candidate in fromGrip) {
                    if (candidate.ServerTakeSeveredPart(this, item)) { tookPiece = candidate; break; }
                }
                // If no dragger takes the piece, the code falls through to rebinding.
                if (tookPiece) {
                    foreach (var other in fromGrip) {
                        if (other != tookPiece) other.ServerFinishBodyDrag(this);
                    }
                    part.ResetStrain();
                    return;
                }
            }
            bool anyAffected = false;
            for (int i = 0; i < grips.Count; i++) {
                var grip = grips[i];
                if (!grip.Body) continue;
                // The part's body index is also the index into the detached bodies. A body without
                // a counterpart keeps its grip unchanged.
                int index = part.IndexOf(ResolveSeverBody(grip.Body));
                if (index < 0 || index >= detached.Bodies.Length || !detached.Bodies[index]) continue;
                var worldPoint = grip.Body.transform.TransformPoint(grip.LocalPoint);
                grip.Body = detached.Bodies[index];
                grip.LocalPoint = grip.Body.transform.InverseTransformPoint(worldPoint);
                grips[i] = grip;
                anyAffected = true;
            }
            if (!anyAffected) return;
            part.ResetStrain();
            // Recomputes the chain mass from the active detached bodies, which ChainMass then uses
            // for the rebound grips.
            reboundChainMass = 0f;
            if (detached.Bodies != null)
                foreach (var body in detached.Bodies) if (body && body.gameObject.activeInHierarchy) reboundChainMass += body.mass;
        }

        /// <summary>
        /// Resolves the alias body to its part and severs that part by id.
        /// </summary>
        internal DismembermentResult ServerTrySeverWithTool(Rigidbody target, PhysicalItem tool, Vector3 impulse) {
            if (!dismemberment || IndexOf(target) < 0) return DismembermentResult.InvalidPart;
            var part = dismemberment.GetPart(ResolveSeverBody(target));
            if (!part) return DismembermentResult.InvalidPart;
            return dismemberment.ServerTrySeverWithTool(part.PartId, tool, impulse);
        }

        /// <summary>
        /// True while the ragdoll is ragdolled or the detached part reports itself available.
        /// </summary>
        bool IsAvailable => (ragdoll && ragdoll.IsRagdolled) || (detachedPart && detachedPart.IsAvailable);
        int IndexOf(Rigidbody candidate) {
            if (!candidate || draggableBodies == null) return -1;
            for (int i = 0; i < draggableBodies.Length; i++) if (draggableBodies[i] == candidate) return i;
            return -1;
        }
        /// <summary>
        /// Negative infinity means no snapshot has been applied yet in the current prediction.
        /// </summary>
        double lastOwnerSnapshotTick = double.NegativeInfinity;
        protected override void OnDespawned() {
            // Passing its own action id makes ConfirmOwnerDragEnd tear down any running
            // prediction. Then each remaining grip's tension and movement penalty are reset before
            // the list is cleared.
            ConfirmOwnerDragEnd(ownerDragActionId); ClearStrain(); SetDraggedDamping(false);
            foreach (var grip in grips) { SendDragTension(grip.Player, 0f); ServerEndDragPenalty(grip.Player); }
            grips.Clear(); base.OnDespawned();
        }
    }
}
