using System;
using PurrNet;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// The guest's standing request and its patience clock: the room offer while haggling, then the
    /// key hand-over and payment waits. The server runs it; the state, price and the start and
    /// deadline ticks are replicated, so every peer measures the same patience against its own
    /// synced tick.
    /// </summary>
    public sealed class GuestOffer : NetworkBehaviour
    {
        [SerializeField] SyncVar<byte> state = new((byte)OfferState.Idle);
        [SerializeField] SyncVar<int> price = new(0);
        [SerializeField] SyncVar<int> offersMade = new(0);
        [SerializeField] SyncVar<int> queueNumber = new(0);
        /// <summary>True while the wait is for the room key, false for a price offer or a payment.</summary>
        [SerializeField] SyncVar<bool> keyHandover = new(false);
        [SerializeField] SyncVar<uint> startTick = new(0u);
        [SerializeField] SyncVar<uint> deadlineTick = new(0u);

        /// <summary>Raised on the server when a wait runs out before it was answered.</summary>
        public event Action Expired;

        public OfferState State => (OfferState)state.value;
        public bool IsWaiting => State == OfferState.Waiting;
        public int Price => price.value;

        /// <summary>Every price offer this guest has opened, the first one included.</summary>
        public int OffersMade => offersMade.value;

        /// <summary>Share of the patience spent, 0 at the start of a wait and 1 once it ran out.</summary>
        public float Progress => State switch
        {
            OfferState.Waiting => ElapsedFraction(startTick.value, deadlineTick.value, PreciseTick),
            OfferState.Expired => 1f,
            _ => 0f
        };

        /// <summary>Seconds left on the running wait; zero when nothing waits.</summary>
        public float SecondsRemaining
        {
            get
            {
                var ticks = networkManager ? networkManager.tickModule : null;
                if (!IsWaiting || ticks == null) return 0f;
                return Mathf.Max(0f, (float)((deadlineTick.value - ticks.syncedPreciseTick) * ticks.tickDeltaDouble));
            }
        }

        double PreciseTick => networkManager && networkManager.tickModule != null ? networkManager.tickModule.syncedPreciseTick : 0d;

        /// <summary>
        /// How far a tick window has run at a precise tick, 0..1. A window that ends at or before its
        /// start has run out.
        /// </summary>
        public static float ElapsedFraction(uint startTick, uint endTick, double nowTick)
        {
            if (endTick <= startTick) return 1f;
            return Mathf.Clamp01((float)((nowTick - startTick) / (endTick - startTick)));
        }

        /// <summary>Server: ask this price, and wait this long for an answer. Every call counts as one more offer.</summary>
        public void ServerOpen(int askedPrice, float seconds)
        {
            if (!isServer) return;
            price.value = Mathf.Max(0, askedPrice);
            offersMade.value++;
            keyHandover.value = false;
            ServerStartClock(seconds);
        }

        /// <summary>Server: wait for the room key or for the payment, keeping the agreed price.</summary>
        public void ServerBeginWait(float seconds, bool forKey)
        {
            if (!isServer) return;
            keyHandover.value = forKey;
            ServerStartClock(seconds);
        }

        public void ServerAccept()
        {
            if (isServer && IsWaiting) ServerEnd(OfferState.Accepted);
        }

        public void ServerRefuse()
        {
            if (isServer && IsWaiting) ServerEnd(OfferState.Refused);
        }

        /// <summary>Server: withdraw whatever is showing, answered or not. Nothing expires afterwards.</summary>
        public void ServerClose()
        {
            if (isServer) ServerEnd(OfferState.Idle);
        }

        /// <summary>Server: change the price of the offer that is waiting, keeping its clock.</summary>
        public void ServerSetWaitingPrice(int value)
        {
            if (isServer && IsWaiting) price.value = Mathf.Max(0, value);
        }

        /// <summary>
        /// Server: give back half of the full wait on a key hand-over, never more than has been spent,
        /// so the patience ring fills up again by at most a half.
        /// </summary>
        public void ServerRewindHalf()
        {
            if (!isServer || !IsWaiting || !keyHandover.value || !networkManager) return;
            uint now = networkManager.tickModule.localTick;
            uint elapsed = now > startTick.value ? now - startTick.value : 0u;
            uint half = (deadlineTick.value - startTick.value) / 2u;
            uint shift = Math.Min(elapsed, half);
            startTick.value += shift;
            deadlineTick.value += shift;
        }

        /// <summary>Server: the guest's place in the day's arrivals, from 1.</summary>
        public void ServerSetQueueNumber(int value)
        {
            if (isServer) queueNumber.value = value;
        }

        void ServerStartClock(float seconds)
        {
            var ticks = networkManager.tickModule;
            // At least one tick, so a wait always has a window; 2 s at a 0.05 s tick gives 40.
            uint length = (uint)Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(0f, seconds) / ticks.tickDelta));
            startTick.value = ticks.localTick;
            deadlineTick.value = ticks.localTick + length;
            state.value = (byte)OfferState.Waiting;
        }

        void ServerEnd(OfferState result)
        {
            state.value = (byte)result;
            startTick.value = deadlineTick.value = 0u;
            keyHandover.value = false;
        }

        void Update()
        {
            // The deadline is a network tick, so the wait runs out on the tick it was set to,
            // whatever the frame rate.
            if (!isServer || !IsWaiting || networkManager.tickModule.localTick < deadlineTick.value) return;
            state.value = (byte)OfferState.Expired;
            // The state is set first: a handler may open a raised offer at once.
            Expired?.Invoke();
        }
    }
}
