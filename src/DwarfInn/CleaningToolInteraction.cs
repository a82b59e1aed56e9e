/*
 * A held, continuous cleaning tool. On the server, each tick sphere-casts along the player's aim,
 * takes the nearest hit that is not the player or the held item, and scrubs the Cleanable found
 * there. The amount grows with elapsed time, power and condition, and is divided by the seconds a
 * full patch of that kind takes. Blood spreads the clean to accepted blood patches within a radius
 * that share a surface. When the stain stops being dirty, tool condition is consumed. If the room
 * section reaches perfect clean, a chime plays for everyone.
 */
using System.Collections.Generic;
using DwarfInn;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;
using static Interaction.InteractionChannel;
using static Interaction.InteractionMode;

namespace DwarfInn
{
    /// <summary>
    /// A carriable cleaner: a mop, a towel, the emergency cleaner. Point it at
    /// whatever it can clean to scrub it clean again.
    /// </summary>
    [Preserve]
    [RequireComponent(typeof(PhysicalItem))]
    public sealed class CleaningToolInteraction : Interaction.HeldItemInteraction
    {
        [SerializeField] private InnCleaningConfig config;
        [SerializeField] private CleanSurface surfaces = CleanSurface.Floor;
        [Tooltip("A tool that only works on blood, like the emergency cleaner.")]
        [SerializeField] private bool bloodOnly;
        /// <summary>
        /// These hidden fallbacks apply only when no config is assigned. The properties below clamp
        /// them to the same minimums.
        /// </summary>
        [SerializeField, HideInInspector, Min(0.01f)] private float cleaningPower = 1;
        [SerializeField, HideInInspector, Min(0.5f)] private float range = 3f;
        [SerializeField, HideInInspector, Min(0)] private float nearbyBloodRadius = 0.25f;
        [SerializeField, HideInInspector, Min(0.1f)] private float dirtSeconds = 0.625f;
        [SerializeField, HideInInspector, Min(0.1f)] private float bloodSeconds = 0.625f;
        [SerializeField] private SyncVar<bool> scrubbing = new(false);
        /// <summary>
        /// This hit buffer is reused between casts. The cast reports at most 16 hits, so colliders
        /// beyond those are never considered.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[16];
        private readonly List<Cleanable> nearbyBlood = new();

        public override string Prompt => "Clean";
        public override Interaction.InteractionChannel Channel => Main;
        public override Interaction.InteractionMode Mode => Continuous;
        public override int RequiredHands => 1;
        public override bool RequiresFocusedTarget => false;

        public CleanSurface Surfaces => surfaces;
        public bool BloodOnly => bloodOnly;
        public InnCleaningConfig Config => config;
        public float DirtSeconds => config ? config.DirtSeconds : dirtSeconds;
        public float BloodSeconds => config ? config.BloodSeconds : bloodSeconds;
        public bool IsScrubbing => scrubbing.value;

        protected override void OnInteractionStarted(Interaction.InteractionController player)
        {
            base.OnInteractionStarted(player);
            if (isServer) scrubbing.value = true;
        }

        protected override void OnInteractionCompleted(Interaction.InteractionController player) { if (isServer) scrubbing.value = false; }
        protected override void OnInteractionCancelled(Interaction.InteractionController player) { if (isServer) scrubbing.value = false; }

        protected override bool AdvanceInteraction(Interaction.InteractionController player, float deltaTime, ref float progress)
        {
            // Progress is set to 1 and the method returns false on every path, whether or not a
            // stain was found.
            progress = 1;
            if (!isServer || !TryFindStain(player, out Cleanable stain)) return false;
            bool sectionResolved = RoomCleanlinessZone.TryFindSection(stain.transform.position, out Bounds section);
            // Mess is sampled before cleaning so that ReachedPerfectClean can compare the section
            // before and after this tick.
            float messBefore = sectionResolved ? RoomCleanlinessZone.MessIn(section) : 0f;
            bool wasDirty = stain.IsDirty;
            // Example: power 1, condition 1, DirtSeconds 0.625 and deltaTime 0.02 give 0.02 × 1 /
            // 0.625 = 0.032 dirt removed this tick.
            float amount = CleanAmount(deltaTime, stain.Kind,
                EffectivePower * ConditionEffectiveness, DirtSeconds, BloodSeconds);
            if (amount > 0) CleanSelectedAndNearbyBlood(stain, amount);
            // Condition is consumed once, on the tick that takes the stain from dirty to not
            // dirty. The Unity null check also counts a stain that no longer exists as clean.
            if (wasDirty && !(stain && stain.IsDirty)) ConsumeCondition(player, 1f);
            if (sectionResolved && RoomCleanlinessZone.ReachedPerfectClean(
                    messBefore, RoomCleanlinessZone.MessIn(section)))
                SectionCleanedObserversRpc(section.center);
            return false;
        }

        /// <summary>
        /// With runLocally, the calling server instance plays the chime as well as the observers.
        /// </summary>
        [ObserversRpc(runLocally: true)]
        private void SectionCleanedObserversRpc(Vector3 position)
        {
            InnSounds.PlayAt("Cleaning/CleanChime", position, 0.7f);
        }

        /// <summary>Seconds of scrubbing that a full patch of this kind takes.</summary>
        public static float CleanSeconds(CleanableKind kind, float dirtSeconds, float bloodSeconds) =>
            Mathf.Max(0.1f, kind == CleanableKind.Blood ? bloodSeconds : dirtSeconds);

        /// <summary>Seconds of holding needed for the target's remaining dirt. Pure, for tests.</summary>
        public static float HoldSeconds(CleanableKind kind, float dirt, float power,
            float dirtSeconds, float bloodSeconds) =>
            Mathf.Max(0.1f, CleanSeconds(kind, dirtSeconds, bloodSeconds) * Mathf.Clamp01(dirt) / Mathf.Max(0.01f, power));

        /// <summary>Dirt scrubbed off after <paramref name="heldSeconds"/> of a <paramref name="holdSeconds"/> clean. Pure, for tests.</summary>
        public static float ScrubbedDirt(float heldSeconds, float holdSeconds, float dirtAtStart)
        {
            // Example: 0.3 s held of a 0.6 s hold that started at dirt 0.8 gives 0.8 × 0.5 = 0.4.
            // The 0.01 floor prevents division by zero.
            return Mathf.Clamp01(dirtAtStart) * Mathf.Clamp01(heldSeconds / Mathf.Max(0.01f, holdSeconds));
        }

        /// <summary>Mess removed by the given seconds of scrubbing.</summary>
        public static float CleanAmount(float seconds, CleanableKind kind, float power,
            float dirtSeconds, float bloodSeconds) =>
            Mathf.Max(0, seconds) * Mathf.Max(0, power) / CleanSeconds(kind, dirtSeconds, bloodSeconds);

        /// <summary>
        /// A bloodOnly tool refuses every kind except blood, while other tools pass any kind.
        /// </summary>
        public static bool CanClean(CleanableKind kind, bool bloodOnly)
        {
            return !bloodOnly || kind == CleanableKind.Blood;
        }

        /// <summary>
        /// When a config is assigned, its values are used without these clamps. The clamps apply
        /// only to the serialized fallbacks.
        /// </summary>
        private float EffectivePower => config
            ? config.CleaningPower
            : Mathf.Max(0.01f, cleaningPower);

        private float EffectiveRange => config
            ? config.CleaningRange
            : Mathf.Max(0.5f, range);

        private float NearbyBloodRadius => config
            ? config.NearbyBloodRadius
            : Mathf.Max(0, nearbyBloodRadius);

        private void CleanSelectedAndNearbyBlood(Cleanable selected, float amount)
        {
            // Non-blood stains, or a radius of 0, clean only the selected patch.
            if (selected.Kind != CleanableKind.Blood || NearbyBloodRadius <= 0)
            {
                selected.ServerClean(amount);
                return;
            }
            // Matches are gathered first and cleaned afterwards, so the Active set is not being
            // walked while ServerClean may despawn patches.
            nearbyBlood.Clear();
            foreach (Cleanable candidate in Cleanable.Active)
                if (candidate
                    && Accepts(candidate)
                    && BelongsToBloodCluster(selected.Kind, selected.Surface,
                        selected.transform.position, candidate.Kind, candidate.Surface,
                        candidate.transform.position, NearbyBloodRadius))
                    nearbyBlood.Add(candidate);

            // The selected patch normally matches itself at distance zero, so it is cleaned here
            // along with its neighbours.
            for (int i = 0; i < nearbyBlood.Count; i++)
                if (nearbyBlood[i]) nearbyBlood[i].ServerClean(amount);
        }

        public static bool BelongsToBloodCluster(CleanableKind selectedKind,
            CleanSurface selectedSurface, Vector3 selectedPosition, CleanableKind candidateKind,
            CleanSurface candidateSurface, Vector3 candidatePosition, float radius)
        {
            // Surfaces overlap when their flags share a bit. Squared distances are compared to
            // avoid a square root. Example: radius 0.25 admits a patch 0.2 away, because 0.04 ≤
            // 0.0625.
            return selectedKind == CleanableKind.Blood
                && candidateKind == CleanableKind.Blood
                && (selectedSurface & candidateSurface) != 0
                && (candidatePosition - selectedPosition).sqrMagnitude
                    <= Mathf.Max(0, radius) * Mathf.Max(0, radius);
        }

        private bool Accepts(Cleanable candidate)
        {
            // The patch must still be dirty, its surface flags must overlap the tool's, and a
            // blood-only tool needs blood.
            return candidate && candidate.Accepts(surfaces) && CanClean(candidate.Kind, bloodOnly);
        }

        /// <summary>A clean is a hold: the player has to stay aimed at the stain.</summary>
        private bool TryFindStain(Interaction.InteractionController player, out Cleanable stain)
        {
            stain = null;
            if (!player) return false;
            Ray ray = player.AimRay;
            // The cast uses a sphere of radius 0.12 against all layers, ignores triggers, and
            // reaches as far as the effective range.
            int count = Physics.SphereCastNonAlloc(ray.origin, 0.12f, ray.direction,
                hits, EffectiveRange, ~0, QueryTriggerInteraction.Ignore);

            // Walls and floors stop the cast; the player and the held tool are skipped.
            float nearest = float.PositiveInfinity;
            RaycastHit solid = default;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                // NonAlloc hits come back unordered, so the loop tracks the closest acceptable hit
                // itself.
                if (!hit.transform || hit.distance >= nearest) continue;
                if (hit.transform == player.transform || hit.transform.IsChildOf(player.transform)) continue;
                PhysicalItem held = player.HeldItem;
                if (held && (hit.transform == held.transform || hit.transform.IsChildOf(held.transform))) continue;
                nearest = hit.distance;
                solid = hit;
            }

            // This case means nothing was hit except the player and the held tool.
            if (nearest == float.PositiveInfinity) return false;
            var candidate = solid.transform.GetComponentInParent<Cleanable>();
            // Only the nearest solid hit counts, so a stain behind another collider is not
            // reached.
            if (!Accepts(candidate)
                || !candidate.CanInteractAt(player, solid.point, out _))
                return false;

            stain = candidate;
            return true;
        }
    }
}
