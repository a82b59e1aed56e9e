using System;
using System.Collections.Generic;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>Marks a minimum and maximum guest count range.</summary>
    public sealed class GuestsPerHourRangeAttribute : PropertyAttribute
    {
    }

    /// <summary>How a special guest's share is set: an exact count, or a percentage.</summary>
    [Serializable]
    public struct ArrivalQuota
    {
        [Tooltip("The special guest: the discount Merchant, the rich Noble, and so on.")]
        public GuestDefinition guest;

        public QuotaMode mode;

        [Tooltip("Count mode: how many of them over the whole window, inclusive.")]
        public Vector2Int count;

        [Tooltip("Percent mode: what share of the window's guests they are, 0 to 100, inclusive.")]
        public Vector2 percent;
    }

    /// <summary>One block of guests over a range of hours, and what fills it.
    ///   Days, windows and spacing are entered in game time, so they read the same whatever
    ///   speed the clock runs at; the minutes conversion happens in GuestScheduleDefinition.
    ///   Ordinary hours bring guestsPerHour guests each, with a last part-hour counting pro
    ///   rata. An end at or before the start means the next midnight.</summary>
    [Serializable]
    public struct ArrivalWindow
    {
        public GameClockTime start;
        public GameClockTime end;
        [GuestsPerHourRange]
        [Tooltip("Minimum and maximum guests arriving in each hour of the window, inclusive. A last part-hour gets its share.")]
        public Vector2Int guestsPerHour;
        [Tooltip("Use a total for the entire window instead of a count per hour.")]
        public bool useWindowTotal;
        [GuestsPerHourRange]
        public Vector2Int guestsPerWindow;

        // Long-lived day-plan asset data may already exist without these fields; Unity then
        // leaves them null, and GuestScheduleDefinition.PlanDay falls back to the schedule.
        [Tooltip("Random guests filling places not claimed by quotas. Empty uses the schedule's ordinary pool.")]
        public List<GuestDefinition> randomGuests;

        [Tooltip("Special guests over the whole window. Everyone else is drawn from the schedule's ordinary guests.")]
        public List<ArrivalQuota> quotas;
    }

    /// <summary>One inn day's arrival windows, optionally labelled for the editor and for
    ///   validation messages.</summary>
    [Serializable]
    public struct DayArrivals
    {
        public string label;
        public List<ArrivalWindow> windows;
    }

    /// <summary>One of a day's planned guests: when it walks up to reception, which guest, and
    ///   which window it came from.</summary>
    public readonly struct PlannedArrival
    {
        public readonly float Minute;
        public readonly GuestDefinition Guest;
        public readonly int Window;

        public PlannedArrival(float minute, GuestDefinition guest, int window)
        {
            Minute = minute;
            Guest = guest;
            Window = window;
        }
    }

    [CreateAssetMenu(menuName = "Project S/Dwarf Inn/Guest Schedule")]
    public sealed class GuestScheduleDefinition : ScriptableObject
    {
        public IReadOnlyList<DayArrivals> Days => days;

        public IReadOnlyList<GuestDefinition> OrdinaryGuests => ordinaryGuests;

        [Tooltip("Game minutes kept between two guests walking in, so a busy hour does not stack them in the doorway. Measured on the inn clock, so it keeps the same share of an hour whatever speed the clock runs at.")]
        public const float RequiredArrivalGapMinutes = 10f;

        public float MinimumArrivalGapMinutes => Mathf.Max(RequiredArrivalGapMinutes, minimumArrivalGapMinutes);

        public bool HasArrivalWindows => days != null && days.Count > 0;

        [SerializeField]
        private List<GuestDefinition> pool = new List<GuestDefinition>();

        [Tooltip("Phase ids reception is open during. Guests never arrive outside these.")]
        [SerializeField]
        private List<string> arrivalPhaseIds = new List<string>();

        [SerializeField, Min(0)] private int minimumGuestsPerDay = 6;
        [SerializeField, Min(0)] private int maximumGuestsPerDay = 10;

        [SerializeField, Min(1f)] private float secondsBetweenArrivals = 12f;

        [Tooltip("How many can be waiting at the counter before the rest have to mill about.")]
        [SerializeField, Min(1)] private int receptionCapacity = 3;

        [Header("Arrival windows")]
        [Tooltip("One entry per day, starting with the run's first day; the last entry repeats for every day after. Leave empty to use the daily count and fixed spacing above instead.")]
        [SerializeField] private List<DayArrivals> days = new List<DayArrivals>();

        [Tooltip("Who fills the places the windows' quotas do not claim. Special guests only come through quotas.")]
        [SerializeField] private List<GuestDefinition> ordinaryGuests = new List<GuestDefinition>();

        [SerializeField, Min(RequiredArrivalGapMinutes)]
        private float minimumArrivalGapMinutes = RequiredArrivalGapMinutes;

        public IReadOnlyList<GuestDefinition> Pool => pool;
        public int ReceptionCapacity => Mathf.Max(1, receptionCapacity);
        public float SecondsBetweenArrivals => Mathf.Max(1f, secondsBetweenArrivals);
        public int MinimumGuestsPerDay => Mathf.Max(0, minimumGuestsPerDay);
        public int MaximumGuestsPerDay => Mathf.Max(MinimumGuestsPerDay, maximumGuestsPerDay);

        public bool AllowsArrivalsDuring(string phaseId)
        {
            if (string.IsNullOrEmpty(phaseId)) return false;

            for (int index = 0; index < arrivalPhaseIds.Count; index++)
            {
                if (string.Equals(arrivalPhaseIds[index], phaseId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        public static int GuestsForDay(int minimum, int maximum, int seed, int day)
        {
            int lower = Mathf.Max(0, Mathf.Min(minimum, maximum));
            int upper = Mathf.Max(lower, Mathf.Max(minimum, maximum));

            if (upper == lower)
            {
                return lower;
            }

            // Same seed mix as PlanDay, so a given seed and day always give the same count on
            // every machine. Example: seed 5, day 2 gives (5*397)^2 = 1987.
            var random = new System.Random((seed * 397) ^ day);
            return random.Next(lower, upper + 1);
        }

        /// <summary>Which day the arrival days list draws its entry for: the run's first day is
        ///   entry zero, and every day past the last entry repeats it.</summary>
        public static int DayEntryIndex(int dayIndex, int dayCount)
        {
            // Day indices start at 1. With three entries, day 1 maps to entry 0, day 3 to entry 2,
            // and day 7 also to entry 2; zero or negative days clamp to entry 0. An empty list
            // gives -1.
            return dayCount > 0 ? Mathf.Clamp(dayIndex - 1, 0, dayCount - 1) : -1;
        }

        public bool TryGetDay(int dayIndex, out DayArrivals day)
        {
            int index = DayEntryIndex(dayIndex, days?.Count ?? 0);
            day = index < 0 ? new DayArrivals() : days[index];
            return index >= 0;
        }

        /// <summary>A window's start and end as minutes from the inn day's own start, with an
        ///   end at or before the start meaning the next day's midnight.</summary>
        public static void WindowMinutes(ArrivalWindow window, Func<GameClockTime, float> minutesFromDayStart,
            out float start, out float end)
        {
            start = minutesFromDayStart(window.start);
            end = minutesFromDayStart(window.end);
            // Example: a window from 22:00 to 02:00 gives start 1320 and end 120, which becomes
            // 1560, so the window lasts 240 minutes. A window whose start equals its end is
            // treated as a full day.
            if (end <= start) end += DwarfInnDayPlan.MinutesPerDay;
        }

        /// <summary>Lays a day's windows out minute by minute: whole hours first (guestsPerHour
        ///   each, or a pro-rata share of a last part-hour), or a window given as a total.
        ///   Arrival times keep minimumGapMinutes apart, spots are claimed first by the window's
        ///   quota guests – exact-count mode takes its drawn count, percent mode a drawn
        ///   percentage of the lot – and the unclaimed remainder are drawn from randomGuests,
        ///   or from the ordinary pool when that is empty instead.
        ///   Arrival order is shuffled within a window, not within the day. Deterministic for a
        ///   given seed, so the host and every client always agree. Assumes the day's windows are
        ///   valid: validate each day's windows, or rely on Validate().</summary>
        public static List<PlannedArrival> PlanDay(DayArrivals day, IReadOnlyList<GuestDefinition> ordinary,
            int seed, int dayIndex, Func<GameClockTime, float> minutesFromDayStart, float minimumGapMinutes = RequiredArrivalGapMinutes)
        {
            var plan = new List<PlannedArrival>();
            if (day.windows == null || minutesFromDayStart == null) return plan;

            // Every draw below comes from this one generator in a fixed order, so changing the
            // order of draws changes the plan for every seed.
            var random = new System.Random((seed * 397) ^ dayIndex);
            var minutes = new List<float>();
            var queue = new List<GuestDefinition>();

            for (int w = 0; w < day.windows.Count; w++)
            {
                ArrivalWindow window = day.windows[w];
                WindowMinutes(window, minutesFromDayStart, out float start, out float end);

                minutes.Clear();
                if (window.useWindowTotal)
                {
                    AddSpacedTimes(minutes, random, start, end, Draw(random, window.guestsPerWindow), minimumGapMinutes);
                }
                else
                {
                    // The last step may be shorter than an hour. Example: a 90-minute window with
                    // 4 to 6 per hour draws a full hour, then a 30-minute part at half its drawn
                    // count, rounded.
                    for (float hour = start; hour < end; hour += DwarfInnDayPlan.MinutesPerHour)
                    {
                        float next = Mathf.Min(end, hour + DwarfInnDayPlan.MinutesPerHour);
                        float fraction = (next - hour) / DwarfInnDayPlan.MinutesPerHour;
                        AddSpacedTimes(minutes, random, hour, next, Mathf.RoundToInt(Draw(random, window.guestsPerHour) * fraction), minimumGapMinutes);
                    }
                }

                int count = minutes.Count;

                // Claim quota spots first, walking the quotas in their listed order until the
                // window is full.
                queue.Clear();
                if (window.quotas != null)
                {
                    // Quotas are served in listed order until the window is full, so later quotas
                    // may get fewer than they asked for, or none.
                    for (int q = 0; q < window.quotas.Count && queue.Count < count; q++)
                    {
                        ArrivalQuota quota = window.quotas[q];
                        if (quota.guest == null) continue;

                        int wanted = QuotaCount(quota, count, random);
                        for (int n = 0; n < wanted && queue.Count < count; n++)
                        {
                            queue.Add(quota.guest);
                        }
                    }
                }

                // The remainder comes from randomGuests, or from the ordinary pool when that is
                // empty instead (or when randomGuests itself is older data left null).
                IReadOnlyList<GuestDefinition> remainderList =
                    window.randomGuests != null && window.randomGuests.Count > 0 ? window.randomGuests : ordinary;
                while (queue.Count < count)
                {
                    // With no remainder list and an empty ordinary pool, the spot stays null and
                    // no arrival is planned for it, so the window brings fewer guests.
                    queue.Add(remainderList != null && remainderList.Count > 0
                        ? remainderList[random.Next(remainderList.Count)]
                        : null);
                }

                // A Fisher–Yates shuffle, so quota guests do not all arrive first.
                for (int i = queue.Count - 1; i > 0; i--)
                {
                    int swap = random.Next(i + 1);
                    (queue[i], queue[swap]) = (queue[swap], queue[i]);
                }

                // Pair the spaced times with the shuffled queue in sorted order, so the day's
                // spacing guarantee survives inside a window; arrival order within the window
                // follows the time.
                minutes.Sort();
                for (int i = 0; i < count; i++)
                {
                    if (queue[i] != null) plan.Add(new PlannedArrival(minutes[i], queue[i], w));
                }
            }

            // Windows may be listed out of time order, so the whole day is sorted at the end.
            plan.Sort((a, b) => a.Minute.CompareTo(b.Minute));
            return plan;
        }

        private static void AddSpacedTimes(List<float> minutes, System.Random random, float start,
            float end, int count, float minimumGapMinutes)
        {
            if (count <= 0) return;
            // The gap can never drop below RequiredArrivalGapMinutes, whatever the caller passes
            // in.
            float requiredGap = Mathf.Max(RequiredArrivalGapMinutes, minimumGapMinutes);
            float slot = (end - start) / count;
            if (slot + 0.0001f < requiredGap)
            {
                // Authoring validation reports the window first; this keeps long-lived data from
                // silently packing arrivals inside the required pause.
                throw new InvalidOperationException($"Arrival window {start}–{end} cannot fit {count} guests with a {requiredGap}-minute gap.");
            }

            // Each guest sits in its own slot, half a gap in from the slot's start, plus a random
            // share of the spare time. Example: 60 minutes, 3 guests, 10-minute gap gives
            // 20-minute slots, a 10-minute reserve, and the first guest between minute 5 and
            // minute 15. Neighbouring guests stay at least one gap apart.
            float reserve = Mathf.Max(0f, slot - requiredGap);
            for (int guest = 0; guest < count; guest++)
            {
                minutes.Add(start + guest * slot + requiredGap * .5f + (float)random.NextDouble() * reserve);
            }
        }

        /// <summary>How many of a specific quota's guests one window brings, out of its total.
        ///   Exact counts are clamped to the total; percent draws within the range and seats the
        ///   rounded share, so a window can never be asked for more special guests than it holds.</summary>
        public static int QuotaCount(ArrivalQuota quota, int total, System.Random random)
        {
            if (total <= 0) return 0;

            if (quota.mode == QuotaMode.Count)
            {
                // The count is drawn even when it will be clamped, so the generator always
                // advances once per quota.
                return Mathf.Clamp(Draw(random, quota.count), 0, total);
            }

            float low = Mathf.Clamp(Mathf.Min(quota.percent.x, quota.percent.y), 0f, 100f);
            float high = Mathf.Clamp(Mathf.Max(quota.percent.x, quota.percent.y), 0f, 100f);
            float share = Mathf.Lerp(low, high, (float)random.NextDouble());
            // Example: 7 guests at a 30% share gives 2.1, which rounds to 2.
            return Mathf.Clamp(Mathf.RoundToInt(total * share / 100f), 0, total);
        }

        private static int Draw(System.Random random, Vector2Int range)
        {
            int lower = Mathf.Max(0, Mathf.Min(range.x, range.y));
            int upper = Mathf.Max(lower, Mathf.Max(range.x, range.y));
            // Both ends of the range are included, and a negative range gives 0. Example: (3, 1)
            // draws from 1 to 3.
            return random.Next(lower, upper + 1);
        }

        /// <summary>The fewest and most guests a window brings before percentages are resolved:
        ///   the total itself, or a per-hour count with a pro-rata part-hour rounded to the
        ///   nearest guest.</summary>
        public static void WindowTotals(ArrivalWindow window,
            Func<GameClockTime, float> minutesFromDayStart, out int minimum, out int maximum)
        {
            if (window.useWindowTotal)
            {
                minimum = Mathf.Max(0, Mathf.Min(window.guestsPerWindow.x, window.guestsPerWindow.y));
                maximum = Mathf.Max(minimum, Mathf.Max(window.guestsPerWindow.x, window.guestsPerWindow.y));
                return;
            }

            WindowMinutes(window, minutesFromDayStart, out float start, out float end);
            minimum = maximum = 0;
            int low = Mathf.Max(0, Mathf.Min(window.guestsPerHour.x, window.guestsPerHour.y));
            int high = Mathf.Max(low, Mathf.Max(window.guestsPerHour.x, window.guestsPerHour.y));
            for (float hour = start; hour < end; hour += DwarfInnDayPlan.MinutesPerHour)
            {
                float fraction = (Mathf.Min(end, hour + DwarfInnDayPlan.MinutesPerHour) - hour)
                    / DwarfInnDayPlan.MinutesPerHour;
                // Rounding each part-hour separately matches how PlanDay counts, so these totals
                // bound what PlanDay can produce.
                minimum += Mathf.RoundToInt(low * fraction);
                maximum += Mathf.RoundToInt(high * fraction);
            }
        }

        /// <summary>Problems with the arrival days in one inn day's game time: empty days,
        ///   overlapping windows, a window with no length, windows outside reception, windows
        ///   that run past the hand-over to the lobby routine, windows too crowded for the
        ///   minimum gap, or fewer possible guests than one of a window's quotas needs.
        ///   Arrival-phase bounds can only be checked when the plan is supplied; without it,
        ///   that check is simply skipped.</summary>
        public List<string> Validate(DwarfInnDayPlan plan, string arrivalPhase = "reception",
            int latestEndClockMinute = 1320)
        {
            var problems = new List<string>();
            if (!HasArrivalWindows) return problems;

            // This runs only when arrival windows exist, because the pool is only used by the
            // windowed plan.
            if (ordinaryGuests.Count == 0 || ordinaryGuests.Exists(g => g == null))
            {
                problems.Add("Ordinary guests needs at least one guest and no empty entries.");
            }

            // Without a plan the plain clock minute stands in.
            Func<GameClockTime, float> minutesFromDayStart =
                plan != null ? t => plan.MinutesFromDayStart(t) : new Func<GameClockTime, float>(t => t.ClockMinute);
            DayPhaseWindow arrivalPhaseWindow = default;
            bool haveArrivalPhase = plan != null && plan.TryGetWindow(arrivalPhase, out arrivalPhaseWindow);
            int arrivalStart = 0, arrivalEnd = 0;
            string arrivalInHours = string.Empty;
            if (haveArrivalPhase)
            {
                plan.GetWindowMinutes(arrivalPhaseWindow, out arrivalStart, out arrivalEnd);
                arrivalInHours =
                    $"{arrivalPhaseWindow.startTime}–{arrivalPhaseWindow.endTime}";
            }

            // Where reception ends and the lobby begins, in minutes from the inn day's start: a
            // guest still at the counter, or still walking up, by then never gets a room.
            float handOverDayStart = minutesFromDayStart(
                new GameClockTime(latestEndClockMinute / DwarfInnDayPlan.MinutesPerHour, latestEndClockMinute % DwarfInnDayPlan.MinutesPerHour));
            for (int dayIndex = 0; dayIndex < days.Count; dayIndex++)
            {
                List<ArrivalWindow> windows = days[dayIndex].windows;
                string day = string.IsNullOrEmpty(days[dayIndex].label) ? $"Day {dayIndex + 1}" : days[dayIndex].label;
                if (windows == null || windows.Count == 0)
                {
                    problems.Add($"{day}: no windows, so nobody arrives.");
                    continue;
                }

                for (int w = 0; w < windows.Count; w++)
                {
                    ArrivalWindow window = windows[w];
                    string name = $"{day}, {window.start}–{window.end}";
                    // Compares raw clock minutes, because WindowMinutes would turn an equal start
                    // and end into a full 24-hour window.
                    if (window.end.ClockMinute == window.start.ClockMinute)
                    {
                        problems.Add($"{name}: starts and ends at the same time.");
                    }

                    WindowMinutes(window, minutesFromDayStart, out float start, out float end);
                    if (haveArrivalPhase && (start < arrivalStart || end > arrivalEnd))
                    {
                        problems.Add($"{name}: not inside reception ({arrivalInHours}), so some of its guests can never come in.");
                    }

                    if (end > handOverDayStart)
                    {
                        problems.Add($"{name}: runs past {DwarfInnDayPlan.FormatClock(latestEndClockMinute)}; guests mill about the lobby first and leave at midnight without a room.");
                    }

                    for (int earlier = 0; earlier < w; earlier++)
                    {
                        WindowMinutes(windows[earlier], minutesFromDayStart, out float earlierStart, out float earlierEnd);
                        // A standard interval overlap test. Windows that only touch end to start
                        // do not count as overlapping.
                        if (start < earlierEnd && earlierStart < end)
                        {
                            problems.Add($"{name}: overlaps {windows[earlier].start}–{windows[earlier].end}.");
                        }
                    }

                    WindowTotals(window, minutesFromDayStart, out int least, out int most);
                    if (window.useWindowTotal)
                    {
                        // The same tolerance as AddSpacedTimes, so any window that passes here
                        // will not throw when the day is planned.
                        if (most * MinimumArrivalGapMinutes > end - start + 0.0001f)
                        {
                            problems.Add($"{name}: cannot fit {most} guests with a {MinimumArrivalGapMinutes}-minute minimum gap.");
                        }
                    }
                    else
                    {
                        for (float hour = start; hour < end; hour += DwarfInnDayPlan.MinutesPerHour)
                        {
                            float duration = Mathf.Min(end, hour + DwarfInnDayPlan.MinutesPerHour) - hour;
                            // Uses the raw per-hour maximum, matching the upper bound PlanDay can
                            // draw for that hour.
                            int hourlyMaximum = Mathf.RoundToInt(Mathf.Max(window.guestsPerHour.x, window.guestsPerHour.y) * duration / DwarfInnDayPlan.MinutesPerHour);
                            if (hourlyMaximum * MinimumArrivalGapMinutes > duration + 0.0001f)
                            {
                                problems.Add($"{name}: hourly count cannot fit a {MinimumArrivalGapMinutes}-minute minimum gap.");
                            }
                        }
                    }

                    if (window.quotas != null)
                    {
                        foreach (ArrivalQuota quota in window.quotas)
                        {
                            if (quota.guest == null)
                            {
                                problems.Add($"{name}: a quota has no guest.");
                            }
                            else if (quota.mode == QuotaMode.Count && Mathf.Min(quota.count.x, quota.count.y) > most)
                            {
                                problems.Add($"{name}: at least {Mathf.Min(quota.count.x, quota.count.y)} {quota.guest.DisplayName} but the window brings at most {most}.");
                            }
                        }
                    }
                }
            }

            return problems;
        }
    }
}
