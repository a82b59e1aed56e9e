/*
 * Describes one kind of guest as a project asset: the prefab to spawn, the room type it wants, its
 * clothing colour, its pricing and negotiation rules, the purse it drops on death and its sleep
 * window. Properties clamp the serialized values when read, so inspector mistakes such as a zero
 * price or a maximum below a minimum are corrected at the point of use. The pricing rules live in
 * static methods that take every input as an argument, and the instance members OpeningPrice and
 * TryRaisedOffer feed them this asset's own settings. TryRaisedOffer is given the current price,
 * the count of offers made so far including the first, whether the last offer timed out and a
 * random roll, and reports whether one more, higher offer follows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace DwarfInn
{
    [CreateAssetMenu(menuName = "Project S/Dwarf Inn/Guest")]
    public sealed class GuestDefinition : ScriptableObject
    {
        [SerializeField]
        private GameObject actorPrefab;

        [SerializeField]
        private string displayName = "Guest";

        [SerializeField]
        private RoomType wantedRoom;

        [Tooltip("Colour applied only to this guest's clothing, including clothing on severed parts.")]
        [SerializeField]
        private Color clothingColor = new Color32(122, 70, 43, 255);

        [Tooltip("Beds requested from any compatible available room. All current guests request one.")]
        [SerializeField]
        [Min(1)]
        private int requestedBeds = 1;

        /// <summary>
        /// Assets serialized with a field named price load into fallbackPrice through
        /// FormerlySerializedAs; FullPrice reads it with a floor of 1.
        /// </summary>
        [Header("Money")]
        [Tooltip("Nightly payout authored for this guest type, before its offer/payment modifiers.")]
        [FormerlySerializedAs("price")]
        [SerializeField]
        [Min(1)]
        private int fallbackPrice = 100;

        [SerializeField]
        private PaymentMode payment = PaymentMode.PayOnExit;

        [Tooltip("Pictogram shown when this guest pays. A coin, purse or another currency icon may be used.")]
        [SerializeField]
        private Sprite paymentIcon;

        [Tooltip("Multiplier applied to this guest's first room offer. Keep at 1 for the standard room rate; values above 1 make premium guests offer more immediately without requiring negotiation.")]
        [SerializeField]
        [Min(0.1f)]
        private float openingPriceMultiplier = 1f;

        [Tooltip("What a discount guest offers, as a fraction of the full price. They pay it as soon as they are handed the key.")]
        [SerializeField]
        [Range(0.1f, 1f)]
        private float payNowMultiplier = 0.75f;

        [Tooltip("Inclusive minimum coins dropped in a purse when this guest is killed.")]
        [SerializeField]
        [Min(0)]
        private int deathCoinsMin = 10;

        [Tooltip("Inclusive maximum coins dropped in a purse when this guest is killed.")]
        [SerializeField]
        [Min(0)]
        private int deathCoinsMax = 20;

        [Header("Negotiating")]
        [Tooltip("Whether a refused offer may be raised rather than simply walking out.")]
        [SerializeField]
        private bool canRaiseOffer;

        [SerializeField]
        [Range(0f, 1f)]
        private float raiseChance = 0.75f;

        [SerializeField]
        [Range(1f, 3f)]
        private float raiseMultiplier = 1.25f;

        [Tooltip("Total offers including the first, so 2 means one raise.")]
        [SerializeField]
        [Min(1)]
        private int maximumOffers = 2;

        [SerializeField]
        private bool raiseOnOfferTimeout;

        [Header("Patience")]
        [SerializeField]
        [Min(1f)]
        private float offerSeconds = 20f;

        [Tooltip("How long a refused guest hangs about before leaving.")]
        [SerializeField]
        [Min(0f)]
        private float lingerSeconds = 2f;

        [Tooltip("Shared server cooldown between refusals of this guest, regardless of who refuses.")]
        [SerializeField]
        [Min(0f)]
        private float declineCooldownSeconds;

        [Header("Sleep")]
        [Tooltip("Earliest clock time at which this guest may fall asleep after reaching their bed.")]
        [SerializeField]
        private GameClockTime earliestSleepTime = new GameClockTime(22, 0);

        [Tooltip("Latest clock time at which this guest may fall asleep. A separate random time in this window is chosen for every accepted guest.")]
        [SerializeField]
        private GameClockTime latestSleepTime = new GameClockTime(23, 0);

        /// <summary>
        /// A blank or whitespace-only display name falls back to the asset's own name.
        /// </summary>
        public string DisplayName =>
            string.IsNullOrWhiteSpace(displayName) ? name : displayName;

        public GameObject ActorPrefab => actorPrefab;

        /// <summary>
        /// May be unassigned; AcceptableRooms then returns an empty list rather than a list holding
        /// null.
        /// </summary>
        public RoomType WantedRoom => wantedRoom;

        public int RequestedBeds => Mathf.Max(1, requestedBeds);

        public Color ClothingColor => clothingColor;

        public PaymentMode Payment => payment;

        public Sprite PaymentIcon => paymentIcon;

        public bool CanRaiseOffer => canRaiseOffer;

        public bool RaiseOnOfferTimeout => raiseOnOfferTimeout;

        public float DeclineCooldownSeconds => Mathf.Max(0f, declineCooldownSeconds);

        // Pure, not a coroutine or a component, so the rule is checkable on its
        // own: it is the seam Play's negotiation cannot easily be driven through.
        public bool TryRaisedOffer(int currentPrice, int offersMade, bool timedOut, float roll, out int nextPrice)
        {
            // Set before any check so that a false result still leaves the unchanged price in the
            // out value.
            nextPrice = currentPrice;
            // Any one of three conditions refuses a raise: raising is off or the offer count is
            // used up, the offer timed out while raiseOnOfferTimeout is off, or the roll misses. A
            // raiseChance of 1 skips the roll entirely; otherwise, with raiseChance 0.75, a roll
            // of 0.5 raises and 0.8 does not.
            if (!CanOfferAgain(canRaiseOffer, offersMade, MaximumOffers)
                || (timedOut && !raiseOnOfferTimeout)
                || (raiseChance < 1f && roll >= raiseChance))
            {
                return false;
            }

            nextPrice = RaisedPrice(currentPrice, RaiseMultiplier);
            return true;
        }

        public float RaiseChance => raiseChance;

        public float RaiseMultiplier => Mathf.Max(1f, raiseMultiplier);

        public int MaximumOffers => Mathf.Max(1, maximumOffers);

        public float OfferSeconds => Mathf.Max(1f, offerSeconds);

        public float LingerSeconds => Mathf.Max(0f, lingerSeconds);

        public GameClockTime EarliestSleepTime => earliestSleepTime;

        public GameClockTime LatestSleepTime => latestSleepTime;

        /// <summary>
        /// Zero or negative multipliers read as 1, matching the same fallback inside
        /// OpeningPriceOf.
        /// </summary>
        public float OpeningPriceMultiplier =>
            openingPriceMultiplier > 0f ? openingPriceMultiplier : 1f;

        public int OpeningPrice =>
            OpeningPriceOf(FullPrice, payment, payNowMultiplier, OpeningPriceMultiplier);

        public int DeathCoinsMin => Mathf.Max(0, deathCoinsMin);

        /// <summary>
        /// Raised to the minimum if authored lower, so a minimum of 20 with a maximum of 10 reads
        /// as 20 and 20.
        /// </summary>
        public int DeathCoinsMax => Mathf.Max(DeathCoinsMin, deathCoinsMax);

        public int RollDeathCoins()
        {
            // The integer overload of Random.Range excludes its upper bound, hence the + 1; with
            // 10 and 20 the result is 10 to 20 inclusive.
            return UnityEngine.Random.Range(DeathCoinsMin, DeathCoinsMax + 1);
        }

        public int FullPrice =>
            Mathf.Max(1, fallbackPrice);

        // Pure and static: the offer rule checkable without a guest instance.
        public static int OpeningPriceOf(int fullPrice, PaymentMode payment, float payNowMultiplier, float openingPriceMultiplier = 1f)
        {
            // Worked case: full price 100 with multiplier 1.2 opens at 120; under PayNow with 0.75
            // that becomes RoundToInt(90) = 90, while any other payment mode keeps 120. Each step
            // is floored at 1.
            int authored = Mathf.Max(1, fullPrice);
            float openingMultiplier = openingPriceMultiplier > 0f ? openingPriceMultiplier : 1f;
            int opening = Mathf.Max(1, Mathf.RoundToInt(authored * openingMultiplier));
            if (payment != PaymentMode.PayNow)
            {
                return opening;
            }

            return Mathf.Max(
                1,
                Mathf.RoundToInt(opening * Mathf.Clamp(payNowMultiplier, 0.1f, 1f)));
        }

        // A raise always closes the negotiation on a strictly higher number,
        // however small the chance is to fire.
        public static int RaisedPrice(int currentPrice, float multiplier)
        {
            // The + 1 floor covers raises that rounding would swallow: 3 with multiplier 1.1 gives
            // 3.3, which rounds back to 3, so 4 is returned instead; 100 with 1.25 gives 125,
            // which already exceeds 101.
            return Mathf.Max(
                Mathf.Max(1, currentPrice) + 1,
                Mathf.RoundToInt(Mathf.Max(1, currentPrice) * Mathf.Max(1f, multiplier)));
        }

        public static bool CanOfferAgain(bool canRaise, int offersMade, int maximumOffers)
        {
            // offersMade counts the opening offer, so with a maximum of 2 one made offer allows
            // another and two made offers allow none.
            return canRaise && offersMade < Mathf.Max(1, maximumOffers);
        }

        /// <summary>
        /// Uses the Unity object truth test, so it is false while no prefab is assigned.
        /// </summary>
        public bool IsSpawnable => actorPrefab;

        // Deliberately one-to-one today, but expressed as a collection so the
        // guest/room boundary does not need to be redesigned for fallbacks.
        public IReadOnlyList<RoomType> AcceptableRooms =>
            wantedRoom ? new[] { wantedRoom } : Array.Empty<RoomType>();
    }
}
