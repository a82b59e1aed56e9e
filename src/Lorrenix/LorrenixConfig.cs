/*
 * Holds the mode's tunable numbers in an asset, together with static rule functions that clamp
 * their inputs and return new values without keeping any state.
 */
using UnityEngine;

namespace Lorrenix
{
    [CreateAssetMenu(menuName = "Project S/Lorrenix/Configuration")]
    public sealed class LorrenixConfig : ScriptableObject
    {
        public float shipSpeed = 5f, acceleration = 1.2f, turnSpeed = 18f;
        /// <summary>
        /// The inspector keeps this at 200 or more.
        /// </summary>
        [Min(200f)] public float destinationDistance = 800f;
        public float calmAmplitude = .18f, roughAmplitude = .65f;
        public float ropeSpring = 450f, ropeDamping = 75f, ropeBreakForce = 900f, ropeExtension = 1.2f;
        public float wineImpactThreshold = 2.8f, sugarImpactThreshold = 4f, impactDamage = 14f;
        public float waterDamagePerSecond = 2f, swimSeconds = 30f, rescueSeconds = 15f;
        public float swimSpeed = 2.4f, fastSwimSpeed = 3.5f;
        public int boxValue = 10, deathPenalty = 5, ropePrice = 2, startingRopes = 6;
    }

    public static class LorrenixRules
    {
        public static bool NeedsHubCrewRecovery(LorrenixPhase phase, int connected, int alive)
        {
            // Recovery applies only in the Nassau hub phases, with someone connected but nobody
            // alive.
            return connected > 0 && alive == 0 && phase <= LorrenixPhase.Loading;
        }

        /// <summary>
        /// Negative counts count as zero, and the total never drops below zero. With 12 boxes, 2
        /// deaths and the defaults: 120 − 10 = 110.
        /// </summary>
        public static int Payment(int boxes, int deaths, int value = 10, int penalty = 5)
        {
            return Mathf.Max(0, Mathf.Max(0, boxes) * value - Mathf.Max(0, deaths) * penalty);
        }

        /// <summary>
        /// Only speed above the threshold does damage. Integrity 100, speed 4.8, threshold 2.8 and
        /// damage 14 give 100 − 2 × 14 = 72.
        /// </summary>
        public static float ImpactIntegrity(float integrity, float speed, float threshold, float damage)
        {
            return Mathf.Max(0, integrity - Mathf.Max(0, speed - threshold) * Mathf.Max(0, damage));
        }

        /// <summary>
        /// Only the part of the velocity along the normal counts, and its sign is dropped. A
        /// non-finite result becomes 0.
        /// </summary>
        public static float NormalImpactSpeed(Vector3 relativeVelocity, Vector3 normal)
        {
            float speed = Mathf.Abs(Vector3.Dot(relativeVelocity, normal.normalized));
            return float.IsFinite(speed) ? speed : 0;
        }
        /// <summary>
        /// A force or extension exactly at its limit does not break the rope.
        /// </summary>
        public static bool RopeBreaks(float force, float extension, float limit, float maximumExtension)
        {
            return force > limit || extension > maximumExtension;
        }
        /// <summary>
        /// Each call drains deltaTime/seconds of stamina, times 1.7 when fast and 1.5 when
        /// carrying. Over 1 s with 30 s, fast and carrying: 1.7 × 1.5 / 30 = 0.085. seconds is
        /// floored at 0.1.
        /// </summary>
        public static float SwimmingStamina(float current, float deltaTime, float seconds, bool fast, bool carrying)
        {
            return Mathf.Clamp01(current - Mathf.Max(0, deltaTime) * (fast ? 1.7f : 1f) * (carrying ? 1.5f : 1f) / Mathf.Max(.1f, seconds));
        }
        /// <summary>
        /// A negative deltaTime is ignored, so the value never grows.
        /// </summary>
        public static float Countdown(float remaining, float deltaTime)
        {
            return Mathf.Max(0, remaining - Mathf.Max(0, deltaTime));
        }
        public static float SeawaterIntegrity(float current, float deltaTime, float rate)
        {
            return Mathf.Max(0, current - Mathf.Max(0, deltaTime) * Mathf.Max(0, rate));
        }
        public static bool BuyRope(int wallet, int ropes, int price, out int nextWallet, out int nextRopes)
        {
            nextWallet = wallet; nextRopes = ropes;
            // The outputs are set to the inputs first, so a refusal leaves them unchanged. A count
            // at int.MaxValue is refused so the increment cannot overflow.
            if (price < 1 || wallet < price || ropes < 0 || ropes == int.MaxValue) return false;
            nextWallet -= price; nextRopes++; return true;
        }
    }
}
