using System.Collections.Generic;
using PurrNet;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>
    /// A spot that needs cleaning: a puddle, a stain, a slop of something. Keeps its
    /// own decal projector, so it works on the floor, a wall or a ceiling. A mess knows
    /// its <see cref="Source"/> — the guest who left it.
    /// </summary>
    [Preserve]
    public sealed class Cleanable : Interaction.NetworkInteraction
    {
        /// <summary>
        /// Blood at or below this much left is wiped to zero in one pass. For example 0.4 dirt
        /// scrubbed by 0.2 leaves 0.2, which is at or under 0.25, so it becomes 0.
        /// </summary>
        public const float BloodCleanOpacityCutoff = 0.25f;

        [SerializeField] private CleanSurface surface = CleanSurface.Floor;
        [SerializeField, Range(0, 1)] private float initialDirt = 1f;
        [SerializeField] private SyncVar<float> dirt = new(1f);

        [SerializeField] private CleanableKind kind;
        [SerializeField] private bool despawnWhenClean;
        [SerializeField] private GameObject dirtyVisual;

        private static readonly HashSet<Cleanable> Live = new();
        private static readonly Unity.Profiling.ProfilerMarker DespawnMarker =
            new("DwarfInn.CleanableNetworkDespawn");

        private DecalProjector decal;

        public CleanSurface Surface => surface;
        public CleanableKind Kind => kind;
        public GuestActor Source { get; private set; }
        public float Dirt => Mathf.Clamp01(dirt.value);
        /// <summary>
        /// The small margin treats float leftovers near zero as clean, so prompts and visuals do
        /// not hang on a trace of dirt.
        /// </summary>
        public bool IsDirty => Dirt > 0.001f;

        public override string Prompt => "Clean";
        public override bool IsActionable => IsDirty;
        public override bool FocusOnly => true;

        public static System.Collections.Generic.IReadOnlyCollection<Cleanable> Active => Live;

        protected override void OnSpawned()
        {
            // Subscribed before the server writes the starting dirt, so that first change also
            // refreshes the visual.
            dirt.onChanged += OnDirtChanged;
            if (isServer) dirt.value = Mathf.Clamp01(initialDirt);
            // Live is static and shared by every instance; each spawn must be matched by the
            // Remove in OnDespawned, or despawned patches stay listed.
            Live.Add(this);
            ApplyVisual();
        }

        protected override void OnDespawned()
        {
            dirt.onChanged -= OnDirtChanged;
            Live.Remove(this);
            base.OnDespawned();
        }

        protected override bool CanInteractWith(Interaction.InteractionController player, out string reason)
        {
            reason = IsDirty ? string.Empty : "Already clean.";
            return IsDirty;
        }

        /// <summary>True when the given tool can clean this surface.</summary>
        public bool Accepts(CleanSurface tool) => IsDirty && (surface & tool) != 0;

        public void ServerSetSource(GuestActor guest)
        {
            if (isServer) Source = guest;
        }

        /// <summary>Take dirt off this patch. Returns true when some dirt was taken off.</summary>
        public bool ServerClean(float amount)
        {
            // Only the server changes dirt; clients see it through the SyncVar. A clean patch or a
            // zero amount reports no work done.
            if (!isServer || !IsDirty || amount <= 0) return false;
            dirt.value = RemainingAfter(dirt.value, amount, kind);
            if (IsDirty || !despawnWhenClean)
                return true;
            // Guards against despawning an object that is no longer spawned when a clean lands
            // twice.
            if (isSpawned)
            {
                using var _ = DespawnMarker.Auto();
                Despawn();
            }
            return true;
        }

        private void OnDirtChanged(float _) => ApplyVisual();

        private void ApplyVisual()
        {
            if (dirtyVisual) dirtyVisual.SetActive(IsDirty);
            // Looked up lazily, including inactive children, because ApplyVisual can run from
            // OnSpawned before any other setup.
            if (decal == null) decal = GetComponentInChildren<DecalProjector>(true);
            if (decal) decal.fadeFactor = Dirt;
        }

        /// <summary>Pure: how much is left after scrubbing off an amount. For tests.</summary>
        public static float RemainingAfter(float current, float amount) =>
            Mathf.Clamp01(Mathf.Clamp01(current) - Mathf.Max(0, amount));

        public static float RemainingAfter(float current, float amount, CleanableKind kind)
        {
            float remaining = RemainingAfter(current, amount);
            // The cutoff only applies when something was actually scrubbed, so a zero amount never
            // clears blood.
            return kind == CleanableKind.Blood
                && amount > 0
                && remaining <= BloodCleanOpacityCutoff
                ? 0
                : remaining;
        }
    }
}
