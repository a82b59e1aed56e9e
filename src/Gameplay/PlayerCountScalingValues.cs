/*
 * Three float multipliers for one party size, with a Default of 1f each and exact per-field
 * equality for PurrNet.
 */
using System;

namespace Gameplay
{
    /// <summary>The run multipliers for one party size. Default leaves every authored value as it is.</summary>
    [Serializable]
    public struct PlayerCountScalingValues : global::PurrNet.Packing.IPurrEquatable<PlayerCountScalingValues>
    {
        public float incidentFrequencyMultiplier;
        public float availableTimeMultiplier;
        public float workDurationMultiplier;

        /// <summary>
        /// Each access returns a new instance. default(PlayerCountScalingValues) has all three
        /// fields at 0f, not 1f, so it is not the same as Default.
        /// </summary>
        public static PlayerCountScalingValues Default => new()
        {
            incidentFrequencyMultiplier = 1f,
            availableTimeMultiplier = 1f,
            workDurationMultiplier = 1f,
        };

        /// <summary>
        /// Compares each field with exact ==, so a value with a NaN field is unequal even to
        /// itself.
        /// </summary>
        public bool PurrEquals(PlayerCountScalingValues other) =>
            other.incidentFrequencyMultiplier == incidentFrequencyMultiplier &&
            other.availableTimeMultiplier == availableTimeMultiplier &&
            other.workDurationMultiplier == workDurationMultiplier;
    }
}
