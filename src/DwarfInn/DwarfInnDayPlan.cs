/*
 * Describes one inn day as an asset: clock times stored as hour and minute, phase windows,
 * timeline events, and settings for sleep, checkout and cleanup. Every clock time is turned into
 * minutes from the configured day start by MinutesFromDayStart, and windows may run past 1440 into
 * the next day. That minute scale feeds phase durations, the mapping from phase progress to
 * minutes, and the validation checks. Real time runs at a fixed rate per game minute except inside
 * the forced-sleep window, where the clock eases up to a peak speed so the night costs
 * SleepSeconds. SecondsBetween, ResolveMinute and TryGetSleepProgress split a window into before,
 * during and after sleep by the same rule.
 */
using System;
using System.Collections.Generic;
using Gameplay;
using UnityEngine;

namespace DwarfInn
{
    /// A clock time, kept as two integer fields so the Inspector lays out as
    /// plain `Hour / Minute` rows rather than one opaque pill. `ToString` still
    /// reads `13:45`.
    [Serializable]
    public struct GameClockTime
    {
        [Range(0, 23)] public int hour;
        [Range(0, 59)] public int minute;

        /// <summary>
        /// Clamps rather than wraps, so 25:70 becomes 23:59.
        /// </summary>
        public GameClockTime(int hour, int minute)
        {
            this.hour = Mathf.Clamp(hour, 0, 23);
            this.minute = Mathf.Clamp(minute, 0, 59);
        }

        /// <summary>
        /// Minute of the clock day, 0 to 1439. Fields edited out of range are clamped again here,
        /// so 13:45 gives 825.
        /// </summary>
        public int ClockMinute =>
            Mathf.Clamp(hour, 0, 23) * DwarfInnDayPlan.MinutesPerHour + Mathf.Clamp(minute, 0, 59);

        public override string ToString() =>
            $"{Mathf.Clamp(hour, 0, 23):00}:{Mathf.Clamp(minute, 0, 59):00}";
    }

    [Serializable]
    public struct DayPhaseWindow
    {
        [Tooltip("Matches RunPhaseDefinition.id.")]
        public string phaseId;
        public GameClockTime startTime;
        public GameClockTime endTime;
    }

    [Serializable]
    public struct DayTimelineEvent
    {
        public string label;
        public DayEventKind kind;
        public GameClockTime startTime;
        [Tooltip("Ignored for an instant event.")]
        public GameClockTime endTime;
        public Sprite icon;
        [Tooltip("Drawn larger and kept visible longer — a deadline rather than a note.")]
        public bool important;
        [Tooltip("Tint of the pin or bar and its title, so events read apart at a glance. "
           + "Leave fully transparent to keep the marker's own colour.")]
        public Color color;
    }

    [CreateAssetMenu(menuName = "Project S/Dwarf Inn/Day Plan")]
    public sealed class DwarfInnDayPlan : RunTimingDefinition
    {
        public const int MinutesPerDay = 1440;
        public const int MinutesPerHour = 60;

        /// <summary>
        /// Every day-relative minute in this class counts from this time, so changing it shifts
        /// every phase, sleep and deadline minute.
        /// </summary>
        [Tooltip("The clock time at which one inn day begins.")]
        [SerializeField] private GameClockTime dayStartTime = new GameClockTime(12, 0);
        [Tooltip("One game-clock minute always consumes this many real seconds in every phase.")]
        [SerializeField, Min(0.001f)] private float realSecondsPerGameMinute = 0.1041667f;
        [Header("Forced Sleep")]
        [SerializeField] private bool forcedSleepEnabled = true;
        [Tooltip("Players may choose a bed from this time until forced sleep begins.")]
        [SerializeField] private GameClockTime voluntarySleepTime = new GameClockTime(0, 0);
        [SerializeField] private GameClockTime forcedSleepTime = new GameClockTime(3, 0);
        [SerializeField] private GameClockTime wakeTime = new GameClockTime(8, 0);
        [Tooltip("Fraction of the sleep transition used for each acceleration/deceleration ramp. "
           + "Speed begins at 1x, rises smoothly, then returns to 1x.")]
        [SerializeField, Range(0.02f, 0.45f)] private float sleepRampFraction = 0.15f;

        [Tooltip("Real seconds a night costs the player. Held exactly, however fast or slow "
           + "the day's clock runs, so the fall, the night passing on the timeline and the "
           + "getting up always have the same time to play.")]
        [SerializeField, Min(1f)] private float minimumSleepSeconds = 10f;

        [Tooltip("Real seconds between falling over and beginning the blackout.")]
        [SerializeField, Min(0f)] private float collapseLeadSeconds = 2.3f;

        [SerializeField, Min(0.05f)] private float blackoutFadeSeconds = 0.6f;

        [SerializeField, Range(1f, 3f)] private float sleepTimelineScale = 1.65f;

        [Header("Guests")]
        [Tooltip("Accepted guests check out inside this window on the morning after arriving, one slot at a time.")]
        [SerializeField] private GameClockTime checkoutStartTime = new GameClockTime(9, 0);
        [SerializeField] private GameClockTime checkoutEndTime = new GameClockTime(11, 0);
        [Tooltip("Game minutes between two guests' checkouts. Each new guest takes the first free slot from the window start.")]
        [SerializeField, Min(1)] private int checkoutSpacingMinutes = 20;

        [Tooltip("From this time until the next day starts, stains, trash, severed parts and guest "
           + "corpses can no longer be touched.")]
        [SerializeField] private GameClockTime cleanupDeadline = new GameClockTime(12, 0);

        [Tooltip("Clock time the next day begins at once the party leaves the shop.")]
        [SerializeField] private GameClockTime nextDayStartTime = new GameClockTime(14, 0);

        /// <summary>
        /// IsChronologicallyValid expects these windows in time order, starting from the day start.
        /// </summary>
        [SerializeField] private List<DayPhaseWindow> phases = new List<DayPhaseWindow>();
        [SerializeField] private List<DayTimelineEvent> events = new List<DayTimelineEvent>();

        [Header("Timeline Colours")]
        [Tooltip("Colours of the markers generated from the fields above. Authored events carry their own.")]
        [SerializeField] private Color bedtimeColor = new Color(0.72f, 0.55f, 1f, 0.95f);
        [SerializeField] private Color sleepColor = new Color(0.35f, 0.45f, 0.95f, 0.75f);
        [SerializeField] private Color checkoutColor = new Color(1f, 0.62f, 0.2f, 0.8f);

        public GameClockTime FirstDayStartTime => firstDayStartTime;

        [Tooltip("Clock time for the first day of a fresh run only.")]
        [SerializeField] private GameClockTime firstDayStartTime = new GameClockTime(14, 0);

        /// <summary>
        /// Lets a fresh run begin partway into a phase: it returns the seconds from the phase's
        /// window start to firstDayStartTime, or 0 for an unknown phase.
        /// </summary>
        public override float InitialPhaseElapsedSeconds(string phaseId) =>
            SecondsFromPhaseStart(phaseId, firstDayStartTime);

        public GameClockTime DayStartTime => dayStartTime;
        public int DayStartClockMinute => dayStartTime.ClockMinute;

        public float RealSecondsPerGameMinute => Mathf.Max(0.001f, realSecondsPerGameMinute);
        public bool ForcedSleepEnabled => forcedSleepEnabled;
        public GameClockTime VoluntarySleepTime => voluntarySleepTime;
        public GameClockTime ForcedSleepTime => forcedSleepTime;
        public GameClockTime WakeTime => wakeTime;
        public float SleepRampFraction => Mathf.Clamp(sleepRampFraction, 0.02f, 0.45f);
        public float CollapseLeadSeconds => Mathf.Max(0f, collapseLeadSeconds);
        public float BlackoutFadeSeconds => Mathf.Max(0.05f, blackoutFadeSeconds);
        public float SleepTimelineScale => Mathf.Clamp(sleepTimelineScale, 1f, 3f);
        public GameClockTime CheckoutStartTime => checkoutStartTime;
        public GameClockTime CheckoutEndTime => checkoutEndTime;
        public int CheckoutSpacingMinutes => Mathf.Max(1, checkoutSpacingMinutes);

        public GameClockTime CleanupDeadline => cleanupDeadline;

        /// <summary>
        /// With the defaults the cleanup deadline equals the day start, which gives 0 minutes and
        /// therefore becomes 1440, the day's end.
        /// </summary>
        public int CleanupDeadlineMinute =>
            DeadlineMinute(MinutesFromDayStart(cleanupDeadline));

        /// Minutes from the start of the day at which a deadline falls. A
        /// deadline at the day's own start is taken as the day's end instead.
        public static int DeadlineMinute(int minutesFromDayStart) =>
            minutesFromDayStart > 0 ? minutesFromDayStart : MinutesPerDay;

        public GameClockTime NextDayStartTime => nextDayStartTime;
        public IReadOnlyList<DayPhaseWindow> Phases => phases;
        public IReadOnlyList<DayTimelineEvent> Events => events;

        /// <summary>
        /// Linear search with ordinal comparison; when ids repeat, the first matching entry wins.
        /// </summary>
        public bool TryGetWindow(string phaseId, out DayPhaseWindow window)
        {
            for (int i = 0; i < phases.Count; i++)
            {
                if (string.Equals(phases[i].phaseId, phaseId, StringComparison.Ordinal))
                {
                    window = phases[i];
                    return true;
                }
            }

            window = default;
            return false;
        }

        /// <summary>
        /// Night minutes inside the window are counted at the sped-up rate, so a window containing
        /// the night costs less real time than its minutes at the normal rate whenever
        /// SleepAverageSpeed exceeds 1.
        /// </summary>
        public override bool TryGetPhaseDurationSeconds(string phaseId, out float durationSeconds)
        {
            if (!TryGetWindow(phaseId, out DayPhaseWindow window))
            {
                durationSeconds = 0f;
                return false;
            }

            GetWindowMinutes(window, out int startMinute, out int endMinute);
            durationSeconds = SecondsBetween(startMinute, endMinute);
            return true;
        }

        /// Real seconds from the start of the phase's window to the given clock time.
        public float SecondsFromPhaseStart(string phaseId, GameClockTime time)
        {
            if (!TryGetWindow(phaseId, out DayPhaseWindow window))
                return 0f;

            GetWindowMinutes(window, out int startMinute, out int endMinute);
            int minute = MinutesFromDayStart(time);
            // A time earlier than the window start is taken as the next day's and then clamped
            // into the window. For a window starting at minute 600, minute 100 becomes 1540 and is
            // clamped to the window end.
            if (minute < startMinute) minute += MinutesPerDay;
            return SecondsBetween(startMinute,
                Mathf.Clamp(minute, startMinute, endMinute));
        }

        /// <summary>
        /// Minutes outside sleep cost the normal rate, and minutes inside it cost that rate divided
        /// by SleepAverageSpeed. With the defaults, a whole day from 0 to 1440 costs 1140 ×
        /// 0.1041667 ≈ 118.75 s plus 300 night minutes at speed 3.125, which is 10 s, for 128.75 s
        /// in all.
        /// </summary>
        private float SecondsBetween(int startMinute, int endMinute)
        {
            float wakefulMinutes = Mathf.Max(0f, endMinute - startMinute);
            float sleepMinutes = SleepOverlapMinutes(startMinute, endMinute);
            return (wakefulMinutes - sleepMinutes) * RealSecondsPerGameMinute
                + sleepMinutes * RealSecondsPerGameMinute / SleepAverageSpeed;
        }

        /// <summary>
        /// Inverse of the timing in SecondsBetween: it maps a 0..1 phase progress to minutes from
        /// the day start. Progress becomes elapsed real seconds, and then the before-sleep, sleep
        /// and after-sleep stretches are walked in order. Only the sleep stretch is non-linear,
        /// through IntegratedSleepClockFraction.
        /// </summary>
        public float ResolveMinute(DayPhaseWindow window, float phaseProgress)
        {
            GetWindowMinutes(window, out int start, out int end);
            int sleepStart = SleepStartMinute, sleepEnd = SleepEndMinute;
            int sleepOverlapStart = Mathf.Max(start, sleepStart);
            int sleepOverlapEnd = Mathf.Min(end, sleepEnd);
            // With no overlap with forced sleep, minutes advance linearly with progress.
            if (!forcedSleepEnabled || sleepOverlapEnd <= sleepOverlapStart)
                return Mathf.Lerp(start, end, Mathf.Clamp01(phaseProgress));

            int beforeMinutes = sleepOverlapStart - start;
            int duringMinutes = sleepOverlapEnd - sleepOverlapStart;
            int afterMinutes = end - sleepOverlapEnd;
            float beforeSeconds = beforeMinutes * RealSecondsPerGameMinute;
            // The sleep stretch is shortened by the average speed, as in SecondsBetween, so the
            // same progress lands on the same real second in both.
            float sleepSeconds = duringMinutes * RealSecondsPerGameMinute / SleepAverageSpeed;
            float totalSeconds = beforeSeconds + sleepSeconds + afterMinutes * RealSecondsPerGameMinute;
            float elapsed = Mathf.Clamp01(phaseProgress) * totalSeconds;
            // Using <= makes the exact moment sleep begins resolve through the linear branch to
            // sleepOverlapStart.
            if (elapsed <= beforeSeconds) return start + elapsed / RealSecondsPerGameMinute;
            elapsed -= beforeSeconds;
            if (elapsed < sleepSeconds)
            {
                float fraction = sleepSeconds > 0f ? elapsed / sleepSeconds : 1f;
                return sleepOverlapStart + duringMinutes * IntegratedSleepClockFraction(fraction);
            }
            elapsed -= sleepSeconds;
            return sleepOverlapEnd + elapsed / RealSecondsPerGameMinute;
        }

        /// <summary>
        /// Reports how far through the sleep stretch a phase progress lies, on the same second
        /// budget as ResolveMinute. It returns false, with progress -1, when sleep is off, when the
        /// window misses sleep, or when the progress falls before the night or at or past its end.
        /// </summary>
        public bool TryGetSleepProgress(
            DayPhaseWindow window, float phaseProgress,
            out float progress, out float elapsedSeconds, out float durationSeconds)
        {
            progress = -1f; elapsedSeconds = 0f; durationSeconds = 0f;
            if (!forcedSleepEnabled) return false;
            GetWindowMinutes(window, out int start, out int end);
            int sleepStart = Mathf.Max(start, SleepStartMinute);
            int sleepEnd = Mathf.Min(end, SleepEndMinute);
            if (sleepEnd <= sleepStart) return false;
            float beforeSeconds = (sleepStart - start) * RealSecondsPerGameMinute;
            durationSeconds = (sleepEnd - sleepStart) * RealSecondsPerGameMinute / SleepAverageSpeed;
            float totalSeconds = beforeSeconds + durationSeconds + (end - sleepEnd) * RealSecondsPerGameMinute;
            elapsedSeconds = Mathf.Clamp01(phaseProgress) * totalSeconds - beforeSeconds;
            if (elapsedSeconds < 0f || elapsedSeconds >= durationSeconds) return false;
            progress = durationSeconds > 0f ? Mathf.Clamp01(elapsedSeconds / durationSeconds) : 1f;
            return true;
        }

        /// <summary>
        /// Half-open, so the wake minute itself is no longer forced sleep. The defaults give 900 ≤
        /// minute &lt; 1200, which is 03:00 to 08:00 with a 12:00 day start.
        /// </summary>
        public bool IsForcedSleepMinute(float minutesFromDayStart) =>
            forcedSleepEnabled && minutesFromDayStart >= SleepStartMinute
            && minutesFromDayStart < SleepEndMinute;

        /// <summary>
        /// Bedtime runs from the voluntary time up to, but not including, the forced-sleep start:
        /// minutes 720 to 899 with the defaults.
        /// </summary>
        public bool CanSleepVoluntarily(float minutesFromDayStart) =>
            forcedSleepEnabled && IsInHalfOpenWindow(
                minutesFromDayStart, VoluntarySleepStartMinute, SleepStartMinute);

        public int VoluntarySleepStartMinute => MinutesFromDayStart(voluntarySleepTime);
        public int MidnightMinute => MinutesFromDayStart(new GameClockTime(0, 0));
        public int SleepStartMinute => MinutesFromDayStart(forcedSleepTime);

        /// <summary>
        /// The wake time is pushed a day later when it does not fall after the sleep start, so the
        /// night always has positive length. The defaults give 1200, and a wake at 13:00 would give
        /// 60 + 1440 = 1500.
        /// </summary>
        public int SleepEndMinute
        {
            get
            {
                int end = MinutesFromDayStart(wakeTime);
                return end > SleepStartMinute ? end : end + MinutesPerDay;
            }
        }

        /// <summary>
        /// Minutes shared by start..end and the forced-sleep window; 0 when they miss each other or
        /// sleep is disabled.
        /// </summary>
        private float SleepOverlapMinutes(int start, int end) =>
            forcedSleepEnabled
                ? Mathf.Max(0, Mathf.Min(end, SleepEndMinute) - Mathf.Max(start, SleepStartMinute))
                : 0f;

        public float SleepSeconds => Mathf.Max(1f, minimumSleepSeconds);

        /// Average game-clock speed across the whole sleep transition, ramps
        /// and night together, so that the night lasts SleepSeconds of real time.
        public float SleepAverageSpeed =>
            SleepAverageSpeedFor(
                (SleepEndMinute - SleepStartMinute) * RealSecondsPerGameMinute,
                SleepSeconds);

        /// Peak clock speed between the ramps that keeps the average at SleepAverageSpeed.
        public float EffectiveSleepPeakSpeed =>
            (SleepAverageSpeed - SleepRampFraction) / (1f - SleepRampFraction);

        /// <summary>
        /// Floors at 1 so the clock never runs slower than normal; a night shorter than the target
        /// simply runs at normal speed. With the defaults, 300 minutes × 0.1041667 = 31.25 s
        /// against a 10 s target gives 3.125.
        /// </summary>
        public static float SleepAverageSpeedFor(float nightSecondsAtNormalSpeed,
            float targetSeconds) =>
            Mathf.Max(1f, nightSecondsAtNormalSpeed / Mathf.Max(0.01f, targetSeconds));

        /// <summary>
        /// Fraction of the night's game minutes passed after a given fraction of its real time.
        /// Speed eases from 1 to the peak along a smoothstep over the first ramp, holds there, then
        /// eases back, and the three branches are that speed integrated. Dividing by the average
        /// makes 1 map to 1. With the defaults, average 3.125 and ramp 0.15 give a peak of 2.975 /
        /// 0.85 = 3.5. Progress 0.15 gives 0.3375 / 3.125 = 0.108, and progress 0.5 gives 1.5625 /
        /// 3.125 = 0.5.
        /// </summary>
        public float IntegratedSleepClockFraction(float progress)
        {
            float value = Mathf.Clamp01(progress);
            float ramp = SleepRampFraction;
            float peakSpeed = EffectiveSleepPeakSpeed;
            float average = SleepAverageSpeed;
            float integrated = value < ramp
                ? value + (peakSpeed - 1f) * ramp *
                    ((value / ramp) * (value / ramp) * (value / ramp)
                     - 0.5f * (value / ramp) * (value / ramp) * (value / ramp)
                     * (value / ramp))
                : value <= 1f - ramp
                    ? ramp * (peakSpeed + 1f) * 0.5f + (value - ramp) * peakSpeed
                    : average - ((1f - value) + (peakSpeed - 1f) * ramp *
                        ((1f - value) / ramp * ((1f - value) / ramp)
                         * ((1f - value) / ramp)
                         - 0.5f * (1f - value) / ramp * ((1f - value) / ramp)
                         * ((1f - value) / ramp) * ((1f - value) / ramp)));
            return Mathf.Clamp01(integrated / Mathf.Max(0.0001f, average));
        }

        /// <summary>
        /// Wraps into 0..1439 and corrects C#'s negative remainder. With a 12:00 start, 03:00 gives
        /// (180 − 720) % 1440 = −540, which becomes 900.
        /// </summary>
        public int MinutesFromDayStart(GameClockTime time)
        {
            int result = (time.ClockMinute - DayStartClockMinute) % MinutesPerDay;
            return result >= 0 ? result : result + MinutesPerDay;
        }

        /// <summary>
        /// A window whose end is at or before its start runs into the next day, so equal start and
        /// end times mean a full 1440-minute window.
        /// </summary>
        public void GetWindowMinutes(DayPhaseWindow window, out int startMinute, out int endMinute)
        {
            startMinute = MinutesFromDayStart(window.startTime);
            endMinute = MinutesFromDayStart(window.endTime);
            if (endMinute <= startMinute) endMinute += MinutesPerDay;
        }

        /// <summary>
        /// Instant events end where they start; ranged events wrap past the day the same way phase
        /// windows do.
        /// </summary>
        public void GetEventMinutes(DayTimelineEvent entry, out int startMinute, out int endMinute)
        {
            startMinute = MinutesFromDayStart(entry.startTime);
            endMinute = entry.kind == DayEventKind.Instant
                ? startMinute
                : MinutesFromDayStart(entry.endTime);
            if (entry.kind == DayEventKind.Ranged && endMinute <= startMinute)
                endMinute += MinutesPerDay;
        }

        /// <summary>
        /// Converts day-relative minutes back to a clock minute, flooring any fraction: day start
        /// 720 and 900.7 give 1620 % 1440 = 180, which is 03:00.
        /// </summary>
        public static int ClockMinuteOf(int dayStartClockMinute, float minutesFromDayStart)
        {
            int result = (dayStartClockMinute + Mathf.FloorToInt(minutesFromDayStart)) % MinutesPerDay;
            return result >= 0 ? result : result + MinutesPerDay;
        }

        /// <summary>
        /// Accepts any integer minute; −30 normalizes to 1410 and prints 23:30.
        /// </summary>
        public static string FormatClock(int clockMinute)
        {
            int normalized = clockMinute % MinutesPerDay;
            if (normalized < 0) normalized += MinutesPerDay;
            return $"{normalized / MinutesPerHour:00}:{normalized % MinutesPerHour:00}";
        }

        /// <summary>
        /// Clears the list, then adds the generated Bedtime and Sleep markers only when forced
        /// sleep is on, then an always-present Checkout range, and finally the authored events in
        /// their stored order.
        /// </summary>
        public void GetTimelineEvents(List<DayTimelineEvent> into)
        {
            into.Clear();
            if (forcedSleepEnabled)
            {
                into.Add(new DayTimelineEvent
                {
                    label = "Bedtime",
                    kind = DayEventKind.Instant,
                    startTime = voluntarySleepTime,
                    endTime = voluntarySleepTime,
                    color = bedtimeColor
                });
                into.Add(new DayTimelineEvent
                {
                    label = "Sleep",
                    kind = DayEventKind.Ranged,
                    startTime = forcedSleepTime,
                    endTime = wakeTime,
                    color = sleepColor
                });
            }
            into.Add(new DayTimelineEvent
            {
                label = "Checkout",
                kind = DayEventKind.Ranged,
                startTime = checkoutStartTime,
                endTime = checkoutEndTime,
                color = checkoutColor
            });
            into.AddRange(events);
        }

        /// <summary>
        /// Checks the same merged list the timeline shows, so generated markers can clash with
        /// authored ones; it builds a new list on each call.
        /// </summary>
        public bool IsDrawable(out string reason)
        {
            var entries = new List<DayTimelineEvent>();
            GetTimelineEvents(entries);
            return IsDrawable(entries, dayStartTime, out reason);
        }

        public bool IsSleepConfigurationValid(out string reason)
        {
            reason = string.Empty;
            if (!forcedSleepEnabled) return true;
            int sleepStart = SleepStartMinute;
            int sleepEnd = SleepEndMinute;
            // Voluntary bedtime must come strictly before the forced start, so the
            // CanSleepVoluntarily window is never empty.
            if (VoluntarySleepStartMinute >= sleepStart)
            {
                reason = "Voluntary bedtime must begin before the forced-sleep deadline.";
                return false;
            }
            // SleepEndMinute always lies after the start, so this fails only for a wake time that
            // fits by wrapping past the day's end, such as the 1500 of a 13:00 wake.
            if (sleepEnd <= sleepStart || sleepEnd > MinutesPerDay)
            {
                reason = "Forced sleep must end later within the same authored inn day.";
                return false;
            }
            // Passes as soon as any one phase window contains the whole night, boundaries
            // included.
            for (int i = 0; i < phases.Count; i++)
            {
                GetWindowMinutes(phases[i], out int start, out int end);
                if (start <= sleepStart && end >= sleepEnd) return true;
            }
            reason = "The complete forced-sleep window must sit inside one phase so its acceleration curve cannot restart at a phase boundary.";
            return false;
        }

        public bool IsChronologicallyValid(out string reason)
        {
            reason = string.Empty;
            if (phases.Count == 0)
            {
                reason = "The day has no phases.";
                return false;
            }
            // Phases must tile the day in list order: the first starts at minute 0, each starts
            // where the previous one ended, none passes 1440, and the last ends exactly at 1440.
            int nextStart = 0;
            for (int i = 0; i < phases.Count; i++)
            {
                GetWindowMinutes(phases[i], out int start, out int end);
                // Both a gap and an overlap between neighbouring phases fail here.
                if (start != nextStart)
                {
                    reason = $"Phase '{phases[i].phaseId}' starts at {phases[i].startTime}, but the "
                        + $"previous phase ends at {FormatClock(ClockMinuteOf(DayStartClockMinute, nextStart))}.";
                    return false;
                }
                if (end > MinutesPerDay)
                {
                    reason = $"Phase '{phases[i].phaseId}' extends beyond the end of the inn day.";
                    return false;
                }
                nextStart = end;
            }
            if (nextStart == MinutesPerDay) return true;
            reason = $"The last phase ends at {FormatClock(ClockMinuteOf(DayStartClockMinute, nextStart))}, "
                + "so the phase windows do not cover one complete day.";
            return false;
        }

        /// True when no two timeline entries conflict at the same start minute:
        /// two ranges may not start together, and an instant may not sit on the
        /// start of a range.
        public static bool IsDrawable(
            IReadOnlyList<DayTimelineEvent> entries, GameClockTime dayStart, out string reason)
        {
            reason = string.Empty;
            if (entries == null) return true;
            int dayStartMinute = dayStart.ClockMinute;
            // Compares every pair once. Two instants at the same start minute are allowed, while
            // two ranges, or an instant with a range, are not.
            for (int i = 0; i < entries.Count; i++)
                for (int j = i + 1; j < entries.Count; j++)
                {
                    DayTimelineEvent first = entries[i], second = entries[j];
                    int firstStart = MinutesFromDayStart(first.startTime.ClockMinute, dayStartMinute);
                    int secondStart = MinutesFromDayStart(second.startTime.ClockMinute, dayStartMinute);
                    if (firstStart != secondStart) continue;
                    if (first.kind == DayEventKind.Ranged && second.kind == DayEventKind.Ranged)
                    {
                        reason = $"'{first.label}' and '{second.label}' both start at {first.startTime}";
                        return false;
                    }
                    if (first.kind != second.kind)
                    {
                        reason = "instant '" + (first.kind == DayEventKind.Instant ? first.label : second.label)
                            + "' sits on the start of range '" + (first.kind == DayEventKind.Ranged ? first.label : second.label) + "'";
                        return false;
                    }
                }
            return true;
        }

        /// <summary>
        /// Same wrap as the instance method, but with the day start passed in so the static
        /// IsDrawable can use it.
        /// </summary>
        private static int MinutesFromDayStart(int clockMinute, int dayStartClockMinute)
        {
            int result = (clockMinute - dayStartClockMinute) % MinutesPerDay;
            return result >= 0 ? result : result + MinutesPerDay;
        }

        /// <summary>
        /// No wrap-around, so a start after the end gives an empty window.
        /// </summary>
        public static bool IsInHalfOpenWindow(float minute, float start, float end) =>
            minute >= start && minute < end;
    }
}
