/*
 * While the party is at the shop, a player buys a fixed product with shop coins and bones held by
 * the ledger. The client-side check tests affordability; on completion the server spends coins,
 * then bones, and spawns a copy of the product at the delivery spot.
 */
using Interaction;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.Serialization;

namespace DwarfInn
{
    public sealed class ShopPurchaseInteraction : NetworkInteraction
    {
        [SerializeField] private InnLedger ledger;
        [SerializeField] private ShopTrip trip;
        [SerializeField] private PhysicalItem product;
        [SerializeField, Min(0)] private int coinCost;
        [SerializeField, Min(0), FormerlySerializedAs("boneCost")]
        [FormerlySerializedAs("partCost")] private int bodyPartCost;

        public override string Prompt => product ? $"Buy {product.name} ({coinCost}c, {bodyPartCost} bones)" : "Unavailable";
        public override bool IsActionable => trip && trip.IsAtShop && product;
        private void Awake()
        {
            if (!ledger)
                ledger = FindFirstObjectByType<InnLedger>();
            if (!trip)
                trip = FindFirstObjectByType<ShopTrip>();
        }

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            // Affordability is read from the coins delivered to the shop and the deposited bones,
            // not from today's income.
            if (trip && trip.IsAtShop && ledger && product && CanAfford(ledger.DeliveredShopCoins, ledger.DepositedBodyParts, coinCost, bodyPartCost))
            {
                reason = string.Empty;
                return true;
            }

            // Away from the shop the guest is told to hand in the rent first.
            reason = !trip || !trip.IsAtShop ? "Submit today's rent first." : "Cannot afford this.";
            return false;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            if (!isServer || !ledger || !product || !ledger.ServerSpendShopCoins(coinCost))
                return;
            // Coins were already spent at this point, so a failed bone spend puts the same coin
            // amount back before returning.
            if (!ledger.ServerSpendBodyParts(bodyPartCost))
            {
                ledger.ServerDepositShopCoins(coinCost);
                return;
            }

            // Each purchase spawns a fresh copy; the product field stays as the template.
            var bought = Instantiate(product, ShopDeliverySection.SelectedItemPosition, ShopDeliverySection.SelectedItemRotation);
            NetworkManager.main.Spawn(bought.gameObject);
        }

        /// <summary>
        /// Negative costs clamp to zero, so 5 coins and 0 bones afford costs of 5 and -2.
        /// </summary>
        public static bool CanAfford(int coins, int bodyParts, int coinCost, int bodyPartCost)
            => coins >= Mathf.Max(0, coinCost) && bodyParts >= Mathf.Max(0, bodyPartCost);
    }
}
