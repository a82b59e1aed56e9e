/*
 * Switches a character between animated control and a simulated ragdoll, with the server as the
 * only writer of two synced values: whether the character is ragdolled and a recovery state
 * describing a timed get-up. Server paths such as ServerKnockDown, SetRagdolled and the deadline
 * checks in Update write those values, and every machine reacts through ApplyState and
 * ApplyRecovery. Those handlers toggle kinematic bodies, colliders, the character controller,
 * replicated bones and presentation. Going down copies the animated pose into the bodies and
 * rebinds joint anchors. Standing up derives a root pose from the pelvis using ground raycasts, a
 * capsule overlap or a navmesh sample. Collision ignores between the character's own colliders,
 * and with a seat surface, are recorded in lists and undone in FixedUpdate once they no longer
 * apply.
 */
namespace Physical
{
    using System;
    using System.Collections.Generic;
    using Actors;
    using Interaction;
    using global::PurrNet;
    using global::PurrNet.Packing;
    using Player;
    using UnityEngine;
    using UnityEngine.AI;
    using UnityEngine.Scripting;

    /// <summary>
    /// Networked ragdoll that knocks a character down and stands it back up.
    /// </summary>
    [Preserve]
    public sealed class NetworkRagdoll : NetworkBehaviour
    {
        /// <summary>
        /// Each reference left empty in the inspector is looked up on this GameObject in Awake;
        /// where one is still missing, the steps that use it are skipped.
        /// </summary>
        [SerializeField] private PlayerMotor motor;
        [SerializeField] private InteractionController interactions;
        [SerializeField] private PlayerPresentation presentation;
        [SerializeField] private NetworkDismemberment dismemberment;
        [SerializeField] private NetworkBones networkBones;
        [SerializeField] private CharacterController character;
        /// <summary>
        /// Activated only while ragdolled and in a playable role; its presence alone makes
        /// OwnsColliders true.
        /// </summary>
        [SerializeField] private GameObject physicsRoot;
        [SerializeField] private Transform pelvis;
        /// <summary>
        /// Paired by index with bodies in CopyAnimatedPose; only the first min(animatedBones,
        /// bodies) pairs are copied.
        /// </summary>
        [SerializeField] private Transform[] animatedBones;
        /// <summary>
        /// The same index also addresses restPositions and restRotations, which Awake sizes to this
        /// array.
        /// </summary>
        [SerializeField] private Rigidbody[] bodies;
        /// <summary>
        /// Enabled only while ragdolled, so these shapes do not collide during animated control.
        /// </summary>
        [SerializeField] private Collider[] bodyColliders;
        /// <summary>
        /// The server enters ragdoll in OnSpawned when this is set and the synced value is still
        /// false.
        /// </summary>
        [SerializeField] private bool startRagdolled;
        /// <summary>
        /// Zero means SetRagdolled arms no deadline, while ServerKnockDown falls back to two
        /// seconds instead.
        /// </summary>
        [SerializeField, Min(0f)] private float autoRecoverSeconds;

        /// <summary>
        /// Length of a timed get-up, used both for the synced Duration and for the server's
        /// recoveryEndsAt timer.
        /// </summary>
        private const float GuestGetUpSeconds = 0.5f;

        [Header("Joint Solving")]
        [Tooltip("Solver iterations while ragdolled. Unity does not serialize " +
            "these on a Rigidbody, so they must be set at runtime; the project " +
            "default of 6/1 cannot converge ten hard-limited joints at these " +
            "mass ratios, which is what makes the hinges look loose and jittery.")]
        [SerializeField, Range(6, 40)] private int solverIterations = 16;
        /// <summary>
        /// Applied to every body each time ApplyState runs, together with the iteration count
        /// above.
        /// </summary>
        [SerializeField, Range(1, 20)] private int solverVelocityIterations = 8;
        /// <summary>
        /// Guest actors are capped lower, at min(this, 8), in StabilizeGuestBodies.
        /// </summary>
        [SerializeField, Min(1f)] private float maximumAngularVelocity = 20f;
        /// <summary>
        /// ownerAuth is false, so only the server writes it; an owning client has to go through
        /// SetRagdolledServerRpc.
        /// </summary>
        [SerializeField] private SyncVar<bool> ragdolled = new(default, ownerAuth: false);
        /// <summary>
        /// Set by BeginGuestRecovery and reset to default to end or cancel a get-up; default has
        /// Active false.
        /// </summary>
        [SerializeField] private SyncVar<RecoveryState> recovery = new(default, ownerAuth: false);

        [Serializable]
        public struct RecoveryState : IPurrEquatable<RecoveryState>
        {
            public bool Active;
            /// <summary>
            /// A synced precise tick; RecoveryProgress converts the tick difference to seconds
            /// using tickDelta.
            /// </summary>
            public double StartTick;
            public float Duration;
            /// <summary>
            /// Root pose the character was placed at when the get-up started.
            /// </summary>
            public Vector3 RootPosition;
            public Quaternion RootRotation;

            /// <summary>
            /// Compares all five fields exactly; the rotation goes through PurrEquality rather than
            /// Quaternion's ==, which is approximate.
            /// </summary>
            public bool PurrEquals(RecoveryState other) =>
                other.Active == Active && other.StartTick == StartTick &&
                other.Duration == Duration && other.RootPosition == RootPosition &&
                PurrEquality<Quaternion>.Equals(other.RootRotation, RootRotation);
        }

        /// <summary>
        /// Pairs this component switched to ignored. Only pairs that were not already ignored are
        /// recorded, so restoring them does not undo an ignore set elsewhere.
        /// </summary>
        private readonly List<(Collider first, Collider second)> ignoredOwnPairs = new();
        /// <summary>
        /// Ragdoll shapes that began deep inside the seat surface, with collision against that
        /// surface suspended until they separate.
        /// </summary>
        private readonly List<(Rigidbody body, Collider shape, Collider surface)> seatedContacts = new();

        /// <summary>
        /// Runs on the server when a seated character goes ragdoll. Shapes starting more than 5 mm
        /// inside the seat stop colliding with it, so they settle instead of being pushed out;
        /// UpdateSeatedContactSettling re-enables each pair once it separates.
        /// </summary>
        private void BeginSeatedContactSettling()
        {
            if (!seatedSurfaceRoot) return;
            // Flushes the pose just written by CopyAnimatedPose into the physics scene so the
            // overlap and penetration queries see it.
            Physics.SyncTransforms();
            foreach (var shape in ragdollCollisionShapes)
            {
                if (!shape || !shape.enabled || !shape.attachedRigidbody) continue;
                // bounds is a world-space axis-aligned box, so this query is coarse;
                // ComputePenetration below gives the exact test.
                var hits = Physics.OverlapBox(shape.bounds.center, shape.bounds.extents,
                    Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
                foreach (var surface in hits)
                {
                    // Keeps only colliders under the seat root and outside this character,
                    // skipping pairs already ignored directly or by layer.
                    if (!surface || !surface.transform.IsChildOf(seatedSurfaceRoot) ||
                        surface.transform.IsChildOf(transform) ||
                        Physics.GetIgnoreCollision(shape, surface) ||
                        Physics.GetIgnoreLayerCollision(shape.gameObject.layer,
                            surface.gameObject.layer)) continue;
                    // Shallow overlaps stay collidable: a 3 mm contact is left alone, while a 2 cm
                    // one is ignored.
                    if (!Physics.ComputePenetration(shape, shape.transform.position,
                        shape.transform.rotation, surface, surface.transform.position,
                        surface.transform.rotation, out _, out var distance) ||
                        distance <= 0.005f) continue;
                    seatedContacts.Add((shape.attachedRigidbody, shape, surface));
                    Physics.IgnoreCollision(shape, surface, true);
                }
            }
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not skip entries. An entry stays while everything is
        /// alive, enabled and active and still more than 5 mm inside; otherwise collision is
        /// restored where both colliders exist, and the entry is dropped.
        /// </summary>
        private void UpdateSeatedContactSettling()
        {
            for (var i = seatedContacts.Count - 1; i >= 0; i--)
            {
                var (body, shape, surface) = seatedContacts[i];
                var valid = body && shape && surface && shape.enabled && surface.enabled &&
                    shape.gameObject.activeInHierarchy && surface.gameObject.activeInHierarchy;
                // Needs a value because the && short-circuit skips ComputePenetration when the
                // entry is invalid.
                var distance = 0f;
                var overlapping = valid && Physics.ComputePenetration(shape, shape.transform.position,
                    shape.transform.rotation, surface, surface.transform.position,
                    surface.transform.rotation, out _, out distance);
                if (overlapping && distance > 0.005f) continue;
                seatedContacts.RemoveAt(i);
                if (shape && surface) Physics.IgnoreCollision(shape, surface, false);
            }
        }

        /// <summary>
        /// Restores every recorded seat pair; called when leaving ragdoll and on despawn.
        /// </summary>
        private void ClearSeatedContactSettling()
        {
            foreach (var (_, shape, surface) in seatedContacts)
                if (shape && surface) Physics.IgnoreCollision(shape, surface, false);
            seatedContacts.Clear();
        }

        /// <summary>
        /// Ignores self pairs, missing colliders and pairs that are already ignored, so each
        /// recorded pair is one this component created.
        /// </summary>
        private void IgnoreOwnPair(Collider a, Collider b)
        {
            if (!a || !b || a == b || Physics.GetIgnoreCollision(a, b)) return;
            Physics.IgnoreCollision(a, b, true);
            ignoredOwnPairs.Add((a, b));
        }

        /// <summary>
        /// Runs every physics step on every machine. An own pair stays ignored while both colliders
        /// are still children of this transform; once one is destroyed or moved out of the
        /// hierarchy, collision is restored and the pair forgotten.
        /// </summary>
        private void FixedUpdate()
        {
            UpdateSeatedContactSettling();
            for (var i = ignoredOwnPairs.Count - 1; i >= 0; i--)
            {
                var pair = ignoredOwnPairs[i];
                if (pair.first && pair.second && pair.first.transform.IsChildOf(transform) &&
                    pair.second.transform.IsChildOf(transform)) continue;
                if (pair.first && pair.second) Physics.IgnoreCollision(pair.first, pair.second, false);
                ignoredOwnPairs.RemoveAt(i);
            }
        }

        /// <summary>
        /// Applies only to characters with the guest actor component. It adds damping, caps spin
        /// and depenetration speed, and ignores collision between every pair of ragdoll shapes in
        /// this hierarchy.
        /// </summary>
        private void StabilizeGuestBodies()
        {
            if (!GetComponent<DwarfInn.GuestActor>()) return;
            foreach (var body in bodies)
            {
                if (!body) continue;
                body.linearDamping = 0.6f;
                body.angularDamping = 2f;
                // With the default 20 this gives 8; a smaller inspector value wins.
                body.maxAngularVelocity = Mathf.Min(maximumAngularVelocity, 8f);
                body.maxDepenetrationVelocity = 10f;
            }

            // Visits each unordered pair once: for example, 11 shapes give 55 pairs.
            for (var i = 0; i < ragdollCollisionShapes.Length; i++)
                for (var j = i + 1; j < ragdollCollisionShapes.Length; j++)
                {
                    var first = ragdollCollisionShapes[i];
                    var second = ragdollCollisionShapes[j];
                    if (first && second && first.transform.IsChildOf(transform) &&
                        second.transform.IsChildOf(transform))
                        IgnoreOwnPair(first, second);
                }
        }
        /// <summary>
        /// Cached in Awake; when absent, CanRecover skips the death check.
        /// </summary>
        private NetworkHealth health;
        /// <summary>
        /// Server time of the last entry into ragdoll; ReportLanding ignores contacts in the first
        /// 0.05 s after it.
        /// </summary>
        private float ragdollStartedAt;
        /// <summary>
        /// Colliders whose attached rigidbody is one of bodies, gathered once in Awake.
        /// </summary>
        private Collider[] ragdollCollisionShapes;
        /// <summary>
        /// The seat's transform while ragdolled from a seated pose; null otherwise.
        /// </summary>
        private Transform seatedSurfaceRoot;
        private Player.NetworkPlayer player;
        /// <summary>
        /// Local poses from Awake, written back to the bones when leaving ragdoll.
        /// </summary>
        private Vector3[] restPositions;
        private Quaternion[] restRotations;
        /// <summary>
        /// Server Time.time at which an automatic stand-up is attempted; zero or less means none is
        /// pending.
        /// </summary>
        private float recoverAt;
        /// <summary>
        /// Client-side only: true while the owner simulates the bodies locally instead of following
        /// replicated bones.
        /// </summary>
        private bool ownerPredictingDrag;
        /// <summary>
        /// Chooses the timed get-up in Update for a non-player knocked down through
        /// ServerKnockDown's NPC option.
        /// </summary>
        private bool gracefulKnockdown;
        /// <summary>
        /// Server Time.time at which an active get-up ends; it is not synced.
        /// </summary>
        private float recoveryEndsAt;
        private bool ragdollAllowed = true;
        /// <summary>
        /// True suppresses the landing sound. It starts true so nothing plays before the first
        /// fall, and ApplyState re-arms it on the server.
        /// </summary>
        private bool landingSoundPlayed = true;

        public bool IsRagdolled => ragdolled.value;
        public bool IsRecovering => recovery.value.Active;
        public RecoveryState CurrentRecovery => recovery.value;

        /// <summary>
        /// Elapsed seconds are the tick difference times tickDelta. For example, start tick 100,
        /// current tick 115 and tickDelta 1/60 give 0.25 s, which with Duration 0.5 gives 0.5. The
        /// 0.01 floor avoids dividing by zero.
        /// </summary>
        public float RecoveryProgress
        {
            get
            {
                if (!recovery.value.Active || !networkManager || networkManager.tickModule == null)
                    return 0f;
                float elapsed = (float)((networkManager.tickModule.syncedPreciseTick - recovery.value.StartTick) * networkManager.tickModule.tickDelta);
                return Mathf.Clamp01(elapsed / Mathf.Max(0.01f, recovery.value.Duration));
            }
        }

        public Transform Pelvis => pelvis;
        public Rigidbody[] Bodies => bodies;
        /// <summary>
        /// True unless the character is dead, dismemberment forbids it, or a recovery policy
        /// component reports false; each missing component counts as allowing recovery.
        /// </summary>
        public bool CanRecover => (!health || !health.IsDead) && (!dismemberment || dismemberment.CanRecover) &&
            (GetComponent<IPlayerRecoveryPolicy>()?.AllowsRecovery != false);

        /// <summary>
        /// Caches components, gathers the ragdoll collision shapes, records each body's local rest
        /// pose and makes sure every body has a landing relay bound to this component.
        /// </summary>
        private void Awake()
        {
            health = GetComponent<NetworkHealth>();
            if (!motor) motor = GetComponent<PlayerMotor>();
            if (!interactions) interactions = GetComponent<InteractionController>();
            if (!presentation) presentation = GetComponent<PlayerPresentation>();
            if (!dismemberment) dismemberment = GetComponent<NetworkDismemberment>();
            if (!networkBones) networkBones = GetComponent<NetworkBones>();
            if (!character) character = GetComponent<CharacterController>();
            // Includes inactive children. Filtering on attachedRigidbody gives a collider under a
            // nested body to that body alone, so no shape is listed twice.
            var collisionShapes = new List<Collider>();
            foreach (var body in bodies)
                if (body) foreach (var shape in body.GetComponentsInChildren<Collider>(true))
                        if (shape.attachedRigidbody == body) collisionShapes.Add(shape);
            ragdollCollisionShapes = collisionShapes.ToArray();
            restPositions = new Vector3[bodies.Length];
            restRotations = new Quaternion[bodies.Length];
            for (int i = 0; i < bodies.Length; i++) if (bodies[i])
            {
                restPositions[i] = bodies[i].transform.localPosition;
                restRotations[i] = bodies[i].transform.localRotation;
                // Added at runtime when missing, so prefabs need not carry it.
                var relay = bodies[i].GetComponent<RagdollLandingRelay>();
                if (!relay) relay = bodies[i].gameObject.AddComponent<RagdollLandingRelay>();
                relay.Initialize(this);
            }
        }

        /// <summary>
        /// Subscribes before applying the current value, so a change arriving afterwards still goes
        /// through the handler.
        /// </summary>
        protected override void OnSpawned()
        {
            if (player == null) player = GetComponent<NetworkPlayer>();
            ragdolled.onChanged += ApplyState;
            recovery.onChanged += ApplyRecovery;
            // PurrNet's SyncVar onChanged does not fire for the state already
            // present when an observer spawns. Apply it explicitly so every
            // machine gets the same ragdoll mode and collider layers.
            ApplyState(ragdolled.value);
            // Runs after the current state has been applied, so the write below changes the value
            // and fires ApplyState.
            if (isServer && startRagdolled && !ragdolled.value) SetRagdolled(true);
        }

        /// <summary>
        /// Restores suspended seat contacts; own pairs are left to FixedUpdate's hierarchy check.
        /// </summary>
        protected override void OnDespawned()
        {
            ClearSeatedContactSettling();
            ragdolled.onChanged -= ApplyState;
            recovery.onChanged -= ApplyRecovery;
        }

        /// <summary>
        /// Server logic in two phases. During a get-up it either cancels back to ragdoll when
        /// recovery is no longer possible or ends the get-up on time. Otherwise, while ragdolled
        /// with a deadline, it waits and then starts a stand-up.
        /// </summary>
        private void Update()
        {
            if (isServer && recovery.value.Active)
            {
                if (!CanRecover)
                {
                    // ragdolled is already false during a get-up, so the following
                    // SetRagdolled(true) passes its equality check and falls again.
                    recovery.value = default;
                    SetRagdolled(true);
                }
                else if (Time.time >= recoveryEndsAt)
                {
                    recovery.value = default;
                    // Clears the knocked-down flag that ApplyState left set when the get-up began.
                    GetComponent<BasicActor>()?.ServerSetKnockedDown(false);
                }
                return;
            }
            // recoverAt of zero or less means no automatic stand-up is armed.
            if (!isServer || !ragdolled.value || recoverAt <= 0f) return;

            // Push the timeout back while the body is carried.
            recoverAt = AdvanceRecoveryDeadline(recoverAt, Time.deltaTime,
                GetComponent<RagdollHandle>() is { IsHoldingPlayer: true });
            // Carrying only slows the deadline. For example, frames of 0.02 s each add 0.01 s, so
            // two carried seconds delay standing by one.
            if (Time.time < recoverAt) return;

            // A sleeping player must not be poured out of its bed. Wait until
            // the waking request clears the flag, then finish recovery.
            if (player && player.IsSleeping) return;
            // An unconscious guest stays down; the check repeats every frame.
            if (GetComponent<DwarfInn.GuestActor>() is { IsUnconscious: true }) return;

            // Players and graceful NPC knockdowns use the timed get-up with a free-spot search;
            // others snap up through SetRagdolled(false) and RecoverRoot.
            if (gracefulKnockdown || player)
            {
                BeginGuestRecovery();
                return;
            }

            SetRagdolled(false);
        }

        /// <summary>
        /// Prevents a dragged character from standing up under the carrier.
        /// Each carried frame adds half of its delta, so carried time counts
        /// for half towards the timeout.
        /// </summary>
        public static float AdvanceRecoveryDeadline(
            float deadline,
            float deltaTime,
            bool carried) =>
            deadline + (carried ? Mathf.Max(0f, deltaTime) * 0.5f : 0f);

        /// <summary>
        /// Returns false when not on the server, unable to recover or not allowed to ragdoll; a
        /// knockdown policy component can take over and report success. An already ragdolled body
        /// gets another push and at least two more seconds down.
        /// </summary>
        public bool ServerKnockDown(Vector3 impulse, bool gracefulNpcRecovery = false)
        {
            if (!isServer || !CanRecover || !ragdollAllowed) return false;
            if (GetComponent<IPlayerKnockdownPolicy>()?.TryHandleKnockdown(impulse) == true) return true;

            if (IsRagdolled)
            {
                recoverAt = Mathf.Max(recoverAt, Time.time + 2f);
                return ApplyKnockdownImpulse(impulse);
            }

            // Only NPC actors may use the graceful stand-up.
            gracefulKnockdown = gracefulNpcRecovery && GetComponent<BasicActor>();
            SetRagdolled(true);
            if (!IsRagdolled) return false;
            // Replaces the deadline SetRagdolled just armed, falling back to two seconds when
            // autoRecoverSeconds is zero.
            recoverAt = Time.time + (autoRecoverSeconds > 0f ? autoRecoverSeconds : 2f);
            ApplyKnockdownImpulse(impulse);
            return true;
        }

        /// <summary>
        /// Clamps the impulse to magnitude 6 before CombatKnockback. VelocityChange ignores mass,
        /// so every simulated body gets the same velocity change and the ragdoll moves as one.
        /// Returns whether any non-kinematic body received it.
        /// </summary>
        private bool ApplyKnockdownImpulse(Vector3 impulse)
        {
            bool applied = false;
            foreach (var body in bodies)
                if (body && !body.isKinematic)
                {
                    body.WakeUp();
                    body.AddForce(NetworkHealth.CombatKnockback(Vector3.ClampMagnitude(impulse, 6f)),
                        ForceMode.VelocityChange);
                    applied = true;
                }
            return applied;
        }

        /// <summary>
        /// Finds a free standing pose; if none exists it retries 0.1 s later through Update's
        /// deadline. Otherwise it moves the root, publishes the recovery state and leaves ragdoll
        /// directly, so RecoverRoot does not run.
        /// </summary>
        private void BeginGuestRecovery()
        {
            if (!CanRecover) return;
            if (!TryRecoveryPose(out var position, out var rotation))
            {
                recoverAt = Time.time + 0.1f;
                return;
            }
            // Captured before the root moves so the owner's camera can be put back at the same
            // world pose.
            var cameraPose = presentation ? presentation.CaptureCameraWorldPose() : default;
            transform.SetPositionAndRotation(position, rotation);
            if (interactions) interactions.ServerPlaceAt(position, rotation, true);
            if (presentation && isOwner) presentation.RestoreCameraWorldPose(cameraPose);
            GetComponent<NetworkTransform>()?.ForceSync();
            // Written before ragdolled so that ApplyState on the server already sees IsRecovering:
            // the character controller stays off and the knocked-down flag is kept.
            recovery.value = new RecoveryState
            {
                Active = true,
                StartTick = networkManager?.tickModule?.syncedPreciseTick ?? 0,
                Duration = GuestGetUpSeconds,
                RootPosition = transform.position,
                RootRotation = transform.rotation,
            };
            recoveryEndsAt = Time.time + GuestGetUpSeconds;
            ragdolled.value = false;
            recoverAt = 0f;
            gracefulKnockdown = false;
        }

        [ServerRpc(requireOwnership: true)]
        public void SetRagdolledServerRpc(bool value, RPCInfo info = default)
        {
            // Only the owner may request its own mode. The server remains
            // authoritative for every remote character.
            if (info.sender == owner) SetRagdolled(value);
        }

        /// <summary>
        /// The server applies the request directly and the owning client sends it by RPC; any other
        /// client's request does nothing.
        /// </summary>
        public void RequestRagdolled(bool value)
        {
            if (isServer) SetRagdolled(value);
            else if (isOwner) SetRagdolledServerRpc(value);
        }

        /// <summary>
        /// Disallowing also stands the character up, subject to SetRagdolled's CanRecover check.
        /// </summary>
        public void ServerSetRagdollAllowed(bool value)
        {
            if (!isServer) return;
            ragdollAllowed = value;
            if (!value) SetRagdolled(false);
        }

        /// <summary>
        /// Entry is refused when ragdoll is disallowed, and a stand-up is refused while recovery is
        /// impossible, so a dead character stays down. RecoverRoot runs before the write so the
        /// root is under the pelvis when ApplyState resets bones to the rest pose.
        /// </summary>
        public void SetRagdolled(bool value)
        {
            if (value && !ragdollAllowed) return;
            if (!isServer || ragdolled.value == value) return;
            if (!value && !CanRecover) return;
            if (recovery.value.Active) recovery.value = default;
            if (!value) RecoverRoot();

            ragdolled.value = value;
            recoverAt = value && autoRecoverSeconds > 0f ?
                Time.time + autoRecoverSeconds :
                0f;
        }

        /// <summary>
        /// True when a physics root exists or any body colliders are listed.
        /// </summary>
        public static bool OwnsColliders(GameObject root, Collider[] colliders) =>
            root || (colliders != null && colliders.Length > 0);

        /// <summary>
        /// Bodies with their own colliders detect collisions only while ragdolled; bodies without
        /// them always do.
        /// </summary>
        public static bool ShouldDetectCollisions(bool ragdolled, bool ownsColliders) =>
            ragdolled || !ownsColliders;

        /// <summary>
        /// Runs on every machine when the recovery state changes; the controller is touched only
        /// when not ragdolled.
        /// </summary>
        private void ApplyRecovery(RecoveryState value)
        {
            if (!player) player = GetComponent<NetworkPlayer>();
            interactions?.SetRagdolled(value.Active || IsRagdolled);
            // The live collider stays off while recovering and for
            // characters that are not in a playable role.
            if (character && !IsRagdolled) character.enabled = !value.Active &&
                (!player || player.IsPlayableRole);
        }

        /// <summary>
        /// Runs on every machine, from onChanged and from OnSpawned. It converts the ragdolled flag
        /// into component, body and collider settings.
        /// </summary>
        private void ApplyState(bool value)
        {
            var actor = GetComponent<BasicActor>();
            // A seat only matters on entering ragdoll; leaving clears seatedSurfaceRoot.
            var seated = value && actor && actor.IsSeated;
            seatedSurfaceRoot = seated && actor.SeatedPoint ?
                actor.SeatedPoint.transform : null;
            if (!value) ClearSeatedContactSettling();
            if (!player) player = GetComponent<NetworkPlayer>();
            if (isServer)
            {
                // Re-arm the one-shot landing sound for every fall.
                landingSoundPlayed = !value;
                if (value) ragdollStartedAt = Time.time;
            }
            interactions?.SetRagdolled(value || IsRecovering);

            // Animators are suspended and the live pose copied into the bodies before they become
            // dynamic below.
            if (value)
            {
                foreach (var animator in GetComponentsInChildren<DwarfInn.RigClipAnimator>(true))
                    animator.SuspendForRagdoll();
                CopyAnimatedPose();
            }

            // On leaving into a timed get-up the knocked-down flag is kept; Update clears it when
            // the get-up ends.
            if (value || !recovery.value.Active)
                GetComponent<BasicActor>()?.ServerSetKnockedDown(value);

            if (presentation) presentation.SetRagdolled(value);
            // Replicated bones drive the pose while ragdolled, except on an owner predicting a
            // drag.
            if (networkBones) networkBones.enabled = value && !ownerPredictingDrag;

            if (character) character.enabled = !value && !IsRecovering &&
                (!player || player.IsPlayableRole);
            var ownsColliders = OwnsColliders(physicsRoot, bodyColliders);
            for (int i = 0; i < bodies.Length; i++)
            {
                var body = bodies[i];
                if (!body) continue;
                // Velocities are cleared while the body is still dynamic, before it becomes
                // kinematic.
                if (!value && !body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }

                // A stored joint pose is enough for an observer; keeping every
                // limb simulated there can fling a guest out of the bed.
                body.isKinematic = !value || (!isServer && !ownerPredictingDrag);
                // A freshly simulated body starts at rest so leftover velocity cannot launch it.
                if (value && !body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
                body.detectCollisions = (!player || player.IsPlayableRole) &&
                    ShouldDetectCollisions(value, ownsColliders);
                // Interpolation only where the body is actually simulated.
                body.interpolation = value && (isServer || ownerPredictingDrag) ?
                    RigidbodyInterpolation.Interpolate :
                    RigidbodyInterpolation.None;
                // Solver settings are not serialized on a Rigidbody, so they
                // are applied here.
                body.solverIterations = solverIterations;
                body.solverVelocityIterations = solverVelocityIterations;
                body.maxAngularVelocity = maximumAngularVelocity;

                // Bones return to the local rest pose recorded in Awake.
                if (!value)
                {
                    body.transform.localPosition = restPositions[i];
                    body.transform.localRotation = restRotations[i];
                }
            }

            foreach (var shape in bodyColliders)
                if (shape) shape.enabled = value && (!player || player.IsPlayableRole);
            if (physicsRoot) physicsRoot.SetActive(value &&
                (!player || player.IsPlayableRole));
            // Collision ignores and guest tuning run after bodies and colliders are enabled; seat
            // settling runs only on the server.
            if (value)
            {
                IgnoreAuxiliaryCollisions();
                StabilizeGuestBodies();
                if (isServer && seated) BeginSeatedContactSettling();
            }
        }

        /// <summary>
        /// Ignores collision between each enabled ragdoll shape and every other enabled,
        /// non-trigger collider under this character that does not belong to a ragdoll body.
        /// </summary>
        private void IgnoreAuxiliaryCollisions()
        {
            foreach (var shape in GetComponentsInChildren<Collider>(true))
            {
                if (!shape || !shape.enabled || shape.isTrigger) continue;
                if (System.Array.IndexOf(ragdollCollisionShapes, shape) >= 0) continue;
                var attached = shape.attachedRigidbody;
                if (attached && System.Array.IndexOf(bodies, attached) >= 0) continue;
                foreach (var ragdollShape in ragdollCollisionShapes)
                    if (ragdollShape && ragdollShape.enabled && ragdollShape != shape)
                        IgnoreOwnPair(ragdollShape, shape);
            }
        }

        /// <summary>
        /// Server only, once per fall, no earlier than 0.05 s after going down, and only for
        /// contacts outside this character. The contact normal's y must be at least 0.35, roughly
        /// within 70 degrees of straight up, and relative speed at least 2.5.
        /// </summary>
        internal void ReportLanding(Collision collision)
        {
            if (!isServer || !ragdolled.value || landingSoundPlayed || collision == null ||
                Time.time - ragdollStartedAt < 0.05f || collision.contactCount == 0) return;
            var other = collision.collider;
            if (!other || other.transform.IsChildOf(transform)) return;
            var contact = collision.GetContact(0);
            if (contact.normal.y < 0.35f || collision.relativeVelocity.magnitude < 2.5f) return;
            landingSoundPlayed = true;
            // Volume is speed over 8, clamped: 4 m/s gives 0.5 and 10 m/s gives 1. Terrain counts
            // as grass.
            PlayLandingObserversRpc(contact.point, other is TerrainCollider,
                Mathf.Clamp01(collision.relativeVelocity.magnitude / 8f));
        }

        /// <summary>
        /// runLocally makes the calling server play the sound too.
        /// </summary>
        [ObserversRpc(runLocally: true)]
        public void PlayLandingObserversRpc(Vector3 position, bool grass, float volume)
        {
            DwarfInn.InnSounds.PlayAt(DwarfInn.PlayerFootsteps.LandingSound(grass),
                position, volume, 0.03f, 1f);
        }

        /// <summary>
        /// Client only. While ragdolled, switching on makes the bodies dynamic and awake for local
        /// simulation; switching off makes them kinematic again and hands the pose back to
        /// replicated bones.
        /// </summary>
        public void SetOwnerDragPrediction(bool value)
        {
            if (isServer || ownerPredictingDrag == value) return;
            ownerPredictingDrag = value;
            // While predicting locally, the replicated bones would fight the
            // simulated bodies, so they are switched off.
            if (networkBones) networkBones.enabled = ragdolled.value && !value;
            if (!ragdolled.value) return;
            foreach (var body in bodies)
                if (body)
                {
                    body.isKinematic = !value;
                    body.interpolation = value ? RigidbodyInterpolation.Interpolate
                        : RigidbodyInterpolation.None;
                    if (value) body.WakeUp();
                }
        }

        /// <summary>
        /// Starts every ragdoll body from the live animated pose, then
        /// rebinds the joint anchors to that pose.
        /// </summary>
        private void CopyAnimatedPose()
        {
            if (animatedBones == null || bodies == null) return;
            // Bones beyond the shorter array keep their current pose.
            int count = Mathf.Min(animatedBones.Length, bodies.Length);
            for (int i = 0; i < count; i++)
            {
                if (!animatedBones[i] || !bodies[i]) continue;
                var position = animatedBones[i].position;
                var rotation = animatedBones[i].rotation;
                // Both the rigidbody and its transform are set, so the pose holds before the next
                // simulation step and for the anchor rebinding below.
                bodies[i].position = position;
                bodies[i].rotation = rotation;
                bodies[i].transform.SetPositionAndRotation(position, rotation);
            }
            RebindJointAnchors();
        }

        /// <summary>
        /// Recomputes each joint's connected anchor from the current pose so
        /// every joint keeps the offset it has right now.
        /// </summary>
        private void RebindJointAnchors()
        {
            foreach (var body in bodies)
            {
                if (!body) continue;
                foreach (var joint in body.GetComponents<Joint>())
                {
                    if (!joint || !joint.connectedBody) continue;
                    // Automatic configuration is turned off so the anchor set here is kept. The
                    // anchor is taken to world space and then into the connected body's local
                    // space.
                    joint.autoConfigureConnectedAnchor = false;
                    joint.connectedAnchor = joint.connectedBody.transform.InverseTransformPoint(
                        joint.transform.TransformPoint(joint.anchor));
                    // Projection only resolves drift; guests get a looser angle.
                    if (joint is CharacterJoint character)
                    {
                        character.enableProjection = true;
                        character.projectionDistance = 0.025f;
                        character.projectionAngle = GetComponent<DwarfInn.GuestActor>() ? 30f : 10f;
                    }
                }
            }
        }

        /// <summary>
        /// Faces along the flattened pelvis forward and searches around the ground point under the
        /// pelvis: first the pivot, then rings 1 to 4 at 0.35 m steps with eight points 45 degrees
        /// apart, so at most 33 candidates out to 1.4 m. Returns false with the current pose when
        /// none fits.
        /// </summary>
        private bool TryRecoveryPose(out Vector3 position, out Quaternion rotation)
        {
            position = transform.position;
            rotation = transform.rotation;

            if (!pelvis) return false;
            var yaw = Vector3.ProjectOnPlane(pelvis.forward, Vector3.up);
            // A pelvis pointing almost straight up or down flattens to nearly zero, so the root's
            // forward is used.
            if (yaw.sqrMagnitude < 0.01f) yaw = transform.forward;
            rotation = Quaternion.LookRotation(yaw.normalized, Vector3.up);

            var pivot = RecoveredRootPosition(pelvis.position, GroundBelow(pelvis.position));

            // The pivot first, then rings of eight candidates further out.
            for (int ring = 0; ring < 5; ring++)
            {
                int segments = ring == 0 ? 1 : 8;
                for (int i = 0; i < segments; i++)
                {
                    var offset = ring == 0 ? Vector3.zero :
                        Quaternion.Euler(0f, i * (360f / segments), 0f) * Vector3.forward * (0.35f * ring);
                    var candidate = pivot + offset;
                    // Probes from 0.3 m above the candidate, which lets a step slightly higher
                    // than the pivot still be found.
                    var candidateFloor = GroundBelow(candidate + Vector3.up * 0.3f);
                    if (!candidateFloor.HasValue) continue;
                    candidate.y = candidateFloor.Value + 0.02f;
                    if (character)
                    {
                        // For example, radius 0.3 and height 1.8 put the capsule centres 0.34 and
                        // 1.5 above the candidate, so the bottom sits 0.04 clear of it.
                        var halfWidth = Mathf.Max(0.1f, character.radius);
                        // Clear the ground, not merely the center: a capsule's
                        // hemispherical bottom otherwise overlaps its own probe.
                        var height = Mathf.Max(halfWidth * 2f, character.height);
                        var lowest = candidate + Vector3.up *
                            (halfWidth + 0.04f);
                        var highest = candidate + Vector3.up *
                            (height - halfWidth);
                        bool occupied = false;
                        foreach (var hit in Physics.OverlapCapsule(lowest, highest,
                            halfWidth, ~0, QueryTriggerInteraction.Ignore))
                            if (hit && !hit.transform.IsChildOf(transform))
                            {
                                occupied = true;
                                break;
                            }
                        if (occupied) continue;
                    }
                    else if (GetComponent<BasicActor>())
                    {
                        // Without a controller, an actor needs navmesh within 0.5 m, and the
                        // candidate snaps onto it.
                        var agent = GetComponent<NavMeshAgent>();
                        if (!NavMesh.SamplePosition(candidate, out var nav, 0.5f,
                            agent ? agent.areaMask : NavMesh.AllAreas))
                            continue;
                        candidate = nav.position;
                    }
                    position = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Snaps the root under the pelvis without checking for free space. With interactions the
        /// placement also goes through ServerPlaceAt; actors without it snap to navmesh within 2 m;
        /// anything else keeps its root where it is.
        /// </summary>
        private void RecoverRoot()
        {
            if (!pelvis) return;

            var yaw = Vector3.ProjectOnPlane(pelvis.forward, Vector3.up);
            if (yaw.sqrMagnitude < 0.01f) yaw = transform.forward;
            var ground = GroundBelow(pelvis.position);
            var recoveredPosition = RecoveredRootPosition(pelvis.position, ground);
            var recoveredRotation = Quaternion.LookRotation(yaw.normalized, Vector3.up);

            if (interactions)
            {
                transform.SetPositionAndRotation(recoveredPosition, recoveredRotation);
                interactions.ServerPlaceAt(recoveredPosition, recoveredRotation, true);
            }
            else if (GetComponent<BasicActor>())
            {
                var agent = GetComponent<NavMeshAgent>();
                int area = agent ? agent.areaMask : NavMesh.AllAreas;
                if (NavMesh.SamplePosition(recoveredPosition, out var navHit, 2f, area))
                    recoveredPosition = navHit.position;
                transform.SetPositionAndRotation(recoveredPosition, recoveredRotation);
            }
        }

        /// <summary>
        /// Height of the highest hit below <paramref name="point"/> that does
        /// not belong to this body, or null when nothing is within reach.
        /// </summary>
        private float? GroundBelow(Vector3 point)
        {
            // Starting 0.3 m above and casting 3 m covers from 0.3 m above the point to 2.7 m
            // below it.
            var hits = Physics.RaycastAll(point + Vector3.up * 0.3f, Vector3.down, 3f, ~0,
                QueryTriggerInteraction.Ignore);
            float? top = null;
            foreach (var hit in hits)
                if (!hit.collider.transform.IsChildOf(transform) &&
                    (!top.HasValue || hit.point.y > top.Value)) top = hit.point.y;
            return top;
        }

        /// <summary>
        /// Places the root on the ground under the pelvis when the ground is
        /// known and not above it; otherwise lifts the pelvis slightly.
        /// </summary>
        public static Vector3 RecoveredRootPosition(Vector3 pelvis, float? groundHeight)
        {
            // For example, pelvis (1, 0.9, 2) over ground 0 gives (1, 0.02, 2); with ground
            // unknown or at 1.2 it gives (1, 0.95, 2).
            return groundHeight.HasValue && groundHeight.Value <= pelvis.y ?
                new Vector3(pelvis.x, groundHeight.Value + 0.02f, pelvis.z) :
                pelvis + Vector3.up * 0.05f;
        }
    }
}
