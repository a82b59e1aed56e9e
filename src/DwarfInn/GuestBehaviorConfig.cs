/*
 * Holds designer-tuned numbers for guest behavior as a project asset and hands them out only
 * through read-only properties that clamp each value when it is read. Paired ranges are stored as
 * Vector2 values, x being the lower bound and y the upper, and go through OrderedNonNegative, so a
 * pair typed backwards or below zero still gives a usable minimum and maximum. Because the
 * clamping happens on every read, the serialized fields keep whatever was authored, and nothing
 * has to validate the asset before its values are used.
 */
using UnityEngine;

namespace DwarfInn
{
    // Authorable sampling ranges for guest behavior. A configuration is
    // optional: without one, each ActorSeekTask keeps its serialized seconds
    // range and guests keep no independent nightly plan, so existing lobby
    // scenes behave exactly as before.
    [CreateAssetMenu(fileName = "Guest Behavior Config", menuName = "Dwarf Inn/Guest Behavior Config")]
    public sealed class GuestBehaviorConfig : ScriptableObject
    {
        [Header("Lobby and Sitting")]
        [SerializeField]
        [Range(0f, 1f)]
        private float sitChance = 0.3f;

        /// <summary>
        /// Seconds, read through PauseSeconds; the ordering in OrderedNonNegative means (8, 3)
        /// authored here still reads as (3, 8).
        /// </summary>
        [SerializeField]
        private Vector2 pauseSeconds = new(3f, 8f);

        [SerializeField]
        private Vector2 sitSeconds = new(8f, 20f);

        /// <summary>
        /// Minutes, unlike the seconds ranges above, so a reader of LobbyPatrolMinutes must convert
        /// before comparing against seconds-based timers.
        /// </summary>
        [SerializeField]
        private Vector2 lobbyPatrolMinutes = new(60f, 120f);

        [Header("Room Outings")]
        [SerializeField]
        private Vector2 outingMinutes = new(20f, 60f);

        /// <summary>
        /// Both outing timings are floored at zero when read, so zero is allowed and negative
        /// values read as zero.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float minutesBetweenOutings = 120f;

        [SerializeField]
        [Min(0f)]
        private float outingMarginMinutes = 15f;

        [SerializeField]
        [Range(0f, 1f)]
        private float outingChancePerHour = 0.6f;

        [Header("Investigation")]
        [SerializeField]
        [Min(0f)]
        private float investigationDwellSeconds = 5f;

        [SerializeField]
        [Min(0f)]
        private float investigationGiveUpSeconds = 10f;

        [SerializeField]
        [Min(0f)]
        private float distractionSeconds = 2f;

        [SerializeField]
        [Min(0f)]
        private float corridorHearingDistance = 8f;

        [Header("Fear and Fleeing")]
        [SerializeField]
        [Range(0f, 1f)]
        private float fleeAwarenessThreshold = 0.75f;

        /// <summary>
        /// The Min attribute only limits the inspector, so FleeDistance also floors at 1; a value
        /// set any other way below 1 still reads as 1.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        private float fleeDistance = 8f;

        [Header("Sleep and Waking")]
        [SerializeField]
        [Min(0f)]
        private float resleepMinutes = 30f;

        [SerializeField]
        [Min(0f)]
        private float passOutMinutes = 60f;

        /// <summary>
        /// Floored at 0.1 both in the inspector and in WakeNoise, so the value read is never zero.
        /// </summary>
        [SerializeField]
        [Min(0.1f)]
        private float wakeNoise = 12f;

        [SerializeField]
        [Min(0f)]
        private float quietPerSecond = 4f;

        [Header("Mess")]
        [SerializeField]
        [Min(1)]
        private int messIntervalMinutes = 120;

        /// <summary>
        /// Zero is allowed here, unlike the interval above it, which is floored at one minute.
        /// </summary>
        [SerializeField]
        [Min(0)]
        private int maximumMessPerStay = 5;

        [Header("Reserved - Currently Not Used By Guest Logic")]
        [Tooltip("Kept for a possible awareness-gated investigation. Guest investigation currently begins from knowledge state instead.")]
        [SerializeField]
        [Range(0f, 1f)]
        private float investigateAwarenessThreshold = 0.2f;

        [Tooltip("Kept for the planned timed calm-down path. The current investigation state calms down when its dwell ends.")]
        [SerializeField]
        [Min(0f)]
        private float calmDownSeconds = 5f;

        /// <summary>
        /// Range only restricts inspector editing, so the clamp keeps any value outside 0 to 1
        /// within that interval when it is read.
        /// </summary>
        public float SitChance => Mathf.Clamp01(sitChance);

        public Vector2 PauseSeconds => OrderedNonNegative(pauseSeconds);

        public Vector2 SitSeconds => OrderedNonNegative(sitSeconds);

        public Vector2 LobbyPatrolMinutes => OrderedNonNegative(lobbyPatrolMinutes);

        public Vector2 OutingMinutes => OrderedNonNegative(outingMinutes);

        public float MinutesBetweenOutings => Mathf.Max(0f, minutesBetweenOutings);

        public float OutingMarginMinutes => Mathf.Max(0f, outingMarginMinutes);

        public float OutingChancePerHour => Mathf.Clamp01(outingChancePerHour);

        public float InvestigationDwellSeconds => Mathf.Max(0f, investigationDwellSeconds);

        public float InvestigationGiveUpSeconds => Mathf.Max(0f, investigationGiveUpSeconds);

        public float DistractionSeconds => Mathf.Max(0f, distractionSeconds);

        public float CorridorHearingDistance => Mathf.Max(0f, corridorHearingDistance);

        public float FleeAwarenessThreshold => Mathf.Clamp01(fleeAwarenessThreshold);

        public float FleeDistance => Mathf.Max(1f, fleeDistance);

        public float ResleepMinutes => Mathf.Max(0f, resleepMinutes);

        public float PassOutMinutes => Mathf.Max(0f, passOutMinutes);

        public float WakeNoise => Mathf.Max(0.1f, wakeNoise);

        public float QuietPerSecond => Mathf.Max(0f, quietPerSecond);

        /// <summary>
        /// Floored at 1 so the interval read is always at least one minute.
        /// </summary>
        public int MessIntervalMinutes => Mathf.Max(1, messIntervalMinutes);

        public int MaximumMessPerStay => Mathf.Max(0, maximumMessPerStay);

        public float InvestigateAwarenessThreshold => Mathf.Clamp01(investigateAwarenessThreshold);

        public float CalmDownSeconds => Mathf.Max(0f, calmDownSeconds);

        /// <summary>
        /// Worked cases: (8, 3) gives minimum 3 and maximum 8; (5, -2) gives minimum max(0, -2) = 0
        /// and maximum 5; (-4, -1) gives 0 and max(0, -1) = 0, so (0, 0). The maximum is taken
        /// against the minimum, so it is never below it.
        /// </summary>
        private static Vector2 OrderedNonNegative(Vector2 range)
        {
            float minimum = Mathf.Max(0f, Mathf.Min(range.x, range.y));
            float maximum = Mathf.Max(minimum, Mathf.Max(range.x, range.y));
            return new Vector2(minimum, maximum);
        }
    }
}
