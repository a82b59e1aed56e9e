/*
 * Runs a networked physics prop through the free, carried, co-carried, dragged and socketed
 * states, and through thrown flight. The server writes one SyncVar per field and folds them into
 * an OwnershipSnapshot with a revision number. Once a client has a snapshot, it reads holders and
 * state from it, so the Replicated* accessors are the one read path. A locally controlled client
 * predicts pickups, drags and throws at once, then blends toward 30 Hz target-RPC snapshots from
 * the server. FixedUpdate moves the body and runs server drag, sweeps and floor recovery;
 * LateUpdate re-poses carried items and animates the visual.
 */
using Actors;
using DwarfInn;
using Interaction;
using Notes;
using Player;
using PurrNet;
using PurrNet.Modules;
using PurrNet.Packing;
using PurrNet.Transports;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Physical
{
    /// <summary>
    /// One sealed component per prop. When the body field is left unassigned, Awake finds the
    /// required Rigidbody itself. Preserve keeps the engine's code stripping from removing the
    /// type.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    [UnityEngine.Scripting.Preserve]
    public sealed class PhysicalItem : Interaction.NetworkInteraction
    {
        /// <summary>
        /// The definition supplies carry mode, pickup channel, throw impulse, weight profile and
        /// free-body physics. A null definition makes CanInteractWith and CanInteractAt refuse, and
        /// makes most server paths return early.
        /// </summary>
        [SerializeField] private PhysicalItemDefinition definition;
        /// <summary>
        /// body and networkBody are resolved in Awake when left unassigned. While networkBody
        /// exists, SetKinematic and SnapTo go through it, unless the item has peer-local physics
        /// authority.
        /// </summary>
        [SerializeField] private Rigidbody body;
        [SerializeField] private NetworkRigidbody networkBody;
        /// <summary>
        /// Separate presentation transform. When it is unassigned or is the root itself,
        /// HasPresentationVisual is false: tilt then goes onto the root, and sway, swing and settle
        /// steps are skipped.
        /// </summary>
        [SerializeField] private Transform visual;
        /// <summary>
        /// Client-only drag prediction. ownerDragPrediction spans BeginOwnerDrag to
        /// ConfirmOwnerDragEnd. ownerDragInputActive drops as soon as EndOwnerDrag runs, while the
        /// body keeps simulating locally until the server confirms.
        /// </summary>
        private bool ownerDragPrediction;
        private bool ownerDragInputActive;
        /// <summary>
        /// The controller, grab point in body space, and anchor in the controller's space that
        /// SimulateOwnerDrag uses to pull the body locally. The anchor may later be replaced by
        /// ConfirmOwnerDragAnchor.
        /// </summary>
        private Interaction.InteractionController ownerDragController;
        private Vector3 ownerGrabLocal;
        private Vector3 ownerAnchorLocal;
        /// <summary>
        /// Action ids tie incoming snapshot and confirm calls to the drag or throw that started
        /// them. Calls with any other id are ignored.
        /// </summary>
        private uint ownerDragActionId;
        /// <summary>
        /// Server time of the next drag snapshot. FixedUpdate advances it by 1/30 s, which
        /// throttles drag snapshots to about 30 per second.
        /// </summary>
        private float nextDragSnapshotAt;
        /// <summary>
        /// Client throw prediction. FixedUpdate ends it once Time.unscaledTime passes
        /// ownerThrowExpiresAt, which BeginOwnerThrow sets 0.65 s ahead, the same span the server
        /// streams throw snapshots for.
        /// </summary>
        private bool ownerThrowPrediction;
        private uint ownerThrowActionId;
        private float ownerThrowExpiresAt;
        /// <summary>
        /// Server-side throw snapshot target: the thrower's PlayerID, the action id to echo, and
        /// the unscaled time after which no more ThrowSnapshotTargetRpc calls are sent.
        /// </summary>
        private PlayerID? throwSnapshotOwner;
        private uint throwSnapshotActionId;
        private float throwSnapshotUntil;
        private float nextThrowSnapshotAt;
        [Header("First-person hold")]
        [Tooltip("How the visual is displaced from its authored rest while carried. The root is driven to the carry anchor ahead of the camera, so an item with no offset reads as floating in the middle of the screen rather than held in a hand. Zero leaves the item exactly where it was authored."), SerializeField] private Vector3 carryOffset;
        [SerializeField] private Vector3 carryTilt;
        [Tooltip("The point of the visual a hand closes around, in the visual's own space. A weapon's visual origin is already its grip; a long tool is held near one end."), SerializeField] private Vector3 handGrip;
        [Tooltip("How a hand holds it: upright as it stands (bottles, bags), pointing ahead from the grip (blades), or hanging down from the grip (a mop, a plunger)."), SerializeField] private HandCarryPose handCarry;
        [SerializeField] private bool stableGripCarry;
        [Tooltip("Keep readable surfaces upright and facing the holder while still using the normal carry and pickup path."), SerializeField] private bool faceCameraWhenHeld;
        [Tooltip("Keep a readable held surface centered on the view rather than on the offset gripping hand."), SerializeField] private bool centerInViewWhenHeld;
        /// <summary>
        /// Exponential follow rate. Each fixed step blends by 1 - exp(-sharpness * dt). With 24 and
        /// a 0.02 s step that is about 0.38 of the remaining gap. LeadTarget also divides by it to
        /// get the lead time.
        /// </summary>
        [SerializeField, Min(1f)] private float followSharpness = 24f;
        [Tooltip("How much of the hand's own motion to lead by. An exponential smoother ALWAYS trails a moving target by roughly speed/sharpness -- a quarter of a metre at a sprint -- and no amount of sharpness removes that, it only stiffens the response. Leading by the hand's velocity cancels the trail instead. 1 removes it entirely; the default keeps a little, because an item welded to the camera reads as fake."), SerializeField, Range(0f, 1f)] private float followLead = 0.85f;
        [Tooltip("Seconds to keep shipping state every tick after an item is released. Covers the settle plus the interpolation delay, so observers glide to rest rather than being handed a final pose and closing the gap in one step."), SerializeField, Min(0f)] private float releaseSyncSeconds = 0.4f;
        [Header("Drop sound")]
        [Tooltip("Play the first landing sound after a deliberate drop even when the item was released very close to the floor. Turn this off to restore the configurable impulse threshold."), SerializeField] private bool playDropSoundAtAnyImpact = true;
        [Tooltip("When unconditional low-height drop sounds are disabled, impacts below this impulse stay silent."), SerializeField, Min(0f)] private float minimumDropSoundImpulse = 0.3f;
        [Tooltip("Matches RagdollHandle's tracking stiffness so hauling a crate and hauling a corpse are the same action. Both are mass-independent accelerations, not forces."), SerializeField, Min(0f)] private float dragSpring = 30f;
        /// <summary>
        /// Damping on the drag tether. The tether's acceleration is planarError * dragSpring -
        /// relativeVelocity * dragDamping, capped by maximumDragForce, and it is applied as
        /// ForceMode.Acceleration, so mass does not enter.
        /// </summary>
        [SerializeField, Min(0f)] private float dragDamping = 11f;
        [Tooltip("Ceiling on tracking acceleration in m/s^2."), SerializeField, Min(1f)] private float maximumDragForce = 45f;
        /// <summary>
        /// Tether break distance, measured from the dragger's root position to the grab point on
        /// the body. Past it, CanContinueInteraction reports failure and the server's FixedUpdate
        /// releases the item.
        /// </summary>
        [SerializeField, Min(1f)] private float emergencyDragDistance = 20f;
        /// <summary>
        /// NegativeInfinity means no snapshot has been accepted yet. It lets the first snapshot
        /// pass the tick &lt;= last test, and it lets the drag handler treat that first packet with
        /// a looser snap threshold.
        /// </summary>
        private double lastOwnerDragSnapshotTick = double.NegativeInfinity;
        private double lastOwnerThrowSnapshotTick = double.NegativeInfinity;
        [Header("Held Sway")]
        [SerializeField, Min(0f)] private float swayPerUnitSpeed = 0.02f;
        [SerializeField, Min(0f)] private float maximumSway = 0.09f;
        [SerializeField, Min(0f)] private float maximumSwaySpeed = 6f;
        [SerializeField, Min(0f)] private float swaySharpness = 12f;
        [SerializeField, Min(1f)] private float swayRecovery = 14f;
        /// <summary>
        /// Local axis the visual rotates about during a plain swing. MeleePoseAt uses it too,
        /// falling back to right when it is near zero.
        /// </summary>
        [SerializeField] private Vector3 swingAxis = Vector3.right;
        [Tooltip("Seconds one swing takes. Deliberately independent of the interaction's duration, so a quick chop still reads even if the cut itself is slower."), SerializeField, Min(0.05f)] private float swingSeconds = 0.3f;
        /// <summary>
        /// How far a polished melee pose has turned the visual away from its authored carry
        /// rotation. MeleeWristRotation exposes it only while a swing runs and polishedMeleePose is
        /// set.
        /// </summary>
        private Quaternion meleeWristRotation = Quaternion.identity;
        [Tooltip("Scale the held surface's distance from the holder's view origin. One preserves the normal carry pose."), SerializeField, Range(0.5f, 1f)] private float heldViewDistanceScale = 1f;

        /// <summary>
        /// Axes in visual space, derived from the mesh bounds in Awake or from normalCarryAxis.
        /// DriveResolvedCarry aligns them to the pointing and left directions of a hand hold.
        /// </summary>
        private Vector3 carryPrimary = Vector3.up;
        private Vector3 carryFlat = Vector3.forward;
        /// <summary>
        /// Frame stamp. DriveResolvedCarry can run in both FixedUpdate and LateUpdate within one
        /// frame; the stamp advances swingTime only once per rendered frame.
        /// </summary>
        private int carrySwingFrame = -1;
        /// <summary>
        /// Server-written replicated fields. On clients, the Replicated* properties prefer
        /// latestOwnership over these once a snapshot exists, so several fields are never read from
        /// mixed updates.
        /// </summary>
        [SerializeField] private SyncVar<PhysicalItemState> state = new SyncVar<PhysicalItemState>();
        [SerializeField] private SyncVar<PlayerID?> primaryHolder = new SyncVar<PlayerID?>();
        [SerializeField] private SyncVar<PlayerID?> secondaryHolder = new SyncVar<PlayerID?>();
        [SerializeField] private SyncVar<NetworkIdentity> socket = new SyncVar<NetworkIdentity>();
        /// <summary>
        /// Grab point in body space for the primary dragger. It is synced so any peer can rebuild
        /// the world tether point; the secondary's point stays on the server only.
        /// </summary>
        [SerializeField] private SyncVar<Vector3> dragLocalPoint = new SyncVar<Vector3>();
        [SerializeField] private SyncVar<bool> shopLocked = new SyncVar<bool>();
        [SerializeField] private SyncVar<bool> shopPurchased = new SyncVar<bool>();
        /// <summary>
        /// ShopPolicy checks and IsUnpaidShopStock combine this flag with shopPurchased: only items
        /// with shopStock set and no purchase count as unpaid.
        /// </summary>
        [Tooltip("Set once the shop starts managing this item. Only stock can be unpaid."), SerializeField] private SyncVar<bool> shopStock = new SyncVar<bool>();
        /// <summary>
        /// Snapshot with a revision number, republished by PublishOwnership whenever any holder
        /// field differs. Clients accept only strictly newer revisions, using IsNewerOwnership.
        /// </summary>
        [SerializeField] private SyncVar<OwnershipSnapshot> ownership = new SyncVar<OwnershipSnapshot>();
        [Header("Initial moving support")]
        [SerializeField] private Transform initialSupport;
        [SerializeField] private Vector3 initialSupportPosition;
        [SerializeField] private Quaternion initialSupportRotation = Quaternion.identity;
        [SerializeField] private SyncVar<bool> initialSupportReleased = new SyncVar<bool>();
        /// <summary>
        /// supportDriving marks that RefreshInitialSupport has taken over the body.
        /// supportNetworkBodyEnabled remembers whether the network body was enabled before, so
        /// release restores that exact state.
        /// </summary>
        private bool supportDriving;
        private bool supportNetworkBodyEnabled;
        private Quaternion visualRestRotation = Quaternion.identity;
        private Vector3 visualRestPosition;
        private Interaction.InteractionController predictedHolder;
        /// <summary>
        /// Last pickup action id the server accepted, paired with pickupRequester. A client
        /// compares both with its predictedPickupAction to tell that its own predicted pickup was
        /// acknowledged.
        /// </summary>
        [SerializeField] private SyncVar<uint> pickupAction = new SyncVar<uint>();
        private uint predictedPickupAction;
        /// <summary>
        /// Time.time after which a predicted carry lapses. PredictCarriedBy sets it to at least
        /// 0.05 s ahead.
        /// </summary>
        private float predictionExpiresAt;
        /// <summary>
        /// Pushers seen within the cooperation window. Each player appears once and is refreshed in
        /// place, so the list length is the count of distinct recent pushers.
        /// </summary>
        private readonly List<RecentPusher> recentPushers = new List<RecentPusher>(4);

        private Interaction.HeldItemInteraction heldInteraction;
        /// <summary>
        /// Drag anchors are stored in each dragger's local space, so the tether target moves and
        /// turns with that player. The secondary's grab point and anchor live only on the server.
        /// </summary>
        private Vector3 dragAnchorLocalToPlayer;
        private Vector3 dragLocalPointSecondary;
        private Vector3 dragAnchorLocalToSecondary;
        /// <summary>
        /// Constraints captured in Awake. RefreshDragConstraints adds pitch and roll freezes while
        /// dragged and restores this set afterwards.
        /// </summary>
        private RigidbodyConstraints restingConstraints;
        private Rigidbody[] heldBodies;
        /// <summary>
        /// Holder colliders currently ignored by this item's colliders. RefreshHeldCollision
        /// compares the needed set against this one to decide whether anything changes.
        /// </summary>
        private Collider[] ignoredHolders;
        private bool isStowed;
        private float localSwingAt = -10f;
        private Collider[] carryShapes;
        /// <summary>
        /// False until a pickup has reached a clear pose close to the animated target. While false,
        /// DriveResolvedCarry approaches from the body's current pose instead of from the view
        /// origin.
        /// </summary>
        private bool resolvedCarryReady;
        /// <summary>
        /// Last carried pose that passed CarryPoseClear. It is the final fallback when a new carry
        /// solve embeds, and the pose ReleaseAll rewinds to when the body is embedded at release.
        /// </summary>
        private Pose lastValidatedCarryPose;
        private bool hasValidatedCarryPose;
        /// <summary>
        /// Last free pose found resting on support. RecoverFreeItemBelowFloor snaps back to it when
        /// the body sinks, or drops more than 1 m with no support under it.
        /// </summary>
        private Pose lastSupportedFreePose;
        private bool hasSupportedFreePose;
        private Vector3 previousFreePosition;
        private bool hasPreviousFreePosition;
        private Vector3 previousAnchorPosition;
        private bool hasPreviousAnchor;
        /// <summary>
        /// Set in Awake when a detached body part or network ragdoll shares the object. Such items
        /// skip carry prediction, owner drag and owner throw, and on non-server peers their live
        /// carry forces are not applied.
        /// </summary>
        private bool peerLocalPhysicsAuthority;
        /// <summary>
        /// thrownImpactArmed lasts from a throw until the first consumed impact. weaponFlightActive
        /// marks spin flight with lowered damping. Each server fixed step copies the body's
        /// velocities into the flight fields, so collision code sees pre-contact motion.
        /// </summary>
        private bool thrownImpactArmed;
        private bool weaponFlightActive;
        private Vector3 flightLinearVelocity;
        private Vector3 flightAngularVelocity;
        private Vector3 flightCenter;
        [Header("Enclosed hold")]
        [Tooltip("Tuck this item close to its carrier while the carrier is inside a wardrobe-like enclosure."), SerializeField] private bool compactInEnclosure;
        [Tooltip("Local visual offset used in the compact pose."), SerializeField] private Vector3 enclosedCarryOffset;
        [Tooltip("Local visual tilt used in the compact pose. Long tools should be authored upright here."), SerializeField] private Vector3 enclosedCarryTilt;
        [SerializeField] private Vector3 throwLeadingAxis;
        [SerializeField] private float throwSpin;
        [SerializeField] private bool practiceProjectile;
        /// <summary>
        /// Armed by a deliberate drop. The first roughly upward-facing contact consumes it, so one
        /// put-down sound plays per drop.
        /// </summary>
        private bool droppedSoundArmed;
        private ImpactSounds impactSounds;
        private ThrownPotion thrownPotion;
        private OwnershipSnapshot latestOwnership;
        private PlayerID? deliberateThrower;
        /// <summary>
        /// Requester of the last accepted pickup. It is not a SyncVar itself; clients only see it
        /// through the OwnershipSnapshot.
        /// </summary>
        private PlayerID? pickupRequester;
        private float releasePredictionExpiresAt;
        /// <summary>
        /// Renderers that were enabled when the item was stowed. Unstowing re-enables only these,
        /// so renderers that were already off stay off.
        /// </summary>
        private List<Renderer> shownRenderers;
        /// <summary>
        /// Holder colliders still ignored after a release. They stay ignored until no bounds
        /// overlap or ReleaseClearSeconds have passed, so a dropped item does not shove out of the
        /// player.
        /// </summary>
        private Collider[] releasedHolders;
        private float releaseClearDeadline;
        private const float ReleaseClearSeconds = 0.6f;
        /// <summary>
        /// Reference length of MountedChopPose's phase timeline. Any requested chop length is
        /// rescaled onto these 0.45 s.
        /// </summary>
        public const float MountedChopSeconds = 0.45f;
        [Tooltip("Optional model-space axis from the handle grip toward the blade tip. Also enables a hand grip in classic hold mode. Zero keeps the existing item hold style."), SerializeField] private Vector3 normalCarryAxis;

        /// <summary>
        /// Swing shaping. WindUpEnd and DriveEnd are fractions of swing progress. WindUpFraction is
        /// how far back the wind-up goes, as a share of the amplitude. PullOutAt is 0.24 * 0.45 =
        /// 0.108 s into a thrust.
        /// </summary>
        private const float WindUpFraction = 0.35f;
        private const float WindUpEnd = 0.25f;
        private const float DriveEnd = 0.6f;
        private const float SwingEchoWindow = 0.6f;
        private const float ThrustSeconds = 0.24f;
        private const float PullOutAt = ThrustSeconds * 0.45f;
        /// <summary>
        /// Thrust hold state. When holding for withdrawal, a stab freezes at PullOutAt until
        /// ReleaseThrustLocally is called. The pull-out sound plays at most once per thrust.
        /// </summary>
        private bool holdThrustUntilWithdrawal;
        private bool thrustWithdrawalRequested;
        private bool thrustPullOutSoundPlayed;
        /// <summary>
        /// While set, and while carried with a parented visual, UpdatePredictedVisual hands the
        /// visual to UpdateMountedStrike, and UsesResolvedCarryPose turns false.
        /// </summary>
        private bool stabGrip;
        [Tooltip("Model-space direction that goes into the body when stabbing. Zero: the far end of the longest extent, a point. An axe sets its edge here."), SerializeField] private Vector3 stabStrikeAxis;
        [Tooltip("Model-space direction laid along the body when stabbing. Zero: worked out from the model."), SerializeField] private Vector3 stabAlongAxis;
        [Tooltip("Contact point in the visual model's local space. Set from the Blade Tip marker on the prefab."), SerializeField] private Vector3 stabContactLocal;
        /// <summary>
        /// Target chest point set by SetStabGrip. Mounted strikes are placed relative to it.
        /// </summary>
        private Vector3 stabTarget;
        private bool hasGripAxes;
        /// <summary>
        /// Seconds into the current mounted thrust or chop. -1 means idle.
        /// </summary>
        private float thrustTime = -1f;
        private float mountedChopSeconds = MountedChopSeconds;
        /// <summary>
        /// Default blade and side axes, replaced the first time UpdateMountedStrike runs
        /// ResolveGripAxes.
        /// </summary>
        private Vector3 gripTip = Vector3.forward;
        private Vector3 gripSide = Vector3.right;

        /// <summary>
        /// Game object of the controller whose OwnerId made the last deliberate throw. Null when
        /// there was no throw or that player is no longer live.
        /// </summary>
        internal GameObject ThrowSuspect
            => FindHolder(deliberateThrower)?.gameObject;
        public bool PolishedMeleePose => polishedMeleePose;
        public Quaternion MeleeWristRotation
            => IsSwinging && polishedMeleePose ? meleeWristRotation : Quaternion.identity;
        public bool HasStableGripCarry => stableGripCarry;
        /// <summary>
        /// Light items that are neither stab-gripped nor under peer-local physics, and only those,
        /// go through DriveResolvedCarry, which places the grip at a hand.
        /// </summary>
        public bool UsesResolvedCarryPose
            => !stabGrip && !HasPeerLocalPhysicsAuthority
            && definition && definition.CarryMode == CarryMode.Light;
        /// <summary>
        /// True only on clients after a snapshot with a non-zero revision. The server always reads
        /// its own SyncVars.
        /// </summary>
        private bool HasOwnershipSnapshot => !isServer && latestOwnership.Revision != 0;

        /// <summary>
        /// Compares revisions in a way that survives uint wrap-around. Incoming 5 against 3 gives a
        /// difference of 2, so it is newer. Incoming 1 against uint.MaxValue wraps to 2, so it is
        /// newer. Incoming 3 against 5 reads as -2, so it is not. Zero is never newer, and any
        /// non-zero revision beats a current of zero.
        /// </summary>
        public static bool IsNewerOwnership(uint incoming, uint current)
            => incoming != 0 && (current == 0 || unchecked((int)(incoming - current)) > 0);

        /// <summary>
        /// Server-only. It compares the published snapshot with the live holder fields and bumps
        /// the revision only when something differs. FixedUpdate, LateUpdate, OnSpawned and the
        /// setters of ownership all call it, so a change set gets one new revision.
        /// </summary>
        private void PublishOwnership()
        {
            if (!isServer) return;
            var current = ownership.value;
            if (current.Revision != 0 &&
                current.State == state.value &&
                current.Primary == primaryHolder.value &&
                current.Secondary == secondaryHolder.value &&
                current.Socket == socket.value &&
                current.PickupAction == pickupAction.value &&
                current.PickupRequester == pickupRequester)
                return;
            ownership.value = new OwnershipSnapshot
            {
                Revision = current.Revision + 1,
                State = state.value,
                Primary = primaryHolder.value,
                Secondary = secondaryHolder.value,
                Socket = socket.value,
                PickupAction = pickupAction.value,
                PickupRequester = pickupRequester
            };
        }

        /// <summary>
        /// Clients drop stale or repeated revisions, store the newer one, then rerun OnStateChanged
        /// with its state, so prediction, collision ignores and constraints follow the snapshot.
        /// </summary>
        private void OnOwnershipChanged(OwnershipSnapshot snapshot)
        {
            if (isServer || !IsNewerOwnership(snapshot.Revision, latestOwnership.Revision)) return;
            latestOwnership = snapshot;
            OnStateChanged(snapshot.State);
        }

        /// <summary>
        /// The setters always write the SyncVar, which only the server does. The getters read the
        /// snapshot on clients that have one and the SyncVar otherwise; the three accessors below
        /// follow the same rule.
        /// </summary>
        private PhysicalItemState ReplicatedState
        {
            get => HasOwnershipSnapshot ? latestOwnership.State : state.value;
            set => state.value = value;
        }
        private PlayerID? PrimaryOwner
        {
            get => HasOwnershipSnapshot ? latestOwnership.Primary : primaryHolder.value;
            set => primaryHolder.value = value;
        }
        private PlayerID? SecondaryOwner
        {
            get => HasOwnershipSnapshot ? latestOwnership.Secondary : secondaryHolder.value;
            set => secondaryHolder.value = value;
        }
        private NetworkIdentity SocketIdentity
        {
            get => HasOwnershipSnapshot ? latestOwnership.Socket : socket.value;
            set => socket.value = value;
        }

        /// <summary>
        /// True while a support is set, not yet released, the item is replicated as Free, and no
        /// local pickup is being predicted.
        /// </summary>
        public bool IsOnInitialSupport
            => initialSupport && !initialSupportReleased.value &&
               ReplicatedState == PhysicalItemState.Free && !IsPredictedCarried;

        /// <summary>
        /// One-way release, server only. Once initialSupportReleased is true it is never reset
        /// here, and every peer then stops pinning the item through OnInitialSupportReleased.
        /// </summary>
        private void ReleaseInitialSupport()
        {
            if (!isServer || !initialSupport || initialSupportReleased.value) return;
            initialSupportReleased.value = true;
            RefreshInitialSupport();
        }

        private void OnInitialSupportReleased(bool _) => RefreshInitialSupport();

        // The support is kinematic geometry that observers already possess.
        // Keep its component disabled and the body kinematic until supervised
        // release; enabling either would immediately publish a pose correction.
        private bool RefreshInitialSupport()
        {
            // On entering the pinned state, the network body's enabled flag is saved before
            // disabling it. On leaving, that flag is restored and the kinematic state is set from
            // whether the item is held or predicted carried.
            var supported = IsOnInitialSupport;
            if (supported && !supportDriving)
            {
                supportDriving = true;
                supportNetworkBodyEnabled = networkBody && networkBody.enabled;
                if (networkBody) networkBody.enabled = false;
                if (body) body.isKinematic = true;
            }
            else if (!supported && supportDriving)
            {
                supportDriving = false;
                if (networkBody) networkBody.enabled = supportNetworkBodyEnabled;
                if (body) SetKinematic(ReplicatedState != PhysicalItemState.Free || IsPredictedCarried);
            }
            if (!supported) return false;

            // The pose is rebuilt every call from the support's current transform, so the item
            // rides a moving support with no lag. Writing both the body and the transform keeps
            // physics queries this frame in step.
            var position = initialSupport.TransformPoint(initialSupportPosition);
            var rotation = initialSupport.rotation * initialSupportRotation;
            if (body)
            {
                body.position = position;
                body.rotation = rotation;
            }
            transform.SetPositionAndRotation(position, rotation);
            return true;
        }

        /// <summary>
        /// Server-only record of which action and which controller caused the pickup. Clearing the
        /// requester on a null controller makes any later predicted pickup unacknowledged.
        /// </summary>
        internal void ServerRecordPickupAction(uint action,
            Interaction.InteractionController requester)
        {
            if (!isServer) return;
            pickupAction.value = action;
            pickupRequester = requester ? requester.OwnerId : null;
            PublishOwnership();
        }

        internal bool IsDeliberatelyThrown => thrownImpactArmed;
        public bool IsPracticeProjectile => practiceProjectile;

        /// <summary>
        /// True when the item is already embedded, or when a thrown weapon touches an embedding
        /// surface blade-first at any contact. In weapon flight, the velocity at each contact is
        /// the recorded flight velocity plus angular velocity crossed with the offset from the
        /// flight center, minus the surface's own point velocity.
        /// </summary>
        internal bool SuppressEmbeddingImpact(Collision collision)
        {
            if (IsEmbedded) return true;
            if (!thrownImpactArmed || collision == null) return false;
            var weapon = GetComponent<EmbeddedWeapon>();
            var surface = WeaponEmbeddingSurface.For(collision.collider);
            if (!weapon || !surface) return false;
            for (var i = 0; i < collision.contactCount; i++)
            {
                var contact = collision.GetContact(i);
                var velocity = weaponFlightActive
                    ? flightLinearVelocity + Vector3.Cross(flightAngularVelocity, contact.point - flightCenter) -
                      (collision.rigidbody ? collision.rigidbody.GetPointVelocity(contact.point) :
                        surface.PointVelocity(contact.point))
                    : collision.relativeVelocity;
                if (weapon.BladeFirst(contact.point, -contact.normal, velocity) &&
                    surface.TryContact(contact.point, -contact.normal, out _)) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the release orientation. Without spin it aims throwLeadingAxis along the
        /// direction and returns. With spin it aligns the leading axis to the direction, sets the
        /// spin axis to the holder's right, flattened against the direction, and sizes spin from
        /// the throw charge. When a contact is predicted, it turns the blade to meet that surface
        /// and winds the pose back by the flight time.
        /// </summary>
        private Quaternion ResolveThrowRotation(Vector3 direction, float heldSeconds,
            Transform holder, out Vector3 omega)
        {
            var rotation = ThrowFlightMath.AimRotation(direction, throwLeadingAxis, holder ? holder.up : Vector3.up);
            omega = rotation * Vector3.right * throwSpin;
            if (throwSpin <= 0f) return rotation;
            var speed = ThrowFlightMath.AxeSpin(definition ? definition.GetThrowCharge(heldSeconds) : 0f);
            // Falls back to the rotated right axis when the holder's right is nearly parallel to
            // the throw direction, since flattening it would leave almost nothing to normalize.
            var side = Vector3.ProjectOnPlane(holder ? holder.right : rotation * Vector3.right, direction).normalized;
            if (side.sqrMagnitude < 0.001f) side = rotation * Vector3.right;
            rotation = RigHandIKMath.AlignAxes(throwLeadingAxis, Vector3.right, direction.normalized, side);
            omega = side * speed;
            var weapon = GetComponent<EmbeddedWeapon>();
            // Blade reach from the pivot, clamped to 0.035-0.5 m, used as the sweep radius for
            // predicting where the thrown item first touches.
            var radius = weapon ? Mathf.Clamp(transform.TransformVector(weapon.BladeRegionCenter).magnitude, 0.035f, 0.5f) : 0.035f;
            if (ThrowFlightMath.PredictContact(body.position, direction.normalized * definition.GetThrowImpulse(heldSeconds),
                transform, holder, out var flightTime, out var surfaceInward, radius))
            {
                var bladeAxis = weapon ? weapon.BladeInwardAxis : throwLeadingAxis;
                rotation = ThrowFlightMath.AxeImpactRotation(rotation, (bladeAxis.sqrMagnitude > 0.001f ? bladeAxis : throwLeadingAxis).normalized,
                    surfaceInward, side);
                return ThrowFlightMath.ReleaseRotation(rotation, omega, flightTime);
            }
            return rotation;
        }

        /// <summary>
        /// Switches to continuous collision for any throw. Orientation and spin are applied only
        /// when a leading axis is authored. A rotation that would embed is skipped; with spin, the
        /// same spin rate is then applied about the body's current right axis.
        /// </summary>
        private void ApplyThrowFlight(Vector3 direction, float heldSeconds, Transform holder)
        {
            if (!body) return;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            if (throwLeadingAxis.sqrMagnitude < 0.001f) return;
            var rotation = ResolveThrowRotation(direction, heldSeconds, holder, out var omega);
            var holderController = holder ? holder.GetComponent<Interaction.InteractionController>() : PrimaryHolder;
            if (CarryPoseClear(body.position, rotation, holderController)) body.rotation = rotation;
            else if (throwSpin > 0f) omega = body.rotation * Vector3.right * omega.magnitude;
            body.angularVelocity = omega;
            // Flight uses near-zero linear damping and no angular damping, and raises
            // maxAngularVelocity so the requested spin is not clipped. OnCollisionEnter, or a
            // successful sweep embed, restores definition physics.
            if (throwLeadingAxis.sqrMagnitude > 0.001f)
            {
                weaponFlightActive = true;
                body.linearDamping = .02f;
                body.angularDamping = 0f;
                body.maxAngularVelocity = Mathf.Max(body.maxAngularVelocity, omega.magnitude);
            }
        }
        /// <summary>
        /// While replicated Free, only a predicted holder counts. Otherwise the replicated primary
        /// holder is used, falling back to the prediction when that player cannot be found.
        /// </summary>
        public Interaction.InteractionController PrimaryHolder =>
            ReplicatedState == PhysicalItemState.Free ? PredictedHolder :
            FindHolder(PrimaryOwner) is { } holder ? holder : PredictedHolder;
        private bool HasPresentationVisual => visual && visual != transform;
        public PhysicalItemDefinition Definition => definition;
        public override string TargetDisplayName => definition ? definition.DisplayName : string.Empty;
        internal Rigidbody Body => body;
        internal float PlayerPushForceMultiplier
        {
            get
            {
                if (definition == null || definition.WeightProfile == null) return 1f;
                return definition.WeightProfile.PlayerPushForceMultiplier;
            }
        }
        internal float PlayerPushSpeedMultiplier
        {
            get
            {
                if (definition == null || definition.WeightProfile == null) return 1f;
                return definition.WeightProfile.PlayerPushSpeedMultiplier;
            }
        }
        /// <summary>
        /// Static registry of spawned items. Reading LiveItems prunes destroyed entries first, so
        /// callers never see a dead reference left by a skipped despawn.
        /// </summary>
        private static readonly List<PhysicalItem> liveItems = new List<PhysicalItem>();
        public static IReadOnlyList<PhysicalItem> LiveItems
        {
            get
            {
                liveItems.RemoveAll(item => !item);
                return liveItems;
            }
        }
        public PhysicalItemState State => ReplicatedState;
        public bool IsShopLocked => shopLocked.value;
        public bool IsShopPurchased => shopPurchased.value;
        public bool IsUnpaidShopStock => IsUnpaid(shopStock.value, shopPurchased.value);
        /// <summary>
        /// Only items the shop manages can be unpaid. An ordinary world item has shopStock false
        /// and is never unpaid, purchased or not.
        /// </summary>
        public static bool IsUnpaid(bool shopStock, bool purchased) => shopStock && !purchased;
        /// <summary>
        /// An item counts as in the active hand when either holder has it in their active slot.
        /// Dragged, socketed and free items are never in hand.
        /// </summary>
        public bool IsInActiveHand
        {
            get
            {
                var state = ReplicatedState;
                if (state != PhysicalItemState.Carried && state != PhysicalItemState.CoCarried)
                    return false;

                var primary = FindHolder(PrimaryOwner);
                if (primary && primary.IsActiveSlotItem(this)) return true;

                var secondary = FindHolder(SecondaryOwner);
                return secondary && secondary.IsActiveSlotItem(this);
            }
        }
        public ItemSocket Socket => SocketIdentity as ItemSocket;
        /// <summary>
        /// Counts holder ids only; dragged items count too, since dragging also fills these fields.
        /// </summary>
        public int HolderCount => (PrimaryOwner.HasValue ? 1 : 0) + (SecondaryOwner.HasValue ? 1 : 0);
        public HeldItemInteraction HeldInteraction => heldInteraction;
        private ItemSocket CurrentSocket => SocketIdentity as ItemSocket;
        /// <summary>
        /// Socketed items are removed on the secondary channel, drag-only items use the main
        /// channel, and everything else uses the definition's channel. An unconfigured item falls
        /// back to secondary.
        /// </summary>
        public override InteractionChannel Channel =>
            ReplicatedState == PhysicalItemState.Socketed
                ? InteractionChannel.Secondary
                : definition && definition.CarryMode == CarryMode.DragOnly
                ? InteractionChannel.Main
                : definition ? definition.PickupChannel : InteractionChannel.Secondary;
        /// <summary>
        /// Drag-only items run as held-down continuous interactions, which is what lets
        /// OnInteractionStarted begin the drag and OnInteractionCancelled end it.
        /// </summary>
        public override InteractionMode Mode =>
            definition && definition.CarryMode == CarryMode.DragOnly
                ? InteractionMode.Continuous
                : InteractionMode.Instant;
        public override int RequiredHands =>
            definition &&
            (definition.CarryMode == CarryMode.Heavy || definition.CarryMode == CarryMode.TwoPlayer)
                ? 2
                : 1;

        public override string Prompt
        {
            get
            {
                switch (ReplicatedState)
                {
                    case PhysicalItemState.Free:
                        if (definition && definition.CarryMode == CarryMode.TwoPlayer) return "Grip (needs two)";
                        if (definition && definition.CarryMode == CarryMode.DragOnly) return "Drag";
                        break;
                    case PhysicalItemState.CoCarried:
                        if (HolderCount < 2) return "Grip (needs two)";
                        break;
                    case PhysicalItemState.Dragged:
                        return "Drag";
                    case PhysicalItemState.Socketed:
                        return "Remove";
                }

                return "Pick up";
            }
        }

        /// <summary>
        /// Two-player and drag-only items accept a second user at once, so a partner can join an
        /// interaction already in progress.
        /// </summary>
        protected override int MaxUsers =>
            definition && (definition.CarryMode == CarryMode.TwoPlayer ||
            definition.CarryMode == CarryMode.DragOnly) ? 2 :
            base.MaxUsers;

        /// <summary>
        /// Resolves components, records the visual's authored rest pose, caches all colliders
        /// (inactive included), registers with the carpet collision filter, and derives the carry
        /// axes from the visual's mesh bounds before applying the definition's physics.
        /// </summary>
        private void Awake()
        {
            if (!body) body = GetComponent<Rigidbody>();
            if (body) restingConstraints = body.constraints;
            if (!networkBody) networkBody = GetComponent<NetworkRigidbody>();
            impactSounds = GetComponent<ImpactSounds>();
            thrownPotion = GetComponent<ThrownPotion>();
            peerLocalPhysicsAuthority = GetComponent<DetachedBodyPart>() || GetComponent<NetworkRagdoll>();
            heldInteraction = GetComponent<Interaction.HeldItemInteraction>();
            visualRestPosition = HasPresentationVisual ? visual.localPosition : Vector3.zero;
            visualRestRotation = HasPresentationVisual ? visual.localRotation : Quaternion.identity;
            carryShapes = GetComponentsInChildren<Collider>(true);
            ItemOnlyCarpetCollision.RegisterItem(this);

            if (HasPresentationVisual)
            {
                // Starting at +infinity and -infinity means the bounds stay inverted until some
                // mesh corner is added, and the check on low.x relies on that.
                var low = Vector3.positiveInfinity;
                var high = Vector3.negativeInfinity;
                foreach (var filter in visual.GetComponentsInChildren<MeshFilter>())
                {
                    if (!filter.sharedMesh) continue;
                    var toVisual = visual.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    var bounds = filter.sharedMesh.bounds;
                    // Each index picks one of the eight bounds corners by its bits: bit 0 chooses
                    // the x sign, bit 1 the y sign, bit 2 the z sign. For example, 5 (binary 101)
                    // gives +x, -y, +z. Each corner is moved into the visual's space to build an
                    // axis-aligned box there.
                    for (var i = 0; i < 8; i++)
                    {
                        var point = toVisual.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                        low = Vector3.Min(low, point);
                        high = Vector3.Max(high, point);
                    }
                }

                if (low.x <= high.x)
                    RigHandIKMath.ItemAxes(low, high, handGrip, handCarry, VisualUpLocal,
                        out carryPrimary, out carryFlat);
                // An authored carry axis overrides the primary axis taken from the bounds, while
                // carryFlat still comes from the bounds.
                if (HasAuthoredCarryAxis) carryPrimary = normalCarryAxis.normalized;
            }
            ApplyDefinitionPhysics();
        }

        /// <summary>
        /// Checks run in order, and the first failing check sets the reason. The order is item
        /// policy, base rules, shop lock, missing definition, locked socket, already held or
        /// carried by this player, full hands, then a holder other than this player unless the item
        /// is two-player.
        /// </summary>
        protected override bool CanInteractWith(Interaction.InteractionController player,
            out string reason)
        {
            if (GetComponent<Player.IPhysicalItemPolicy>() is { } policy
                && !policy.CanPickup(out reason)) return false;

            if (!base.CanInteractWith(player, out reason)) return false;
            if (shopLocked.value)
            {
                reason = "This shop item is locked.";
                return false;
            }
            if (!definition)
            {
                reason = "Item is not configured.";
                return false;
            }
            if (ReplicatedState == PhysicalItemState.Socketed &&
                CurrentSocket && CurrentSocket.IsLocked)
            {
                reason = "Locked in place.";
                return false;
            }
            if (player.HeldItem == this)
            {
                reason = "Already held.";
                return false;
            }
            if (player.CarriesItem(this))
            {
                reason = "Already carried.";
                return false;
            }
            if (player.HeldItem)
            {
                reason = "Hands are full.";
                return false;
            }
            // A two-player item lets a second player through even when another player already
            // holds it. ServerPickup then seats them as the secondary owner.
            if (ReplicatedState != PhysicalItemState.Free && PrimaryOwner != null &&
                PrimaryOwner != player.OwnerId && definition.CarryMode != CarryMode.TwoPlayer)
            {
                reason = "Already held.";
                return false;
            }

            reason = string.Empty;
            return true;
        }
        internal bool CanInteractWithPublic(Interaction.InteractionController player,
            out string reason) => CanInteractWith(player, out reason);

        /// <summary>
        /// When the item is embedded in a target, or socketed on an actor, that target's own
        /// colliders do not block interaction rays aimed at the item, so a weapon stuck in a body
        /// can still be grabbed.
        /// </summary>
        protected override bool IgnoreInteractionOccluder(Transform occluder)
        {
            var weapon = GetComponent<EmbeddedWeapon>();
            var target = weapon && weapon.IsAttached && weapon.Target ?
                weapon.Target.transform : null;
            if (!target && Socket)
            {
                var actor = Socket.GetComponentInParent<BasicActor>();
                if (actor) target = actor.transform;
            }
            return target && occluder &&
                (occluder == target || occluder.IsChildOf(target));
        }

        public override bool CanInteractAt(Interaction.InteractionController player,
            Vector3 position, out string reason)
        {
            if (!base.CanInteractAt(player, position, out reason)) return false;
            if (definition) return true;

            reason = "Item is not configured.";
            return false;
        }

        /// <summary>
        /// An attached hit policy fully takes over how interaction hits are encoded and resolved.
        /// Without one, the base class decides.
        /// </summary>
        public override bool TryCreateInteractionHit(RaycastHit hit,
            out ushort subTargetId, out Vector3 localHitPoint)
        {
            if (GetComponent<Player.IPhysicalItemHitPolicy>() is { } policy)
                return policy.CreateHit(hit, out subTargetId, out localHitPoint);
            return base.TryCreateInteractionHit(hit, out subTargetId, out localHitPoint);
        }

        public override bool TryResolveInteractionHit(ushort subTargetId,
            Vector3 localHitPoint, Vector3 requestedWorldPoint, out Vector3 worldPoint,
            out Rigidbody hitBody)
        {
            if (GetComponent<Player.IPhysicalItemHitPolicy>() is { } policy)
                return policy.ResolveHit(subTargetId, localHitPoint, out worldPoint,
                    out hitBody);
            return base.TryResolveInteractionHit(subTargetId, localHitPoint,
                requestedWorldPoint, out worldPoint, out hitBody);
        }

        /// <summary>
        /// Drag-only items need a live tether: the caller must still be a dragger, and
        /// the grab point must stay within emergencyDragDistance.
        /// </summary>
        public override bool CanContinueInteraction(Interaction.InteractionController player,
            out string reason)
        {
            // For drag-only items the drag must still be live, the caller must be a current
            // dragger, and their own grab point must stay within range. Each dragger is measured
            // against their own grab point.
            if (!definition || definition.CarryMode != CarryMode.DragOnly)
                return base.CanContinueInteraction(player, out reason);

            if (!player || !player.CanStartInteraction || ReplicatedState != PhysicalItemState.Dragged ||
                (PrimaryOwner != player.OwnerId && SecondaryOwner != player.OwnerId) || !body)
            {
                reason = "Drag is no longer valid.";
                return false;
            }

            var worldAnchor = body.transform.TransformPoint(PrimaryOwner == player.OwnerId
                ? dragLocalPoint.value : dragLocalPointSecondary);
            if (Vector3.Distance(player.transform.position, worldAnchor) >
                emergencyDragDistance)
            {
                reason = "Drag tether exceeded.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Drag-only items start their drag when the interaction starts and never pick up on
        /// completion. All other carry modes pick up when the interaction completes.
        /// </summary>
        protected override void OnInteractionCompleted(Interaction.InteractionController player)
        {
            if (definition && definition.CarryMode == CarryMode.DragOnly) return;
            ServerPickup(player);
        }

        protected override void OnInteractionStarted(Interaction.InteractionController player,
            Vector3 hitPoint, Rigidbody hitBody)
        {
            if (definition && definition.CarryMode == CarryMode.DragOnly)
                ServerBeginDrag(player, hitPoint);
        }

        /// <summary>
        /// Cancelling releases the cancelling dragger's grip. A partner who still drags keeps
        /// the item.
        /// </summary>
        protected override void OnInteractionCancelled(Interaction.InteractionController player)
        {
            if (ReplicatedState == PhysicalItemState.Dragged &&
                (PrimaryOwner == player.OwnerId || SecondaryOwner == player.OwnerId))
                ServerDrop(player);
        }

        /// <summary>
        /// Server pickup. It re-checks eligibility, releases the initial support, clears stale
        /// holders on a free item, and detaches from embedding, attachments and sockets. Drag-only
        /// items then begin a drag at the center of mass; otherwise the caller becomes primary, or
        /// becomes secondary on a two-player item.
        /// </summary>
        internal bool ServerPickup(Interaction.InteractionController player)
        {
            if (!isServer || !player) return false;
            if (!CanInteractWithPublic(player, out _)) return false;
            ReleaseInitialSupport();

            // Clears leftover holder records, and their controllers' references, before a fresh
            // pickup of a free item.
            if (ReplicatedState == PhysicalItemState.Free)
                ReleaseHolders();
            GetComponent<EmbeddedWeapon>()?.ServerDetach();
            GetComponent<Player.IPhysicalAttachmentPolicy>()?.ServerDetach();
            // A new pickup cancels thrown impact handling, the drop sound and the thrower record,
            // and makes the carry pose approach again from the body's pose.
            resolvedCarryReady = false;
            thrownImpactArmed = false;
            deliberateThrower = null;
            droppedSoundArmed = false;
            var previousSocket = CurrentSocket;
            if (previousSocket) previousSocket.ServerRelease(this);
            SocketIdentity = null;

            if (definition.CarryMode == CarryMode.DragOnly)
                return ServerBeginDrag(player, body ?
                    body.worldCenterOfMass : transform.position);

            if (PrimaryOwner == null)
            {
                PrimaryOwner = player.OwnerId;
                player.ServerAssignHeldItem(this);
                ReplicatedState = definition.CarryMode == CarryMode.TwoPlayer
                    ? PhysicalItemState.CoCarried : PhysicalItemState.Carried;
                // Light and heavy items go kinematic at once. A two-player item stays dynamic with
                // one holder, since DriveCarried does not move it until a helper joins.
                SetKinematic(definition.CarryMode != CarryMode.TwoPlayer);
                // An item taken from a socket is snapped to the holder's carry seat at once,
                // trying the carry rotation and then its current rotation. It stays at the socket
                // when neither pose is clear.
                if (previousSocket)
                {
                    var socketSeat = ConstrainCarry(player.InteractionOrigin,
                        player.CarryPosition, player);
                    var socketRotation = RootCarryRotation(player.CarryRotation);
                    if (!CarryPoseClear(socketSeat, socketRotation, player))
                        socketRotation = transform.rotation;
                    if (CarryPoseClear(socketSeat, socketRotation, player))
                        SnapTo(socketSeat, socketRotation, true);
                }
                HandlingObserversRpc((byte)DwarfInn.ItemHandling.PickUp);
                var note = GetComponent<ReadableNote>();
                if (note)
                    player.GetComponent<DwarfInn.InnNoteTutorial>()?.ServerRecordPickup(note.Definition);
                return true;
            }

            // A second, different player joins a two-player item. The item becomes CoCarried and
            // kinematic, and from then on DriveCarried moves it between both carriers.
            if (definition.CarryMode == CarryMode.TwoPlayer && SecondaryOwner == null && PrimaryOwner != player.OwnerId)
            {
                SecondaryOwner = player.OwnerId;
                player.ServerAssignHeldItem(this);
                ReplicatedState = PhysicalItemState.CoCarried;
                SetKinematic(true);
                HandlingObserversRpc((byte)DwarfInn.ItemHandling.PickUp);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A second dragger only adds their grab point and anchor; state and kinematics stay as
        /// they are. The first dragger sets the item to Dragged and dynamic. Any third caller gets
        /// false.
        /// </summary>
        private bool ServerBeginDrag(Interaction.InteractionController player, Vector3 hitPoint)
        {
            if (!isServer || !body) return false;

            if (PrimaryOwner != null && SecondaryOwner == null && PrimaryOwner != player.OwnerId)
            {
                SecondaryOwner = player.OwnerId;
                dragLocalPointSecondary = body.transform.InverseTransformPoint(hitPoint);
                dragAnchorLocalToSecondary = ResolveDragAnchor(WorldToDragAnchor(player.transform, hitPoint));
                player.ServerAssignDraggedItem(this);
                return true;
            }

            if (PrimaryOwner != null) return false;

            PrimaryOwner = player.OwnerId;
            ReplicatedState = PhysicalItemState.Dragged;
            dragLocalPoint.value = body.transform.InverseTransformPoint(hitPoint);
            dragAnchorLocalToPlayer = ResolveDragAnchor(WorldToDragAnchor(player.transform, hitPoint));
            player.ServerAssignDraggedItem(this);
            SetKinematic(false);
            return true;
        }

        /// <summary>
        /// Client drag prediction for the local player. It disables the network body so incoming
        /// states do not fight local forces, makes the body dynamic, and lets SimulateOwnerDrag
        /// pull it every fixed step until the server confirms the end.
        /// </summary>
        public void BeginOwnerDrag(Interaction.InteractionController player, Vector3 hitPoint,
            uint actionId)
        {
            if (isServer || !player || !player.IsLocallyControlled || !body || !networkBody ||
                !definition || definition.CarryMode != CarryMode.DragOnly ||
                HasPeerLocalPhysicsAuthority || ownerDragPrediction)
                return;

            ownerDragController = player;
            ownerDragActionId = actionId;
            ownerGrabLocal = body.transform.InverseTransformPoint(hitPoint);
            ownerAnchorLocal = ResolveDragAnchor(
                player.transform.InverseTransformPoint(hitPoint));
            lastOwnerDragSnapshotTick = double.NegativeInfinity;
            ownerDragPrediction = true;
            ownerDragInputActive = true;
            networkBody.enabled = false;
            body.isKinematic = false;
            body.WakeUp();
            InteractionLatencyTelemetry.Record(actionId, "drag.visible", this, 0f);
        }

        private bool IgnoresDragHandler =>
            (ReplicatedState == PhysicalItemState.Dragged || ownerDragPrediction)
            && GetComponent<IPhysicalDragAnchorPolicy>() is { IgnoreHandlerCollision: true };

        /// <summary>
        /// A policy anchor is used only when all its components are finite and it lies within 3 m
        /// (squared length at most 9) of the dragger. Otherwise the anchor at the grab point is
        /// kept.
        /// </summary>
        private Vector3 ResolveDragAnchor(Vector3 defaultAnchor)
        {
            var policy = GetComponent<IPhysicalDragAnchorPolicy>();
            if (policy == null) return defaultAnchor;
            var anchor = policy.DragAnchorLocal;
            if (!float.IsFinite(anchor.x) || !float.IsFinite(anchor.y) ||
                !float.IsFinite(anchor.z) || anchor.sqrMagnitude > 9f)
                return defaultAnchor;
            return anchor;
        }

        public void EndOwnerDrag()
        {
            if (!ownerDragPrediction) return;
            // Keep the predicted body simulating until the server accepts release.
            ownerDragInputActive = false;
        }

        /// <summary>
        /// Server-only lookup of the anchor, in the caller's local space, for whichever grip that
        /// caller owns. Players who are not dragging get false.
        /// </summary>
        public bool TryGetServerDragAnchor(Interaction.InteractionController player,
            out Vector3 anchor)
        {
            anchor = default;
            if (!isServer || !player || player.OwnerId == null) return false;
            if (PrimaryOwner == player.OwnerId) anchor = dragAnchorLocalToPlayer;
            else if (SecondaryOwner == player.OwnerId) anchor = dragAnchorLocalToSecondary;
            else return false;
            return true;
        }

        public void ConfirmOwnerDragAnchor(uint actionId, Vector3 anchor)
        {
            if (!ownerDragPrediction || actionId != ownerDragActionId) return;
            ownerAnchorLocal = anchor;
        }

        /// <summary>
        /// Ends the prediction only for the matching action id. It hands the body back to the
        /// network body, and restores holder collisions if they were being ignored only for the
        /// drag.
        /// </summary>
        public void ConfirmOwnerDragEnd(uint actionId)
        {
            if (!ownerDragPrediction || actionId != ownerDragActionId) return;
            var wasIgnoringDragHandler = IgnoresDragHandler;
            ownerDragPrediction = false;
            ownerDragInputActive = false;
            ownerDragController = null;
            ownerDragActionId = 0;
            if (networkBody) networkBody.enabled = true;
            if (wasIgnoringDragHandler) RefreshHeldCollision();
        }

        /// <summary>
        /// Client throw prediction. The body is first snapped to the current carry pose, the
        /// visible target is taken, and the visual's offset is settled into the root. Only then is
        /// the direction taken from the body, mirroring ServerThrow's order so both launch from the
        /// same point.
        /// </summary>
        public void BeginOwnerThrow(Ray aim, float heldSeconds, uint actionId,
            Interaction.InteractionController holder)
        {
            if (isServer || !body || !networkBody || !definition || !definition.CanThrow ||
                HasPeerLocalPhysicsAuthority || ownerThrowPrediction ||
                aim.direction.sqrMagnitude < .0001f) return;

            // Strip stale visual sway, then present the exact state that will
            // be broadcast.
            DriveCarried(true);
            var visibleTarget = ThrowAim.Target(aim, transform, holder ? holder.transform : null);
            SettleVisualIntoBody();
            var throwDirection = ThrowAim.Direction(body.position, visibleTarget, aim.direction);
            ownerThrowPrediction = true;
            ownerThrowActionId = actionId;
            // 0.65 s matches the server's throw snapshot window. After it, FixedUpdate ends the
            // prediction and the network body resumes.
            ownerThrowExpiresAt = Time.unscaledTime + 0.65f;
            lastOwnerThrowSnapshotTick = double.NegativeInfinity;
            networkBody.enabled = false;
            body.isKinematic = false;
            body.angularVelocity = Vector3.zero;
            ApplyThrowFlight(throwDirection, heldSeconds, holder ? holder.transform : null);
            body.linearVelocity = throwDirection.normalized * definition.GetThrowImpulse(heldSeconds);
            flightLinearVelocity = body.linearVelocity;
            flightAngularVelocity = body.angularVelocity;
            flightCenter = body.worldCenterOfMass;
            body.WakeUp();
            InteractionLatencyTelemetry.Record(actionId, "throw.visible", this, 0f);
        }

        /// <summary>
        /// When replication still reports the item as carried, the throw was not accepted. The body
        /// returns to kinematic and the pending release prediction is cancelled, so the carry pose
        /// takes over again.
        /// </summary>
        public void EndOwnerThrow()
        {
            if (!ownerThrowPrediction) return;
            ownerThrowPrediction = false;
            ownerThrowActionId = 0;
            if (networkBody) networkBody.enabled = true;
            if (ReplicatedState is PhysicalItemState.Carried or PhysicalItemState.CoCarried)
            {
                body.isKinematic = true;
                releasePredictionExpiresAt = 0f;
            }
        }

        /// <summary>
        /// Throw reconciliation on the thrower. A snapshot is accepted only for the current action
        /// and a newer tick. It is pushed forward by its age, at most 0.15 s, using its own
        /// velocities.
        /// </summary>
        [TargetRpc(global::PurrNet.Transports.Channel.Unreliable)]
        private void ThrowSnapshotTargetRpc(PlayerID player, uint actionId, double tick,
            Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity)
        {
            if (!ownerThrowPrediction || actionId != ownerThrowActionId || tick <= lastOwnerThrowSnapshotTick ||
                !body) return;
            lastOwnerThrowSnapshotTick = tick;
            var age = SnapshotAgeSeconds(tick);
            InteractionLatencyTelemetry.Record(actionId, "throw.packet.age", this, age);
            position += velocity * age;
            rotation = ThrowFlightMath.Integrate(rotation, angularVelocity, age);
            var error = Vector3.Distance(body.position, position);
            InteractionLatencyTelemetry.Record(actionId, "throw.correction", this, error);
            // Beyond 3 m the state is replaced outright. Below that, each snapshot moves the body
            // at most 0.08 m and 4 degrees and blends 20% of the velocity, so a 0.5 m gap closes
            // over about seven snapshots, roughly 0.2 s at 30 Hz.
            if (error > 3f)
            {
                body.position = position;
                body.rotation = rotation;
                body.linearVelocity = velocity;
                body.angularVelocity = angularVelocity;
                return;
            }
            body.position = Vector3.MoveTowards(body.position, position, 0.08f);
            body.rotation = Quaternion.RotateTowards(body.rotation, rotation, 4f);
            body.linearVelocity = Vector3.Lerp(body.linearVelocity, velocity, 0.2f);
        }

        /// <summary>
        /// Local copy of the server's drag law. The force acts at the grab point's x and z but at
        /// the center-of-mass height, so it can yaw the item without pitching or rolling it. With
        /// spring 30, a 1 m error at rest asks for 30 m/s², and 2 m is capped at 45.
        /// </summary>
        private void SimulateOwnerDrag()
        {
            if (!ownerDragInputActive) return;
            if (!ownerDragController || !body)
            {
                EndOwnerDrag();
                return;
            }

            var grabWorld = body.transform.TransformPoint(ownerGrabLocal);
            var anchorWorld = ownerDragController.DragAnchorWorld(ownerAnchorLocal);
            var planarDelta = Vector3.ProjectOnPlane(anchorWorld - grabWorld, Vector3.up);
            var anchorVelocity = ownerDragController.DragAnchorVelocity(
                anchorWorld - ownerDragController.transform.position);
            var relativeVelocity = Vector3.ProjectOnPlane(
                body.GetPointVelocity(grabWorld) - anchorVelocity, Vector3.up);
            var stableForce = Vector3.ClampMagnitude(planarDelta * dragSpring -
                relativeVelocity * dragDamping, maximumDragForce);
            body.AddForceAtPosition(stableForce,
                new Vector3(grabWorld.x, body.worldCenterOfMass.y, grabWorld.z),
                ForceMode.Acceleration);
        }

        /// <summary>
        /// Drag reconciliation. The first snapshot snaps at once beyond 1 m, and any later one
        /// beyond 3 m. Otherwise the body moves at most 0.06 m and 3 degrees, then gains velocity
        /// of twice the remaining gap, capped at 1.5 m/s.
        /// </summary>
        [TargetRpc(global::PurrNet.Transports.Channel.Unreliable)]
        private void DragSnapshotTargetRpc(PlayerID player, uint actionId, double tick,
            Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity)
        {
            if (!ownerDragPrediction || actionId != ownerDragActionId ||
                tick <= lastOwnerDragSnapshotTick || !body) return;
            var first = double.IsNegativeInfinity(lastOwnerDragSnapshotTick);
            lastOwnerDragSnapshotTick = tick;
            var age = SnapshotAgeSeconds(tick);
            InteractionLatencyTelemetry.Record(actionId, "drag.packet.age", this, age);
            position += velocity * age;
            rotation = ThrowFlightMath.Integrate(rotation, angularVelocity, age);
            var error = Vector3.Distance(body.position, position);
            InteractionLatencyTelemetry.Record(actionId, "drag.correction", this, error);
            if (error > 3f || (first && error > 1f))
            {
                body.position = position;
                body.rotation = rotation;
                body.linearVelocity = velocity;
                body.angularVelocity = angularVelocity;
                return;
            }
            body.position = Vector3.MoveTowards(body.position, position, 0.06f);
            body.rotation = Quaternion.RotateTowards(body.rotation, rotation, 3f);
            body.linearVelocity += Vector3.ClampMagnitude((position - body.position) * 2f, 1.5f);
        }

        /// <summary>
        /// Age is the elapsed server ticks times the tick length, clamped to 0-0.15 s. With a 0.02
        /// s tick, 3 ticks gives 0.06 s. Without a tick module the age is 0 and nothing is
        /// extrapolated.
        /// </summary>
        private float SnapshotAgeSeconds(double serverTick)
        {
            var tickModule = networkManager?.tickModule;
            if (tickModule == null) return 0f;
            var elapsedTicks = tickModule.syncedPreciseTick - serverTick;
            return Mathf.Clamp((float)(elapsedTicks * tickModule.tickDelta), 0f, .15f);
        }

        /// <summary>
        /// Dragging counts as holding here, so ServerDrop and the sleep drop also end drags.
        /// </summary>
        public bool IsHeldBy(Interaction.InteractionController player)
            => player && ReplicatedState != PhysicalItemState.Free &&
               (PrimaryOwner == player.OwnerId || SecondaryOwner == player.OwnerId);

        // Cooperative pushing: enough distinct players must push within the
        // profile's cooperation window.
        internal bool ServerRegisterPusher(PlayerID player, float now)
        {
            // With no profile, or a profile needing one pusher, every push is allowed and nothing
            // is recorded. For example, with 2 required and a 1 s window: A at 0 and B at 0.5 pass
            // at 0.5. When A pushes again at 1.6, B has expired and the count of 1 fails.
            var profile = definition ? definition.WeightProfile : null;
            if (!profile || profile.RequiredPushers <= 1) return true;
            var expired = now - profile.CooperationWindowSeconds;
            var refreshed = false;
            for (var i = recentPushers.Count - 1; i >= 0; i--)
            {
                if (recentPushers[i].time < expired) recentPushers.RemoveAt(i);
                else if (recentPushers[i].player == player)
                {
                    recentPushers[i] = new RecentPusher { player = player, time = now };
                    refreshed = true;
                }
            }
            if (!refreshed) recentPushers.Add(new RecentPusher { player = player, time = now });
            return recentPushers.Count >= profile.RequiredPushers;
        }

        /// <summary>
        /// Drops the item for a sleeping player, then searches three rings of eight points at
        /// 45-degree steps around them for level ground. Ring radius is 0.9 m plus the item's
        /// larger horizontal half-extent plus 0.5 m per ring, so a 0.2 m half-extent tries 1.1, 1.6
        /// and 2.1 m.
        /// </summary>
        public void ServerDropForSleep(Interaction.InteractionController player,
            Vector3 origin)
        {
            if (!isServer || !IsHeldBy(player)) return;
            ServerDrop(player);
            if (State != PhysicalItemState.Free) return;

            // Set the item down on clear level ground in rings around the
            // sleeper; otherwise leave it resting where it was dropped.
            Physics.SyncTransforms();
            // Starts from a 5 cm box at the root so an item without enabled solid colliders still
            // has a placement box.
            var item = new Bounds(transform.position, Vector3.one * 0.05f);
            foreach (var shape in GetComponentsInChildren<Collider>())
                if (shape.enabled && !shape.isTrigger) item.Encapsulate(shape.bounds);
            var centerOffset = item.center - transform.position;
            var extents = item.extents;
            for (var ring = 0; ring < 3; ring++)
            for (var sample = 0; sample < 8; sample++)
            {
                var angle = sample * Mathf.PI / 4f;
                var radius = .9f + Mathf.Max(extents.x, extents.z) + ring * .5f;
                var start = origin + new Vector3(Mathf.Cos(angle) * radius, 1.2f,
                    Mathf.Sin(angle) * radius);
                var hits = Physics.RaycastAll(start, Vector3.down, 3f, ~0,
                    QueryTriggerInteraction.Ignore);
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                for (var hitIndex = 0; hitIndex < hits.Length; hitIndex++)
                {
                    var hit = hits[hitIndex];
                    // Hits with a normal y below 0.8 (steeper than about 37 degrees), the item's
                    // own colliders and any player are skipped. Hits are sorted nearest first, so
                    // the highest usable surface under each point wins.
                    if (hit.normal.y < .8f || hit.collider.transform.IsChildOf(transform) ||
                        hit.collider.GetComponentInParent<Player.NetworkPlayer>())
                        continue;
                    // Seats the bounds box 4 cm above the surface. Any overlapping collider that
                    // is not the item's own rejects the spot, so an item is never placed into
                    // furniture.
                    var position = hit.point + Vector3.up * (extents.y + .04f);
                    var clear = true;
                    foreach (var overlap in Physics.OverlapBox(position, extents,
                        Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
                    {
                        if (!overlap.transform.IsChildOf(transform)) { clear = false; break; }
                    }
                    if (!clear) continue;
                    SnapTo(position - centerOffset, transform.rotation, true);
                    return;
                }
            }
            // When no spot is found the item stays where it was dropped, with its motion cleared.
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }

        /// <summary>
        /// A dragger with a partner only lets go of their own grip. Otherwise the body is first
        /// snapped to the current carry pose so the release begins where it was seen, the drop
        /// sound is armed, all holders are cleared, and light items leave with the policy's release
        /// velocity or none.
        /// </summary>
        internal void ServerDrop(Interaction.InteractionController player)
        {
            if (!isServer || !IsHeldBy(player)) return;
            if (ReplicatedState == PhysicalItemState.Dragged && HolderCount > 1)
            {
                ServerReleaseOneDragger(player);
                return;
            }
            DriveCarried(true);
            droppedSoundArmed = true;
            ReleaseAll();
            if (body && definition && definition.CarryMode == CarryMode.Light)
            {
                var policy = GetComponent<Player.IPhysicalItemPolicy>();
                body.linearVelocity = policy != null ? policy.ReleaseVelocity(body.position) : Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// A leaving secondary just clears its grip. A leaving primary promotes the secondary,
        /// moving the secondary's grab point and anchor into the primary slots, so the drag goes on
        /// without changing state.
        /// </summary>
        private void ServerReleaseOneDragger(Interaction.InteractionController player)
        {
            if (SecondaryOwner == player.OwnerId)
            {
                SecondaryOwner = null;
                dragLocalPointSecondary = Vector3.zero;
                dragAnchorLocalToSecondary = Vector3.zero;
                player.ServerClearDraggedItem(this);
                return;
            }

            if (PrimaryOwner != player.OwnerId) return;

            // Keep the dragged state, but promote the surviving holder to the
            // primary grip.
            PrimaryOwner = SecondaryOwner;
            SecondaryOwner = null;
            dragLocalPoint.value = dragLocalPointSecondary;
            dragAnchorLocalToPlayer = dragAnchorLocalToSecondary;
            dragLocalPointSecondary = Vector3.zero;
            dragAnchorLocalToSecondary = Vector3.zero;
            player.ServerClearDraggedItem(this);
        }

        /// <summary>
        /// Server throw. While the inventory is locked, paid items ignore the throw and unpaid
        /// stock is dropped. When unlocked, unpaid stock, unthrowable items and items without a
        /// body are dropped instead of thrown.
        /// </summary>
        internal void ServerThrow(Interaction.InteractionController player, float heldSeconds,
            Ray aim, uint actionId)
        {
            if (!isServer || !IsHeldBy(player)) return;
            if (ShopPolicy.InventoryLocked && !IsUnpaidShopStock) return;
            if (IsUnpaidShopStock || ShopPolicy.InventoryLocked ||
                !definition || !definition.CanThrow || !body)
            {
                ServerDrop(player);
                return;
            }

            // The body is snapped to the carry pose and the aim target taken before the holders
            // are released, because releasing settles the visual and changes the body's position
            // that the direction is measured from.
            DriveCarried(true);
            var throwTarget = ThrowAim.Target(aim, transform, player.transform);
            droppedSoundArmed = false;
            HandlingObserversRpc((byte)DwarfInn.ItemHandling.Throw);
            ReleaseAll();
            var throwDirection = ThrowAim.Direction(body.position, throwTarget, aim.direction);
            deliberateThrower = player.OwnerId;
            // Arms exactly one thrown-impact resolution for OnCollisionEnter or the sweep, and
            // names the thrower so a guest hit can be credited to them.
            thrownImpactArmed = true;
            body.angularVelocity = Vector3.zero;
            ApplyThrowFlight(throwDirection, heldSeconds, player.transform);
            body.linearVelocity = throwDirection.normalized * definition.GetThrowImpulse(heldSeconds);
            // Streams 30 Hz throw snapshots to the thrower for 0.65 s, matching the client's
            // prediction window.
            throwSnapshotOwner = player.OwnerId;
            throwSnapshotActionId = actionId;
            throwSnapshotUntil = Time.unscaledTime + 0.65f;
            nextThrowSnapshotAt = 0f;
        }

        /// <summary>
        /// Returns a disposed item by detaching any embedding, clearing thrown flight, teleporting,
        /// and reapplying the definition's free-body settings that flight may have changed.
        /// </summary>
        internal void ServerReturnFromDisposal(Vector3 position)
        {
            if (!isServer || !body) return;
            GetComponent<EmbeddedWeapon>()?.ServerDetach();
            thrownImpactArmed = false;
            weaponFlightActive = false;
            SnapTo(position, body.rotation, true);
            ApplyDefinitionPhysics();
        }

        /// <summary>
        /// runLocally makes the server's own call also play the sound, so a host hears it without
        /// waiting for the echo.
        /// </summary>
        [ObserversRpc(runLocally: true)]
        internal void HandlingObserversRpc(byte handling)
            => ItemSounds.Play(this, (ItemHandling)handling);

        /// <summary>
        /// Returns true once per throw. Every impact path calls it before acting, so a thrown item
        /// resolves at most one hit.
        /// </summary>
        internal bool ServerConsumeThrownImpact()
        {
            if (!isServer || !thrownImpactArmed) return false;
            thrownImpactArmed = false;
            return true;
        }

        /// <summary>
        /// Returns true when the armed drop sound was used up on a landing contact. shouldPlay then
        /// says whether to play it: always when unconditional drop sounds are on, otherwise only at
        /// or above the impulse threshold. Non-landing contacts leave it armed.
        /// </summary>
        internal bool ServerTryConsumeDroppedSound(Collision collision, out bool shouldPlay)
        {
            shouldPlay = false;
            if (!isServer || !droppedSoundArmed || collision == null || collision.contactCount == 0)
                return false;

            var landed = false;
            for (var i = 0; i < collision.contactCount; i++)
                if (IsLandingContact(collision.GetContact(i).normal)) { landed = true; break; }
            if (!landed) return false;

            droppedSoundArmed = false;
            shouldPlay = playDropSoundAtAnyImpact ||
                collision.impulse.magnitude >= minimumDropSoundImpulse;
            return true;
        }

        // A wall, desk, or crate edge starts the first drop contact; only a
        // roughly upward-facing contact counts as landing.
        internal static bool IsLandingContact(Vector3 normal)
            => Vector3.Dot(normal, Vector3.up) >= .25f;

        /// <summary>
        /// Runs on every peer. Any contact ends weapon flight and restores definition damping. The
        /// flight flag is read first so embedding still uses pre-contact flight velocity. Server
        /// handlers then run in order: cauldron, thrown policy, victim tool, key handover, potion,
        /// wood embedding, practice dart, player knockdown, NPC knockdown, melee embed. The first
        /// that accepts the hit ends it.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            var wasWeaponFlight = weaponFlightActive;
            if (weaponFlightActive)
            {
                weaponFlightActive = false;
                ApplyDefinitionPhysics();
            }
            TryPlayGenericDroppedSound(collision);
            if (isServer && collision != null && collision.collider)
            {
                // A cauldron may take any item that touches it, before the thrown check, so even a
                // dropped item can be added.
                var liquidContainer = collision.collider.GetComponentInParent<Cauldron>();
                if (liquidContainer && liquidContainer.ServerAddThrown(this)) return;
            }
            if (!isServer || collision == null || collision.contactCount == 0 ||
                !ServerConsumeThrownImpact()) return;

            if (GetComponent<Player.IPhysicalThrownImpactPolicy>() is { } thrownPolicy
                && thrownPolicy.ResolveThrownImpact(collision)) return;

            var target = collision.collider ? collision.collider.transform : null;
            if (!target) return;
            var tool = GetComponent<VictimToolInteraction>();
            if (tool && tool.ServerTryApplyThrown(target)) return;
            var guest = target.GetComponentInParent<GuestActor>();
            if (guest && GiveKeyInteraction.ServerGiveKey(guest, this, FindHolder(deliberateThrower))) return;
            if (thrownPotion)
            {
                // A potion's impact velocity is rebuilt from the recorded flight state at the
                // first contact, minus the velocity of whatever body was hit, since the solver has
                // already changed the body's own velocity.
                var point = collision.GetContact(0).point;
                var velocity = flightLinearVelocity + Vector3.Cross(flightAngularVelocity, point - flightCenter);
                if (collision.rigidbody) velocity -= collision.rigidbody.GetPointVelocity(point);
                thrownPotion.ServerThrownImpact(collision, velocity);
                return;
            }
            var embedding = GetComponent<EmbeddedWeapon>();
            var embeddingSurface = WeaponEmbeddingSurface.For(collision.collider);
            if (embedding && embeddingSurface)
            {
                for (var i = 0; i < collision.contactCount; i++)
                {
                    var contact = collision.GetContact(i);
                    var weaponVelocity = wasWeaponFlight
                        ? flightLinearVelocity + Vector3.Cross(flightAngularVelocity, contact.point - flightCenter)
                        : collision.relativeVelocity;
                    if (wasWeaponFlight)
                        weaponVelocity -= collision.rigidbody
                            ? collision.rigidbody.GetPointVelocity(contact.point)
                            : embeddingSurface.PointVelocity(contact.point);
                    if (embedding.ServerEmbedWood(collision.collider, contact.point,
                        -contact.normal, weaponVelocity)) return;
                }
            }
            if (practiceProjectile)
            {
                ServerKnockDownDartTarget(target, wasWeaponFlight
                    ? flightLinearVelocity - (collision.rigidbody
                        ? collision.rigidbody.GetPointVelocity(collision.GetContact(0).point) : Vector3.zero)
                    : collision.relativeVelocity, -collision.GetContact(0).normal);
                return;
            }
            // Players are knocked down only at relative speeds of 2 m/s or more (squared 4), while
            // alive and in a playable role. The push is capped at 6 m/s along the contact, and the
            // knockdown flag differs from the NPC path.
            if (NetworkHealth.IsPlayerTarget(target))
            {
                if (collision.relativeVelocity.sqrMagnitude < 4f) return;
                var player = target.GetComponentInParent<NetworkPlayer>();
                if (!player || player.IsDead || !player.IsPlayableRole) return;
                var ragdoll = player.GetComponent<NetworkRagdoll>();
                if (ragdoll) ragdoll.ServerKnockDown(
                    -collision.GetContact(0).normal *
                    Mathf.Min(6f, collision.relativeVelocity.magnitude), false);
                var thrownTool = GetComponent<MeleeInteraction>();
                if (thrownTool)
                    thrownTool.ServerThrownVictimWear(target, collision.relativeVelocity.magnitude);
                return;
            }
            ServerKnockDownThrownNpc(target, collision.relativeVelocity,
                -collision.GetContact(0).normal);
            var melee = GetComponent<MeleeInteraction>();
            if (melee)
            {
                // A melee tool embeds into a non-player target only at or above its minimum thrown
                // speed, but its thrown-impact handling runs either way.
                if (collision.relativeVelocity.magnitude >= melee.MinimumThrownImpactSpeed)
                    GetComponent<EmbeddedWeapon>()?.ServerEmbed(collision.rigidbody, target,
                        collision.GetContact(0).point, -collision.GetContact(0).normal);
                melee.ServerThrownImpact(collision);
            }
        }

        /// <summary>
        /// Server look-ahead for a spinning thrown weapon. It sweeps the body one fixed step along
        /// its velocity and resolves the hit before the solver can bounce it. Embedding surfaces
        /// get a predicted hit time t = distance / speed and the blade's velocity at the hit point,
        /// relative to the surface.
        /// </summary>
        private bool ServerSweepEmbeddedWeapon()
        {
            if (!thrownImpactArmed || !weaponFlightActive || !GetComponent<EmbeddedWeapon>())
                return false;
            var velocity = body.linearVelocity;
            var speed = velocity.magnitude;
            if (speed < .01f || !body.SweepTest(velocity / speed, out var hit,
                speed * Time.fixedDeltaTime, QueryTriggerInteraction.Ignore) || !hit.collider)
                return false;
            var target = hit.collider.transform;
            var melee = GetComponent<MeleeInteraction>();
            // Sweeps below the tool's minimum thrown speed, or 1 m/s without a melee component,
            // are left to normal collisions.
            if (speed < (melee ? melee.MinimumThrownImpactSpeed : 1f)) return false;
            var surface = WeaponEmbeddingSurface.For(hit.collider);
            if (surface)
            {
                var t = hit.distance / speed;
                var predictedCenter = body.position + velocity * t;
                var predictedAngular = body.angularVelocity;
                var predictedRotation = body.rotation;
                var weaponVelocity = velocity + Vector3.Cross(predictedAngular,
                    hit.point - (body.worldCenterOfMass + velocity * t))
                    - (hit.rigidbody ? hit.rigidbody.GetPointVelocity(hit.point) :
                        surface.PointVelocity(hit.point));
                if (GetComponent<EmbeddedWeapon>().ServerEmbedWood(hit.collider,
                    hit.point, -hit.normal, weaponVelocity, predictedCenter,
                    predictedRotation))
                {
                    ServerConsumeThrownImpact();
                    weaponFlightActive = false;
                    ApplyDefinitionPhysics();
                    return true;
                }
                // A practice dart that failed to embed into a surface bounces off it instead of
                // passing through.
                return practiceProjectile && ServerBounceSweptDart(hit, velocity);
            }
            if (practiceProjectile)
            {
                var relative = velocity - (hit.rigidbody ? hit.rigidbody.GetPointVelocity(hit.point) : Vector3.zero);
                if (!ServerBounceSweptDart(hit, velocity)) return false;
                ServerKnockDownDartTarget(target, relative, -hit.normal);
                return true;
            }
            // Players, and targets that are neither actors nor detached body parts, are left to
            // OnCollisionEnter. Only NPC bodies get the melee knockdown and embed here.
            if (!melee || NetworkHealth.IsPlayerTarget(target) ||
                (!target.GetComponentInParent<BasicActor>() && !target.GetComponentInParent<DetachedBodyPart>()))
                return false;
            if (!ServerConsumeThrownImpact()) return false;
            var relativeVelocity = velocity - (hit.rigidbody ? hit.rigidbody.GetPointVelocity(hit.point) : Vector3.zero);
            var direction = -hit.normal;
            weaponFlightActive = false;
            ApplyDefinitionPhysics();
            ServerKnockDownThrownNpc(target, relativeVelocity, direction);
            GetComponent<EmbeddedWeapon>().ServerEmbed(hit.rigidbody, target, hit.point, direction);
            melee.ServerThrownImpact(target, hit.rigidbody, hit.point, relativeVelocity, direction);
            return IsEmbedded;
        }

        /// <summary>
        /// Moves the body forward to 2 mm short of the swept hit and gives it the dampened
        /// reflection, using up the throw so no second impact resolves.
        /// </summary>
        private bool ServerBounceSweptDart(RaycastHit hit, Vector3 velocity)
        {
            if (!isServer || !body || !ServerConsumeThrownImpact()) return false;
            weaponFlightActive = false;
            ApplyDefinitionPhysics();
            body.position += velocity.normalized * Mathf.Max(0f, hit.distance - .002f);
            var surfaceVelocity = hit.rigidbody ? hit.rigidbody.GetPointVelocity(hit.point)
                : Vector3.zero;
            body.linearVelocity = DartBounceVelocity(velocity, surfaceVelocity, hit.normal);
            return true;
        }

        /// <summary>
        /// Reflects the velocity relative to the surface and keeps a quarter of it. A dart moving
        /// at (0,0,10) into a still wall with normal (0,0,-1) leaves at (0,0,-2.5).
        /// </summary>
        internal static Vector3 DartBounceVelocity(Vector3 velocity, Vector3 surfaceVelocity,
            Vector3 normal)
        {
            var tangential = velocity - surfaceVelocity;
            return surfaceVelocity + Vector3.Reflect(tangential, normal.normalized) * .25f;
        }

        /// <summary>
        /// Routes non-player targets to the NPC knockdown. Players must pass the 2 m/s and alive,
        /// playable checks and are knocked along the hit direction with at most 6 m/s.
        /// </summary>
        private bool ServerKnockDownDartTarget(Transform target, Vector3 relativeVelocity,
            Vector3 direction)
        {
            if (!isServer) return false;
            if (!NetworkHealth.IsPlayerTarget(target))
                return ServerKnockDownThrownNpc(target, relativeVelocity, direction);
            if (!CanKnockDownThrownPlayer(target, relativeVelocity)) return false;
            var ragdoll = target.GetComponentInParent<NetworkPlayer>().GetComponent<NetworkRagdoll>();
            return ragdoll && ragdoll.ServerKnockDown(direction.normalized * Mathf.Min(6f, relativeVelocity.magnitude), false);
        }

        internal static bool CanKnockDownThrownPlayer(Transform target, Vector3 relativeVelocity)
        {
            if (!target || relativeVelocity.sqrMagnitude < 4f) return false;
            var player = target.GetComponentInParent<NetworkPlayer>();
            return player && player.IsPlayableRole && !player.IsDead;
        }

        // Thrown-hit knockdown for NPC actors, gated on speed so scraping past
        // one does not flop it over.
        internal bool ServerKnockDownThrownNpc(Transform target, Vector3 relativeVelocity,
            Vector3 direction)
        {
            // The push is capped at 6 m/s of the impact speed along the hit direction.
            if (!isServer || !CanStaggerThrownNpc(target, relativeVelocity)) return false;
            var ragdoll = target.GetComponentInParent<BasicActor>().GetComponent<NetworkRagdoll>();
            return ragdoll && ragdoll.ServerKnockDown(
                direction.normalized * Mathf.Min(6f, relativeVelocity.magnitude), true);
        }

        /// <summary>
        /// Needs at least 2 m/s relative speed and an actor that is not a player. Practice
        /// projectiles only stagger guests.
        /// </summary>
        internal bool CanStaggerThrownNpc(Transform target, Vector3 relativeVelocity)
        {
            return target && relativeVelocity.sqrMagnitude >= 4f &&
                !NetworkHealth.IsPlayerTarget(target) &&
                target.GetComponentInParent<BasicActor>() &&
                (!practiceProjectile || target.GetComponentInParent<GuestActor>());
        }

        private void OnCollisionStay(Collision collision)
            => TryPlayGenericDroppedSound(collision);

        /// <summary>
        /// Generic put-down sound for drops. It is skipped when an enabled ImpactSounds component
        /// is present, leaving impacts to that component.
        /// </summary>
        private void TryPlayGenericDroppedSound(Collision collision)
        {
            if (!isServer || (impactSounds && impactSounds.isActiveAndEnabled)) return;
            if (!ServerTryConsumeDroppedSound(collision, out var shouldPlay) || !shouldPlay)
                return;
            HandlingObserversRpc((byte)DwarfInn.ItemHandling.PutDown);
        }

        /// <summary>
        /// Server socketing clears thrown and drop state and all holders, then pins the item
        /// kinematic at the socket's placement pose. Dragged items are refused.
        /// </summary>
        internal bool ServerSocket(ItemSocket target)
        {
            if (!isServer || !target || ReplicatedState == PhysicalItemState.Dragged) return false;
            thrownImpactArmed = false;
            droppedSoundArmed = false;
            ReleaseHolders();
            SocketIdentity = target;
            ReplicatedState = PhysicalItemState.Socketed;
            SetKinematic(true);
            var pose = target.PlacementPose(this);
            SnapTo(pose.position, pose.rotation, true);
            HandlingObserversRpc((byte)DwarfInn.ItemHandling.PutDown);
            return true;
        }

        internal void ServerUnsocket()
        {
            if (!isServer || ReplicatedState != PhysicalItemState.Socketed) return;
            SocketIdentity = null;
            ReplicatedState = PhysicalItemState.Free;
            SetKinematic(false);
        }

        /// <summary>
        /// Runs on every peer in a fixed order: publish ownership; pin to the initial support; end
        /// release clearance; stop for embedded items; drive carried items; pin socketed items; run
        /// client drag prediction. The server then records flight, sweeps, recovers sunk items,
        /// applies drag forces and sends snapshots.
        /// </summary>
        private void FixedUpdate()
        {
            PublishOwnership();
            if (RefreshInitialSupport()) return;
            TickReleaseClearance();
            if (!body || IsEmbedded) return;
            if (IgnoresDragHandler) RefreshHeldCollision();
            if (ownerThrowPrediction && Time.unscaledTime >= ownerThrowExpiresAt)
                EndOwnerThrow();
            // Held or predicted-held items are driven here, unless a release is being predicted;
            // then the body falls through to free simulation locally.
            if (ReplicatedState is PhysicalItemState.Carried or PhysicalItemState.CoCarried || IsPredictedCarried)
            {
                if (!IsPredictedReleased)
                {
                    RefreshHeldCollision();
                    DriveCarried();
                    return;
                }
            }

            if (ReplicatedState == PhysicalItemState.Socketed && CurrentSocket)
            {
                // A client with peer-local physics leaves socket placement to the network
                // transform.
                if (!isServer && HasPeerLocalPhysicsAuthority) return;
                var pose = CurrentSocket.PlacementPose(this);
                SnapTo(pose.position, pose.rotation, false);
                return;
            }

            if (!isServer && ownerDragPrediction)
            {
                SimulateOwnerDrag();
                return;
            }
            if (!isServer) return;
            // Copies velocities before this step's collisions, so OnCollisionEnter and the sweep
            // see motion from before contact. Thrown potions need this even without weapon flight.
            if (weaponFlightActive || thrownImpactArmed && thrownPotion)
            {
                flightLinearVelocity = body.linearVelocity;
                flightAngularVelocity = body.angularVelocity;
                flightCenter = body.worldCenterOfMass;
            }
            if (ServerSweepEmbeddedWeapon()) return;
            if (ReplicatedState == PhysicalItemState.Free && definition &&
                definition.CarryMode == CarryMode.Light) RecoverFreeItemBelowFloor();
            else hasPreviousFreePosition = false;

            if (ReplicatedState == PhysicalItemState.Dragged)
            {
                var player = FindHolder(PrimaryOwner);
                var worldAnchor = body.transform.TransformPoint(dragLocalPoint.value);
                // The drag ends when the primary dragger is gone or farther than
                // emergencyDragDistance from their grab point.
                if (!player || Vector3.Distance(player.transform.position, worldAnchor) > emergencyDragDistance)
                {
                    ReleaseAll();
                    return;
                }

                var aim = player.AimRay;
                // With look-away cancelling on, the drag also ends once the angle between the aim
                // and the direction to the grab point exceeds the definition's limit.
                if (definition && definition.CancelDragOnLookAway &&
                    Vector3.Angle(aim.direction, worldAnchor - aim.origin) > definition.DragLookAwayAngle)
                {
                    ReleaseAll();
                    return;
                }

                // Primary tether. It uses the same spring and damper as ApplyDragTether, with
                // force applied at the center-of-mass height so the drag only yaws the item.
                var anchorWorld = player.DragAnchorWorld(dragAnchorLocalToPlayer);
                var planarError = Vector3.ProjectOnPlane(anchorWorld - worldAnchor, Vector3.up);
                var anchorVelocity = player.DragAnchorVelocity(anchorWorld -
                    player.transform.position);
                var relativeVelocity = Vector3.ProjectOnPlane(
                    body.GetPointVelocity(worldAnchor) - anchorVelocity, Vector3.up);
                var stableForce = Vector3.ClampMagnitude(
                    planarError * dragSpring - relativeVelocity * dragDamping,
                    maximumDragForce);
                var applicationPoint = new Vector3(worldAnchor.x,
                    body.worldCenterOfMass.y, worldAnchor.z);
                body.AddForceAtPosition(stableForce, applicationPoint, ForceMode.Acceleration);

                var second = FindHolder(SecondaryOwner);
                if (second)
                    ApplyDragTether(second, dragLocalPointSecondary, dragAnchorLocalToSecondary);

                // Snapshots go to each dragger with that dragger's own active action id, so each
                // client's prediction only accepts states for its own drag.
                if (Time.unscaledTime >= nextDragSnapshotAt)
                {
                    nextDragSnapshotAt = Time.unscaledTime + 1f / 30f;
                    var tick = networkManager?.tickModule?.syncedPreciseTick ?? 0;
                    if (player.OwnerId != null)
                        DragSnapshotTargetRpc(player.OwnerId.Value, player.ActiveServerActionId,
                            tick, body.position, body.rotation, body.linearVelocity,
                            body.angularVelocity);
                    if (second && second.OwnerId != null)
                        DragSnapshotTargetRpc(second.OwnerId.Value, second.ActiveServerActionId,
                            tick, body.position, body.rotation, body.linearVelocity,
                            body.angularVelocity);
                }
            }

            if (throwSnapshotOwner.HasValue && Time.unscaledTime < throwSnapshotUntil &&
                Time.unscaledTime >= nextThrowSnapshotAt)
            {
                nextThrowSnapshotAt = Time.unscaledTime + 1f / 30f;
                ThrowSnapshotTargetRpc(throwSnapshotOwner.Value, throwSnapshotActionId,
                    networkManager?.tickModule?.syncedPreciseTick ?? 0,
                    body.position, body.rotation, body.linearVelocity, body.angularVelocity);
            }
        }

        /// <summary>
        /// Pulls the grab point toward the dragger's anchor in the horizontal plane. The
        /// acceleration is planarError * dragSpring minus the relative velocity times dragDamping,
        /// capped at maximumDragForce. A 1 m error at rest gives 30 m/s², and a 2 m error is capped
        /// at 45.
        /// </summary>
        private void ApplyDragTether(Interaction.InteractionController dragger,
            Vector3 localPoint, Vector3 anchorLocal)
        {
            var worldAnchor = body.transform.TransformPoint(localPoint);
            var anchorWorld = dragger.DragAnchorWorld(anchorLocal);
            var planarError = Vector3.ProjectOnPlane(anchorWorld - worldAnchor, Vector3.up);
            var anchorVelocity = dragger.DragAnchorVelocity(anchorWorld -
                dragger.transform.position);
            var relativeVelocity = Vector3.ProjectOnPlane(
                body.GetPointVelocity(worldAnchor) - anchorVelocity, Vector3.up);
            var stableForce = Vector3.ClampMagnitude(
                planarError * dragSpring - relativeVelocity * dragDamping,
                maximumDragForce);
            var applicationPoint = new Vector3(worldAnchor.x,
                body.worldCenterOfMass.y, worldAnchor.z);
            body.AddForceAtPosition(stableForce, applicationPoint, ForceMode.Acceleration);
        }

        /// <summary>
        /// Moves the carry target ahead by the carrier's anchor velocity times followLead /
        /// followSharpness. With two carriers, their anchor velocities are averaged. At 4 m/s with
        /// 0.85 and 24, the lag of about 0.167 m becomes a lead of about 0.142 m, leaving roughly
        /// 2.5 cm of trail.
        /// </summary>
        private Vector3 LeadTarget(Vector3 anchor, Interaction.InteractionController first,
            Interaction.InteractionController second)
        {
            if (followLead <= 0f || !first) return anchor;
            var velocity = RagdollHandle.AnchorVelocity(first.PlanarVelocity,
                first.YawDegreesPerSecond, anchor - first.transform.position);
            if (second)
                velocity = (velocity + RagdollHandle.AnchorVelocity(second.PlanarVelocity,
                    second.YawDegreesPerSecond, anchor - second.transform.position)) * .5f;
            var leadTime = followLead / Mathf.Max(1f, followSharpness);
            return anchor + velocity * leadTime;
        }

        /// <summary>
        /// Positions a carried body each step. A missing holder makes the server release it. A
        /// two-player item waits for a helper and is released beyond the separation limit. Items
        /// not in the active slot are stowed. Light single-hand items take the resolved pose. The
        /// rest follow the holder, or the midpoint between both carriers, with clearance checks
        /// before every write.
        /// </summary>
        private void DriveCarried(bool immediate = false)
        {
            var holder = FindHolder(PrimaryOwner) ?? PredictedHolder;
            var helper = FindHolder(SecondaryOwner);
            if (!holder)
            {
                if (isServer) ReleaseAll();
                return;
            }
            if (!definition) return;

            if (definition.CarryMode == CarryMode.TwoPlayer && !helper)
            {
                if (isServer && Vector3.Distance(transform.position, holder.CarryPosition) >
                    definition.MaximumCarrierSeparation)
                    ReleaseAll();
                return;
            }

            // Hidden when it is not the holder's active slot item and no carry is predicted, and
            // also when the inventory is locked, unless the item is unpaid stock.
            var stow = ((!holder.IsActiveSlotItem(this) &&
                    !IsPredictedCarried) ||
                (ShopPolicy.InventoryLocked && !IsUnpaidShopStock));
            SetStowed(stow);
            if (stow) return;

            if (UsesResolvedCarryPose && !helper)
            {
                DriveResolvedCarry(holder, immediate);
                return;
            }

            var holderPosition = CarryPosition(holder);
            // Charging a throw pulls the item back along the look direction by charge times 0.16 m
            // for items with a leading axis or 0.06 m otherwise, so a full charge pulls an axe
            // back 16 cm.
            if (holder.IsChargingThrow && holder.HeldItem == this)
                holderPosition -= holder.LookDirection *
                    ((throwLeadingAxis.sqrMagnitude > 0.001f ? 0.16f : 0.06f) * holder.ThrowCharge);
            var helperPosition = CarryPosition(helper);
            var position = helper ? (holderPosition + helperPosition) * .5f : holderPosition;
            var forward = helper ? Vector3.Slerp(holder.LookDirection, helper.LookDirection, .5f) :
                holder.LookDirection;
            if (helper && Vector3.Distance(holderPosition, helperPosition) >
                definition.MaximumCarrierSeparation)
            {
                if (isServer) ReleaseAll();
                return;
            }

            var rotation = helper ?
                Quaternion.LookRotation(forward.sqrMagnitude > .01f ? forward :
                    transform.forward, Vector3.up) :
                RootCarryRotation(holder.CarryRotation);
            // Charging also pitches the item back: 35 degrees per unit of charge with spin, 18
            // with a leading axis and no spin, 6 otherwise.
            if (holder.IsChargingThrow && holder.HeldItem == this)
                rotation *= Quaternion.Euler(-(throwLeadingAxis.sqrMagnitude > .001f ?
                    (throwSpin > 0f ? 35f : 18f) : 6f) * holder.ThrowCharge, 0f, 0f);
            // A remote owner's physics belongs to the network transform.
            // Writing live forces here makes one hand and every observer solve
            // different bodies.
            if (!isServer && HasPeerLocalPhysicsAuthority && !immediate) return;
            // Shape clearance is evaluated in world space before acceleration.
            position = CarryCollision.Slide(transform, CarryShapes, holder.InteractionOrigin, position, rotation, holder);
            // When the target pose embeds, it keeps the current rotation first, then the current
            // position too, so an unclear pose is never written.
            if (!CarryPoseClear(position, rotation, holder)) rotation = body.rotation;
            if (!CarryPoseClear(position, rotation, holder)) position = body.position;
            if (immediate)
            {
                body.position = position;
                body.rotation = rotation;
                transform.SetPositionAndRotation(position, rotation);
                return;
            }
            // Smoothing then works toward the led target, slid against geometry from the current
            // body position. The result is checked again before MovePosition so the interpolated
            // pose cannot embed either.
            position = CarryCollision.Slide(transform, CarryShapes, body.position,
                LeadTarget(position, holder, helper), rotation, holder);
            var smoothedPosition = Vector3.Lerp(body.position, position,
                1f - Mathf.Exp(-followSharpness * Time.fixedDeltaTime));
            var smoothedRotation = Quaternion.Slerp(body.rotation, rotation,
                1f - Mathf.Exp(-followSharpness * Time.fixedDeltaTime));
            if (!CarryPoseClear(smoothedPosition, smoothedRotation, holder)) smoothedRotation = body.rotation;
            if (!CarryPoseClear(smoothedPosition, smoothedRotation, holder)) smoothedPosition = body.position;
            body.MovePosition(smoothedPosition);
            body.MoveRotation(smoothedRotation);
        }

        /// <summary>
        /// Colliders are cached in Awake, including inactive ones; this getter only fills the cache
        /// on first use if Awake has not.
        /// </summary>
        private Collider[] CarryShapes
        {
            get
            {
                if (carryShapes == null) carryShapes = GetComponentsInChildren<Collider>(true);
                return carryShapes;
            }
        }

        /// <summary>
        /// Slides from a start point to a desired point while keeping the body's current rotation.
        /// ConstrainCompoundBoxes below takes the rotation as an argument.
        /// </summary>
        private Vector3 ConstrainCarry(Vector3 from, Vector3 desired,
            Interaction.InteractionController holder)
            => CarryCollision.Slide(transform, CarryShapes, from, desired,
                body ? body.rotation : transform.rotation, holder);

        private Vector3 ConstrainCompoundBoxes(Vector3 from, Vector3 desired,
            Quaternion rotation, Interaction.InteractionController holder)
            => CarryCollision.Slide(transform, CarryShapes, from, desired, rotation, holder);

        // With a separate visual the tilt is applied to the visual; only an
        // item without one tilts its root.
        private Quaternion RootCarryRotation(Quaternion frame)
            => HasPresentationVisual ? frame
                : frame * Quaternion.Euler(carryTilt);

        /// <summary>
        /// Projects a held pose onto the view ray and keeps at least 0.12 m in front. With the
        /// origin at zero and forward along +z, (0.3,-0.2,0.5) becomes (0,0,0.5), and a point
        /// behind the viewer becomes (0,0,0.12).
        /// </summary>
        public static Vector3 CenteredViewPosition(Vector3 origin, Vector3 forward,
            Vector3 position)
        {
            var direction = forward.sqrMagnitude > .0001f ? forward.normalized :
                Vector3.forward;
            return origin + direction * Mathf.Max(.12f, Vector3.Dot(position -
                origin, direction));
        }

        /// <summary>
        /// Solves a root pose for a light item in one hand. The grip point is placed at the hand or
        /// carry seat, and throw charge, swings and melee poses are layered on. Support lifts and
        /// view centering follow, and the pose walks back toward the view origin while it embeds.
        /// Unclear results fall back to the last clear rotation or pose, and nothing is written
        /// when none is clear.
        /// </summary>
        private void DriveResolvedCarry(Interaction.InteractionController holder, bool immediate)
        {
            if (HasPresentationVisual)
            {
                // The visual stays at rest because the root itself carries the whole hold pose
                // here.
                visual.localPosition = visualRestPosition;
                visual.localRotation = visualRestRotation;
            }
            var torso = holder.CarryRotation;
            var compact = compactInEnclosure && holder.IsInsideSightConcealment;
            var seat = compact ? holder.EnclosedHoldPosition : holder.HandHoldPosition;
            // grip from the natural rest. holdsInHand drives the VISUAL
            // rotation and grip anchor only, never the root position.
            var rest = visualRestPosition + visualRestRotation *
                Vector3.Scale(handGrip, HasPresentationVisual ? visual.localScale : Vector3.one);
            var rotation = torso;
            if (holder.HoldsInHand && !faceCameraWhenHeld)
            {
                // Pointing targets in torso space: forward blades tilt ahead, hanging tools droop
                // down and slightly forward, and upright items stand nearly vertical.
                var pointing = handCarry == HandCarryPose.PointForward ? new Vector3(-.15f, .72f, .68f) :
                    handCarry == HandCarryPose.HangDown ? new Vector3(-.05f, -.85f, .5f) : new Vector3(0f, 1f, .12f);
                // Carry the long axis and the item's orientation together so a
                // pointing grip does not spin about its own axis.
                rotation = RigHandIKMath.AlignAxes(carryPrimary, carryFlat,
                    torso * pointing.normalized, torso * Vector3.left) *
                    Quaternion.Inverse(visualRestRotation);
            }
            else rotation = torso * visualRestRotation * Quaternion.Euler(compact ? enclosedCarryTilt : carryTilt)
                    * Quaternion.Inverse(visualRestRotation);
            if (holder.IsChargingThrow)
            {
                seat -= holder.LookDirection * ((throwLeadingAxis.sqrMagnitude > .001f ? .16f : .06f) * holder.ThrowCharge);
                rotation *= Quaternion.Euler(-(throwLeadingAxis.sqrMagnitude > .001f ?
                    (throwSpin > 0f ? 35f : 18f) : 6f) * holder.ThrowCharge, 0, 0);
            }
            // Advances and ends a plain swing here only once per frame. UpdatePredictedVisual
            // returns early for resolved carries, so this is where their swing time moves.
            if (carrySwingFrame != Time.frameCount)
            {
                carrySwingFrame = Time.frameCount;
                if (swingTime >= 0f)
                {
                    swingTime += Time.deltaTime;
                    if (swingTime >= Mathf.Max(.05f, swingSeconds)) swingTime = -1f;
                }
            }
            meleeWristRotation = Quaternion.identity;
            var meleePosed = false;
            // A polished melee pose moves the seat by the pose offset in torso space and turns
            // about the visual's rest frame. The remaining twist is kept as the wrist rotation.
            if (polishedMeleePose && HeldInteraction is MeleeInteraction melee)
            {
                var pose = MeleePoseAt(swingTime, swingSeconds, melee.ContactDelay,
                    swingAngle, swingAxis, stabStrikeAxis.sqrMagnitude > .0001f);
                var authoredRotation = rotation;
                seat += torso * pose.position;
                rotation = rotation * visualRestRotation * pose.rotation * Quaternion.Inverse(visualRestRotation);
                // Only the wrist remains part of the tool.
                meleeWristRotation = rotation * Quaternion.Inverse(authoredRotation);
                meleePosed = true;
            }
            if (!meleePosed && swingTime >= 0f && swingAngle > 0f)
            {
                var swing = SwingAngleAt(swingTime, swingSeconds, swingAngle);
                if (stabStrikeAxis.sqrMagnitude > .0001f &&
                    HeldInteraction is MeleeInteraction thrust)
                {
                    // A stab-style thrust runs SwingOffset up to its drive end by the contact
                    // time, then eases back over the rest of the swing with a cosine from full
                    // amplitude to zero.
                    var contact = Mathf.Clamp(thrust.ContactDelay, .02f, swingSeconds - .02f);
                    swing = swingTime <= contact
                        ? SwingOffset(swingTime / contact * DriveEnd, swingAngle)
                        : swingAngle * Mathf.Cos(Mathf.Clamp01((swingTime - contact) /
                            (swingSeconds - contact)) * Mathf.PI * .5f);
                }
                rotation = rotation * visualRestRotation *
                    Quaternion.AngleAxis(swing, swingAxis) * Quaternion.Inverse(visualRestRotation);
            }
            var pivotLocal = rest;
            // Positions the root so the rotated, scaled grip point lands exactly on the seat.
            var animatedPose = new Pose(seat - (rotation * Vector3.Scale(pivotLocal, transform.lossyScale)), rotation);
            // Carried away from the hand, the carry seat plus the authored offset sets where the
            // visual's rest point sits, and the root is placed back from there. The seat is then
            // recomputed from that pose.
            if (!holder.HoldsInHand)
            {
                // Offset the seat itself, not only the visual.
                var hold = compact ? enclosedCarryOffset : carryOffset;
                var basePosition = CarryPosition(holder) +
                    torso * Vector3.Scale(visualRestPosition + hold, transform.lossyScale);
                animatedPose.position = basePosition
                    - rotation * Vector3.Scale(visualRestPosition, transform.lossyScale);
                if (holder.IsChargingThrow) animatedPose.position -= holder.LookDirection * (.06f * holder.ThrowCharge);
                seat = animatedPose.position + rotation * Vector3.Scale(pivotLocal,
                    transform.lossyScale);
            }
            // Moves readable items toward the view origin. A scale of 0.5 halves the distance, and
            // a note can vary the scale while it is being read.
            if (faceCameraWhenHeld)
            {
                var distanceScale = heldViewDistanceScale;
                var reading = GetComponent<ReadableNote>();
                if (reading) distanceScale = reading.ReadingDistance(distanceScale,
                    holder.IsReadingNote, Time.unscaledDeltaTime);
                animatedPose.position = Vector3.Lerp(holder.InteractionOrigin,
                    animatedPose.position, distanceScale);
            }
            if (centerInViewWhenHeld)
            {
                var ray = holder.IsLocallyControlled ? holder.AimRay :
                    new Ray(holder.InteractionOrigin, torso * Vector3.forward);
                animatedPose.position = CenteredViewPosition(ray.origin, ray.direction,
                    animatedPose.position);
            }
            animatedPose.position = ResolveHeldSupport(animatedPose.position,
                animatedPose.rotation, holder);
            animatedPose.position = CarryCollision.CorrectSmallContact(transform, CarryShapes,
                animatedPose.position, animatedPose.rotation, holder);
            // When the pose still embeds, a clear seat is found at the view origin, or up to six
            // 10 cm steps back along the look direction. The pose is then moved toward it in
            // twelve steps until it clears.
            if (!CarryPoseClear(animatedPose.position, animatedPose.rotation, holder))
            {
                // View-centering can push X/Z into a side wall. Retreat toward
                // the nearest clear seat in front of the view.
                var minimumSeat = holder.InteractionOrigin - animatedPose.rotation *
                    Vector3.Scale(pivotLocal, transform.lossyScale);
                if (!CarryPoseClear(minimumSeat, animatedPose.rotation, holder))
                    for (var step = 1; step <= 6; step++)
                    {
                        var candidateSeat = minimumSeat - holder.LookDirection * (.10f * step);
                        if (CarryPoseClear(candidateSeat, animatedPose.rotation, holder))
                        { minimumSeat = candidateSeat; break; }
                    }
                if (CarryPoseClear(minimumSeat, animatedPose.rotation, holder))
                    for (var step = 1; step <= 12; step++)
                    {
                        var candidate = ResolveHeldSupport(Vector3.Lerp(animatedPose.position,
                            minimumSeat, step / 12f), animatedPose.rotation, holder);
                        if (CarryPoseClear(candidate, animatedPose.rotation, holder))
                        { animatedPose.position = candidate; break; }
                    }
            }
            seat = animatedPose.position + animatedPose.rotation *
                Vector3.Scale(pivotLocal, transform.lossyScale);
            var target = animatedPose.position;
            var solvedRotation = animatedPose.rotation;
            // During pickup entry, a clear animated pose is taken and marks the carry ready.
            // Otherwise the body is nudged from its current pose toward the target, and the carry
            // only counts as ready once within 0.15 m and 1 degree of it.
            if (!resolvedCarryReady)
            {
                if (CarryPoseClear(animatedPose.position, animatedPose.rotation, holder))
                {
                    // A clear pickup frame becomes the authoritative body entry.
                    target = animatedPose.position;
                    solvedRotation = animatedPose.rotation;
                    resolvedCarryReady = true;
                }
                else
                {
                    var reactivated = CarryCollision.CorrectSmallContact(transform, CarryShapes,
                        body.position, solvedRotation, holder);
                    var reactivatedPose = ConstrainCompoundBoxes(body.position, reactivated,
                        body.rotation, holder);
                    if (CarryPoseClear(reactivatedPose, solvedRotation, holder))
                        target = ConstrainCompoundBoxes(reactivatedPose, target, solvedRotation, holder);
                    else
                    {
                        // Repair the unclear target, not a stale current body.
                        var repaired = LiftCompoundPoseOffSupport(target, body.rotation, holder);
                        target = ConstrainCompoundBoxes(body.position, repaired, body.rotation, holder);
                        var contactCorrected = CarryCollision.CorrectSmallContact(transform, CarryShapes,
                            target, solvedRotation, holder);
                        var contactClear = ConstrainCompoundBoxes(target, contactCorrected, body.rotation, holder);
                        if (CarryPoseClear(contactClear, solvedRotation, holder))
                            target = contactClear;
                        else
                            solvedRotation = body.rotation;
                    }
                    resolvedCarryReady = (target - animatedPose.position).magnitude < .15f &&
                        Quaternion.Angle(solvedRotation, animatedPose.rotation) < 1f;
                }
            }
            else
            {
                // Settle the unconstrained root pose once, then slide every root
                // solve from that safe rest.
                var restSeat = holder.InteractionOrigin - solvedRotation *
                    Vector3.Scale(pivotLocal, transform.lossyScale);
                if (!CarryPoseClear(restSeat, solvedRotation, holder))
                    for (var step = 1; step <= 6; step++)
                    {
                        var candidateSeat = restSeat - holder.LookDirection * (.10f * step);
                        if (CarryPoseClear(candidateSeat, solvedRotation, holder))
                        { restSeat = candidateSeat; break; }
                    }
                if (CarryPoseClear(restSeat, solvedRotation, holder))
                    target = ConstrainCompoundBoxes(restSeat, target, solvedRotation, holder);
                else
                    target = ConstrainCompoundBoxes(body.position, target, solvedRotation, holder);
                if (!CarryPoseClear(target, solvedRotation, holder))
                    for (var step = 1; step <= 12; step++)
                    {
                        var candidate = Vector3.Lerp(animatedPose.position, restSeat, step / 12f);
                        if (CarryPoseClear(candidate, solvedRotation, holder))
                        {
                            target = ConstrainCompoundBoxes(body.position, candidate, solvedRotation, holder);
                            if (CarryPoseClear(target, solvedRotation, holder)) break;
                        }
                    }
            }
            // When the target still embeds, the body's current rotation is kept and only position
            // is solved from the seat. Failing that, the last clear carry pose is reused.
            if (!CarryPoseClear(target, solvedRotation, holder))
            {
                // Only rotation still unavoidably embeds: hold the last clear
                // pose for that axis so the grabbing hand remains present.
                solvedRotation = body.rotation;
                var positionOnly = seat - solvedRotation *
                    Vector3.Scale(pivotLocal, transform.lossyScale);
                target = ConstrainCompoundBoxes(body.position, positionOnly,
                    solvedRotation, holder);
                if (!CarryPoseClear(target, solvedRotation, holder)
                    && hasValidatedCarryPose
                    && CarryPoseClear(lastValidatedCarryPose.position,
                        lastValidatedCarryPose.rotation, holder))
                {
                    target = lastValidatedCarryPose.position;
                    solvedRotation = lastValidatedCarryPose.rotation;
                }
            }
            // Only clear poses are written and remembered. When nothing is clear the body stays
            // where it is this frame.
            if (!CarryPoseClear(target, solvedRotation, holder)) return;
            lastValidatedCarryPose = new Pose(target, solvedRotation);
            hasValidatedCarryPose = true;
            if (immediate)
            {
                body.position = target;
                body.rotation = solvedRotation;
                transform.SetPositionAndRotation(target, solvedRotation);
                return;
            }
            body.MovePosition(target);
            body.MoveRotation(solvedRotation);
        }

        /// <summary>
        /// Smaller lift limit used while repairing an unclear pickup pose.
        /// </summary>
        private Vector3 LiftCompoundPoseOffSupport(Vector3 position, Quaternion rotation,
            Interaction.InteractionController holder)
            => LiftCompoundSupport(position, rotation, holder, .12f);

        // Lift a held pose slightly off a support it rests in, only when the
        // lifted pose stays clear.
        private Vector3 ResolveHeldSupport(Vector3 position, Quaternion rotation,
            Interaction.InteractionController holder)
        {
            var lifted = LiftCompoundSupport(position, rotation, holder, .25f);
            if (CarryCollision.TrySupport(transform, CarryShapes, lifted, rotation, holder,
                out var minimumY, out var centerY) && centerY < minimumY)
            {
                var extraLift = minimumY - centerY + .01f;
                if (extraLift <= .25f && CarryCollision.Clear(transform, CarryShapes,
                    lifted + Vector3.up * extraLift, rotation, holder)) lifted.y += extraLift;
            }
            lifted = ConstrainCompoundBoxes(position, lifted, rotation, holder);
            return CarryPoseClear(lifted, rotation, holder) ? lifted : position;
        }

        /// <summary>
        /// Tests each enabled solid box collider at the candidate pose against static or kinematic
        /// colliders, skipping the item itself and the holder. It lifts by depth / direction.y + 1
        /// cm for mostly upward pushes. A 5 cm push at direction.y 0.8 lifts 7.25 cm. It gives up
        /// and returns the original once total lift exceeds the limit.
        /// </summary>
        private Vector3 LiftCompoundSupport(Vector3 position, Quaternion rotation,
            Interaction.InteractionController holder, float maximumLift)
        {
            var original = position;
            foreach (var shape in GetComponentsInChildren<BoxCollider>())
            {
                if (!shape.enabled || shape.isTrigger) continue;
                var visualLocal = transform.InverseTransformPoint(shape.transform.position);
                var center = transform.InverseTransformPoint(shape.transform.TransformPoint(shape.center));
                var orientation = rotation * Quaternion.Inverse(transform.rotation) *
                    shape.transform.rotation;
                var worldCenter = position + rotation * Vector3.Scale(center, transform.lossyScale);
                var halfExtents = Vector3.Scale(shape.size * .5f, shape.transform.lossyScale);
                var candidates = Physics.OverlapBox(worldCenter, halfExtents, orientation, ~0,
                    QueryTriggerInteraction.Ignore);
                foreach (var candidate in candidates)
                {
                    if (!candidate || candidate.transform.IsChildOf(transform)) continue;
                    if (holder && candidate.transform.IsChildOf(holder.transform)) continue;
                    if (candidate.attachedRigidbody && !candidate.attachedRigidbody.isKinematic) continue;
                    var actualVisualPosition = position + rotation * Vector3.Scale(visualLocal, transform.lossyScale);
                    if (!Physics.ComputePenetration(shape, actualVisualPosition, orientation,
                        candidate, candidate.transform.position, candidate.transform.rotation,
                        out var direction, out var distance) || direction.y < .7f) continue;
                    var add = distance / direction.y + .01f;
                    if (position.y + add - original.y > maximumLift) return original;
                    position.y += add;
                }
            }
            return position;
        }

        /// <summary>
        /// A pose is usable only when its colliders overlap nothing blocking and it sits above
        /// support, as judged by CarryCollision for this holder.
        /// </summary>
        private bool CarryPoseClear(Vector3 position, Quaternion rotation,
            Interaction.InteractionController holder)
            => CarryCollision.Clear(transform, CarryShapes, position, rotation, holder)
                && CarryCollision.AboveSupport(transform, CarryShapes, position, rotation, holder);
        // Supported destinations and non-thrown acquisition do not mint or
        // preserve a contact. A thrown weapon or potion still needs the
        // pre-position impact so its embedding/shatter ordering stays intact.
        public static bool ShouldPreserveThrownContact(bool armed, bool potion,
            bool embeddingFlight) => armed && (potion || embeddingFlight);
        /// <summary>
        /// Server-only recovery for free light items. It skips items whose policy opts out, and
        /// thrown potions or embedding weapons in flight. It lifts items that crossed a support
        /// during the step and remembers settled resting poses. It snaps back when the item falls
        /// more than 1 m with no support or sinks below its support.
        /// </summary>
        private void RecoverFreeItemBelowFloor()
        {
            var policy = GetComponent<Player.IPhysicalItemPolicy>();
            if (policy is { RecoverSupport: false })
            {
                hasPreviousFreePosition = false;
                return;
            }
            if (ShouldPreserveThrownContact(thrownImpactArmed, thrownPotion,
                weaponFlightActive && GetComponent<EmbeddedWeapon>()))
            {
                hasPreviousFreePosition = false;
                return;
            }

            // When the body crossed a support surface during the last step, it is lifted 0.2 m
            // above that surface (at least 2 cm), plus any extra TrySupport asks for. The lift is
            // kept only when clear.
            if (hasPreviousFreePosition && CarryCollision.CrossedSupport(transform,
                previousFreePosition, body.position, out var crossedSupportY))
            {
                // Lift back above the support crossed during the fixed step.
                var lifted = body.position + Vector3.up * Mathf.Max(.02f,
                    crossedSupportY - body.position.y + .2f);
                if (CarryCollision.TrySupport(transform, CarryShapes, lifted, body.rotation, null,
                    out var minimumLiftY, out var centerLiftY) && centerLiftY < minimumLiftY)
                    lifted.y += minimumLiftY - centerLiftY + .02f;
                if (CarryPoseClear(lifted, body.rotation, null))
                {
                    SnapTo(lifted, body.rotation, true);
                    lastSupportedFreePose = new Pose(lifted, body.rotation);
                    hasSupportedFreePose = true;
                }
            }
            previousFreePosition = body.position;
            hasPreviousFreePosition = true;
            if (!CarryCollision.TrySupport(transform, CarryShapes, body.position, body.rotation,
                null, out var minimumY, out var centerY))
            {
                if (hasSupportedFreePose && body.position.y < lastSupportedFreePose.position.y - 1f
                    && CarryPoseClear(lastSupportedFreePose.position,
                        lastSupportedFreePose.rotation, null))
                    SnapTo(lastSupportedFreePose.position, lastSupportedFreePose.rotation, true);
                previousFreePosition = body.position;
                return;
            }
            // Within 1.5 cm of the support's minimum counts as supported. Only poses less than 0.2
            // m above it are stored as the fallback, so a mid-fall pose is never used.
            if (centerY >= minimumY - .015f)
            {
                if (centerY - minimumY < .2f)
                {
                    // Only settled support becomes fallback truth.
                    lastSupportedFreePose = new Pose(body.position, body.rotation);
                    hasSupportedFreePose = true;
                }
                return;
            }
            // Prefer a previously proven free seat.
            if (hasSupportedFreePose && CarryPoseClear(lastSupportedFreePose.position,
                lastSupportedFreePose.rotation, null))
            {
                SnapTo(lastSupportedFreePose.position, lastSupportedFreePose.rotation, true);
                return;
            }
            // With no stored seat to use, the item is lifted straight up by the depth it sank plus
            // 2 cm.
            var recovered = body.position + Vector3.up * (minimumY - centerY + .02f);
            if (CarryPoseClear(recovered, body.rotation, null))
                SnapTo(recovered, body.rotation, true);
        }

        /// <summary>
        /// The compact enclosure seat replaces the normal carry seat only for items authored to
        /// tuck in, while their holder is concealed.
        /// </summary>
        private Vector3 CarryPosition(Interaction.InteractionController holder)
        {
            if (!holder || !compactInEnclosure || !holder.IsInsideSightConcealment)
                return holder ? holder.CarryPosition : Vector3.zero;
            return holder.EnclosedHoldPosition;
        }

        // The local client predicts the same kinematic carry as the server to
        // remove round-trip delay. Until acknowledgement, holder state alone is
        // authoritative; expiry restores ReplicatedState.
        public void PredictCarriedBy(Interaction.InteractionController holder, float seconds, uint actionId = 0)
        {
            // Allowed when the item is replicated Free, or when a release is already predicted.
            // Items under peer-local physics never predict.
            if (isServer || !holder) return;
            if (ReplicatedState != PhysicalItemState.Free && !IsPredictedReleased) return;
            if (HasPeerLocalPhysicsAuthority) return;
            // A new pickup cancels any pending throw or release prediction.
            EndOwnerThrow();
            releasePredictionExpiresAt = 0f;
            predictedPickupAction = actionId;
            predictedHolder = holder;
            RefreshHeldCollision();
            predictionExpiresAt = Time.time + Mathf.Max(.05f, seconds);
            StateChanged?.Invoke();
        }

        public event Action StateChanged;

        /// <summary>
        /// Runs on replicated state changes and on each newer snapshot. An acknowledged prediction
        /// is dropped when the item returns to Free, and also once any non-Free state confirms it.
        /// Collision ignores, stowing and drag constraints then follow the new state. A finished
        /// owner drag is closed when the item is Free and local input has ended.
        /// </summary>
        private void OnStateChanged(PhysicalItemState _)
        {
            PublishOwnership();
            // Existing acknowledged items cannot return to Free without remote
            // release, grab, or socket state, so drop the speculation.
            if (PredictionAcknowledged && ReplicatedState == PhysicalItemState.Free) ClearPrediction();

            if (!predictedHolder || PredictionAcknowledged && ReplicatedState != PhysicalItemState.Free)
            {
                predictedHolder = null;
                predictionExpiresAt = 0f;
            }
            if (!predictedHolder) releasePredictionExpiresAt = 0f;
            RefreshHeldCollision();
            if (ReplicatedState == PhysicalItemState.Free) SetStowed(false);
            RefreshDragConstraints();
            if (ownerDragPrediction && ReplicatedState == PhysicalItemState.Free)
            {
                if (!ownerDragInputActive)
                    ConfirmOwnerDragEnd(ownerDragActionId);
            }
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Acknowledged only when both the confirmed pickup action id and the confirmed requester
        /// match this client's prediction.
        /// </summary>
        private bool PredictionAcknowledged
        {
            get
            {
                var confirmedHolder = HasOwnershipSnapshot ?
                    latestOwnership.PickupRequester : pickupRequester;
                return predictedHolder && ConfirmedPickupAction == predictedPickupAction &&
                       confirmedHolder == predictedHolder.OwnerId;
            }
        }

        private uint ConfirmedPickupAction
            => HasOwnershipSnapshot ? latestOwnership.PickupAction : pickupAction.value;

        /// <summary>
        /// Items in these states have their pose set by code, not by free physics.
        /// </summary>
        public bool IsPoseDriven =>
            IsEmbedded || IsOnInitialSupport ||
            ReplicatedState is PhysicalItemState.Carried or PhysicalItemState.CoCarried
                or PhysicalItemState.Socketed || IsPredictedCarried;
        private Interaction.InteractionController PredictedHolder =>
            IsPredictedCarried ? predictedHolder : null;
        /// <summary>
        /// Before expiry, a prediction holds while unacknowledged, or while replication still says
        /// Free. Reading this after that clears the prediction as a side effect.
        /// </summary>
        private bool IsPredictedCarried
        {
            get
            {
                if (!predictedHolder) return false;
                if (Time.time < predictionExpiresAt && (!PredictionAcknowledged || ReplicatedState == PhysicalItemState.Free))
                    return true;

                ClearPrediction();
                return false;
            }
        }

        private void ClearPrediction()
        {
            if (!predictedHolder) return;
            predictedHolder = null;
            predictionExpiresAt = 0f;
            RefreshHeldCollision();
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Stab contact point in root space, derived from the visual's rest pose and scale.
        /// </summary>
        public Vector3 WeaponContactLocal =>
            visualRestPosition + visualRestRotation *
            Vector3.Scale(stabContactLocal, HasPresentationVisual ? visual.localScale : Vector3.one);
        public void CancelPredictedCarry() => ClearPrediction();

        /// <summary>
        /// Embedded either through EmbeddedWeapon or an attachment policy. Either way FixedUpdate
        /// and LateUpdate stop moving the body.
        /// </summary>
        private bool IsEmbedded
        {
            get
            {
                var embedded = GetComponent<EmbeddedWeapon>();
                if (embedded != null && embedded.IsAttached) return true;
                var policy = GetComponent<Player.IPhysicalAttachmentPolicy>();
                return policy != null && policy.IsAttached;
            }
        }

        public bool IsPredicting => IsPredictedCarried;

        // Request immediate local authority after sending a release RPC.
        public void PredictReleased(float seconds)
        {
            if (isServer || !IsPoseDriven) return;
            ClearPrediction();
            releasePredictionExpiresAt = Time.time + Mathf.Max(.05f, seconds);
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Reading this after expiry resets the window to zero, so later checks take the fast path.
        /// </summary>
        private bool IsPredictedReleased
        {
            get
            {
                if (releasePredictionExpiresAt <= 0f) return false;
                if (Time.time < releasePredictionExpiresAt) return true;
                releasePredictionExpiresAt = 0f;
                return false;
            }
        }

        /// <summary>
        /// Linear search of live players by owner id. It returns null for no id, no live match, or
        /// a player without a controller.
        /// </summary>
        private static Interaction.InteractionController FindHolder(PlayerID? id)
        {
            if (!id.HasValue) return null;

            foreach (var player in NetworkPlayer.LivePlayers)
            {
                if (player.owner == id.Value)
                    return player.GetComponent<Interaction.InteractionController>();
            }

            return null;
        }

        private float swingTime = -1f;

        /// <summary>
        /// Moves the root to where the swaying visual actually is and returns the visual to rest,
        /// so a release or throw starts from the pose the player saw. When that root pose embeds,
        /// the root stays and only the visual snaps back.
        /// </summary>
        private void SettleVisualIntoBody()
        {
            if (!HasPresentationVisual) return;
            var rotation = visual.rotation *
                Quaternion.Inverse(visualRestRotation);
            var position = visual.position - rotation * Vector3.Scale(
                visualRestPosition, transform.lossyScale);
            if (!CarryPoseClear(position, rotation, PrimaryHolder))
            {
                position = transform.position;
                rotation = transform.rotation;
            }
            transform.SetPositionAndRotation(position, rotation);
            if (body) { body.position = position; body.rotation = rotation; }
            visual.localPosition = visualRestPosition;
            visual.localRotation = visualRestRotation;
            hasPreviousAnchor = false;
        }

        /// <summary>
        /// Settles the visual and, when the released body embeds, rewinds to the last clear carry
        /// pose. It then clears holders, socket and drag points and makes the item Free and
        /// dynamic. A dragged item also loses its horizontal and angular motion and ships state
        /// every tick for releaseSyncSeconds.
        /// </summary>
        private void ReleaseAll()
        {
            var dragging = ReplicatedState == PhysicalItemState.Dragged;
            if (ReplicatedState is PhysicalItemState.Carried or PhysicalItemState.CoCarried)
                SettleVisualIntoBody();
            if (ReplicatedState is PhysicalItemState.Carried or PhysicalItemState.CoCarried
                && body && !CarryPoseClear(body.position, body.rotation, PrimaryHolder)
                && hasValidatedCarryPose
                && CarryPoseClear(lastValidatedCarryPose.position,
                    lastValidatedCarryPose.rotation, PrimaryHolder))
                SnapTo(lastValidatedCarryPose.position, lastValidatedCarryPose.rotation, true);
            ReleaseHolders();
            SocketIdentity = null;
            ReplicatedState = PhysicalItemState.Free;
            dragLocalPoint.value = Vector3.zero;
            dragAnchorLocalToPlayer = Vector3.zero;
            dragLocalPointSecondary = Vector3.zero;
            dragAnchorLocalToSecondary = Vector3.zero;
            SetKinematic(false);
            if (!dragging || !body) return;

            var verticalVelocity = body.linearVelocity.y;
            body.linearVelocity = new Vector3(0f, verticalVelocity, 0f);
            body.angularVelocity = Vector3.zero;
            if (!networkBody) return;

            networkBody.ForceSyncFor(releaseSyncSeconds);
        }

        /// <summary>
        /// Detaches and releases the item, removes it from every live controller's hands, and tells
        /// every shop shelf to forget it, so nothing keeps a reference past despawn.
        /// </summary>
        public void ServerPrepareForDespawn()
        {
            if (!isServer) return;
            GetComponent<EmbeddedWeapon>()?.ServerDetach();
            ReleaseAll();
            foreach (var player in NetworkPlayer.LivePlayers)
            {
                if (player)
                    player.GetComponent<Interaction.InteractionController>()?.ServerClearHeldItem(this);
            }
            foreach (var shelf in FindObjectsByType<ShopMerchandise>(FindObjectsSortMode.None))
                shelf.ServerForget(this);
        }

        /// <summary>
        /// Ignored once purchased. Locking releases any holder. The item becomes shop stock either
        /// way and, when free, is frozen while locked and freed when unlocked.
        /// </summary>
        public void ServerSetShopLocked(bool value)
        {
            if (!isServer || shopPurchased.value) return;
            if (value) ReleaseAll();
            shopStock.value = true;
            shopLocked.value = value;
            if (ReplicatedState == PhysicalItemState.Free) SetKinematic(value);
        }

        /// <summary>
        /// Puts unpurchased stock back on display: released, locked, kinematic and teleported.
        /// </summary>
        public void ServerReturnToShopDisplay(Vector3 position, Quaternion rotation)
        {
            if (!isServer || shopPurchased.value) return;
            ReleaseAll();
            shopStock.value = true;
            shopLocked.value = true;
            SetKinematic(true);
            SnapTo(position, rotation, true);
        }

        public void ServerTeleport(Vector3 position, Quaternion rotation)
        {
            if (!isServer) return;
            ReleaseAll();
            SnapTo(position, rotation, true);
        }

        public void ServerMarkShopPurchased()
        {
            if (!isServer) return;
            shopPurchased.value = true;
            shopLocked.value = false;
            if (ReplicatedState == PhysicalItemState.Free) SetKinematic(false);
        }

        /// <summary>
        /// Returns the item to unpaid, unlocked stock that can be picked up again.
        /// </summary>
        public void ServerRestoreUnpaidShopState()
        {
            if (!isServer) return;
            shopStock.value = true; shopPurchased.value = false; shopLocked.value = false;
            if (ReplicatedState == PhysicalItemState.Free) SetKinematic(false);
        }

        /// <summary>
        /// Clears both held and dragged references on both controllers before dropping the ids, so
        /// neither player keeps a reference to the item.
        /// </summary>
        private void ReleaseHolders()
        {
            resolvedCarryReady = false;
            var primaryHolder = FindHolder(PrimaryOwner);
            var secondaryHolder = FindHolder(SecondaryOwner);
            primaryHolder?.ServerClearHeldItem(this);
            primaryHolder?.ServerClearDraggedItem(this);
            secondaryHolder?.ServerClearHeldItem(this);
            secondaryHolder?.ServerClearDraggedItem(this);
            PrimaryOwner = null;
            SecondaryOwner = null;
        }

        private bool HasPeerLocalPhysicsAuthority => peerLocalPhysicsAuthority;

        /// <summary>
        /// Kinematic changes go through the network body unless the item has peer-local physics. On
        /// becoming dynamic, free-body settings are reapplied. When it was kinematic, the linear
        /// speed is capped at the throw maximum, and the angular speed too when configured physics
        /// is on.
        /// </summary>
        private void SetKinematic(bool value)
        {
            var wasKinematic = body && body.isKinematic;
            if (networkBody && !HasPeerLocalPhysicsAuthority)
                networkBody.isKinematic = value;
            else if (isServer || !HasPeerLocalPhysicsAuthority)
                body.isKinematic = value;
            RefreshHeldCollision();
            RefreshDragConstraints();
            if (value) return;
            ApplyDefinitionPhysics();
            if (wasKinematic && definition)
            {
                body.linearVelocity = Vector3.ClampMagnitude(
                    body.linearVelocity, definition.MaximumThrowImpulse);
                if (definition.UseConfiguredPhysics)
                    body.angularVelocity = Vector3.ClampMagnitude(
                        body.angularVelocity, definition.MaximumAngularVelocity);
            }
            body.WakeUp();
        }

        // A stowed item stays carried but hides its renderers and colliders.
        private void SetStowed(bool stowed)
        {
            if (isStowed == stowed) return;
            isStowed = stowed;
            if (!stowed) resolvedCarryReady = true;
            if (stowed)
            {
                if (shownRenderers == null) shownRenderers = new List<Renderer>();
                shownRenderers.Clear();
                foreach (var shown in GetComponentsInChildren<Renderer>(true))
                    if (shown && shown.enabled) { shownRenderers.Add(shown); shown.enabled = false; }
            }
            else if (shownRenderers != null)
            {
                foreach (var shown in shownRenderers)
                    if (shown) shown.enabled = true;
                shownRenderers.Clear();
            }

            foreach (var shape in GetComponentsInChildren<Collider>(true))
                if (shape) shape.enabled = !stowed;
        }

        /// <summary>
        /// Stops ignoring just-released holders once no bounds overlap or the 0.6 s deadline
        /// passes.
        /// </summary>
        private void TickReleaseClearance()
        {
            if (releasedHolders == null) return;
            if (Time.time < releaseClearDeadline && StillOverlapsReleasedHolder()) return;
            SetIgnoreHolders(releasedHolders, false);
            releasedHolders = null;
        }

        /// <summary>
        /// Uses axis-aligned bounds, so it can report overlap slightly before real contact and keep
        /// the ignore a little longer.
        /// </summary>
        private bool StillOverlapsReleasedHolder()
        {
            var own = GetComponentsInChildren<Collider>(true);
            foreach (var holder in releasedHolders)
            {
                if (!holder || !holder.enabled) continue;
                foreach (var shape in own)
                    if (shape && shape.enabled && shape.bounds.Intersects(holder.bounds)) return true;
            }
            return false;
        }

        // Held and dragged items ignore their holder entirely, in both
        // directions: the prop neither shoves the player nor sends the
        // player's own capsule flying at it.
        private void RefreshHeldCollision()
        {
            var held = ReplicatedState is PhysicalItemState.Carried or PhysicalItemState.CoCarried;
            if (!held) SetStowed(false);
            if (!body) return;
            var activelyHeld = held || IsPredictedCarried;
            heldBodies = GetComponentsInChildren<Rigidbody>(true);
            var sensorHeld = activelyHeld
                && GetComponent<BoxingGloveInteraction>();
            foreach (var mover in heldBodies)
                if (mover) mover.detectCollisions = !sensorHeld;
            ApplyCarriedLayer(activelyHeld);
            var ignoring = activelyHeld || IgnoresDragHandler;
            var needed = ignoring ? HolderColliders() : null;
            // An unchanged set is applied again, which also reaches colliders enabled since the
            // last refresh.
            if (SameSet(ignoredHolders, needed)) { SetIgnoreHolders(needed, true); return; }
            if (!ignoring && ignoredHolders != null)
            {
                // Keep ignoring the released holder until it stops overlapping
                // or the deadline passes.
                SetIgnoreHolders(releasedHolders, false);
                releasedHolders = ignoredHolders;
                releaseClearDeadline = Time.time + ReleaseClearSeconds;
            }
            else SetIgnoreHolders(ignoredHolders, false);
            ignoredHolders = needed;
            SetIgnoreHolders(ignoredHolders, true);
        }

        /// <summary>
        /// Holder colliders in order primary then secondary, including a predicting client's own
        /// drag controller. It returns null when none are found.
        /// </summary>
        private Collider[] HolderColliders()
        {
            var primary = FindHolder(PrimaryOwner) ?? PredictedHolder;
            if (!primary && IgnoresDragHandler && ownerDragPrediction) primary = ownerDragController;
            var secondary = FindHolder(SecondaryOwner);
            var parts = new List<Collider>();
            if (primary)
                parts.AddRange(primary.GetComponentsInChildren<Collider>(true));
            if (secondary)
                parts.AddRange(secondary.GetComponentsInChildren<Collider>(true));
            return parts.Count > 0 ? parts.ToArray() : null;
        }

        // Carrying forces a layer so the scene's cull mask can hide held items
        // without touching a single renderer.
        // Resolved at runtime rather than serialised, so the scene never has to
        // persist a layer index and a missing layer degrades to a no-op.
        private const string CarriedLayerName = "Carried";
        /// <summary>
        /// Cached layer index. NameToLayer gives -1 when the layer is missing, so the lookup
        /// repeats and carrying then leaves layers untouched.
        /// </summary>
        private static int carriedLayer = -1;
        private Transform[] layeredObjects;
        private int[] restoredLayers;
        private bool layerApplied;

        /// <summary>
        /// Swaps every transform under the item to the Carried layer while held and restores each
        /// one's saved layer afterwards. Transforms destroyed meanwhile are skipped.
        /// </summary>
        private void ApplyCarriedLayer(bool held)
        {
            if (carriedLayer < 0) carriedLayer = LayerMask.NameToLayer(CarriedLayerName);
            if (carriedLayer < 0) return;

            if (held == layerApplied) return;
            layerApplied = held;

            if (held)
            {
                // Captured lazily and dropped on release, so a hierarchy rebuilt
                // or destroyed while held is not remembered.
                var transforms = GetComponentsInChildren<Transform>(true);
                layeredObjects = transforms;
                restoredLayers = new int[transforms.Length];
                for (var i = 0; i < transforms.Length; i++)
                {
                    restoredLayers[i] = transforms[i].gameObject.layer;
                    transforms[i].gameObject.layer = carriedLayer;
                }
            }
            else
            {
                if (layeredObjects == null) return;
                for (var i = 0; i < layeredObjects.Length; i++)
                    if (layeredObjects[i]) layeredObjects[i].gameObject.layer = restoredLayers[i];
                layeredObjects = null;
                restoredLayers = null;
            }
        }

        /// <summary>
        /// Compares references element by element in order, so the same colliders in another order
        /// count as different and are reapplied.
        /// </summary>
        private static bool SameSet(Collider[] a, Collider[] b)
        {
            if (a == null && b == null) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        // A holder's or just-released holder's collider keeps being ignored
        // regardless of the requested state.
        public void SetPlayerCollisionEnabled(Collider playerCollider, bool enabled)
        {
            if (!playerCollider || !playerCollider.enabled) return;
            var holders = ReplicatedState is PhysicalItemState.Carried or PhysicalItemState.CoCarried ||
                IsPredictedCarried || IgnoresDragHandler ? HolderColliders() : null;
            var preserveHeldContact = holders != null &&
                System.Array.IndexOf(holders, playerCollider) >= 0 ||
                releasedHolders != null &&
                System.Array.IndexOf(releasedHolders, playerCollider) >= 0;
            foreach (var own in GetComponentsInChildren<Collider>(true))
                if (own && own.enabled)
                    Physics.IgnoreCollision(own, playerCollider,
                        !enabled || preserveHeldContact);
        }

        private void SetIgnoreHolders(Collider[] holders, bool ignore)
        {
            if (holders == null) return;
            var own = GetComponentsInChildren<Collider>(true);
            foreach (var holder in holders)
            {
                if (!holder || !holder.enabled) continue;
                foreach (var shape in own)
                    if (shape && shape.enabled) Physics.IgnoreCollision(shape, holder, ignore);
            }
        }

        /// <summary>
        /// The server adds collider rollback when missing. Every peer registers the item,
        /// subscribes to state, ownership and support changes, and then refreshes support and
        /// collision. A client applies the snapshot already present, so a late joiner starts from
        /// it.
        /// </summary>
        protected override void OnSpawned()
        {
            ItemOnlyCarpetCollision.RegisterItem(this);
            if (isServer && !GetComponent<ColliderRollback>())
                gameObject.AddComponent<ColliderRollback>();
            if (!liveItems.Contains(this))
                liveItems.Add(this);
            state.onChanged += OnStateChanged;
            ownership.onChanged += OnOwnershipChanged;
            if (!isServer) OnOwnershipChanged(ownership.value);
            initialSupportReleased.onChanged += OnInitialSupportReleased;
            PublishOwnership();
            RefreshInitialSupport();
            RefreshHeldCollision();
        }

        /// <summary>
        /// Ends any owner drag or throw prediction (its own action id passes the check),
        /// unsubscribes, and removes the item from the registry before the base despawn runs.
        /// </summary>
        protected override void OnDespawned()
        {
            ItemOnlyCarpetCollision.UnregisterItem(this);
            ConfirmOwnerDragEnd(ownerDragActionId);
            EndOwnerThrow();
            state.onChanged -= OnStateChanged;
            ownership.onChanged -= OnOwnershipChanged;
            initialSupportReleased.onChanged -= OnInitialSupportReleased;
            liveItems.RemoveAll(item => !item || item == this);
            base.OnDespawned();
        }

        /// <summary>
        /// The finally block removes the item from the registry even when the base teardown throws.
        /// </summary>
        protected override void OnDestroy()
        {
            ItemOnlyCarpetCollision.UnregisterItem(this);
            try { base.OnDestroy(); }
            finally { liveItems.RemoveAll(item => !item || item == this); }
        }

        /// <summary>
        /// A dragged item may yaw but not pitch or roll, on top of its resting constraints.
        /// </summary>
        private void RefreshDragConstraints()
        {
            if (!body) return;
            var desired = ReplicatedState == PhysicalItemState.Dragged
                ? restingConstraints | RigidbodyConstraints.FreezeRotationX |
                  RigidbodyConstraints.FreezeRotationZ
                : restingConstraints;
            if (body.constraints != desired) body.constraints = desired;
        }

        /// <summary>
        /// Mass and depenetration come from the weight profile. The remaining free-body settings
        /// apply only with configured physics on, and light items are raised from discrete to
        /// continuous collision.
        /// </summary>
        private void ApplyDefinitionPhysics()
        {
            if (!definition || !body) return;
            var profile = definition.WeightProfile;
            if (profile)
            {
                body.mass = profile.Mass;
                body.maxDepenetrationVelocity = profile.MaximumDepenetrationVelocity;
            }
            if (!definition.UseConfiguredPhysics) return;
            body.linearDamping = definition.FreeLinearDamping;
            body.angularDamping = definition.FreeAngularDamping;
            body.maxAngularVelocity = definition.MaximumAngularVelocity;
            body.collisionDetectionMode = definition.FreeCollisionDetection;
            // Carried items are swung near scenery; continuous detection keeps
            // them from tunnelling through thin edges.
            if (definition.CarryMode == CarryMode.Light &&
                body.collisionDetectionMode == CollisionDetectionMode.Discrete)
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.solverIterations = definition.SolverIterations;
            body.solverVelocityIterations = definition.SolverVelocityIterations;
            if (networkBody)
                networkBody.rotationCorrection = definition.ReceiverRotationCorrection;
        }

        /// <summary>
        /// Teleports through the network body when asked, so observers jump rather than
        /// interpolate. A dynamic body loses its velocity. The visual moves a step toward rest by 1
        /// - exp(-18 * dt), about 0.30 at 0.02 s.
        /// </summary>
        private void SnapTo(Vector3 position, Quaternion rotation, bool teleport)
        {
            if (teleport && networkBody) networkBody.TeleportTo(position, rotation);
            else
            {
                body.position = position;
                body.rotation = rotation;
            }

            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            if (HasPresentationVisual)
                visual.localPosition = Vector3.Lerp(
                    visual.localPosition, visualRestPosition,
                    1f - Mathf.Exp(-18f * Time.fixedDeltaTime));
        }

        /// <summary>
        /// Re-poses carried items after animation for the local holder, for resolved carries, and
        /// for peer-local physics owners. It pins socketed items and drives predicted resolved
        /// carries. The carry is marked not ready once the item is truly Free, and then the visual
        /// is animated.
        /// </summary>
        private void LateUpdate()
        {
            PublishOwnership();
            if (RefreshInitialSupport()) return;
            if (!body || IsEmbedded) return;
            var holder = IsPredictedReleased ? null : FindHolder(PrimaryOwner) ?? PredictedHolder;
            if (ReplicatedState is PhysicalItemState.Carried or PhysicalItemState.CoCarried
                && holder && (holder.IsLocallyControlled || UsesResolvedCarryPose))
                DriveCarried(true);
            else if (!isServer && HasPeerLocalPhysicsAuthority
                     && ReplicatedState is PhysicalItemState.Carried or PhysicalItemState.CoCarried)
                // The assigned fixed tick runs before this LateUpdate, so the
                // pose reported next snapshot is the carry target immediately.
                DriveCarried(true);

            // Socketed items are rewritten every frame so a moving socket carries them without a
            // visible lag.
            if (ReplicatedState == PhysicalItemState.Socketed && CurrentSocket)
            {
                var pose = CurrentSocket.PlacementPose(this);
                body.position = pose.position;
                body.rotation = pose.rotation;
                transform.SetPositionAndRotation(pose.position, pose.rotation);
            }
            if (IsPredictedCarried && PredictedHolder && UsesResolvedCarryPose)
                DriveCarried(true);
            if (ReplicatedState == PhysicalItemState.Free && !IsPredictedCarried)
                resolvedCarryReady = false;

            UpdatePredictedVisual();
        }

        /// <summary>
        /// Animates the presentation visual for carries outside the resolved path. It handles swing
        /// time, mounted strikes, riding the right hand, sway against the carrier's motion,
        /// polished melee poses and stab thrusts, then eases back to the authored rest.
        /// </summary>
        private void UpdatePredictedVisual()
        {
            if (!HasPresentationVisual) return;
            var dt = Time.unscaledDeltaTime;
            var angle = 0f;
            // Plain swing time advances here only when the resolved carry is not handling it, so
            // one swing is never advanced twice.
            if ((!UsesResolvedCarryPose || ReplicatedState != PhysicalItemState.Carried && !IsPredictedCarried)
                && swingAngle > 0f && swingTime >= 0f && dt > 0f)
            {
                swingTime += dt;
                angle = SwingAngleAt(swingTime, swingSeconds, swingAngle);
                if (swingTime >= Mathf.Max(.05f, swingSeconds)) swingTime = -1f;
            }
            var carried = ReplicatedState is PhysicalItemState.Carried or PhysicalItemState.CoCarried;
            if (UsesResolvedCarryPose && (carried || IsPredictedCarried)) return;
            if (stabGrip && carried && visual.parent) { UpdateMountedStrike(dt); return; }
            var holder = carried ? FindHolder(PrimaryOwner) ?? PredictedHolder : null;
            var compact = holder && compactInEnclosure && holder.IsInsideSightConcealment;
            // The authored rest pose, never the live visual transform.
            var target = carried
                ? visualRestPosition + (compact ? enclosedCarryOffset : carryOffset) : visualRestPosition;
            var targetRotation = carried
                ? visualRestRotation * Quaternion.Euler(compact ? enclosedCarryTilt : carryTilt) : visualRestRotation;

            // One-handed main carry: ride the holder's right hand.
            if (!stabGrip && ReplicatedState == PhysicalItemState.Carried && !SecondaryOwner.HasValue &&
                visual.parent is { } reattached && FindHolder(PrimaryOwner) is { HoldsInHand: true } owner)
            {
                target = HandHeldVisualPosition(reattached.InverseTransformPoint(owner.HandHoldPosition),
                    targetRotation, visual.localScale, handGrip);
            }

            // Pendulum sway from how fast the carrier is moving — opposite to motion,
            // which is what makes a carried object read as heavier.
            if (dt > 0f && carried)
            {
                if (holder)
                {
                    var anchor = CarryPosition(holder);
                    var anchorVelocity = (anchor - previousAnchorPosition) / dt;
                    if (!hasPreviousAnchor) anchorVelocity = Vector3.zero;
                    previousAnchorPosition = anchor;
                    hasPreviousAnchor = true;

                    var movementPenalty = definition
                        ? Mathf.Clamp01(1f - definition.MovementMultiplier) : 0f;
                    var local = transform.InverseTransformDirection(
                        Vector3.ClampMagnitude(-anchorVelocity, maximumSwaySpeed)) *
                        (swayPerUnitSpeed * (.35f + movementPenalty));
                    visual.localPosition += Vector3.ClampMagnitude(local, maximumSway) * dt * swaySharpness;
                }
            }
            else hasPreviousAnchor = false;

            visual.localPosition = Vector3.Lerp(visual.localPosition, target,
                1f - Mathf.Exp(-swayRecovery * dt));

            var swingRotation = targetRotation * Quaternion.AngleAxis(angle, swingAxis);
            meleeWristRotation = Quaternion.identity;
            if (carried && !stabGrip && polishedMeleePose && HeldInteraction is MeleeInteraction melee)
            {
                var pose = MeleePoseAt(swingTime, swingSeconds, melee.ContactDelay,
                    swingAngle, swingAxis, stabStrikeAxis.sqrMagnitude > .0001f);
                swingRotation = targetRotation * pose.rotation;
                var parentRotation = visual.parent ? visual.parent.rotation : Quaternion.identity;
                var carryRotation = holder ? holder.CarryRotation : parentRotation;
                var poseTranslation = visual.parent
                    ? visual.parent.InverseTransformVector(carryRotation * pose.position)
                    : carryRotation * pose.position;
                visual.localRotation = swingRotation;
                // The grip remains fixed; the authored edge/point is the pivot.
                visual.localPosition = target + poseTranslation +
                    targetRotation * Vector3.Scale(handGrip, visual.localScale) -
                    swingRotation * Vector3.Scale(handGrip, visual.localScale);
                meleeWristRotation = parentRotation * swingRotation * Quaternion.Inverse(parentRotation * targetRotation);
                return;
            }
            if (carried && !stabGrip && stabStrikeAxis.sqrMagnitude > .0001f && swingTime >= 0f &&
                HeldInteraction is MeleeInteraction thrust)
            {
                var contact = Mathf.Clamp(thrust.ContactDelay, .02f, swingSeconds - .02f);
                var swingProgress = Mathf.Clamp01(swingTime / contact);
                var offset = swingTime <= contact
                    ? SwingOffset(swingProgress * DriveEnd, swingAngle)
                    : swingAngle * Mathf.Cos(Mathf.Clamp01((swingTime - contact) / (swingSeconds - contact)) * Mathf.PI * .5f);
                swingRotation = targetRotation * Quaternion.AngleAxis(offset, swingAxis);
                visual.localRotation = swingRotation;
                visual.localPosition = target + targetRotation * Vector3.Scale(handGrip, visual.localScale) -
                    swingRotation * Vector3.Scale(handGrip, visual.localScale);
                return;
            }
            visual.localRotation = Quaternion.Slerp(visual.localRotation, swingRotation,
                1f - Mathf.Exp(-swaySharpness * dt));
        }

        /// <summary>
        /// Animates a stab-grip strike on the visual relative to the chest target. Chopping tools
        /// follow MountedChopPose over the chop length. Stabs move the tip from the grip offset to
        /// 12 cm below the chest by ThrustOffsetAt. The pull-out sound plays once for stabs.
        /// </summary>
        private void UpdateMountedStrike(float dt)
        {
            if (!hasGripAxes) ResolveGripAxes();
            var choppingTool = stabStrikeAxis.sqrMagnitude > .0001f;
            var duration = choppingTool ? mountedChopSeconds : ThrustSeconds;
            if (thrustTime >= 0f && dt > 0f)
            {
                thrustTime = AdvanceMountedThrustTime(thrustTime, dt,
                    holdThrustUntilWithdrawal, thrustWithdrawalRequested);
                if (!thrustPullOutSoundPlayed && thrustTime >= PullOutAt &&
                    (!holdThrustUntilWithdrawal || thrustWithdrawalRequested) &&
                    stabStrikeAxis.sqrMagnitude < .0001f)
                {
                    thrustPullOutSoundPlayed = true;
                    InnSounds.PlayAt("Knife Stab/LightStabOut", transform.position, .8f, .05f, 1f);
                }
            }
            var thrustOffset = thrustTime >= 0f ? ThrustOffsetAt(thrustTime, ThrustSeconds)
                : 0f;
            if (thrustTime >= duration) thrustTime = -1f;
            var holder = FindHolder(PrimaryOwner);
            var facing = holder ? holder.transform.forward : transform.forward;
            var bodyRotation = StabGripRotation(gripTip, gripSide, facing);
            var yaw = holder ? holder.transform.eulerAngles.y : transform.eulerAngles.y;
            if (choppingTool)
            {
                // The raised edge sits at the yaw-turned grip offset plus 0.72 m, so the chop
                // starts well above the chest.
                var edge = StabGripPosition(stabTarget, yaw, stabGripOffset) + Vector3.up * .72f;
                var pose = MountedChopPose(thrustTime, duration, stabTarget, facing, edge, bodyRotation,
                    stabContactLocal, handGrip, visual.lossyScale);
                visual.localPosition = visual.parent.InverseTransformPoint(pose.position);
                visual.localRotation = Quaternion.Inverse(visual.parent.rotation) * pose.rotation;
                return;
            }
            var rotation = bodyRotation;
            var contact = MountedVisualOrigin(Vector3.Lerp(StabGripPosition(
                stabTarget, yaw, stabGripOffset), stabTarget + Vector3.down * .12f,
                thrustOffset), rotation, stabContactLocal, visual.lossyScale);
            visual.localPosition = visual.parent.InverseTransformPoint(contact);
            visual.localRotation = Quaternion.Inverse(visual.parent.rotation) * rotation;
        }

        /// <summary>
        /// Places the visual origin so the local tip, scaled and rotated, lands exactly on the
        /// contact point.
        /// </summary>
        public static Vector3 MountedVisualOrigin(Vector3 contact, Quaternion rotation,
            Vector3 localTip, Vector3 visualScale)
            => contact - rotation * Vector3.Scale(localTip, visualScale);

        // The chop is geometrically continuous: the blade rises to -45 degrees,
        // then accelerates through the horizontal contact that remains the hit
        // boundary, keeping its orientation from contact to recovery.
        public static Pose MountedChopPose(float elapsed, Vector3 chest, Vector3 facing,
            Vector3 raisedEdge, Quaternion hitRotation, Vector3 edgeLocal, Vector3 gripLocal,
            Vector3 scale)
        {
            return MountedChopPose(elapsed, MountedChopSeconds, chest, facing, raisedEdge,
                hitRotation, edgeLocal, gripLocal, scale);
        }

        public static Pose MountedChopPose(float elapsed, float seconds, Vector3 chest,
            Vector3 facing, Vector3 raisedEdge, Quaternion hitRotation, Vector3 edgeLocal,
            Vector3 gripLocal, Vector3 scale)
        {
            // Rescales elapsed time onto the 0.45 s reference. Phases: up to 0.08 the blade eases
            // from -25 to -45 degrees and rises 6 cm; to 0.18 it accelerates quadratically into
            // the hit 12 cm below the chest; it holds until 0.24; it recovers by 0.45. For
            // example, 0.3 s of a 0.9 s chop maps to 0.15, a strike fraction of 0.49.
            seconds = Mathf.Max(.05f, seconds);
            elapsed = elapsed < 0f ? elapsed : elapsed / seconds * MountedChopSeconds;
            var side = Vector3.Cross(Vector3.up, Vector3.ProjectOnPlane(facing, Vector3.up)).normalized;
            if (side.sqrMagnitude < .0001f) side = Vector3.right;
            var raisedRotation = Quaternion.AngleAxis(-25f, side) * hitRotation;
            var lookingSwingRotation = Quaternion.AngleAxis(-45f, side) * hitRotation;
            var gripOffset = Vector3.Scale(gripLocal, scale);
            var bladeOffset = Vector3.Scale(edgeLocal - gripLocal, scale);
            var preHit = raisedEdge - raisedRotation * bladeOffset;
            var rectified = preHit + Vector3.up * .06f;
            var hit = chest + Vector3.down * .12f - hitRotation * bladeOffset;
            Quaternion rotation;
            Vector3 edge;
            if (elapsed < 0f || elapsed >= MountedChopSeconds)
            {
                rotation = raisedRotation;
                edge = preHit;
            }
            else if (elapsed < .08f)
            {
                var vertical = Mathf.SmoothStep(0f, 1f, elapsed / .08f);
                rotation = Quaternion.Slerp(raisedRotation, lookingSwingRotation, vertical);
                edge = Vector3.Lerp(preHit, rectified, vertical);
            }
            else if (elapsed < .18f)
            {
                var strike = (elapsed - .08f) / .10f;
                strike *= strike;
                rotation = Quaternion.Slerp(lookingSwingRotation, hitRotation, strike);
                edge = Vector3.Lerp(rectified, hit, strike);
            }
            else if (elapsed < ThrustSeconds)
            {
                rotation = hitRotation;
                edge = hit;
            }
            else
            {
                var recover = Mathf.SmoothStep(0f, 1f, (elapsed - ThrustSeconds) / .21f);
                rotation = Quaternion.Slerp(hitRotation, raisedRotation, recover);
                edge = Vector3.Lerp(hit, preHit, recover);
            }
            return new Pose(edge - rotation * gripOffset, rotation);
        }

        // A hand carries the grip at the hand's fixed size; the visual's scale
        // is part of the grip point, not part of how the hand holds it.
        public static Vector3 HandHeldVisualPosition(Vector3 handLocal, Quaternion visualLocalRotation,
            Vector3 visualScale, Vector3 grip) => handLocal - visualLocalRotation * Vector3.Scale(visualScale, grip);
        public Vector3 HandGripPosition => visual ? visual.TransformPoint(handGrip) : transform.position;
        public Quaternion VisualRotation => visual ? visual.rotation : transform.rotation;
        public Vector3 HandGrip => handGrip;
        public Transform Visual => HasPresentationVisual ? visual : null;
        public HandCarryPose HandCarry => handCarry;
        public Vector3 NormalCarryAxis => normalCarryAxis;
        public bool HasAuthoredCarryAxis => normalCarryAxis.sqrMagnitude > .0001f;
        /// <summary>
        /// World up expressed in the visual's rest frame, used to keep upright holds upright.
        /// </summary>
        public Vector3 VisualUpLocal => Quaternion.Inverse(visualRestRotation) * Vector3.up;
        /// <summary>
        /// Three-phase swing angle over progress 0-1. Amplitude 60 gives -14.85 at 0.125, -21 at
        /// the end of the wind-up at 0.25, 60 at the end of the drive at 0.6, and falls to 0 by 1
        /// with a cosine.
        /// </summary>
        public static float SwingOffset(float progress, float amplitude)
        {
            var p = Mathf.Clamp01(progress);
            if (p <= WindUpEnd)
            {
                var raise = p / WindUpEnd;
                return -amplitude * WindUpFraction * Mathf.Sin(raise * Mathf.PI * .5f);
            }
            if (p <= DriveEnd)
            {
                var drive = (p - WindUpEnd) / (DriveEnd - WindUpEnd);
                var eased = 1f - Mathf.Cos(drive * Mathf.PI * .5f);
                return Mathf.Lerp(-amplitude * WindUpFraction, amplitude, eased);
            }
            var settle = (p - DriveEnd) / (1f - DriveEnd);
            return amplitude * Mathf.Cos(settle * Mathf.PI * .5f);
        }

        /// <summary>
        /// Negative elapsed time means idle and gives 0. The duration is floored at 0.05 s.
        /// </summary>
        public static float SwingAngleAt(float elapsed, float seconds, float amplitude)
            => elapsed < 0f ? 0f : SwingOffset(elapsed / Mathf.Max(.05f, seconds), amplitude);

        /// <summary>
        /// Offset and angle for a polished strike. It winds back until a share of the contact time,
        /// 0.48 for axes and 0.35 otherwise, drives to full amplitude at contact, then rebounds to
        /// rest. A small bump, 16 t²(1-t)², peaks at the middle of the recovery. Outside the swing
        /// the pose is identity.
        /// </summary>
        public static Pose MeleePoseAt(float elapsed, float duration, float contact,
            float amplitude, Vector3 axis, bool axe)
        {
            duration = Mathf.Max(.05f, duration);
            if (elapsed <= 0f || elapsed >= duration) return new Pose(Vector3.zero, Quaternion.identity);
            contact = Mathf.Clamp(contact, .02f, duration - .02f);
            var wind = contact * (axe ? .48f : WindUpFraction);
            var raise = axe ? new Vector3(.015f, .065f, -.055f) : new Vector3(.025f, .008f, -.035f);
            var strike = axe ? new Vector3(-.045f, -.045f, .095f) : new Vector3(-.035f, .012f, .065f);
            var raiseAngle = -amplitude * (axe ? .32f : .18f);
            Vector3 position;
            float angle;
            if (elapsed < wind)
            {
                var t = SmoothStroke(elapsed / wind);
                position = raise * t;
                angle = raiseAngle * t;
            }
            else if (elapsed <= contact)
            {
                var t = SmoothStroke((elapsed - wind) / (contact - wind));
                position = Vector3.LerpUnclamped(raise, strike, t);
                angle = Mathf.LerpUnclamped(raiseAngle, amplitude, t);
            }
            else
            {
                var t = Mathf.InverseLerp(contact, duration, elapsed);
                var rebound = SmoothStroke(t);
                position = strike * (1f - rebound) + (axe ? new Vector3(.025f, -.018f, -.015f) : new Vector3(.018f, -.018f, -.015f)) *
                    (4f * 4f * t * t * (1f - t) * (1f - t));
                angle = amplitude * (1f - rebound);
            }
            return new Pose(position, Quaternion.AngleAxis(angle, axis.sqrMagnitude > .0001f ? axis.normalized : Vector3.right));
        }

        /// <summary>
        /// Smootherstep 6t^5 - 15t^4 + 10t^3 on a clamped input, flat at both ends. 0.5 maps to
        /// 0.5.
        /// </summary>
        private static float SmoothStroke(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        public bool IsSwinging => swingTime >= 0f;
        public float SwingAmplitude => swingAngle;
        [Tooltip("Degrees the visual sweeps while this item's held interaction runs. Zero means no swing, which is right for anything pressed or ground rather than swung.")]
        [SerializeField, Range(0f, 90f)] private float swingAngle;
        [Tooltip("Contact-timed tool motion and wrist-following grip. Authored for the inn knife and axe only.")]
        [SerializeField] private bool polishedMeleePose;

        /// <summary>
        /// Server trigger for observers' swing visuals. Items with no swing angle send nothing.
        /// </summary>
        public void ServerPlaySwing()
        {
            if (!isServer || swingAngle <= 0f) return;
            PlaySwingObserversRpc();
        }

        private float localThrustAt = -10f;

        // A client that just played the swing locally ignores the echo.
        [ObserversRpc(runLocally: true)]
        private void PlaySwingObserversRpc()
        {
            if (Time.time - localSwingAt < SwingEchoWindow) return;
            swingTime = 0f;
        }

        public void PlayThrustLocally(float strength)
            => PlayThrustLocally(strength, false);

        /// <summary>
        /// Restarts the mounted strike and plays its sound. Only stabs, not chops, can hold at the
        /// pull-out point until ReleaseThrustLocally. Items without a separate visual do nothing.
        /// </summary>
        public void PlayThrustLocally(float strength, bool waitForWithdrawal)
        {
            if (!HasPresentationVisual) return;
            thrustTime = 0f;
            holdThrustUntilWithdrawal = waitForWithdrawal && stabStrikeAxis.sqrMagnitude < .0001f;
            thrustWithdrawalRequested = false;
            thrustPullOutSoundPlayed = false;
            InnSounds.PlayAt(stabStrikeAxis.sqrMagnitude > .0001f ? "Swing" : "Knife Stab/LightStabIn",
                transform.position, .9f, .05f, 1f);
            localThrustAt = Time.time;
        }

        public void ReleaseThrustLocally() => thrustWithdrawalRequested = true;

        /// <summary>
        /// Sets the chop length, with a 0.05 s floor, before starting the strike that
        /// UpdateMountedStrike times with it.
        /// </summary>
        public void PlayMountedChopLocally(float strength, float seconds)
        {
            mountedChopSeconds = Mathf.Max(.05f, seconds);
            PlayThrustLocally(strength);
        }

        public void SetStabGrip(bool value) => SetStabGrip(value, stabTarget);
        /// <summary>
        /// Changing the grip cancels a chop in progress. Leaving the grip also clears the
        /// withdrawal hold so the next stab starts fresh. The chest target is updated on every
        /// call.
        /// </summary>
        public void SetStabGrip(bool value, Vector3 chest)
        {
            if (stabGrip != value)
            {
                // A change of grip cancels a chop in progress so the next one
                // starts at the wind-up.
                if (stabStrikeAxis.sqrMagnitude > .0001f) thrustTime = -1f;
                if (!value)
                {
                    holdThrustUntilWithdrawal = false;
                    thrustWithdrawalRequested = false;
                    thrustPullOutSoundPlayed = false;
                }
            }
            stabGrip = value;
            stabTarget = chest;
        }

        public Vector3 StabStrikeAxis => stabStrikeAxis;
        public bool UsesMountedChop => stabStrikeAxis.sqrMagnitude > .0001f;
        public bool HasStabGrip => stabGrip;
        [Tooltip("Where the grip is held while stabbing, from the victim's chest: right, height above it, along the body. Turned with the stabber's yaw only.")]
        [SerializeField] private Vector3 stabGripOffset = new Vector3(0f, 0.65f, 0f);

        /// <summary>
        /// Uses the authored strike and along axes when both are set. Otherwise the axes come from
        /// the visual's mesh bounds in visual space. With no mesh found, the defaults stay and are
        /// not looked up again.
        /// </summary>
        private void ResolveGripAxes()
        {
            hasGripAxes = true;
            if (stabStrikeAxis.sqrMagnitude > .0001f && stabAlongAxis.sqrMagnitude > .0001f)
            {
                gripTip = stabStrikeAxis.normalized;
                gripSide = stabAlongAxis.normalized;
                return;
            }
            var found = false;
            var bounds = new Bounds();
            foreach (var filter in visual.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.sharedMesh) continue;
                var box = filter.sharedMesh.bounds;
                for (var corner = 0; corner < 8; corner++)
                {
                    var point = box.center + Vector3.Scale(box.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    var local = visual.InverseTransformPoint(filter.transform.TransformPoint(point));
                    if (!found) bounds = new Bounds(local, Vector3.zero);
                    else bounds.Encapsulate(local);
                    found = true;
                }
            }
            if (!found) return;
            gripTip = PointAxis(bounds, out gripSide);
        }

        // The grip offset is turned with the stabber's yaw only; its height
        // stays vertical.
        public static Vector3 StabGripPosition(Vector3 chest, float yawDegrees, Vector3 offset)
            => chest + Quaternion.Euler(0f, yawDegrees, 0f) * new Vector3(offset.x, 0f, offset.z)
                + Vector3.up * offset.y;

        // The longest extent is the blade direction; the tip is the end farther
        // from the visual's origin. The second-longest extent is the side.
        public static Vector3 PointAxis(Bounds bounds, out Vector3 side)
        {
            var extents = bounds.size;
            var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
            var order = new[] { 0, 1, 2 };
            System.Array.Sort(order, (a, b) => extents[b].CompareTo(extents[a]));
            var blade = order[0];
            var highEnd = bounds.center[blade] + bounds.extents[blade];
            var lowEnd = bounds.center[blade] - bounds.extents[blade];
            side = axes[order[1]];
            return Mathf.Abs(highEnd) >= Mathf.Abs(lowEnd) ? axes[blade] : -axes[blade];
        }

        // Points the tip down into the target with the side along the level
        // facing direction, so camera pitch never drives the visual underground.
        public static Quaternion StabGripRotation(Vector3 tip, Vector3 side, Vector3 face)
        {
            face = Vector3.ProjectOnPlane(face, Vector3.up);
            if (face.sqrMagnitude < .0001f) face = Vector3.forward;
            var sideProjected = Vector3.ProjectOnPlane(side, tip);
            // A flat weapon's tip and side can also become parallel. Fall back
            // to world-up.
            if (sideProjected.sqrMagnitude < .0001f)
                sideProjected = Vector3.ProjectOnPlane(Vector3.up, tip);
            var sourceBasis = Quaternion.LookRotation(tip, sideProjected.normalized);
            return Quaternion.LookRotation(Vector3.down, face.normalized)
                * Quaternion.Inverse(sourceBasis);
        }

        /// <summary>
        /// Replays a remote thrust unless this client started one within the last 0.6 s.
        /// </summary>
        public void PlayThrustEcho(float strength)
        {
            if (Time.time - localThrustAt < SwingEchoWindow) return;
            PlayThrustLocally(strength);
        }

        /// <summary>
        /// Thrust depth from 0 to 1. It rises quickly until a quarter of the thrust, holds until
        /// 0.45, then eases out. Over 0.24 s, 0.03 s gives 0.75, 0.06-0.108 s gives 1, and 0.174 s
        /// gives 0.5.
        /// </summary>
        public static float ThrustOffsetAt(float t, float seconds)
        {
            if (t < 0f || seconds <= 0f || t >= seconds) return 0f;
            var progress = t / seconds;
            if (progress < WindUpEnd)
            {
                var f = 1f - progress / WindUpEnd;
                return 1f - f * f;
            }
            if (progress < .45f) return 1f;
            return 1f - Mathf.SmoothStep(0f, 1f, (progress - .45f) / .55f);
        }

        // While held for withdrawal, the thrust stays at the pull-out point
        // until release is requested.
        public static float AdvanceMountedThrustTime(float time, float deltaTime,
            bool hold, bool releaseRequested)
        {
            var currentTime = time + Mathf.Max(0f, deltaTime);
            if (!hold || releaseRequested) return currentTime;
            return Mathf.Min(currentTime, PullOutAt);
        }

        /// <summary>
        /// Starts a local swing and stamps it, so the server's echo within 0.6 s is ignored.
        /// </summary>
        public void PlaySwingLocally()
        {
            if (swingAngle <= 0f) return;
            swingTime = 0f;
            localSwingAt = Time.time;
        }

        private static Vector3 WorldToDragAnchor(Transform player, Vector3 worldPoint) =>
            player.InverseTransformPoint(worldPoint);
        private static Vector3 DragAnchorToWorld(Transform player, Vector3 localAnchor) =>
            player.TransformPoint(localAnchor);

        /// <summary>
        /// Consistent set of holder fields published with a revision number. Clients compare
        /// Revision with IsNewerOwnership and take every other field from the same snapshot.
        /// </summary>
        public struct OwnershipSnapshot
        {
            public uint Revision;
            public PhysicalItemState State;
            public PlayerID? Primary;
            public PlayerID? Secondary;
            public NetworkIdentity Socket;
            public uint PickupAction;
            public PlayerID? PickupRequester;
        }

        /// <summary>
        /// One entry per distinct pusher, holding the time of their latest push.
        /// </summary>
        public struct RecentPusher
        {
            public PlayerID player;
            public float time;
        }
    }
}
