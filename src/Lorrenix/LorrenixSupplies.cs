/*
 * Finds and uses up crew supplies carried by a player, and lets a held supply be used through a
 * timed hold. Find checks the held item first and then inventory slots in index order, returning
 * the first paid, uninstalled item of the requested kind that has units left. Consume and the hold
 * interaction each remove one unit and destroy the item when its units reach zero.
 */
using System.Linq;
using UnityEngine;
namespace Lorrenix
{
    public static class LorrenixSupplies
    {
        /// <summary>
        /// Returns null for a missing player or when nothing carried qualifies.
        /// </summary>
        public static LorrenixItem Find(Interaction.InteractionController player, LorrenixItemKind kind)
        {
            if (!player) return null;
            foreach (var candidate in new[] { player.HeldItem ? player.HeldItem.GetComponent<LorrenixItem>() : null }.Concat(Enumerable.Range(0, player.SlotCount).Select(i => player.SlotItem(i) ? player.SlotItem(i).GetComponent<LorrenixItem>() : null)))
                if (Valid(candidate, kind)) return candidate;
            return null;
        }
        /// <summary>
        /// Unpaid shop stock and installed items never count as supplies, nor do empty ones.
        /// </summary>
        public static bool Valid(LorrenixItem item, LorrenixItemKind kind) => item && item.definition && item.definition.kind == kind && !item.Unpaid && !item.installed.value && item.units.value > 0;
        public static bool Consume(Interaction.InteractionController player, LorrenixItemKind kind)
        {
            var item = Find(player, kind); if (!item || !item.Consume(1)) return false;
            // Destroys the emptied item so it is not found again with zero units.
            if (item.units.value == 0) item.DestroyItem(); return true;
        }
    }
    [UnityEngine.Scripting.Preserve]
    public sealed class LorrenixSupplyUse : Interaction.HeldItemInteraction
    {
        private LorrenixItem supply;
        /// <summary>
        /// Caches the item this interaction uses; Prompt and the checks below read it.
        /// </summary>
        protected override void Awake() { base.Awake(); supply = GetComponent<LorrenixItem>(); }
        public override Interaction.InteractionMode Mode => Interaction.InteractionMode.Hold;
        public override float Duration => .8f;
        /// <summary>
        /// Rope supplies add rope; every other kind gets the rum prompt and heals 25.
        /// </summary>
        public override string Prompt => supply && supply.definition && supply.definition.kind == LorrenixItemKind.Rope ? "Add rope to crew supplies" : "Drink rum · heal 25";
        protected override bool CanInteractWith(Interaction.InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            // Unpaid stock and emptied items cannot be used.
            if (!supply || supply.Unpaid || supply.units.value <= 0) { reason = "No supply remaining."; return false; }
            var state = LorrenixSessionState.Current; if (!state || state.IsTransitioning) { reason = "Travelling."; return false; } return true;
        }
        protected override void OnInteractionCompleted(Interaction.InteractionController player)
        {
            // The checks are repeated on the server before a unit is consumed, so stale client
            // conditions do nothing.
            if (!isServer || !CanInteractWith(player, out _) || !supply.Consume(1)) return;
            if (supply.definition.kind == LorrenixItemKind.Rope) LorrenixSessionState.Current.ropes.value++;
            else player.GetComponent<Physical.NetworkHealth>().ServerHeal(25f);
            // The last unit destroys the item.
            if (supply.units.value == 0) supply.DestroyItem();
        }
    }
}
