using System;
using UnityEngine;

namespace Gameplay
{
    /// <summary>One quota period: the amount due and the number of run days it lasts.</summary>
    [Serializable]
    public struct QuotaPeriod : global::PurrNet.Packing.IPurrEquatable<QuotaPeriod>
    {
        [Min(0f)] public float targetAmount;
        [Min(1)] public int days;

        public bool PurrEquals(QuotaPeriod other) => other.targetAmount == targetAmount && other.days == days;
    }
}
