using UnityEngine;

namespace DwarfInn
{
    // Whether a guest should go and look at a noise they heard.
    public static class GuestHearing
    {
        // A guest in their own room answers any noise that is not ordinary; outside it, only a noise near them in the
        // corridor after bedtime is worth reading.
        public static bool ShouldInvestigate(bool ordinaryNoise, bool inGuestRoom, bool inCorridor, bool afterBedtime, float distance, float nearDistance)
        {
            if (inGuestRoom) return !ordinaryNoise;
            // A negative near distance is clamped to zero, so then only a noise at distance zero
            // qualifies.
            return inCorridor && afterBedtime && distance <= Mathf.Max(0f, nearDistance);
        }
    }
}
