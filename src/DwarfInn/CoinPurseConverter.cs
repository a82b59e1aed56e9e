/*
 * A secondary-channel hold that turns 100 of the inn ledger's coins into a spawned purse item. It
 * is offered only when a ledger and a purse prefab exist and the ledger holds at least 100 coins.
 * On completion the server tries to spend the coins first. Only if the spend succeeds does it
 * spawn the purse at the output transform, or at this object when no output is set.
 */
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;
using static Interaction.InteractionChannel;
using static Interaction.InteractionMode;

namespace DwarfInn
{
    /// <summary>
    /// Packs the inn's coins into a portable 100-coin purse.
    /// Hold secondary beside it because the operation spends real inn money.
    /// </summary>
    [Preserve]
    public sealed class CoinPurseConverter : Interaction.NetworkInteraction
    {
        public const int CoinsPerPurse = 100;

        [SerializeField] private InnLedger ledger;
        [SerializeField] private Physical.PhysicalItem pursePrefab;
        [SerializeField] private Transform output;

        public override string Prompt => $"Pack {CoinsPerPurse} coins into a purse";
        public override Interaction.InteractionChannel Channel => Secondary;
        public override Interaction.InteractionMode Mode => Hold;

        private void Awake()
        {
            // Falls back to the first InnLedger in the scene when none is assigned.
            if (!ledger) ledger = FindFirstObjectByType<InnLedger>();
        }

        protected override bool CanInteractWith(Interaction.InteractionController player,
            out string reason)
        {
            if (ledger && pursePrefab && ledger.TotalCoins >= CoinsPerPurse)
            {
                reason = string.Empty;
                return true;
            }
            reason = $"Need {CoinsPerPurse} coins.";
            return false;
        }

        protected override void OnInteractionCompleted(Interaction.InteractionController player)
        {
            // The coin check is repeated through ServerSpend, and its false result stops the
            // spawn, so no purse appears without payment.
            if (!isServer || !ledger || !pursePrefab || !ledger.ServerSpend(CoinsPerPurse)) return;
            Transform place = output ? output : transform;
            var purse = UnityProxy.Instantiate(pursePrefab, place.position, place.rotation);
            // Instantiate only creates a local object. Spawn registers it with the network so that
            // other players receive it.
            NetworkManager.main.Spawn(purse.gameObject);
        }
    }
}
