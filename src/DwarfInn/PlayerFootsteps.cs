using PurrNet;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// The sound of a player's own feet — walking, running, landing, crouching — the held potion
    /// sloshing, and the mop or cloth while cleaning.
    ///
    /// Steps and landings come from PlayerPresentation's events; the ground under the player picks
    /// between the wooden floor and the garden's grass.
    /// </summary>
    public sealed class PlayerFootsteps : MonoBehaviour
    {
        [SerializeField] private Player.PlayerPresentation presentation;
        [SerializeField] private Player.NetworkPlayer player;
        [SerializeField] private Interaction.InteractionController controller;

        /// <summary>
        /// Speed, in m/s, above which steps sound like running.
        /// </summary>
        [Tooltip("Speed, in m/s, above which steps sound like running.")]
        [SerializeField, Min(0f)] private float runSpeed = 5f;

        public const int Variants = 6;

        /// <summary>
        /// Take counts must match the numbered clips available in each bank, since Variant picks
        /// among that many.
        /// </summary>
        public const int WoodTakes = 10;
        public const int GrassTakes = 4;
        public const int WaterTakes = 3;

        private const string Wood = "Walking on Wooden Floor/Wood";
        private const string Grass = "Walking on Grass/Grass";
        private const string Water = "Potions/Water";

        // One-shots — no IsLoop — because a landing is a single impact, not a cycle.
        public const string WoodLanding = "Landing/Wood";
        public const string GrassLanding = "Landing/Grass";

        private Mosaic.Audios.Runtime.Core.Handles.Abstractions.IAudioHandle mopping;
        private bool mopIsDown;
        private bool cleaningWithCloth;
        private float mopLoopStartsAt;
        /// <summary>
        /// Sequence state persists across steps, so sloshing is paced by its own ticks rather than
        /// each footstep.
        /// </summary>
        private readonly SoundSequence slosh = new SoundSequence();

        private float surfaceCheckedAt = -10f;
        private bool onGrass;

        void Awake()
        {
            if (!presentation) presentation = GetComponent<Player.PlayerPresentation>();
            if (!player) player = GetComponent<Player.NetworkPlayer>();
            if (!controller) controller = GetComponent<Interaction.InteractionController>();
        }

        void OnEnable()
        {
            if (!presentation) return;
            presentation.Stepped += OnStepped;
            presentation.Landed += OnLanded;
            presentation.HitConfirmed += OnHitConfirmed;
        }

        void OnDisable()
        {
            if (presentation)
            {
                presentation.Stepped -= OnStepped;
                presentation.Landed -= OnLanded;
                presentation.HitConfirmed -= OnHitConfirmed;
            }
            // Stops the loop on disable so a mop sound never outlives the component.
            InnSounds.StopLoop(ref mopping);
            mopIsDown = false;
        }

        /// <summary>
        /// Mopping is driven from Update because the tool's Scrubbing state is a local prediction a
        /// held-down button drives every frame — a looping source has no event to attach a mop stroke to,
        /// so it is polled here and started/stopped on the edges of that state rather than per frame.
        /// </summary>
        void Update()
        {
            if (!player) return;
            CleaningToolInteraction tool = controller && controller.HeldItem
                ? controller.HeldItem.GetComponent<CleaningToolInteraction>() : null;
            // No held item, or one that is not a cleaning tool, counts as not scrubbing, which
            // ends any playing loop.
            Mopping(tool && tool.IsScrubbing, tool && tool.BloodOnly);
        }

        private void OnStepped(float speed, bool crouching)
        {
            float volume = StepLoudness(speed, crouching, runSpeed);
            (string bank, int takes) = SurfaceSound(OnGrass());
            // Uses only silent shoes; crouching is already in StepLoudness, so it is not applied
            // twice.
            InnSounds.PlayAt(InnSounds.Variant(bank, takes), transform.position, volume * MovementVolume, 0f);
            bool carryingPotion = controller && controller.HeldItem
                                  && controller.HeldItem.GetComponent<ThrownPotion>();
            slosh.Tick(
                ShouldSloshOnStep(carryingPotion, speed, crouching, runSpeed),
                Water,
                WaterTakes,
                transform.position + Vector3.up,
                0.9f);
        }

        public void PlayPotionJumpSound()
        {
            if (!controller || !controller.HeldItem || !controller.HeldItem.GetComponent<ThrownPotion>())
                return;
            InnSounds.PlayAt(
                InnSounds.Variant(Water, WaterTakes),
                transform.position + Vector3.up,
                0.9f,
                0.04f);
        }

        public static bool ShouldSloshOnStep(
            bool carryingPotion, float speed, bool crouching, float runSpeed) =>
            carryingPotion && !crouching && speed >= Mathf.Max(0f, runSpeed);

        private void Mopping(bool scrubbing, bool cloth)
        {
            // Wiping blood with cloth and mopping a stain are different motions with different contact
            // sounds, and holding the button long enough for stain removal to take over must not keep
            // playing the wipe loop — so the same scrub is re-aimed at whichever sound fits the motion.
            if (mopIsDown && scrubbing && cleaningWithCloth != cloth)
            {
                InnSounds.StopLoop(ref mopping);
                mopIsDown = false;
            }
            if (scrubbing)
            {
                if (!mopIsDown)
                {
                    mopIsDown = true;
                    cleaningWithCloth = cloth;
                    if (cloth)
                    {
                        // The wipe stroke itself plays from the animation, not from this button; the loop
                        // starts from the next frame on.
                        mopLoopStartsAt = Time.time;
                        return;
                    }
                    else
                    {
                        // Each press is one mop stroke, and the hit lands when the clip's contact frame
                        // does. The loop is delayed by exactly that contact time: started on the press, it
                        // would sit under the hit and then shear off against it.
                        AudioClip hit = InnSounds.Clip("Cleaning/MopHit");
                        InnSounds.PlayAt("Cleaning/MopHit", transform.position, 0.7f, 0.05f);
                        // A missing clip gives zero delay, so the loop starts on the next frame.
                        mopLoopStartsAt = Time.time + (hit ? hit.length : 0f);
                    }
                }
                // The loop is re-pointed every frame, not started once: the source follows a player who
                // is walking (mopping does not prevent it).
                if (mopping == null && Time.time >= mopLoopStartsAt)
                    mopping = InnSounds.PlayAt(
                        "Cleaning/MopLoop", transform.position, cleaningWithCloth ? 0.4f : 0.85f, 0f);
                if (mopping?.Emitter?.AudioSource) mopping.Emitter.AudioSource.transform.position = transform.position;
            }
            else if (mopIsDown)
            {
                mopIsDown = false;
                InnSounds.StopLoop(ref mopping);
            }
        }

        private bool OnGrass()
        {
            // Surface raycast at most every 0.25 s; steps in between reuse the last result.
            if (Time.time - surfaceCheckedAt < 0.25f) return onGrass;
            surfaceCheckedAt = Time.time;
            onGrass = StandingOnGrass(transform.position);
            return onGrass;
        }

        /// <summary>
        /// Which footstep bank names a surface. Pure so the choice — which bank, how many takes —
        /// is tested in one place rather than inferred from the clips that play.
        /// </summary>
        public static (string bank, int takes) SurfaceSound(bool grass) =>
            grass ? (Grass, GrassTakes) : (Wood, WoodTakes);

        /// <summary>
        /// Which impact a fall ends on. Pure for the same reason its footsteps are.
        /// </summary>
        public static string LandingSound(bool grass) => grass ? GrassLanding : WoodLanding;

        /// <summary>
        /// Whether the ground under a point is the outdoor garden or any other surface — anything that
        /// isn't grass under their feet is a floor of some kind.
        /// <para>
        /// Only a Terrain collider counts as grass; triggers and stain layers are ignored, and a miss
        /// counts as wood.
        /// </para>
        /// </summary>
        public static bool StandingOnGrass(Vector3 position)
        {
            if (!Physics.Raycast(position + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit,
                    1.2f, StainSurface.WithoutStains(-1), QueryTriggerInteraction.Ignore)) return false;
            return hit.collider is TerrainCollider;
        }

        private float MovementVolume => GetComponent<SilentShoesState>()
                          ? GetComponent<SilentShoesState>().Multiplier
                          : 1f;

        private void OnLanded(float fallSpeed)
        {
            // Falls under 2.5 m/s are silent; volume reaches full at 8 m/s, so 4 m/s plays at half
            // before shoes and crouching.
            if (fallSpeed < 2.5f) return;
            InnSounds.PlayAt(
                LandingSound(StandingOnGrass(transform.position)),
                transform.position,
                Mathf.Clamp01(fallSpeed / 8f) * MovementVolume * (GetComponent<Player.PlayerMotor>() && GetComponent<Player.PlayerMotor>().IsCrouching
                             ? 0.5f
                             : 1f),
                0.06f);
            // Dust only on harder landings above 4 m/s.
            if (fallSpeed > 4f) InnEffects.Play("DustPuff", transform.position + Vector3.up * 0.05f);
        }

        private void OnHitConfirmed()
            => InnSounds.PlayAt("HitConfirm", transform.position + Vector3.up * 1.6f, 0.4f, 0.1f);

        /// <summary>Pure, so distinct-from-running is reasoned about without a player in the scene.</summary>
        public static float StepLoudness(float speed, bool crouching, float runSpeed) =>
            crouching ? 0.3f : speed >= runSpeed ? 0.8f : 0.55f;
    }
}
