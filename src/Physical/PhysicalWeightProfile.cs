/*
 * Shared asset that holds one weight class's mass, player-push response, cooperative-push rules
 * and depenetration cap, reached through an item's WeightProfile. Each getter re-applies the
 * inspector bounds, so consumers never see zero mass or a negative multiplier.
 */
using UnityEngine;

namespace Physical
{
    [CreateAssetMenu(menuName = "Project S/Items/Physical Weight Profile")]
    public sealed class PhysicalWeightProfile : ScriptableObject
    {
        [SerializeField, Min(0.01f)] private float mass = 1f;
        [Tooltip("Scales the force a walking player may transfer to this weight class.")]
        [SerializeField, Min(0f)] private float playerPushForceMultiplier = 1f;
        [Tooltip("Maximum horizontal speed caused by walking contact, relative to the player's contact speed.")]
        [SerializeField, Min(0f)] private float playerPushSpeedMultiplier = 0.8f;
        [Tooltip("Distinct players that must be pushing within the cooperation window before it moves.")]
        [SerializeField, Range(1, 4)] private int requiredPushers = 1;
        [Tooltip("How recently another player must have pushed to count as helping.")]
        [SerializeField, Min(0.02f)] private float cooperationWindowSeconds = 0.25f;
        [Tooltip("Caps the speed PhysX may use to separate an overlapping body. Low values prevent spawn or contact explosions.")]
        [SerializeField, Min(0f)] private float maximumDepenetrationVelocity = 2f;

        /// <summary>
        /// The 0.01 floor keeps the mass positive even when the serialized value is zero.
        /// </summary>
        public float Mass => Mathf.Max(0.01f, mass);
        public float PlayerPushForceMultiplier => Mathf.Max(0f, playerPushForceMultiplier);
        public float PlayerPushSpeedMultiplier => Mathf.Max(0f, playerPushSpeedMultiplier);
        /// <summary>
        /// A serialized 0 reads as 1 and a 6 reads as 4, matching the inspector range.
        /// </summary>
        public int RequiredPushers => Mathf.Clamp(requiredPushers, 1, 4);
        public float CooperationWindowSeconds => Mathf.Max(0.02f, cooperationWindowSeconds);
        public float MaximumDepenetrationVelocity => Mathf.Max(0f, maximumDepenetrationVelocity);
    }
}
