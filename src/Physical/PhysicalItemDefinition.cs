/*
 * Per-item asset that describes how a physical item is shown, carried, stowed, thrown, dragged and
 * simulated when loose. Most getters re-clamp their serialized values, so consumers get usable
 * numbers even when the raw data falls outside the inspector limits. Throwing is derived from how
 * long the release button is held: GetThrowCharge maps that time to a 0–1 charge, and
 * GetThrowImpulse turns the charge into an impulse. CanStowWith decides which carriers may hold
 * the item, and HasAnyTag matches the item against an inventory's accepted tags.
 */
using System.Collections.Generic;
using Interaction;
using UnityEngine;
using UnityEngine.Serialization;

namespace Physical
{
    [CreateAssetMenu(menuName = "Project S/Items/Physical Item")]
    public sealed class PhysicalItemDefinition : ScriptableObject
    {
        [Tooltip("Player-facing name used by interaction prompts and inventory. This is independent of both the scene object name and the asset file name.")]
        [SerializeField] private string displayName;
        [Tooltip("Square presentation used by the inventory and held-item HUD.")]
        [SerializeField] private Sprite icon;
        [SerializeField] private CarryMode carryMode;
        [SerializeField] private List<ItemTag> tags = new();
        [Tooltip("Whether this item may sit in an inventory slot at all. Clear it for things a game wants carried in the open — a body, a keg, a coffin — without the shared layer needing to know what any of those are.")]
        [SerializeField] private bool canStow = true;
        [Tooltip("If set, the item may only be stowed by a carrier accepting one of these tags. Lets a game restrict categories to particular containers without hardcoding the categories here.")]
        [SerializeField] private List<ItemTag> stowRequiresTags = new();
        [Tooltip("Shared mass and contact-response tuning. Edit the profile once to retune every item in this weight class.")]
        [SerializeField] private PhysicalWeightProfile weightProfile;
        [SerializeField, Range(0.1f, 1f)] private float movementMultiplier = 1f;
        [SerializeField, Min(0f)] private float minimumThrowImpulse = 3f;
        /// <summary>
        /// Assets that saved this value under the name throwImpulse still load it into this field.
        /// </summary>
        [FormerlySerializedAs("throwImpulse")]
        [SerializeField, Min(0f)] private float maximumThrowImpulse = 8f;
        [Tooltip("Allows this light item to be thrown by holding the release button. Turn it off for fragile or non-throwable props.")]
        [SerializeField] private bool canThrow = true;
        [SerializeField, Min(0.21f)] private float fullChargeDuration = 1.2f;
        [SerializeField, Min(0f)] private float dropTapDuration = 0.2f;
        [SerializeField] private InteractionChannel pickupChannel;
        [SerializeField, Min(0.5f)] private float maximumCarrierSeparation = 3f;
        [Header("Dragging")]
        [SerializeField] private bool cancelDragOnLookAway;
        [SerializeField, Range(15f, 180f)] private float dragLookAwayAngle = 75f;
        [Header("Free Body Physics")]
        [SerializeField] private bool useConfiguredPhysics;
        [SerializeField, Min(0f)] private float freeLinearDamping = 0.6f;
        [SerializeField, Min(0f)] private float freeAngularDamping = 3.5f;
        [SerializeField, Min(0.1f)] private float maximumAngularVelocity = 4f;
        [SerializeField] private CollisionDetectionMode freeCollisionDetection = CollisionDetectionMode.ContinuousSpeculative;
        [SerializeField, Min(1)] private int solverIterations = 10;
        [SerializeField, Min(1)] private int solverVelocityIterations = 4;
        [SerializeField] private global::PurrNet.RigidbodyRotationCorrection receiverRotationCorrection = global::PurrNet.RigidbodyRotationCorrection.RequestOwner;

        /// <summary>
        /// A blank or whitespace-only display name falls back to the asset's own name; otherwise
        /// the name is trimmed, so "  Lantern " reads as "Lantern".
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? name : displayName.Trim();
        public Sprite Icon => icon;
        public CarryMode CarryMode => carryMode;
        public IReadOnlyList<ItemTag> Tags => tags;
        public PhysicalWeightProfile WeightProfile => weightProfile;
        public float MovementMultiplier => movementMultiplier;
        /// <summary>
        /// Only light items can be thrown, whatever the flag says.
        /// </summary>
        public bool CanThrow => carryMode == CarryMode.Light && canThrow;
        public float MinimumThrowImpulse => minimumThrowImpulse;
        /// <summary>
        /// Raising the maximum to at least the minimum keeps the lerp in GetThrowImpulse from
        /// running backwards: with a minimum of 3 and a maximum of 2, every throw uses 3.
        /// </summary>
        public float MaximumThrowImpulse => Mathf.Max(minimumThrowImpulse, maximumThrowImpulse);
        /// <summary>
        /// Keeping the full-charge time at least 0.01 s past the tap time keeps the divisor in
        /// GetThrowCharge positive. With a tap of 0.2 and full charge set to 0.1, the getter
        /// returns 0.21.
        /// </summary>
        public float FullChargeDuration => Mathf.Max(dropTapDuration + 0.01f, fullChargeDuration);
        public float DropTapDuration => dropTapDuration;
        public InteractionChannel PickupChannel => pickupChannel;
        public float MaximumCarrierSeparation => maximumCarrierSeparation;
        public bool CancelDragOnLookAway => cancelDragOnLookAway;
        public float DragLookAwayAngle => dragLookAwayAngle;
        public bool UseConfiguredPhysics => useConfiguredPhysics;
        /// <summary>
        /// These getters repeat the inspector minimums, so damping is never negative, angular
        /// velocity is at least 0.1 and solver iterations are at least 1.
        /// </summary>
        public float FreeLinearDamping => Mathf.Max(0f, freeLinearDamping);
        public float FreeAngularDamping => Mathf.Max(0f, freeAngularDamping);
        public float MaximumAngularVelocity => Mathf.Max(0.1f, maximumAngularVelocity);
        public CollisionDetectionMode FreeCollisionDetection => freeCollisionDetection;
        public int SolverIterations => Mathf.Max(1, solverIterations);
        public int SolverVelocityIterations => Mathf.Max(1, solverVelocityIterations);
        public global::PurrNet.RigidbodyRotationCorrection ReceiverRotationCorrection => receiverRotationCorrection;

        /// <summary>
        /// The tag must test true before the list is searched, so an unset tag never counts as
        /// present.
        /// </summary>
        public bool HasTag(ItemTag tag) => tag && tags.Contains(tag);

        /// <summary>
        /// The charge is 0 up to the tap time and then rises linearly to 1 at the full-charge time.
        /// With a tap of 0.2 and full charge of 1.2, holding for 0.7 s gives (0.7 − 0.2) / 1.0 =
        /// 0.5.
        /// </summary>
        public float GetThrowCharge(float heldSeconds)
            => Mathf.Clamp01((heldSeconds - DropTapDuration) / (FullChargeDuration - DropTapDuration));

        /// <summary>
        /// With impulses of 3 and 8, a charge of 0.5 gives 5.5; any hold at or below the tap time
        /// gives the minimum of 3.
        /// </summary>
        public float GetThrowImpulse(float heldSeconds)
            => Mathf.Lerp(MinimumThrowImpulse, MaximumThrowImpulse, GetThrowCharge(heldSeconds));

        public bool CanStow => canStow;

        // Whether the item may go in a particular carrier, given its tags. An explicit list narrows a
        // category to the carriers that name it; with no list, any stowable item fits any inventory.
        public bool CanStowWith(IReadOnlyList<ItemTag> carrierTags)
        {
            // A non-stowable item is refused before any tag lists are read.
            if (!canStow)
            {
                return false;
            }

            // A missing or empty requirement list puts no limit on carriers.
            if (stowRequiresTags == null || stowRequiresTags.Count == 0)
            {
                return true;
            }

            // Once requirements exist, a carrier with no tag list can never satisfy them.
            if (carrierTags == null)
            {
                return false;
            }

            for (int c = 0; c < stowRequiresTags.Count; c++)
            {
                for (int i = 0; i < carrierTags.Count; i++)
                {
                    // Unset entries in the requirement list are skipped, so they never match an
                    // unset carrier tag.
                    if (stowRequiresTags[c] && stowRequiresTags[c] == carrierTags[i])
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // Whether any of an accepting inventory's tags match one of this item's tags. An empty accepting
        // list is read as "anything", which keeps an inventory without an explicit list permissive.
        public bool HasAnyTag(IReadOnlyList<ItemTag> accepted)
        {
            if (accepted == null || accepted.Count == 0)
            {
                return true;
            }

            for (int i = 0; i < accepted.Count; i++)
            {
                // This goes through HasTag, so unset entries in the accepted list never match.
                if (HasTag(accepted[i]))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
