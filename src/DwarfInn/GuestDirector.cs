using System.Collections.Generic;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    // Night arrivals for the playable inn.
    //
    // The server owns the number of guests expected for the run, the request chosen
    // for each spawn, and the queue numbers used by the desk board. The guest actor
    // owns only its knowledge, offer, movement, body, and destruction state.
    [PreserveAttribute]
    public sealed class GuestDirector : NetworkBehaviour
    {
        [SerializeField] private Gameplay.RunController run;
        [SerializeField] private GuestScheduleDefinition schedule;
        [SerializeField] private Transform spawnPoint;

        private System.Random random;
        private readonly List<GuestActor> live = new();
        private float nextArrivalAt;
        private int spawnedToday;
        private int plannedToday;
        private int queueCounter;
        private int lastPlannedDay = -1;
        private bool windowsPlanned;
        private int nextPlanned;
        private InnDayCycle dayCycle;
        private float nextArrivalMinute = float.NegativeInfinity;

        // A planned guest who is this far past the arrival they were given is dropped rather than sent in late:
        // a day that opens part-way through must not send in everyone who was due before it began.
        [Tooltip("Game minutes a planned guest may run late before they are dropped: a day that opens part-way through must not send in everyone who was due before it began.")]
        [SerializeField, Min(0f)] private float missedArrivalMinutes = 30f;
        private readonly List<PlannedArrival> planned = new();
        public IReadOnlyList<PlannedArrival> Planned => planned;

        public IReadOnlyList<GuestActor> Live => live;
        public int SpawnedToday => spawnedToday;
        public int PlannedToday => plannedToday;

        private void Awake()
        {
            if (!run) run = FindFirstObjectByType<Gameplay.RunController>();
        }

        protected override void OnSpawned()
        {
            if (isServer && run) run.DayChanged += OnDayChanged;
        }

        protected override void OnDespawned()
        {
            if (run) run.DayChanged -= OnDayChanged;
            base.OnDespawned();
        }

        private void OnDayChanged() => PlanDay();

        private void PlanDay()
        {
            // Guarded by the last planned day so that both the DayChanged event and the Update
            // fallback can call this without replanning or resetting the counters twice in one
            // day.
            if (!isServer || !run || !schedule || lastPlannedDay == run.DayIndex) return;
            lastPlannedDay = run.DayIndex;
            spawnedToday = 0;
            queueCounter = 0;
            // The seed mixes run and day so each day's picks repeat for the same run.
            // Multiplication binds tighter than XOR, so this is (RunSeed * 31) ^ DayIndex, and the
            // product may wrap around on large seeds without throwing.
            random = new System.Random(run.RunSeed * 31 ^ run.DayIndex);
            plannedToday = GuestScheduleDefinition.GuestsForDay(schedule.MinimumGuestsPerDay,
                schedule.MaximumGuestsPerDay, run.RunSeed, run.DayIndex);
            // Setting the timer to now lets the flat timer send its first guest on the first
            // eligible frame of the day.
            nextArrivalAt = Time.time;
            planned.Clear();
            nextPlanned = 0;
            // Negative infinity means no gap applies yet, so the first planned guest is never held
            // back by the previous day's last arrival.
            nextArrivalMinute = float.NegativeInfinity;

            // Windows wait for the day's own plan, which the cycle may take a frame to provide, and then
            // replace the flat timer rather than adding a second arrival system beside it: two would spend the same
            // headcount twice.
            windowsPlanned = false;
            TryPlanWindows();
        }

        private void TryPlanWindows()
        {
            // This returns quietly until every input exists. Update keeps calling it, so a plan
            // that arrives late is still picked up once.
            if (windowsPlanned || !schedule.HasArrivalWindows || !schedule.TryGetDay(run.DayIndex, out var day)) return;
            if (!dayCycle) dayCycle = FindFirstObjectByType<InnDayCycle>();
            if (!dayCycle || !dayCycle.Plan) return;
            var plan = dayCycle.Plan;
            try
            {
                planned.AddRange(GuestScheduleDefinition.PlanDay(day, schedule.OrdinaryGuests, run.RunSeed,
                    run.DayIndex, time => plan.MinutesFromDayStart(time), schedule.MinimumArrivalGapMinutes));
            }
            catch (System.InvalidOperationException exception)
            {
                // An unplannable day is a defect to see, but it is logged rather than allowed to stop the run.
                Debug.LogError($"Day {run.DayIndex} arrival schedule: {exception.Message}", this);
            }
            // The headcount is replaced by the plan's own count, even when the plan failed and the
            // list is empty. In that case the day sends nobody rather than falling back to the
            // flat timer.
            plannedToday = planned.Count;
            windowsPlanned = true;
        }

        private void Update()
        {
            if (!isServer || !run || !schedule || run.State != Gameplay.RunState.Running) return;
            // This is a fallback for a missed DayChanged event, for example when the subscription
            // was made before the run was found.
            if (lastPlannedDay != run.DayIndex) PlanDay();
            // Destroyed guests compare equal to null under Unity's overloaded equality, so this
            // drops despawned actors from the list.
            live.RemoveAll(guest => !guest);
            Gameplay.RunPhaseDefinition phase = run.CurrentPhase;
            if (phase == null || !schedule.AllowsArrivalsDuring(phase.id)) return;
            if (schedule.HasArrivalWindows)
            {
                TryPlanWindows();
                UpdatePlannedArrivals();
                return;
            }
            // The flat timer only sends guests while the day's headcount is not yet reached, one
            // every SecondsBetweenArrivals seconds.
            if (spawnedToday >= plannedToday || Time.time < nextArrivalAt) return;
            nextArrivalAt = Time.time + schedule.SecondsBetweenArrivals;
            ServerSpawnGuest();
        }
        // A planned guest arrives when their arrival minute is reached, no sooner and no earlier than the inn's own
        // arrival gap allows. The gap is kept even here: guests whose windows happen to overlap must not stand in
        // the hall together, because the queue is what the desk is for.
        private void UpdatePlannedArrivals()
        {
            if (!dayCycle || !dayCycle.HasClock) return;
            float now = dayCycle.MinutesFromDayStart;
            // A negative minute is before the day has started, and no one is sent then.
            if (now < 0f) return;

            // A guest whose window has more than run out is dropped rather than sent after everyone whose window is
            // still open: the queue is first-come-first-served in the day's own terms.
            while (nextPlanned < planned.Count && IsMissed(planned[nextPlanned].Minute, now, missedArrivalMinutes))
            {
                nextPlanned++;
            }
            // Only one guest is spawned per frame. The gap also applies after a drop, so a backlog
            // still comes in spaced out.
            if (nextPlanned >= planned.Count || !IsArrivalDue(planned[nextPlanned].Minute, now, nextArrivalMinute)) return;
            // The gap counts from the actual spawn time rather than the due minute. With a
            // 5-minute gap, guests due at 10 and 11 arrive at 10 and 15.
            nextArrivalMinute = now + schedule.MinimumArrivalGapMinutes;
            ServerSpawnGuest(planned[nextPlanned++].Guest);
        }

        /// <summary>
        /// A negative grace is clamped to zero. With a grace of 30 at minute 100, anyone due before
        /// minute 70 is dropped, and a guest due at exactly 70 is still sent.
        /// </summary>
        public static bool IsMissed(float dueMinute, float nowMinute, float graceMinutes) =>
            dueMinute < nowMinute - Mathf.Max(0f, graceMinutes);
        public static bool IsArrivalDue(float dueMinute, float nowMinute, float nextAllowedMinute) => nowMinute >= 0f &&
            dueMinute <= nowMinute && nowMinute >= nextAllowedMinute;

        public GuestActor ServerSpawnGuest(GuestDefinition requested = null)
        {
            // With no requested guest and an empty pool there is nothing to pick from, so no spawn
            // happens.
            if (!isServer || !schedule || !requested && schedule.Pool.Count == 0) return null;
            // A request that is not spawnable is replaced rather than refused: a schedule left short by a mis-referenced definition should lose one guest's asset, not an entire night's arrivals.
            GuestDefinition definition = requested
                && requested.IsSpawnable
                    ? requested
                    : PickDefinition();
            if (!definition || !definition.ActorPrefab || !NetworkManager.main) return null;

            Transform anchor = spawnPoint ? spawnPoint : transform;
            var instance = UnityProxy.Instantiate(definition.ActorPrefab, anchor.position, anchor.rotation);
            // The instance is network-spawned before it is configured. The stage, queue number and
            // definition are set on the replicated object afterwards.
            NetworkManager.main.Spawn(instance);
            GuestActor guest = instance.GetComponent<GuestActor>();
            if (!guest) return null;
            guest.ServerConfigure(definition);
            guest.ServerSetStage(GuestStage.Arriving);
            // Queue numbers start at 1 each day and only advance for guests that have an offer.
            if (guest.Offer) guest.Offer.ServerSetQueueNumber(++queueCounter);
            live.Add(guest);
            spawnedToday++;
            HudMessageLog.Post($"{definition.DisplayName} arrives");
            return guest;
        }

        private GuestDefinition PickDefinition()
        {
            IReadOnlyList<GuestDefinition> pool = schedule.Pool;
            // The fallback seed is used only when no day has been planned yet.
            random ??= new System.Random(run ? run.RunSeed : 1);
            // Try a bounded number of picks so a pool whose only entries are unspawnable cannot spin forever;
            // a null return makes the caller skip the spawn this interval instead of stalling the scene.
            for (int attempt = 0; attempt < pool.Count; attempt++)
            {
                // Picks are made with replacement, so pool.Count attempts can miss a spawnable
                // entry that is present. A null result here is possible even when the pool holds
                // valid guests.
                GuestDefinition candidate = pool[random.Next(pool.Count)];
                if (candidate && candidate.IsSpawnable) return candidate;
            }
            return null;
        }

        public static bool CanArrive(bool phaseAllows, int spawnedToday, int plannedToday) => phaseAllows &&
            spawnedToday < plannedToday;
    }
}
