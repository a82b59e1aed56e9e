using System;
using PurrNet;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;

namespace Physical
{
    /// <summary>
    ///     Durability and condition for a piece of equipment. The component holds a number, spends it on
    ///     use, and reports how well the item still works. Repair and degradation can be applied from
    ///     outside.
    /// </summary>
    [Preserve]
    public sealed class ItemCondition : NetworkBehaviour
    {
        [SerializeField, Min(1)] private float maximumDurability = 100f;

        [Tooltip("Durability spent per use. One swing, one shot, one cut.")]
        [SerializeField, Min(0)] private float lossPerUse = 5f;

        [SerializeField] private ConditionFailure atZero = ConditionFailure.Useless;

        [Tooltip("How well a Degrade item works once worn out, as a fraction of its full effect. Ignored by the other two failure modes.")]
        [SerializeField, Range(0f, 1f)] private float degradedEffectiveness = 0.35f;

        [SerializeField] private string brokenReason = "Worn out.";
        [SerializeField] private bool showDurability = true;

        // Starts below zero so that it reads as "never set" until the server initialises it.
        [SerializeField] private SyncVar<float> durability = new(-1f);

        /// <summary>
        ///     Raised on every durability change, on the server and on every client that sees it.
        /// </summary>
        public event Action Changed;

        // Raised on the server when a spend wears the item out.
        public event Action Broke;

        /// <summary>
        /// A negative value is the never-set marker and reads as full.
        /// </summary>
        public float Durability => durability.value < 0 ? MaximumDurability : durability.value;
        public float MaximumDurability => Mathf.Max(1f, maximumDurability);
        public float Fraction => Mathf.Clamp01(Durability / MaximumDurability);

        /// <summary>
        ///     How many spends fit into full durability, computed rather than stored. A zero cost never
        ///     depletes the item, so it reports zero rather than a count.
        /// </summary>
        public int MaximumUses => UsesLeft(MaximumDurability, lossPerUse);

        public int RemainingUses => Mathf.Min(MaximumUses, UsesLeft(Durability, lossPerUse));

        public static int UsesLeft(float amount, float cost)
        {
            // The negated comparison also sends a NaN cost to zero.
            if (!(cost > 0f))
            {
                return 0;
            }
            // The division rounds up, so a partial remainder still allows one more use. Example:
            // 12 durability at a cost of 5 gives 3 uses.
            return Mathf.CeilToInt(Mathf.Max(0f, amount) / cost);
        }

        public ConditionFailure AtZero => atZero;
        public bool IsWornOut => Durability <= 0f;
        /// <summary>Why a worn-out item cannot be used.</summary>
        public string BrokenReason => brokenReason;
        public bool IsUsable => !IsWornOut || atZero == ConditionFailure.Degrade;
        public bool ShowsDurability => showDurability;

        /// <summary>How well the wielder should do the thing the equipment exists for, in 0 .. 1.</summary>
        public float CurrentEffectiveness => Effectiveness(Fraction, atZero, degradedEffectiveness);

        /// <summary>
        ///     Effectiveness as a pure function, because the failure modes are the part of this component
        ///     that is easy to get subtly wrong and hard to see from inside play: a Useless item that
        ///     still works at zero, or a Degrade item that does not.
        /// </summary>
        public static float Effectiveness(float fraction, ConditionFailure atZero, float degraded)
        {
            // Any positive fraction gives full effect. Condition only changes effectiveness at
            // zero, not gradually.
            if (!(Mathf.Clamp01(fraction) <= 0f))
            {
                return 1f;
            }

            return atZero == ConditionFailure.Degrade ? Mathf.Clamp01(degraded) : 0f;
        }

        /// <summary>Where durability lands after <paramref name="uses" /> spends, never below nothing.</summary>
        public static float AfterUse(float durability, float lossPerUse, float uses) => Mathf.Max(0f, durability - Mathf.Max(0f, lossPerUse) * Mathf.Max(0f, uses));

        protected override void OnSpawned()
        {
            // The handler is subscribed on every machine, so Changed fires on clients too.
            durability.onChanged += OnDurabilityChanged;

            if (isServer && durability.value < 0f)
            {
                durability.value = MaximumDurability;
            }
        }

        protected override void OnDespawned() => durability.onChanged -= OnDurabilityChanged;
        private void OnDurabilityChanged(float _) => Changed?.Invoke();

        /// <summary>Spends durability on use. Returns true when this spend wore the item out.</summary>
        public bool ServerConsume(float uses = 1f)
        {
            if (!isServer || lossPerUse <= 0f)
            {
                return false;
            }

            float current = Durability;
            // An item already at zero raises no second Broke.
            if (current <= 0f)
            {
                return false;
            }

            // Example: 7 durability, cost 5, two uses gives max(0, 7 - 10) = 0, which wears the
            // item out.
            durability.value = AfterUse(current, lossPerUse, uses);
            if (durability.value > 0f)
            {
                return false;
            }

            Broke?.Invoke();
            // In the scene named "DwarfInn", a worn-out item is despawned. The presentation RPC
            // and preparation run before Despawn, while the object still exists on the network.
            if (SceneManager.GetActiveScene().name == "DwarfInn" && TryGetComponent(out PhysicalItem item) && item.isSpawned)
            {
                item.HandlingObserversRpc((byte)DwarfInn.ItemHandling.BreakDrop);
                item.ServerPrepareForDespawn();
                item.Despawn();
            }
            return true;
        }

        /// <summary>Repairs by adding to the durability, never past its maximum.</summary>
        public void ServerRepair(float amount)
        {
            if (!isServer)
            {
                return;
            }
            // A negative amount is treated as zero, so a repair cannot lower durability.
            durability.value = Mathf.Clamp(Durability + Mathf.Max(0f, amount), 0f, MaximumDurability);
        }

        /// <summary>Brings a worn-out item back to full.</summary>
        public void ServerRestore() => ServerRepair(MaximumDurability);
    }
}
