/*
 * Runs the base interaction for an item a player is holding. It allows use only for the current
 * holder with enough free hands, and only once the item is paid for. Subclasses get server-side
 * helpers for wear, repair and noise. Awake caches the sibling components. The condition and noise
 * components are optional, and each helper does nothing when its component is absent. By default,
 * focus-target members need no target and accept any.
 */
using PurrNet;
using Physical;
using Perception;
using UnityEngine;
using UnityEngine.Scripting;

namespace Interaction
{
    [RequireComponent(typeof(PhysicalItem))]
    [Preserve]
    public class HeldItemInteraction : NetworkInteraction
    {
        protected PhysicalItem item;
        ActionStimulusEmitter noise;
        ItemCondition condition;

        protected virtual void Awake()
        {
            item = GetComponent<PhysicalItem>();
            noise = GetComponent<ActionStimulusEmitter>();
            condition = GetComponent<ItemCondition>();
        }

        /// <summary>
        /// With no condition component the item works at full effectiveness, 1.
        /// </summary>
        protected float ConditionEffectiveness => condition ? condition.CurrentEffectiveness : 1f;

        /// <summary>
        /// On success reason is empty; otherwise it carries the condition's broken text for the
        /// player.
        /// </summary>
        protected bool ConditionAllowsUse(out string reason)
        {
            if (!condition || condition.IsUsable)
            {
                reason = string.Empty;
                return true;
            }

            reason = condition.BrokenReason;
            return false;
        }

        protected void RestoreConditionOnReload(float amount)
        {
            // Only the server repairs, and zero or negative amounts are ignored.
            if (isServer && condition && amount > 0f)
                condition.ServerRepair(amount);
        }

        protected void ConsumeCondition(
            InteractionController holder,
            float uses = 1f)
        {
            // Clients and items without a condition skip wear; a false result from ServerConsume
            // ends here with no despawn.
            if (!isServer || !condition) return;
            if (!condition.ServerConsume(uses)) return;
            // Only a Break failure removes the item; any other result leaves it in the
            // world after the condition reaches zero.
            if (condition.AtZero != ConditionFailure.Break) return;
            if (!item || !item.isSpawned) return;
            if (item)
            {
                // Despawn runs only if the item is still spawned after preparation.
                item.ServerPrepareForDespawn();
                if (item.isSpawned) item.Despawn();
            }
        }

        public virtual bool RequiresFocusedTarget => false;

        public virtual bool IsValidFocusedTarget(
            InteractionController player,
            InteractionOption option)
        {
            return true;
        }

        public virtual bool TryGetAimBody(
            InteractionController player,
            out Rigidbody body)
        {
            body = null;
            return false;
        }

        internal virtual bool ServerCaptureFocusedTarget(
            InteractionController player,
            NetworkInteraction focused,
            ushort subTargetId,
            Vector3 worldPoint,
            Rigidbody hitBody)
        {
            return true;
        }

        internal virtual void ServerReleaseFocusedTarget()
        {
        }

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            // Checks run in order: the holder may start, free hands cover RequiredHands, and this
            // exact item is held; every failure here reports the same not-held reason.
            if (player != null &&
                player.CanStartInteraction && player.AvailableHands >= RequiredHands && item != null &&
                item.IsHeldBy(player))
            {
                // Even the holder is refused while the item is unpaid stock or the shop locks
                // inventory.
                if (item.IsUnpaidShopStock ||
                    DwarfInn.ShopPolicy.InventoryLocked)
                {
                    reason = "Buy it first.";
                    return false;
                }

                reason = string.Empty;
                return true;
            }

            reason = "Item is not held by this player.";
            return false;
        }

        public override bool CanContinueInteraction(InteractionController player, out string reason)
        {
            return CanInteract(player, out reason);
        }

        protected override void OnInteractionStarted(InteractionController player)
        {
            if (item)
                item.ServerPlaySwing();
        }

        protected void EmitActionNoise(float scale = 1f)
        {
            // Noise comes only from the server, and only when an emitter is present.
            if (isServer && noise)
                noise.Emit(scale);
        }
    }
}
