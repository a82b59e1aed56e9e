/*
 * Defines a networked drop-off box that turns loose items inside it into inn funds. Purse and bone
 * sections scan all live PhysicalItems for free ones in their local box that match their kind,
 * allow the interaction only when at least one is found, and on completion the server counts them
 * again, despawns them, and credits the ledger. The selected-items section takes no deliveries and
 * instead publishes a static pose above itself.
 */
using System.Collections.Generic;
using UnityEngine;
using Interaction;
using Physical;
using PurrNet;

namespace DwarfInn
{
    public sealed class ShopDeliverySection : NetworkInteraction
    {
        [SerializeField] private ShopDeliveryKind kind;
        [SerializeField] private InnLedger ledger;
        [SerializeField] private Vector3 size = new Vector3(3f, 2f, 3f);
        [SerializeField] private ItemTag purseTag;
        /// <summary>
        /// Holds the last section of the SelectedItems kind to wake, used by the static position
        /// and rotation below.
        /// </summary>
        private static ShopDeliverySection selectedItems;
        private readonly List<PhysicalItem> items = new List<PhysicalItem>();

        public ShopDeliveryKind Kind { get { return kind; } }
        public override string Prompt
        {
            get
            {
                if (kind == ShopDeliveryKind.CoinPurse) return "Deliver purses";
                if (kind == ShopDeliveryKind.BodyParts) return "Deliver bones";
                return "Selected item delivery";
            }
        }

        public override bool FocusOnly { get { return kind == ShopDeliveryKind.SelectedItems; } }

        private void Awake()
        {
            if (!ledger) ledger = FindFirstObjectByType<InnLedger>();
            if (kind == ShopDeliveryKind.SelectedItems) selectedItems = this;
        }

        private void OnDestroy()
        {
            base.OnDestroy();
            if (selectedItems == this) selectedItems = null;
        }

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            // The SelectedItems kind is always refused, because Collect never matches anything for
            // it.
            if (kind != ShopDeliveryKind.SelectedItems && Collect(false) > 0)
            {
                reason = string.Empty;
                return true;
            }
            reason = "Nothing to deliver.";
            return false;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            if (!isServer || !ledger) return;
            // The server scans again rather than trusting the count seen when the interaction
            // began, since items may have moved or been taken.
            int count = Collect(true);
            if (count <= 0) return;
            // Each purse is worth a fixed 100 coins, so three purses deposit 300; bones are
            // credited one per item.
            if (kind == ShopDeliveryKind.CoinPurse) ledger.ServerDepositShopCoins(count * 100);
            else ledger.ServerDepositBodyParts(count);
        }

        private int Collect(bool despawn)
        {
            // The list is reused between calls and holds only the current scan's matches.
            items.Clear();
            foreach (PhysicalItem item in PhysicalItem.LiveItems)
            {
                if (!item || item.State != PhysicalItemState.Free || !Inside(item.transform.position)) continue;
                bool purse = item.Definition && purseTag && item.Definition.HasTag(purseTag);
                bool bone = item.GetComponent<Bone>();
                // Purse sections take items whose definition has the purse tag; bone sections take
                // items with a Bone component; the SelectedItems kind takes none.
                if (kind == ShopDeliveryKind.CoinPurse ? purse : kind == ShopDeliveryKind.BodyParts && bone) items.Add(item);
            }
            if (!despawn) return items.Count;
            for (int i = 0; i < items.Count; i++)
            {
                items[i].ServerPrepareForDespawn();
                if (items[i].isSpawned) items[i].Despawn();
            }
            return items.Count;
        }

        private bool Inside(Vector3 point)
        {
            // Testing in local space makes the box follow the section's rotation and scale; the
            // default size (3, 2, 3) accepts |x| ≤ 1.5, |y| ≤ 1, |z| ≤ 1.5.
            Vector3 local = transform.InverseTransformPoint(point);
            return Mathf.Abs(local.x) <= size.x * 0.5f
                && Mathf.Abs(local.y) <= size.y * 0.5f
                && Mathf.Abs(local.z) <= size.z * 0.5f;
        }

        public static Vector3 SelectedItemPosition
        {
            // Items are placed 1.2 units above the section; with no such section the origin is
            // returned.
            get { return selectedItems ? selectedItems.transform.position + Vector3.up * 1.2f : Vector3.zero; }
        }

        public static Quaternion SelectedItemRotation
        {
            get { return selectedItems ? selectedItems.transform.rotation : Quaternion.identity; }
        }
    }
}
