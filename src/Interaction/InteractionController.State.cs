/*
 * Holds the interaction controller's tuning and synced state: progress, inventory slots, held,
 * dragged and station references, and movement permissions. It also holds the logic that keeps
 * that state consistent when the body is ragdolled, killed, dragged or despawned. SetRagdolled and
 * ServerSetBodyDrag update their inputs and then call RecalculateConstraints, the one method in
 * this file that writes the controlLocked, movementMultiplier, sprintAllowed and jumpAllowed sync
 * vars. Releasing items runs only behind isServer, while clearing targets and prompts runs on
 * every peer. OnDespawned removes the onChanged subscriptions and, on the server, lets go of what
 * is still carried.
 */
using System;
using System.Collections.Generic;
using DwarfInn;
using Physical;
using PurrNet;
using UnityEngine;
using Object = UnityEngine.Object;
using Physics = UnityEngine.Physics;

namespace Interaction
{
    public sealed partial class InteractionController : NetworkBehaviour
    {
        [SerializeField, Min(0.5f)]
        private float reach = 3f;
        [SerializeField, Min(0f)]
        private float sphereRadius = 0.12f;
        [SerializeField]
        private LayerMask interactionMask = ~0;
        /// <summary>
        /// Reset to 0 whenever an active interaction is cancelled or the body is ragdolled; its
        /// change callback is OnPromptValueChanged.
        /// </summary>
        [SerializeField]
        private SyncVar<float> progress = new SyncVar<float>(0f);
        [SerializeField]
        private SyncVar<bool> cleaningPresentation = new SyncVar<bool>();
        [Tooltip("Storage slots. The held item is separate and its previous slot is free.")]
        [SerializeField, Range(1, 8)]
        private int slotCount = 3;
        [Tooltip("Tags this carrier offers, matched against an item's stow restrictions. Individual games decide what the tags mean.")]
        [SerializeField]
        private List<ItemTag> carrierTags = new List<ItemTag>();

        /// <summary>
        /// Created with three entries, the same as slotCount's default.
        /// </summary>
        [SerializeField]
        private SyncArray<NetworkIdentity> slots = new SyncArray<NetworkIdentity>(3);
        [Tooltip("Which slot the held item came out of, or -1 if it was picked up from the world. Pressing an occupied slot sends the held item back here rather than blindly swapping.")]
        [SerializeField]
        private SyncVar<sbyte> heldOriginSlot = new SyncVar<sbyte>(-1);
        /// <summary>
        /// Not serialized; its change events go to the same OnHeldOriginChanged handler as
        /// heldOriginSlot's.
        /// </summary>
        private SyncVar<sbyte> inventoryCursor = new SyncVar<sbyte>(-1);
        [SerializeField]
        private SyncVar<NetworkIdentity> heldItem = new SyncVar<NetworkIdentity>();
        [SerializeField]
        private SyncVar<NetworkIdentity> draggedItem = new SyncVar<NetworkIdentity>();
        [SerializeField]
        private SyncVar<NetworkIdentity> workstation = new SyncVar<NetworkIdentity>();
        [SerializeField]
        private SyncVar<bool> controlLocked = new SyncVar<bool>();
        [SerializeField]
        private SyncVar<float> movementMultiplier = new SyncVar<float>(1f);
        [SerializeField]
        private SyncVar<bool> sprintAllowed = new SyncVar<bool>(true);
        [SerializeField]
        private SyncVar<bool> jumpAllowed = new SyncVar<bool>(true);

        private readonly List<InteractionOption> options = new List<InteractionOption>();
        private readonly List<InteractionOption> mainOptions = new List<InteractionOption>();
        private readonly List<InteractionOption> secondaryOptions = new List<InteractionOption>();
        private readonly List<Collider> pushColliders = new List<Collider>();
        private readonly List<NetworkInteraction> hitInteractions = new List<NetworkInteraction>();
        /// <summary>
        /// Each array is allocated once with 64 hits and, being readonly, stays the same array for
        /// the controller's lifetime.
        /// </summary>
        private readonly RaycastHit[] targetHits = new RaycastHit[64];
        private readonly RaycastHit[] directAimHits = new RaycastHit[64];
        private readonly RaycastHit[] pickupAimRayHits = new RaycastHit[64];
        private readonly HashSet<NetworkInteraction> directlyAimed = new HashSet<NetworkInteraction>();
        private readonly Dictionary<NetworkInteraction, RaycastHit> pickupAimHits = new Dictionary<NetworkInteraction, RaycastHit>();
        private bool slotScrollArmed = true;
        private float remoteDragReceivedAt = -10f;
        public string KillingBlockReason { get; private set; } = string.Empty;
        public string BlockedReason { get; private set; } = string.Empty;
        /// <summary>
        /// Parallel 32-entry arrays, holding one tick and one origin per entry.
        /// </summary>
        private readonly double[] actionHistoryTicks = new double[32];
        private readonly Vector3[] actionHistoryOrigins = new Vector3[32];
        /// <summary>
        /// Set only through ServerSetBodyDrag and folded into RecalculateConstraints as an extra
        /// cap on movement and sprint.
        /// </summary>
        private float bodyDragMultiplier = 1f;
        private bool bodyDragSprintAllowed = true;
        private int predictedHeldOriginSlot = -1;
        private int predictedInventoryCursor = -1;
        [Tooltip("How a body with a rig draws one-handed items: in its hand, or the original floating carry pose.")]
        [SerializeField]
        private HeldItemStyle heldItemStyle = HeldItemStyle.Classic;
        [Tooltip("In your own first-person view, where the gripping hand sits, from the eyes in view space: right, low and in front, clear of the centre of the view.")]
        [SerializeField]
        private Vector3 handHold = new Vector3(0.2f, -0.22f, 0.4f);
        [Tooltip("View-space position used for compact items while the player is physically inside a wardrobe or another sight-concealment volume.")]
        [SerializeField]
        private Vector3 enclosedHold = new Vector3(0.12f, -0.2f, 0.32f);
        [Tooltip("Ticks behind the server a client draws other bodies. A swing is judged against where the wielder actually saw its target, which is this far in the past.")]
        [SerializeField, Range(0f, 6f)]
        private float viewInterpolationTicks = 2f;
        [Tooltip("Longest the server will rewind a target for a lagging wielder.")]
        [SerializeField, Range(0f, 1f)]
        private float maximumRewindSeconds = 0.5f;
        [Tooltip("How long a click during a swing's recovery is held and replayed, instead of being lost.")]
        [SerializeField, Range(0f, 0.5f)]
        private float swingBufferSeconds = 0.2f;
        private double serverActionViewTick = -1d;
        private float serverActionViewAt = -10f;
        private readonly InnEmptyHandInput emptyHandInput = new InnEmptyHandInput();
        [Tooltip("How long an optimistic local pickup is allowed to stand before it heals itself. Needs to cover a round trip; too long and a refused pickup sticks to the hand.")]
        [SerializeField, Range(0.1f, 1f)]
        private float pickupPredictionSeconds = 0.5f;

        /// <summary>
        /// Returning early on an unchanged value makes repeated calls do nothing, so the drops
        /// below happen once per fall. The local part clears the target on every peer; everything
        /// after the isServer check runs only on the server, and on recovery the server only
        /// recomputes constraints.
        /// </summary>
        internal void SetRagdolled(bool value)
        {
            if (ragdollLocked == value) return;
            ragdollLocked = value;
            if (value)
            {
                localTarget = null;
                releaseArmed = false;
                PromptStateChanged?.Invoke();
            }
            if (!isServer) return;
            if (value) networkPlayer?.ServerCancelEmote();
            RecalculateConstraints();
            if (!value) return;
            activeTarget?.ServerCancel(this);
            activeTarget = null;
            progress.value = 0f;
            // Pockets are considered only when there is no player, or it is awake, or it is dead,
            // so a sleeping living player keeps them. Even then they drop only if the rescue
            // policy does not preserve them, and a missing policy counts as not preserving.
            if (!networkPlayer || !networkPlayer.IsSleeping || networkPlayer.IsDead)
            {
                var policy = GetComponent<Player.IPlayerRescueInventoryPolicy>();
                if (policy?.PreservePocketItems != true) ServerDropAllSlots();
            }
            // Held and dragged items and the workstation are released in every ragdoll case,
            // whatever happened to the pockets.
            HeldItem?.ServerDrop(this);
            DraggedItem?.ServerDrop(this);
            CurrentStation?.ServerExit(this);
        }

        /// <summary>
        /// There is no unchanged-value check, so every death call clears target, options and
        /// prompts again. Revival only lifts lifeLocked, and nothing here is restricted to the
        /// server.
        /// </summary>
        internal void SetAlive(bool value)
        {
            lifeLocked = !value;
            if (value) return;
            localTarget = null;
            releaseArmed = false;
            ClearOptions();
            PromptStateChanged?.Invoke();
        }

        internal void ServerRefreshConstraints() => RecalculateConstraints();

        /// <summary>
        /// Clamps into 0.1 to 1 (0.05 becomes 0.1, and 1.5 becomes 1), then recomputes at once; on
        /// clients the call does nothing.
        /// </summary>
        internal void ServerSetBodyDrag(float multiplier, bool sprint)
        {
            if (!isServer) return;
            bodyDragMultiplier = Mathf.Clamp(multiplier, 0.1f, 1f);
            bodyDragSprintAllowed = sprint;
            RecalculateConstraints();
        }

        /// <summary>
        /// Worked example: held 0.6, nothing dragged (1) and impairment 0.8 give 0.6; taking the
        /// min with bodyDragMultiplier 0.5 gives 0.5. Both inputs already lie in 0.1 to 1, so the
        /// result does too. Missing items, definitions or dismemberment count as 1 or as allowed.
        /// </summary>
        private void RecalculateConstraints()
        {
            // A present workstation locks control just as a ragdoll does.
            controlLocked.value = ragdollLocked || CurrentStation;
            movementMultiplier.value = Mathf.Min(ResolveMovementMultiplier(
                HeldItem && HeldItem.Definition ? HeldItem.Definition.MovementMultiplier : 1f,
                DraggedItem && DraggedItem.Definition ? DraggedItem.Definition.MovementMultiplier : 1f,
                dismemberment ? dismemberment.MovementMultiplier : 1f), bodyDragMultiplier);
            sprintAllowed.value = (!dismemberment || dismemberment.CanSprint) && bodyDragSprintAllowed;
            jumpAllowed.value = !dismemberment || dismemberment.CanJump;
        }

        /// <summary>
        /// The interaction system's movement contract for one-handed encumbrance.
        /// </summary>
        public static float ResolveMovementMultiplier(float held, float dragged) =>
            Mathf.Clamp(Mathf.Min(held, dragged), 0.1f, 1f);

        /// <summary>
        /// Takes the lowest of the three factors, clamped to 0.1 to 1. (0.05, 1, 1) gives 0.1 and
        /// (1.2, 1.5, 1.1) gives 1, so no factor can make movement faster.
        /// </summary>
        public static float ResolveMovementMultiplier(float held, float dragged, float impairment) =>
            Mathf.Clamp(Mathf.Min(held, dragged, impairment), 0.1f, 1f);

        /// <summary>
        /// The target is captured before activeTarget is cleared, so NotifyInteractionEnded still
        /// receives it. With no active target, only the progress and action id resets happen.
        /// </summary>
        public void ServerCancelActiveInteraction()
        {
            if (!isServer) return;
            var target = activeTarget;
            target?.ServerCancel(this);
            activeTarget = null;
            progress.value = 0f;
            if (target) NotifyInteractionEnded(target, false, 0);
            serverActiveActionId = 0u;
        }

        /// <summary>
        /// Handlers are removed on every peer before the server-side release, so changes made by
        /// the drops below no longer reach them.
        /// </summary>
        protected override void OnDespawned()
        {
            ResetEmptyHandInput();
            heldOriginSlot.onChanged -= OnHeldOriginChanged;
            inventoryCursor.onChanged -= OnHeldOriginChanged;
            slots.onChanged -= OnSlotsChanged;
            progress.onChanged -= OnPromptValueChanged;
            heldItem.onChanged -= OnHeldItemChanged;
            draggedItem.onChanged -= OnDraggedItemChanged;
            workstation.onChanged -= OnWorkstationChanged;
            if (isServer)
            {
                activeTarget?.ServerCancel(this);
                ServerDropAllSlots();
                DraggedItem?.ServerDrop(this);
                CurrentStation?.ServerExit(this);
            }
            // Cleared on every peer, not just the server.
            activeTarget = null;
        }
    }
}
