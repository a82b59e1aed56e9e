/*
 * Holds at most one physical item for players to place or take back, acting as a shelf, hook or
 * storage slot. Only the server writes the synced occupant and lock values, and clients read them
 * for prompts and checks. A scene-assigned starting item is placed once from Update, after the
 * socket has spawned on the server and the item has spawned as well. ServerPlace records the
 * occupant only after the item agrees to be socketed, and ServerRelease clears it only for that
 * same item. PlacementPose raises items on surface sockets so their lowest visible mesh corner
 * rests on the snap point.
 */
using Interaction;
using PurrNet;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;

namespace Physical
{
    /// <summary>Exchange point for held items, usable as a stationary shelf or hook.</summary>
    [Preserve]
    public sealed class ItemSocket : NetworkInteraction
    {
        /// <summary>
        /// When left empty, SnapPoint falls back to this object's own transform.
        /// </summary>
        [SerializeField] private Transform snapPoint = null;
        [Tooltip("Optional exact item type for dedicated storage sockets. Tags still apply.")]
        [SerializeField] private PhysicalItemDefinition acceptedDefinition = null;
        [SerializeField] private List<ItemTag> acceptedTags = new List<ItemTag>();
        [SerializeField] private bool storageOnly = false;
        [SerializeField] private bool surfaceStorage = false;
        [Tooltip("Optional scene item initially hung here after both network objects have spawned.")]
        [SerializeField] private PhysicalItem initialItem = null;
        /// <summary>
        /// Server-side flag that is true only while the starting item still waits to be placed.
        /// </summary>
        private bool initialPlacementPending;
        [SerializeField] private SyncVar<NetworkIdentity> occupant = new SyncVar<NetworkIdentity>(null, 0f, false);
        [SerializeField] private SyncVar<bool> locked = new SyncVar<bool>(false, 0f, false);

        /// <summary>Rest pose for an object on this storage socket. Surface shelves sit on the top of the fittings, not through their own hollow middles.</summary>
        public Pose PlacementPose(PhysicalItem item)
        {
            Transform anchor = SnapPoint;
            // Hooks, and calls with no item, put the item's origin straight on the anchor.
            if (!surfaceStorage || !item) return new Pose(anchor.position, anchor.rotation);
            // Only the item's own rotation is taken out: its scale is part of its rest pose.
            Quaternion rotation = anchor.rotation;
            float lowest = float.PositiveInfinity;
            foreach (MeshFilter filter in item.GetComponentsInChildren<MeshFilter>(true))
            {
                // Inactive children are gathered but skipped here, so hidden meshes and disabled
                // renderers do not lower the rest pose.
                if (!filter.sharedMesh || !filter.gameObject.activeInHierarchy) continue;
                Renderer rendering = filter.GetComponent<Renderer>();
                if (!rendering || !rendering.enabled) continue;
                Bounds local = filter.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Each bit of the corner index picks a sign: bit 0 for x, bit 1 for y, bit 2
                    // for z. Corner 5 (binary 101) gives +x, -y, +z.
                    Vector3 point = local.center + Vector3.Scale(local.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    Vector3 itemLocalCorner = item.transform.InverseTransformPoint(filter.transform.TransformPoint(point));
                    // The corner is turned into the item's unrotated, scaled frame and then
                    // rotated by the anchor. A corner at local y -0.5 with scale 2 gives -1, which
                    // lifts the item by 1.
                    lowest = Mathf.Min(lowest, (rotation * Vector3.Scale(itemLocalCorner, item.transform.lossyScale)).y);
                }
            }
            // With no visible mesh, lowest stays infinite and the item is not lifted.
            return new Pose(anchor.position + Vector3.up * (float.IsInfinity(lowest) ? 0f : -lowest), rotation);
        }

        protected override void OnSpawned()
        {
            base.OnSpawned();
            initialPlacementPending = isServer && initialItem;
        }

        private void Update()
        {
            if (!initialPlacementPending || !isServer) return;
            // If the item was destroyed, the socket stops waiting instead of polling forever.
            if (!initialItem) { initialPlacementPending = false; return; }
            if (!initialItem.isSpawned) return;
            initialPlacementPending = false;
            // An item that is already held or socketed is skipped without a warning.
            if (initialItem.State == PhysicalItemState.Free && !ServerPlace(initialItem))
                Debug.LogWarning($"Initial item does not fit socket '{name}'.", this);
        }

        public Transform SnapPoint => snapPoint ? snapPoint : transform;
        public PhysicalItem Occupant => occupant.value as PhysicalItem;
        public bool IsLocked => locked.value;

        protected override bool IgnoreInteractionOccluder(Transform hit)
        {
            // The occupant's own colliders do not block interaction rays aimed at the socket.
            return base.IgnoreInteractionOccluder(hit) || Occupant && (hit == Occupant.transform || hit.IsChildOf(Occupant.transform));
        }

        public override string Prompt
        {
            get
            {
                if (!Occupant) return "Place item";
                if (!IsLocked) return surfaceStorage ? "Pick up " + Occupant.TargetDisplayName : "Remove item";
                return "Locked";
            }
        }

        public override bool IsActionable => !IsLocked;

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            if (IsLocked) { reason = "Locked."; return false; }
            if (Occupant)
            {
                // Taking from an occupied socket requires empty hands, so items are never swapped.
                if (player.HeldItem) { reason = "Socket is occupied."; return false; }
                return true;
            }
            if (!player.HeldItem) { reason = "Hold an item first."; return false; }
            if (!Accepts(player.HeldItem)) { reason = "That item does not fit."; return false; }
            return true;
        }

        public bool Accepts(PhysicalItem item)
        {
            // A null acceptedDefinition allows any definition. The tag test and, for storage
            // sockets, the stowing test must also pass.
            return item && item.Definition && (!acceptedDefinition || item.Definition == acceptedDefinition) &&
                   item.Definition.HasAnyTag(acceptedTags) && (!storageOnly || item.Definition.CanStowWith(acceptedTags));
        }

        /// <summary>Whether this socket changes what a player can do, independent of distance and facing.</summary>
        public bool OffersFocus(InteractionController player)
        {
            return player && (Occupant || player.HeldItem);
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // The occupant decides the action, matching what Prompt shows.
            if (Occupant) Occupant.ServerPickup(player);
            else ServerPlace(player.HeldItem);
        }

        public void SetLocked(bool value)
        {
            // Calls made on clients are ignored.
            if (isServer) locked.value = value;
        }

        internal bool ServerPlace(PhysicalItem item)
        {
            // The item's ServerSocket is called only after every socket-side check passes, so a
            // refused placement never moves the item.
            if (!isServer || Occupant || IsLocked || !Accepts(item) || !item.ServerSocket(this)) return false;
            occupant.value = item;
            return true;
        }

        internal void ServerRelease(PhysicalItem item)
        {
            // A release for any item other than the current occupant is ignored.
            if (!isServer || Occupant != item) return;
            occupant.value = null;
        }
    }
}
