using UnityEngine;

namespace DwarfInn
{
    using Actors;

    // Footfalls for a guest's own legs. A cadence rather than an animation event: the steps play from the body's
    // measured speed, so recorded clips need no per-frame timing.
    public sealed class GuestFootsteps : MonoBehaviour
    {
        [SerializeField] private GuestActor guest;
        [SerializeField] private BasicActor actor;

        private Vector3 previous;
        private float distance;
        private float surfaceCheckedAt = -10f;
        private bool onGrass;

        // Faster than this is the runner, whose steps sound like running.
        [Tooltip("Speed, in m/s, above which steps sound like running.")]
        [SerializeField, Min(0f)] private float runSpeed = 5f;

        private void Awake()
        {
            if (!guest) guest = GetComponent<GuestActor>();
            if (!actor) actor = GetComponent<BasicActor>();
            previous = transform.position;
        }

        private void LateUpdate()
        {
            // The body's own travel over the frame: the cadence the player rig uses, so a guest who stops
            // mid-stride stops hearing steps.
            float moved = Vector3.ProjectOnPlane(transform.position - previous, Vector3.up).magnitude;
            previous = transform.position;
            // The divisor is clamped so that a zero-length frame cannot divide by zero.
            float speed = moved / Mathf.Max(Time.deltaTime, 0.001f);
            // A jump of more than a metre in one frame is treated as a teleport and makes no step.
            // Speeds under 0.3 m/s are treated as standing still.
            if (moved > 1f || speed < 0.3f || Silent) return;
            distance += moved;
            float step = Player.PlayerPresentation.StepLength(speed);
            if (distance < step) return;
            // The remainder is kept so that the next step's timing carries over. Only one step
            // sounds per frame, however far the guest moved.
            distance %= step;
            // Heard at more or less distance by how fast the body is moving.
            float loudness = PlayerFootsteps.StepLoudness(speed, false, runSpeed);
            (string clip, int variants) = PlayerFootsteps.SurfaceSound(OnGrass());
            InnSounds.PlayAt(InnSounds.Variant(clip, variants), transform.position, loudness, 0f, 1f);
        }
        // The surface check is amortised: a guest's walk cannot change the turf it stands on faster than it crosses
        // a few centimetres, and the check is a ray besides.
        private bool OnGrass()
        {
            // The result is cached for 0.25 s.
            if (Time.time - surfaceCheckedAt < 0.25f) return onGrass;
            surfaceCheckedAt = Time.time;
            onGrass = PlayerFootsteps.StandingOnGrass(transform.position);
            return onGrass;
        }

        // Seated and out of commission make no sound: seated guests must not strike their heels into the bar
        // floor, and nor may a guest who has been cut down.
        private bool Silent => actor && actor.IsSeated || guest && (guest.IsDead || guest.IsAsleep || guest.IsUnconscious);
    }
}
