/*
 * Holds the inn's networked balances in SyncVars: total coins, today's income, deposited body
 * parts and delivered shop coins. Only the server changes them; on a client every Server method
 * does nothing or returns false. Changed fires when any of the four values changes, through
 * subscriptions made in OnSpawned and removed in OnDespawned. Earning, starting a day and a full
 * reset each copy today's income into the optional quota counter.
 */
using System;
using UnityEngine;
using PurrNet;
using UnityEngine.Serialization;

namespace DwarfInn
{
    public sealed class InnLedger : NetworkBehaviour
    {
        [SerializeField] private SyncVar<int> totalCoins = new();
        [SerializeField] private SyncVar<int> todayIncome = new();

        /// <summary>
        /// FormerlySerializedAs keeps values that were saved under the old field name.
        /// </summary>
        [FormerlySerializedAs("depositedBones")]
        [Tooltip("Detached bones deposited at the secret wall and not yet spent.")]
        [SerializeField] private SyncVar<int> depositedBodyParts = new();
        [SerializeField] private SyncVar<int> deliveredShopCoins = new();

        [Tooltip("Optional. Mirrors today's income so the existing quota requirement can read it without a second accounting path.")]
        [SerializeField] private Gameplay.ObjectiveCounter quotaCounter;

        public event Action Changed;

        public int TotalCoins => totalCoins.value;
        public int TodayIncome => todayIncome.value;
        public int DepositedBodyParts => depositedBodyParts.value;
        public int DeliveredShopCoins => deliveredShopCoins.value;

        protected override void OnSpawned()
        {
            totalCoins.onChanged += OnAnyChanged;
            todayIncome.onChanged += OnAnyChanged;
            depositedBodyParts.onChanged += OnAnyChanged;
            deliveredShopCoins.onChanged += OnAnyChanged;
        }

        protected override void OnDespawned()
        {
            totalCoins.onChanged -= OnAnyChanged;
            todayIncome.onChanged -= OnAnyChanged;
            depositedBodyParts.onChanged -= OnAnyChanged;
            deliveredShopCoins.onChanged -= OnAnyChanged;
        }

        private void OnAnyChanged(int _) => Changed?.Invoke();

        public void ServerEarn(int coins)
        {
            if (!isServer || coins <= 0) return;
            totalCoins.value += coins;
            todayIncome.value += coins;
            PushQuota();
        }

        public bool ServerSpend(int coins)
        {
            // All-or-nothing: a shortfall leaves the total untouched. Zero and negative amounts
            // are refused.
            if (!isServer || coins <= 0 || totalCoins.value < coins) return false;
            totalCoins.value -= coins;
            return true;
        }

        public void ServerDepositBodyParts(int count)
        {
            if (!isServer || count <= 0) return;
            depositedBodyParts.value += count;
        }

        public void ServerDepositShopCoins(int coins)
        {
            if (isServer && coins > 0) deliveredShopCoins.value += coins;
        }

        public bool ServerSpendShopCoins(int coins)
        {
            // Unlike the coin spend, zero passes here and returns true without any change.
            if (!isServer || coins < 0 || deliveredShopCoins.value < coins) return false;
            deliveredShopCoins.value -= coins;
            return true;
        }

        public bool ServerSpend(int coins, int bodyParts)
        {
            // Negative amounts count as zero. Both balances are checked before either is reduced,
            // so asking for 5 coins and 1 body part when no parts are deposited fails and changes
            // nothing.
            coins = Mathf.Max(0, coins); bodyParts = Mathf.Max(0, bodyParts);
            if (!isServer || totalCoins.value < coins || depositedBodyParts.value < bodyParts) return false;
            totalCoins.value -= coins; depositedBodyParts.value -= bodyParts; return true;
        }

        public bool ServerSpendBodyParts(int count)
        {
            if (!isServer || count < 0 || depositedBodyParts.value < count) return false;
            depositedBodyParts.value -= count; return true;
        }

        public void ServerBeginDay()
        {
            if (!isServer) return;
            // Only today's income restarts; total coins and deposits carry over.
            todayIncome.value = 0;
            PushQuota();
        }

        public void ServerResetAll()
        {
            if (!isServer) return;
            totalCoins.value = 0;
            todayIncome.value = 0;
            depositedBodyParts.value = 0;
            deliveredShopCoins.value = 0;
            PushQuota();
        }

        private void PushQuota()
        {
            if (quotaCounter) quotaCounter.ServerSet(todayIncome.value);
        }

        /// <summary>
        /// The quota is met at exactly the target, for example 100 income against a quota of 100.
        /// </summary>
        public static bool MeetsQuota(int incomeToday, int quota) => incomeToday >= quota;
    }
}
