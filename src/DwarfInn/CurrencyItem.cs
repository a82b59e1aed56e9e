/*
 * Gives an object a coin value: the serialized default, unless the server has synced a positive
 * override. The value is never below 1. TotalValue sums a list of items, skips destroyed entries,
 * and returns 0 for a null list.
 */
using System.Collections.Generic;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>
    /// A thing that is worth coins. Anything carrying this is money you carry with you.
    /// </summary>
    [Preserve]
    public sealed class CurrencyItem : NetworkBehaviour
    {
        [Tooltip("Coins added to the inn's takings when this is deposited, unless the server set a value.")]
        [SerializeField, Min(1)] private int value = 10;

        [SerializeField] private SyncVar<int> runtimeValue = new(0);

        /// <summary>
        /// runtimeValue starts at 0, meaning unset, so clients read the prefab value until the
        /// server calls ServerSetValue.
        /// </summary>
        public int Value => Mathf.Max(1, runtimeValue.value > 0 ? runtimeValue.value : value);

        public void ServerSetValue(int coins)
        {
            int s = Mathf.Max(1, coins);
            value = s;
            runtimeValue.value = s;
        }

        public static int TotalValue(IReadOnlyList<CurrencyItem> items)
        {
            if (items == null) return 0;
            int total = 0;
            for (int i = 0; i < items.Count; i++)
                if (items[i]) total += items[i].Value;
            return total;
        }
    }
}
