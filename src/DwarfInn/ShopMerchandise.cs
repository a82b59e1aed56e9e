using PurrNet;
using Physical;
using UnityEngine;
using UnityEngine.Serialization;

namespace DwarfInn
{
    public sealed class ShopMerchandise : NetworkBehaviour
    {
        [SerializeField] private PhysicalItem item;
        [SerializeField] private PhysicalItem stockPrefab;
        [SerializeField] private Transform displayPoint;
        [SerializeField, Min(0)] private int coinCost;
        [SerializeField, Min(0), FormerlySerializedAs("boneCost")]
        [FormerlySerializedAs("partCost")] private int bodyPartCost;
        [SerializeField] private SyncVar<NetworkIdentity> currentItem = new(null);
        [SerializeField] private SyncVar<bool> initialized = new(false);
        private Vector3 displayPosition;
        private Quaternion displayRotation;

        /// <summary>
        /// Before the first restock the serialized item is used; afterwards only the synced one,
        /// which may be null once forgotten.
        /// </summary>
        public PhysicalItem Item => initialized.value ? currentItem.value ? currentItem.value.GetComponent<PhysicalItem>() : null : item;
        public int CoinCost => Mathf.Max(0, coinCost);
        public int BodyPartCost => Mathf.Max(0, bodyPartCost);
        public bool Purchased => Item && Item.IsShopPurchased;

        private void Awake()
        {
            // Display pose is captured once in Awake, so moving the point at runtime does not
            // change where stock returns.
            Transform display = displayPoint ? displayPoint : transform;
            displayPosition = display.position;
            displayRotation = display.rotation;
        }

        public void ServerRestock()
        {
            if (!isServer)
                return;

            PhysicalItem current = Item;
            // A sold or missing item is replaced by a new spawn; an unsold one is reused and put
            // back on display.
            if (!current || current.IsShopPurchased)
            {
                if (!stockPrefab || !NetworkManager.main)
                    return;
                current = Instantiate(stockPrefab, displayPosition, displayRotation);
                NetworkManager.main.Spawn(current.gameObject);
            }

            currentItem.value = current;
            initialized.value = true;
            current.ServerReturnToShopDisplay(displayPosition, displayRotation);
        }

        public void ServerOpen()
        {
            if (!isServer || !Item || Purchased)
                return;
            Item.ServerSetShopLocked(false);
        }

        public void ServerClose()
        {
            if (!isServer || !Item || Purchased)
                return;
            // Puts the unsold item back on its display spot.
            Item.ServerReturnToShopDisplay(displayPosition, displayRotation);
        }

        public void ServerForget(PhysicalItem removed)
        {
            if (!isServer || Item != removed)
                return;
            currentItem.value = null;
            item = null;
            // Kept true so Item reads the now-empty synced value instead of the cleared serialized
            // field.
            initialized.value = true;
        }

        public void ServerPurchase()
        {
            if (isServer && Item && !Purchased)
                Item.ServerMarkShopPurchased();
        }
    }

    // Global answers the item itself cannot give, because the trip is not on
    // anything the item can see. One place to read it from, rather than every
    // interaction looking up its own ShopTrip on every check.
    public static class ShopPolicy
    {
        /// <summary>
        /// Cached after the first lookup; a destroyed trip is found again via Unity's null check.
        /// </summary>
        private static ShopTrip trip;

        // With domain reload disabled, statics survive between play sessions
        // and would keep a destroyed reference, hence the clear.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() => trip = null;

        public static bool InventoryLocked
        {
            get
            {
                if (!trip)
                    trip = Object.FindFirstObjectByType<ShopTrip>();
                RotatingShopWall wall = trip ? trip.Wall : null;
                // While at the shop or while the wall is turning, the
                // inventory is locked.
                return trip && (trip.IsAtShop || wall && wall.IsMoving);
            }
        }
    }
}
