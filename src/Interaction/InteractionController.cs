/*
 * Runs one player's interactions and inventory across the network. The owner client reads input
 * actions, sends drag poses, clock samples and view ticks through owner-only server RPCs, and can
 * predict its held item and slots for a short time. The server checks each report against the
 * sender, the current action id, finiteness and distance before storing it, then uses it to place
 * drag anchors and aim rays. HeldItem, SlotItem and the cursor use the live prediction first, then
 * the synced values. Awake resolves components and actions, OnSpawned sizes slots and subscribes
 * to synced changes, and Update runs the per-frame server and owner steps in a fixed order.
 */
using System;
using System.Collections.Generic;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.InputSystem;
namespace Interaction
{
    [Preserve]
    public sealed partial class InteractionController : NetworkBehaviour
    {
        /// <summary>
        /// Filled from the same GameObject in Awake when unassigned. It supplies every input action
        /// and receives the synced movement constraints each owner frame.
        /// </summary>
        [SerializeField]
        private Player.PlayerMotor motor;

        /// <summary>
        /// Source of look direction and authoritative velocities. Without it, the transform's
        /// forward and the motor's own velocities are used.
        /// </summary>
        [SerializeField]
        private Player.NetworkPlayer networkPlayer;

        [SerializeField]
        private Player.PlayerPresentation presentation;

        /// <summary>
        /// Supplies AvailableHands. Without it, two hands are assumed.
        /// </summary>
        [SerializeField]
        private Physical.NetworkDismemberment dismemberment;

        /// <summary>
        /// Its position is the interaction origin. Without it, the origin is 1.6 units above the
        /// player root.
        /// </summary>
        [SerializeField]
        private Transform aim;

        [SerializeField]
        private Transform carryAnchor;

        /// <summary>
        /// Actions are looked up by name on the motor in Awake. Each is null when there is no
        /// motor.
        /// </summary>
        private InputAction mainInteract;
        private InputAction secondaryInteract;
        private InputAction releaseItemAction;
        private InputAction dropItemAction;
        private InputAction slotScrollAction;
        private InputAction reloadAction;
        private InputAction holsterAction;
        /// <summary>
        /// Four entries, bound to actions Slot1 to Slot4.
        /// </summary>
        private InputAction[] slotActions;

        /// <summary>
        /// Server-side interaction that Update ticks each frame. It is cleared when its ServerTick
        /// reports completion.
        /// </summary>
        private NetworkInteraction activeTarget;
        /// <summary>
        /// The owner's own view of the interaction in progress. It drives local progress, hold age
        /// and drag anchor sends.
        /// </summary>
        private NetworkInteraction localTarget;
        private InteractionChannel localChannel;
        /// <summary>
        /// Unscaled time of the release press. IsChargingThrow compares the elapsed time with the
        /// item's DropTapDuration.
        /// </summary>
        private float releasePressedAt;
        private bool releaseArmed;
        private bool releaseLegacyTapDrop;
        private Physical.PhysicalItem chargeItem;
        private NetworkIdentity serverReleaseItem;
        private float serverReleasePressedAt;
        /// <summary>
        /// pendingActionId goes out with each drag anchor. The server accepts the anchor only when
        /// it matches serverActiveActionId, which returns to 0 when the server interaction ends.
        /// </summary>
        private uint nextActionId;
        private uint pendingActionId;
        private uint serverActiveActionId;
        private uint serverReleaseActionId;
        /// <summary>
        /// Unscaled time before which no further drag anchor is sent.
        /// </summary>
        private float nextDragAnchorSend;
        /// <summary>
        /// Last drag pose reported by the owner. DragAnchorWorld extrapolates it while it stays
        /// fresh.
        /// </summary>
        private Vector3 remoteDragPosition;
        private float remoteDragYaw;
        private Vector3 remoteDragVelocity;
        private float remoteDragYawRate;

        /// <summary>
        /// Ring-buffer state for actionHistoryTicks and actionHistoryOrigins. Next is the slot to
        /// write, and Count grows until it equals the array length.
        /// </summary>
        private int actionHistoryNext;
        private int actionHistoryCount;
        private float nextClockSampleAt;
        private double clientTickOffset;
        private bool hasClientTickOffset;
        private bool ragdollLocked;
        /// <summary>
        /// When set, CanStartInteraction is false.
        /// </summary>
        private bool lifeLocked;
        private bool droppingUnholdable;
        /// <summary>
        /// When set, ActionOrigin and ActionDirection return the stored server action ray instead
        /// of the live AimRay.
        /// </summary>
        private bool serverActionAimValid;
        /// <summary>
        /// When set on the server during a remote player's interaction, AimRay returns
        /// serverActiveAimOrigin and serverActiveAimDirection.
        /// </summary>
        private bool serverActiveAimValid;
        private double serverActionInputTick;
        private IInventoryStowPolicy[] stowPolicies;
        private Vector3 serverActionOrigin;
        private Vector3 serverActionDirection;
        private Vector3 serverActiveAimOrigin;
        private Vector3 serverActiveAimDirection;
        private const float MaximumActionOriginError = 1.5f;
        private const float MaximumPushContactError = 0.6f;
        public const float PickupAimAssistRadius = 0.02f;
        /// <summary>
        /// Time.time when the local hold began. It is the base for LocalProgress and
        /// ActiveInteractionAge.
        /// </summary>
        private float localHoldStartedAt;
        /// <summary>
        /// LocalProgress counts only while this equals localTarget.
        /// </summary>
        private NetworkInteraction localProgressTarget;
        private Physical.PhysicalItem predictedHeld;
        private Physical.PhysicalItem[] predictedSlots;
        /// <summary>
        /// Time.time after which IsPredictingInventory drops the prediction.
        /// </summary>
        private float inventoryPredictionExpiresAt;
        private bool predictingInventory;
        private float swingBufferedUntil;
        private bool carryReleaseArmed;
        /// <summary>
        /// Unscaled time the carried-body release began. Player-throw charge is measured from it.
        /// </summary>
        private float carryReleaseAt;
        private Physical.RagdollHandle serverCarriedRelease;
        private float serverCarriedReleaseAt;
        private const float ScrollDeadzone = 0.01f;
        private Physical.PhysicalItem primaryInputItem;
        private bool primaryUseNeedsRelease;
        private float nextMeleeAimAcceptAt;
        private float nextContinuousAimSend;
        private float nextContinuousAimAcceptAt;
        private InteractionOption blockedKillingOption;

        public event Action OptionsChanged;
        public event Action PromptStateChanged;
        public event Action ProgressChanged;
        internal event Action<NetworkInteraction, bool> InteractionFinished;

        public IReadOnlyList<InteractionOption> CurrentOptions
        {
            get { return options; }
        }

        public IReadOnlyList<InteractionOption> MainOptions
        {
            get { return mainOptions; }
        }

        public IReadOnlyList<InteractionOption> SecondaryOptions
        {
            get { return secondaryOptions; }
        }

        public float Progress
        {
            // The server's report or the local estimate, whichever is further along.
            get { return Mathf.Max(progress.value, LocalProgress); }
        }

        /// <summary>
        /// Zero with no local target. The clamp keeps the age from going negative.
        /// </summary>
        public float ActiveInteractionAge
        {
            get
            {
                return localTarget ? Mathf.Max(0f, Time.time - localHoldStartedAt) : 0f;
            }
        }

        /// <summary>
        /// Estimated only for Hold-mode targets and boxing glove interactions. Example: an
        /// EffectiveDuration of 2 s with 0.5 s elapsed gives 0.25, and anything past 2 s clamps to
        /// 1.
        /// </summary>
        private float LocalProgress
        {
            get
            {
                if (!localTarget || localTarget != localProgressTarget
                    || (localTarget.Mode != InteractionMode.Hold
                        && localTarget is not DwarfInn.BoxingGloveInteraction))
                    return 0f;
                var length = localTarget.EffectiveDuration;
                return Mathf.Clamp01((Time.time - localHoldStartedAt) / length);
            }
        }

        public Physical.PhysicalItem HeldItem
        {
            get
            {
                // While a prediction is live, its value wins when it is empty, still predicting,
                // or already held by this controller. An empty prediction therefore shows free
                // hands.
                if (IsPredictingInventory
                    && (!predictedHeld || predictedHeld.IsPredicting || predictedHeld.IsHeldBy(this)))
                    return predictedHeld;
                var item = heldItem.value as Physical.PhysicalItem;
                // The server always sees the synced item. Clients see null when the item does not
                // report being held by this controller.
                return base.isServer || !item || item.IsHeldBy(this) ? item : null;
            }
        }

        public bool HandsFree
        {
            get { return !HeldItem; }
        }

        public bool IsReadingNote
        {
            get
            {
                // Every condition must hold: local owner, a held readable note, main interact
                // pressed, focus, unlocked input, no active target or armed release, and no
                // placement option.
                return IsLocalOwner && HeldItem && HeldItem.GetComponent<Notes.ReadableNote>()
                       && CanStartInteraction && !InputBlocked && !localTarget && !releaseArmed
                       && motor && motor.InputActive && !motor.ExternalInputLocked
                       && Application.isFocused && mainInteract != null && mainInteract.IsPressed()
                       && !TryGetPlacementOption(out _);
            }
        }

        private bool IsPredictingInventory
        {
            get
            {
                // Reading this after expiry has a side effect: it clears the prediction and raises
                // PromptStateChanged and InventoryChanged.
                if (!predictingInventory)
                    return false;
                if (Time.time < inventoryPredictionExpiresAt)
                    return true;
                ClearInventoryPrediction();
                return false;
            }
        }

        private void ClearInventoryPrediction()
        {
            // The guard makes repeated calls do nothing, so the events fire once per prediction.
            // predictedSlots is kept and reused by the next prediction.
            if (!predictingInventory)
                return;
            predictingInventory = false;
            predictedHeld = null;
            PromptStateChanged?.Invoke();
            InventoryChanged?.Invoke();
        }

        private void PredictInventory(Physical.PhysicalItem held, int clearSlot = -1,
            int fillSlot = -1, Physical.PhysicalItem fillWith = null, int cursor = -2)
        {
            // Only a non-server owner predicts. The server and other peers use synced values
            // alone.
            if (base.isServer || !base.isOwner)
                return;
            if (predictedSlots == null || predictedSlots.Length != SlotCount)
                predictedSlots = new Physical.PhysicalItem[SlotCount];
            // The snapshot goes through SlotItem. If a prediction is already live, SlotItem reads
            // this same array, so earlier predicted slots carry into the new one.
            for (var index = 0; index < predictedSlots.Length; index++)
                predictedSlots[index] = SlotItem(index);
            if (clearSlot >= 0 && clearSlot < predictedSlots.Length)
                predictedSlots[clearSlot] = null;
            if (fillSlot >= 0 && fillSlot < predictedSlots.Length)
                predictedSlots[fillSlot] = fillWith;
            predictedHeld = held;
            // An origin slot is recorded only when something is predicted held. Otherwise it is
            // -1.
            predictedHeldOriginSlot = held ? clearSlot : -1;
            // An explicit cursor of 0 or more wins, then the cleared slot, then the current
            // cursor. Example: PredictInventory(item, clearSlot: 2) empties slot 2, holds item
            // from origin 2 and moves the cursor to 2.
            predictedInventoryCursor = cursor >= 0 ? cursor
                : clearSlot >= 0 ? clearSlot : InventoryCursor;
            predictingInventory = true;
            inventoryPredictionExpiresAt = Time.time + pickupPredictionSeconds;
            PromptStateChanged?.Invoke();
            InventoryChanged?.Invoke();
        }

        public int HeldOriginSlot => IsPredictingInventory ? predictedHeldOriginSlot : heldOriginSlot.value;
        private int InventoryCursor => IsPredictingInventory ? predictedInventoryCursor : inventoryCursor.value;
        /// <summary>
        /// Never below 1, even when the synced slot list is empty.
        /// </summary>
        public int SlotCount => Mathf.Max(1, slots.Length);
        public event Action InventoryChanged;

        /// <summary>
        /// Out-of-range indices return null. In-range entries follow the same prediction and
        /// held-by visibility rules as HeldItem.
        /// </summary>
        public Physical.PhysicalItem SlotItem(int index)
        {
            if (IsPredictingInventory && predictedSlots != null
                                      && index >= 0 && index < predictedSlots.Length)
            {
                var predictedItem = predictedSlots[index];
                return !predictedItem || predictedItem.IsPredicting || predictedItem.IsHeldBy(this)
                    ? predictedItem : null;
            }
            var item = index >= 0 && index < slots.Length ? slots[index] as Physical.PhysicalItem : null;
            return base.isServer || !item || item.IsHeldBy(this) ? item : null;
        }

        public bool IsActiveSlotItem(Physical.PhysicalItem item)
        {
            return item && HeldItem == item;
        }

        /// <summary>
        /// Checks the slots only, not the hand item. CarriesItem combines both checks.
        /// </summary>
        public bool HoldsItem(Physical.PhysicalItem item)
        {
            if (!item)
                return false;
            for (var index = 0; index < slots.Length; index++)
            {
                if (SlotItem(index) == item)
                    return true;
            }
            return false;
        }

        public bool HasFreeSlot
        {
            get { return FirstFreeSlot() >= 0; }
        }

        // Whether `target` is something the player takes hold of by a handle or
        // a corpse: items it reports DragOnly (a barrel) and ragdolls.
        private static bool IsDragTarget(NetworkInteraction target)
        {
            return target is Physical.RagdollHandle
                   || target is Physical.PhysicalItem item && item.Definition
                   && item.Definition.CarryMode == Physical.CarryMode.DragOnly;
        }

        // Owner client: tell the server where we are while dragging, so the drag
        // follows the client's pose rather than lagging behind it.
        private void SendDragAnchor()
        {
            // Sends nothing unless a local drag target or a dragged item exists.
            if (!(localTarget && IsDragTarget(localTarget)) && !DraggedItem)
                return;
            if (Time.unscaledTime < nextDragAnchorSend)
                return;
            // Paced on unscaled time to at most about 30 sends per second. Example: after a send
            // at t = 1.0, the next can go no sooner than t ≈ 1.033.
            nextDragAnchorSend = Time.unscaledTime + 1f / 30f;
            RequestDragAnchorServerRpc(pendingActionId, transform.position,
                transform.eulerAngles.y, PlanarVelocity, YawDegreesPerSecond);
        }

        [ServerRpc(requireOwnership: true)]
        private void RequestDragAnchorServerRpc(uint actionId, Vector3 position, float yaw,
            Vector3 velocity, float yawRate, RPCInfo info = default)
        {
            // Rejects reports from other senders and stale action ids. It also rejects reports
            // made when no drag target is active, with non-finite values, or from more than 1.5
            // units away from the server's position.
            if (info.sender != owner || actionId != serverActiveActionId
                || !activeTarget || !IsDragTarget(activeTarget)
                || !IsFinite(position) || !IsFinite(velocity) || !float.IsFinite(yaw)
                || !float.IsFinite(yawRate)
                || (position - transform.position).sqrMagnitude > 1.5f * 1.5f)
                return;
            remoteDragPosition = position;
            remoteDragYaw = yaw;
            // Velocity is capped at 10 units per second and yaw rate at ±720 degrees per second,
            // which bounds the extrapolation below.
            remoteDragVelocity = Vector3.ClampMagnitude(velocity, 10f);
            remoteDragYawRate = Mathf.Clamp(yawRate, -720f, 720f);
            remoteDragReceivedAt = Time.unscaledTime;
        }

        /// Where the grip actually is on the server: the anchor the client reported,
        /// extrapolated across the latency. Falls back to the server's reconstruction
        /// when no report is fresh (host, lag spike).
        public Vector3 DragAnchorWorld(Vector3 localAnchor)
        {
            // Owners, non-servers and reports older than 0.2 s use the server's own transform.
            if (!base.isServer || base.isOwner || Time.unscaledTime - remoteDragReceivedAt > 0.2f)
                return transform.TransformPoint(localAnchor);
            // Extrapolation runs at most 0.12 s ahead. Example: a report 0.05 s old with velocity
            // (2,0,0) and yaw rate 90 moves 0.1 units along x and turns 4.5 degrees.
            float age = Mathf.Clamp(Time.unscaledTime - remoteDragReceivedAt, 0f, 0.12f);
            var position = remoteDragPosition + remoteDragVelocity * age;
            float yaw = remoteDragYaw + remoteDragYawRate * age;
            return position + Quaternion.Euler(0f, yaw, 0f) * localAnchor;
        }

        public Vector3 DragAnchorVelocity(Vector3 offset)
        {
            // Uses the same 0.2 s freshness test as DragAnchorWorld, so position and velocity come
            // from the same source.
            return Physical.RagdollHandle.AnchorVelocity(
                base.isServer && !base.isOwner && Time.unscaledTime - remoteDragReceivedAt <= 0.2f
                    ? remoteDragVelocity : PlanarVelocity,
                base.isServer && !base.isOwner && Time.unscaledTime - remoteDragReceivedAt <= 0.2f
                    ? remoteDragYawRate : YawDegreesPerSecond,
                offset);
        }

        public int FirstFreeSlot()
        {
            // Returns the lowest empty index, or -1 when full. It uses SlotItem, so predicted
            // contents count, and items hidden from a client read as free.
            for (var i = 0; i < slots.Length; i++)
            {
                if (!SlotItem(i)) return i;
            }
            return -1;
        }

        public bool CarriesItem(Physical.PhysicalItem item)
        {
            return item && (HeldItem == item || HoldsItem(item));
        }

        public Physical.PhysicalItem DraggedItem
        {
            // Unlike HeldItem, this is not filtered by IsHeldBy or by prediction.
            get { return draggedItem.value as Physical.PhysicalItem; }
        }

        /// <summary>
        /// The action the server is settling right now.
        /// </summary>
        public uint ActiveServerActionId => serverActiveActionId;
        public bool IsLocalOwner => base.isOwner;
        public OccupiedStation CurrentStation => workstation.value as OccupiedStation;
        public Gameplay.Workstation CurrentWorkstation => workstation.value as Gameplay.Workstation;
        public PlayerID? OwnerId => owner;
        /// <summary>
        /// Also false when a player interaction policy component on this object disallows
        /// interaction. Without such a component, interaction is allowed.
        /// </summary>
        public bool CanStartInteraction => !lifeLocked && !controlLocked.value
            && CurrentStation == null
            && (GetComponent<Player.IPlayerInteractionPolicy>()?.AllowsInteraction ?? true);
        public bool IsLocallyControlled => base.isOwner;
        public int AvailableHands => dismemberment ? dismemberment.AvailableHands : 2;

        public Vector3 InteractionOrigin
        {
            get { return aim ? aim.position : transform.position + Vector3.up * 1.6f; }
        }

        public Vector3 LookDirection
        {
            get { return networkPlayer ? networkPlayer.LookDirection : transform.forward; }
        }

        /// <summary>
        /// The aim as a ray. On the server, while an interaction of another player is
        /// active, it is the aim that player reported; otherwise the crosshair through
        /// the local view camera, or the look direction from the interaction origin.
        /// </summary>
        public Ray AimRay
        {
            get
            {
                if (base.isServer && !base.isOwner && activeTarget && serverActiveAimValid)
                    return new Ray(serverActiveAimOrigin, serverActiveAimDirection);
                return CrosshairRay(base.isOwner ? Player.NetworkPlayer.LocalViewCamera : null,
                    InteractionOrigin, LookDirection);
            }
        }

        /// <summary>
        /// With a camera, the ray starts at the camera and points through the viewport centre.
        /// Otherwise a near-zero fallback direction becomes world forward.
        /// </summary>
        public static Ray CrosshairRay(Camera view, Vector3 fallbackOrigin, Vector3 fallbackDirection)
        {
            if (view)
            {
                var centre = view.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
                return new Ray(view.transform.position, centre.direction);
            }
            return new Ray(fallbackOrigin,
                fallbackDirection.sqrMagnitude > 0.0001f ? fallbackDirection.normalized : Vector3.forward);
        }

        public Vector3 PlanarVelocity
        {
            // Prefers the network player's authoritative value, then the motor's, then zero.
            get { return networkPlayer ? networkPlayer.AuthoritativePlanarVelocity : (motor ? motor.PlanarVelocity : Vector3.zero); }
        }

        public float YawDegreesPerSecond
        {
            get { return networkPlayer ? networkPlayer.AuthoritativeYawDegreesPerSecond : (motor ? motor.YawDegreesPerSecond : 0f); }
        }

        /// <summary>
        /// Where held items ride: a world anchor on the hand.
        /// </summary>
        public Transform CarryAnchor
        {
            get { return carryAnchor ? carryAnchor : transform; }
        }

        /// <summary>World rotation shared by held items and their markers: the look direction, flat of roll, plus the view motion's rotation.</summary>
        public Quaternion CarryRotation
        {
            get
            {
                Vector3 look = LookDirection;
                // A near-zero look direction falls back to the transform's forward.
                return Quaternion.LookRotation(look.sqrMagnitude > 0.0001f ? look : transform.forward, Vector3.up)
                    * ViewMotionRotation;
            }
        }

        /// <summary>
        /// Hold anchor for carried items, marker targeting and prompt anchoring: the
        /// aim's look space maps the anchor down to a local offset and back up in the
        /// render frame.
        /// </summary>
        public Vector3 CarryPosition
        {
            get
            {
                // The anchor's offset is taken in the aim's local space, then rebuilt in the look
                // frame with view motion applied. Without aim or carryAnchor, the raw anchor
                // position is used.
                return aim && carryAnchor
                    ? ResolveCarryPosition(InteractionOrigin, LookDirection,
                        aim.InverseTransformPoint(carryAnchor.position),
                        ViewMotionOffset, ViewMotionRotation)
                    : CarryAnchor.position;
            }
        }

        /// <summary>
        /// Where the holder's hands rest in their own view.
        /// </summary>
        public Vector3 HandHoldInView => handHold;

        /// How the carried prop rides.
        public HeldItemStyle ItemStyle { get => heldItemStyle; set => heldItemStyle = value; }

        /// Whether the prop rides in the hand of a rig-driven body.
        public bool HoldsInHand => heldItemStyle == HeldItemStyle.InHand && presentation
            && presentation.IsRigDriven;

        /// Where held items ride: <see cref="HandHoldInView"/> translated through
        /// the current render frame, like <see cref="CarryPosition"/>.
        public Vector3 HandHoldPosition
        {
            get { return ResolveCarryPosition(InteractionOrigin, LookDirection, handHold,
                ViewMotionOffset, ViewMotionRotation); }
        }

        /// <summary>True when the player stands inside a sight-concealment volume.</summary>
        public bool IsInsideSightConcealment
            => Perception.SightConcealmentVolume.ContainsAny(transform.position);

        /// <summary>
        /// Resolved like HandHoldPosition, but with the enclosedHold offset.
        /// </summary>
        public Vector3 EnclosedHoldPosition
        {
            get { return ResolveCarryPosition(InteractionOrigin, LookDirection, enclosedHold,
                ViewMotionOffset, ViewMotionRotation); }
        }

        private Vector3 ViewMotionOffset
        {
            get { return presentation ? presentation.ViewMotionOffset : Vector3.zero; }
        }

        private Quaternion ViewMotionRotation
        {
            get { return presentation ? presentation.ViewMotionRotation : Quaternion.identity; }
        }

        /// <summary>
        /// Prefers the action origin the server stored for the current action, then the live aim.
        /// </summary>
        public Vector3 ActionOrigin
        {
            get { return serverActionAimValid ? serverActionOrigin : AimRay.origin; }
        }

        /// <summary>
        /// When the sender saw the world the action was aimed at, as a history tick,
        /// or -1 once that report is more than a second old.
        /// </summary>
        public double ServerActionViewTick
            => Time.time - serverActionViewAt < 1f
                ? serverActionViewTick : -1;

        /// <summary>
        /// Where the client says the action was aimed, clamped to a plausible rewind.
        /// </summary>
        [ServerRpc(requireOwnership: true)]
        private void RequestActionViewServerRpc(double viewTick, RPCInfo info = default)
        {
            // Reports from other senders are ignored, and so are reports sent while no tick module
            // exists.
            if (info.sender != owner || networkManager == null || networkManager.tickModule == null)
                return;
            double now = networkManager.tickModule.syncedPreciseTick;
            // The rewind limit is converted from seconds to ticks, and the Max guards a zero
            // tickDelta. Example: 0.5 s at a tickDelta of 1/30 is 15 ticks, so at tick 1000 a
            // claim of 970 becomes 985 and a claim of 1003 becomes 1000.
            double deepest = now - maximumRewindSeconds
                / Mathf.Max(0.0001f, networkManager.tickModule.tickDelta);
            serverActionViewTick = ClampViewTick(viewTick, deepest, now);
            serverActionViewAt = Time.time;
        }

        /// <summary>
        /// No further back than the deepest a rewind is allowed to reach, and none into the
        /// future - a view tick ahead of the settler's own clock would index a history frame
        /// that does not exist yet.
        /// </summary>
        public static double ClampViewTick(double claimed, double deepest, double now)
            => claimed < deepest ? deepest : claimed > now ? now : claimed;

        public Vector3 ActionDirection
        {
            get { return serverActionAimValid ? serverActionDirection : AimRay.direction; }
        }

        /// <summary>
        /// The same resolution without view motion.
        /// </summary>
        public static Vector3 ResolveCarryPosition(Vector3 origin, Vector3 lookDirection, Vector3 localOffset)
        {
            return ResolveCarryPosition(origin, lookDirection, localOffset, Vector3.zero, Quaternion.identity);
        }

        public static Vector3 ResolveCarryPosition(Vector3 origin, Vector3 lookDirection,
            Vector3 localOffset, Vector3 viewOffset, Quaternion viewRotation)
        {
            Vector3 look = lookDirection.sqrMagnitude > 0.0001f ? lookDirection : Vector3.forward;
            // The offset is first turned by the view rotation, then shifted by the view offset,
            // then rotated into the look frame and added to the origin. Example: origin (0,1.6,0),
            // look +X and offset (0.3,-0.2,0.5) give (0.5,1.4,-0.3).
            return origin + Quaternion.LookRotation(look, Vector3.up)
                * (viewOffset + viewRotation * localOffset);
        }

        public bool IsHoldingInteraction
        {
            get { return localTarget; }
        }

        public NetworkInteraction ActiveInteraction => localTarget;

        /// <summary>
        /// Non-owners read the synced flag, which the server writes in Update. The owner computes
        /// it from live state.
        /// </summary>
        public bool IsCleaning
        {
            get
            {
                if (!base.isOwner)
                    return cleaningPresentation.value;
                // Gated on live inputs, not just the action.
                return !InputBlocked && motor && !motor.ExternalInputLocked
                    && localTarget is DwarfInn.CleaningToolInteraction
                    && HeldItem
                    && localTarget.GetComponent<Physical.PhysicalItem>() == HeldItem;
            }
        }

        public bool HasAuthoritativeInteraction
        {
            get { return activeTarget != null; }
        }

        /// <summary>
        /// The hand item, if it's a firearm in the middle of a reload.
        /// </summary>
        public Physical.FirearmInteraction ReloadingFirearm
        {
            // Null when nothing is held, or when the held item is a firearm that is not reloading.
            get
            {
                if (!HeldItem)
                    return null;
                var firearm = HeldItem.GetComponent<Physical.FirearmInteraction>();
                return firearm && firearm.IsReloading ? firearm : null;
            }
        }

        /// <summary>Ends with the reload.</summary>
        public bool IsReloading => ReloadingFirearm != null;

        /// <summary>True while the local player is winding up a throw of the player they're carrying.</summary>
        public bool IsChargingPlayerThrow
        {
            // Charging begins 0.2 s after the carried-body release starts, and only while a
            // player-carry ragdoll handle is the local target.
            get
            {
                return carryReleaseArmed && CanStartInteraction && localTarget
                       && localTarget is Physical.RagdollHandle body
                       && body.IsPlayerCarry && Time.unscaledTime - carryReleaseAt > 0.2f;
            }
        }

        /// <summary>
        /// Zero until 0.2 s, then a linear rise to 1 at 1.2 s. Example: 0.7 s gives 0.5.
        /// </summary>
        public static float PlayerThrowCharge(float heldSeconds)
            => Mathf.Clamp01((heldSeconds - 0.2f) / 1f);

        /// <summary>True while the local player is winding up a throw of the item being held.</summary>
        public bool IsChargingThrow
        {
            get
            {
                // For an item, the release must be held longer than its DropTapDuration. Shorter
                // presses never count as charging, and unpaid shop stock or a locked shop
                // inventory never charges.
                return IsChargingPlayerThrow || releaseArmed && HeldItem && HeldItem.Definition
                       && HeldItem.Definition.CanThrow && !HeldItem.IsUnpaidShopStock
                       && !DwarfInn.ShopPolicy.InventoryLocked
                       && Time.unscaledTime - releasePressedAt > HeldItem.Definition.DropTapDuration;
            }
        }

        /// <summary>How weighted the current throw will be, 0..1; zero until charging starts.</summary>
        public float ThrowCharge
        {
            get
            {
                // A player throw takes precedence over an item throw.
                if (IsChargingPlayerThrow)
                    return PlayerThrowCharge(Time.unscaledTime - carryReleaseAt);
                return IsChargingThrow && HeldItem && HeldItem.Definition
                    ? HeldItem.Definition.GetThrowCharge(Time.unscaledTime - releasePressedAt)
                    : 0f;
            }
        }

        private void Awake()
        {
            // Adds a LimbTargetTint when none exists, then fills any unassigned references from
            // the same GameObject before the input actions are looked up.
            if (!GetComponent<LimbTargetTint>())
                gameObject.AddComponent<LimbTargetTint>();
            if (!motor)
                motor = GetComponent<Player.PlayerMotor>();
            if (!networkPlayer)
                networkPlayer = GetComponent<Player.NetworkPlayer>();
            if (!presentation)
                presentation = GetComponent<Player.PlayerPresentation>();
            if (!dismemberment)
                dismemberment = GetComponent<Physical.NetworkDismemberment>();
            mainInteract = motor ? motor.GetAction("MainInteract") : null;
            secondaryInteract = motor ? motor.GetAction("SecondaryInteract") : null;
            releaseItemAction = motor ? motor.GetAction("ReleaseItem") : null;
            dropItemAction = motor ? motor.GetAction("DropItem") : null;
            slotScrollAction = motor ? motor.GetAction("SlotScroll") : null;
            reloadAction = motor ? motor.GetAction("Reload") : null;
            holsterAction = motor ? motor.GetAction("Holster") : null;
            slotActions = new InputAction[4];
            for (var i = 0; i < slotActions.Length; i++)
                slotActions[i] = motor ? motor.GetAction($"Slot{i + 1}") : null;
        }

        protected override void OnSpawned()
        {
            // Only the server resizes the synced slot list, to slotCount but never below 1.
            if (base.isServer && slots.Length != Mathf.Max(1, slotCount))
                slots.Length = Mathf.Max(1, slotCount);
            // The held origin and the cursor share one handler.
            heldOriginSlot.onChanged += OnHeldOriginChanged;
            inventoryCursor.onChanged += OnHeldOriginChanged;
            slots.onChanged += OnSlotsChanged;
            progress.onChanged += OnPromptValueChanged;
            heldItem.onChanged += OnHeldItemChanged;
            draggedItem.onChanged += OnDraggedItemChanged;
            workstation.onChanged += OnWorkstationChanged;
        }

        private void Update()
        {
            // The order below matters: the clock sample, aim history and server tick run for every
            // peer where they apply, and the owner-only work follows the early return.
            using (Actors.InnProfiling.Interaction.Auto())
            {
            // Clients sample the server's clock twice a second.
            if (base.isOwner && !base.isServer && Time.unscaledTime >= nextClockSampleAt)
            {
                nextClockSampleAt = Time.unscaledTime + 0.5f;
                // Sends the client's current input tick every 0.5 s of unscaled time.
                RequestClockSampleServerRpc(CurrentInputTick);
            }

            if (base.isServer)
            {
                if (networkManager?.tickModule != null)
                {
                    // The server keeps a short history of where the aim began,
                    // recorded at most once per server tick and stamped with that tick.
                    double serverTick = System.Math.Floor(networkManager.tickModule.syncedPreciseTick);
                    // Index of the newest entry. Example: with 8 entries and actionHistoryNext at
                    // 0, the newest is 7.
                    int previous = (actionHistoryNext + actionHistoryTicks.Length - 1)
                        % actionHistoryTicks.Length;
                    // The first entry is always written. After that, a sample is written only when
                    // the floored server tick advances, so several frames within one tick record
                    // once.
                    if (actionHistoryCount == 0 || serverTick > actionHistoryTicks[previous])
                    {
                        actionHistoryTicks[actionHistoryNext] = serverTick;
                        actionHistoryOrigins[actionHistoryNext] = InteractionOrigin;
                        actionHistoryNext =
                            (actionHistoryNext + 1) % actionHistoryTicks.Length;
                        actionHistoryCount = Mathf.Min(
                            actionHistoryCount + 1, actionHistoryTicks.Length);
                    }
                }
            }

            if (base.isServer && activeTarget)
            {
                var activeServerTarget = activeTarget;
                float serverProgress;
                bool blocked;
                // ServerTick returns false when the interaction ends. The identity check keeps an
                // end from clearing a different target that was set during the call.
                if (!activeServerTarget.ServerTick(
                    this, Time.deltaTime, out serverProgress, out blocked)
                    && activeTarget == activeServerTarget)
                {
                    activeTarget = null;
                    NotifyInteractionEnded(activeServerTarget, blocked, 0);
                    serverActiveActionId = 0;
                }
                // Progress is zero whenever no server interaction remains.
                progress.value = activeTarget ? serverProgress : 0f;
            }

            if (base.isServer)
            {
                // Cleaning means the active target is a cleaning tool on the item in hand.
                bool cleaning = activeTarget is DwarfInn.CleaningToolInteraction
                                && HeldItem
                                && activeTarget.GetComponent<Physical.PhysicalItem>() == HeldItem;
                // The value is assigned only when it differs, so an unchanged flag is not
                // rewritten each frame.
                if (cleaningPresentation.value != cleaning)
                    cleaningPresentation.value = cleaning;
            }
            // Runs on every peer, so all peers hide an occupant of a concealing station.
            if (presentation)
                presentation.SetConcealed(CurrentStation is { ConcealsOccupant: true });

            // Everything below runs only for the owner.
            if (!base.isOwner)
                return;

            SendDragAnchor();
            SendContinuousAim();

            // The synced movement limits are pushed to the motor every frame.
            motor.SetExternalConstraints(
                movementMultiplier.value,
                controlLocked.value,
                sprintAllowed.value,
                jumpAllowed.value);
            if (presentation)
                presentation.SetStationCameraAnchor(CurrentStation?.CameraAnchor);
            // Blocked input empties the options. Otherwise they are rebuilt before input is read.
            if (InputBlocked)
                ClearOptions();
            else
                RefreshOptions();
            // Input is handled last, after options and constraints are current for this frame.
            HandleInput();
            }
        }
    }
}
