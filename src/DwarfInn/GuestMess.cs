/*
 * Makes a guest drop mess on the server while they are in a MessArea with a positive rate, the day
 * clock runs and they are not dead. Each frame it adds game minutes since the previous sample,
 * times the area's rate, to a running total. Once the total reaches the interval and the per-stay
 * limit is not reached, it removes one interval and tries dirt or light trash, alternating which
 * comes first. Leaving the area only drops the sample point, so time away is not counted but the
 * partial total carries over.
 */
using PurrNet;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// Makes a guest leave dirt and light trash behind over time while they are
    /// somewhere mess builds up, up to a limit per stay.
    /// </summary>
    public sealed class GuestMess : NetworkBehaviour
    {
        [SerializeField] private GuestActor guest;
        [SerializeField] private Cleanable floorDirtPrefab;
        [SerializeField] private Cleanable wallDirtPrefab;
        [SerializeField] private DisposalItem lightTrashPrefab;
        [Tooltip("Other looks for the same light trash; each piece picks one of these or the prefab above at random.")]
        [SerializeField] private DisposalItem[] lightTrashVariants = Array.Empty<DisposalItem>();
        [Tooltip("Game minutes of full-rate presence per piece of mess.")]
        [SerializeField, HideInInspector, Min(1)] private int intervalMinutes = 120;
        [SerializeField, HideInInspector, Min(0)] private int maximumPerStay = 5;

        private InnDayCycle cycle;
        private Physical.NetworkHealth health;
        /// <summary>
        /// -1 means no previous sample, so the first frame in an area adds nothing.
        /// </summary>
        private float lastMinute = -1f;
        /// <summary>
        /// Rate-weighted minutes not yet spent on a piece.
        /// </summary>
        private float accumulated;
        /// <summary>
        /// Counts only successful drops and is not reset in this component.
        /// </summary>
        private int spawned;

        public Cleanable FloorDirtPrefab => floorDirtPrefab;
        public Cleanable WallDirtPrefab => wallDirtPrefab;
        public DisposalItem LightTrashPrefab => lightTrashPrefab;
        public IReadOnlyList<DisposalItem> LightTrashVariants => lightTrashVariants;
        public int IntervalMinutes =>
            guest && guest.BehaviorConfig ? guest.BehaviorConfig.MessIntervalMinutes : intervalMinutes;
        public int MaximumPerStay =>
            guest && guest.BehaviorConfig ? guest.BehaviorConfig.MaximumMessPerStay : maximumPerStay;

        private void Awake()
        {
            if (!guest) guest = GetComponent<GuestActor>();
            health = GetComponent<Physical.NetworkHealth>();
        }

        private void Update()
        {
            if (!isServer || !guest) return;

            if (!cycle) cycle = FindFirstObjectByType<InnDayCycle>();

            MessArea area = cycle && cycle.HasClock && (!health || !health.IsDead)
                ? MessArea.Find(guest)
                : null;

            if (!area || area.Rate <= 0f)
            {
                // The next entry starts a fresh sample, so minutes spent outside are not counted.
                lastMinute = -1f;
                return;
            }

            float minute = cycle.MinutesFromDayStart;
            if (lastMinute >= 0f)
                accumulated += MinutesBetween(lastMinute, minute) * area.Rate;
            lastMinute = minute;

            int interval = IntervalMinutes;
            if (!PieceDue(accumulated, interval, spawned, MaximumPerStay)) return;

            // The remainder carries over. The interval is spent even if neither kind manages to
            // spawn.
            accumulated -= interval;

            // Alternates which kind is attempted first, so both kinds turn up.
            bool trash = spawned % 2 == 1;
            // At most one piece per frame.
            if (ServerDrop(area, trash) || ServerDrop(area, !trash)) spawned++;
        }

        private bool ServerDrop(MessArea area, bool trash)
        {
            if (!trash)
                return area.ServerTrySpawnDirt(floorDirtPrefab, wallDirtPrefab, guest);

            return area.ServerTrySpawnTrash(
                PickLightTrash(lightTrashPrefab, lightTrashVariants, UnityEngine.Random.value), guest);
        }

        /// <summary>Which look a new piece of light trash takes: the asset above or one of its variants, chosen by roll in [0, 1].</summary>
        public static DisposalItem PickLightTrash(DisposalItem main, DisposalItem[] variants, float roll)
        {
            int options = 1 + (variants != null ? variants.Length : 0);
            // Example: two variants give 3 options. A roll of 0.5 picks index 1, variants[0]; a
            // roll of 1 floors to 3 and clamps to 2, variants[1].
            int pick = Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(roll) * options), 0, options - 1);
            DisposalItem chosen = pick == 0 ? main : variants[pick - 1];
            // A null variant falls back to the main prefab; null variants count as none.
            return chosen ? chosen : main;
        }

        public static bool PieceDue(float accumulatedMinutes, float intervalMinutes, int spawned, int maximum)
        {
            return spawned < maximum && accumulatedMinutes >= Mathf.Max(1f, intervalMinutes);
        }

        public static float MinutesBetween(float from, float to)
        {
            float delta = to - from;
            // Wraps across the day boundary. With D minutes per day, going from D−10 to 5 gives
            // 15.
            return delta < 0f ? delta + DwarfInnDayPlan.MinutesPerDay : delta;
        }
    }
}
