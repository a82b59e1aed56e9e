/*
 * Completing the hold interaction on the server moves the held item's footstep multiplier into the
 * player's SilentShoesState, then despawns the item. The state keeps that multiplier and an
 * equipped flag in synced variables, and each peer applies them when spawned and whenever they
 * change. Applying scales the footstep emitter's loudness and swaps which boot visuals are shown.
 * LateUpdate reapplies the visuals every frame, and the execution order of 1000 runs it after
 * default-order scripts.
 */
using Interaction;
using Physical;
using Player;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    [PreserveAttribute]
    public sealed class SilentShoesInteraction : HeldItemInteraction
    {
        [SerializeField, Range(0f, 1f)] private float footstepMultiplier;

        public override string Prompt => "Wear silent shoes";
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override InteractionMode Mode => InteractionMode.Hold;
        public override int RequiredHands => 1;
        public float FootstepMultiplier => footstepMultiplier;

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Only the server completes this; a player without a SilentShoesState leaves the item
            // in hand, untouched.
            if (!isServer || player == null || item == null) return;
            var state = player.GetComponent<SilentShoesState>();
            if (state == null) return;
            // The float is passed by value, so the state keeps it after the item is despawned
            // below.
            state.ServerEquip(footstepMultiplier);
            item.ServerPrepareForDespawn();
            item.Despawn();
        }
    }

    [DefaultExecutionOrder(1000)]
    [PreserveAttribute]
    public sealed class SilentShoesState : global::PurrNet.NetworkBehaviour
    {
        [SerializeField] private Perception.MovementStimulusEmitter footsteps;
        [SerializeField] private GameObject[] equippedBoots;
        [SerializeField] private Renderer[] originalBoots;
        private Renderer firstPersonBoots;
        /// <summary>
        /// Starts at 1, so footsteps stay unscaled until the shoes are equipped.
        /// </summary>
        [SerializeField] private SyncVar<float> multiplier = new(1f);
        [SerializeField] private SyncVar<bool> equipped = new(false);

        public bool Equipped => equipped.value;
        /// <summary>
        /// Clamped on read, so a synced value outside 0..1 reads as the nearest bound.
        /// </summary>
        public float Multiplier => Mathf.Clamp01(multiplier.value);

        private void Awake()
        {
            if (footsteps == null)
                footsteps = GetComponent<Perception.MovementStimulusEmitter>();
        }

        protected override void OnSpawned()
        {
            multiplier.onChanged += Apply;
            equipped.onChanged += ApplyEquipped;
            // Applying the current values at spawn covers values already set before these handlers
            // were attached.
            Apply(multiplier.value);
            ApplyEquipped(equipped.value);
        }

        protected override void OnDespawned()
        {
            multiplier.onChanged -= Apply;
            equipped.onChanged -= ApplyEquipped;
        }

        public void ServerEquip(float value)
        {
            if (!isServer) return;
            equipped.value = true;
            // The stored multiplier is the value the shoes carry.
            multiplier.value = value;
            // Applied here at once instead of waiting on the change callbacks.
            Apply(multiplier.value);
            ApplyEquipped(true);
        }

        private void Apply(float value)
        {
            if (footsteps != null) footsteps.SetLoudnessMultiplier(value);
        }

        private void ApplyEquipped(bool value)
        {
            var player = GetComponent<NetworkPlayer>();
            if (equippedBoots != null)
            {
                foreach (GameObject boot in equippedBoots)
                {
                    // The new boots show only while equipped, and only if there is no
                    // NetworkPlayer or its role is playable.
                    if (boot != null) boot.SetActive(value && (player == null || player.IsPlayableRole));
                }
            }
            if (value && originalBoots != null)
            {
                foreach (Renderer boot in originalBoots)
                {
                    if (boot != null) boot.enabled = false;
                }
            }
            // The name search repeats on every equipped call until a renderer with exactly this
            // name is found; after that the cached one is reused.
            if (value && firstPersonBoots == null)
            {
                Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
                foreach (Renderer renderer in renderers)
                {
                    if (renderer.name == "Cube.005 (First Person)")
                    {
                        firstPersonBoots = renderer;
                        break;
                    }
                }
            }
            if (value && firstPersonBoots != null) firstPersonBoots.enabled = false;
        }

        private void LateUpdate()
        {
            // Runs every frame, so it overrides anything that switched these renderers back on
            // earlier in the frame.
            ApplyEquipped(equipped.value);
        }
    }
}
