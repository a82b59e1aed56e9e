using UnityEngine;
using PurrNet;
using PurrNet.Modules;

namespace Player
{
    // A kinematic Rigidbody driven frame by frame - transform.position writes are invisible
    // to the physics scene, which is exactly what makes passengers slide off them.
    // The clock is the network's synced tick where there is one, and Time otherwise, so every
    // peer evaluates the same motion.
    [RequireComponent(typeof(Rigidbody))]
    public sealed class MovingPlatform : MonoBehaviour, IMovingSurface
    {
        [SerializeField] private Vector3 localOffset = new(0f, 0f, 4f);
        /// <summary>
        /// Length of one full out-and-back cycle, in seconds.
        /// </summary>
        [SerializeField, Min(0.1f)] private float period = 4f;
        [SerializeField] private Vector3 degreesPerSecond;

        [Header("Cargo grip")]
        [Tooltip("How much the deck holds on to whatever is standing on it. 0 slides like wet ice, 1 is rubber matting. This is the knob for how cargo behaves on a moving platform.")]
        [SerializeField, Range(0f, 1f)] private float grip = 0.55f;
        [Tooltip("Grip while the deck is turning, as a fraction of the above. Rotation throws cargo off far more readily than sliding does, so it is worth being able to tune separately.")]
        [SerializeField, Range(0f, 2f)] private float spinGripScale = 1f;
        [Tooltip("Overrides the generated material entirely. Set this when a deck needs a hand-authored one; leave it empty and the sliders above drive a material made at load.")]
        [SerializeField] private PhysicsMaterial gripMaterialOverride;

        private Vector3 origin;
        private Quaternion originRotation;
        private Rigidbody body;
        private bool warnedMissingBody;
        private PhysicsMaterial generatedGrip;

        public Transform SurfaceTransform => transform;

        private void Awake()
        {
            // The motion is always relative to the local pose captured here. Moving the platform's
            // transform after Awake shifts nothing.
            origin = transform.localPosition;
            originRotation = transform.localRotation;
            body = GetComponent<Rigidbody>();
            if (!body) return;

            // Interpolation smooths the rendered motion between physics steps.
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            ApplyGrip();
        }

        private void OnDestroy()
        {
            // The generated material belongs to this platform and goes with it.
            if (generatedGrip) global::PurrNet.UnityProxy.Destroy(generatedGrip);
        }

        private void OnValidate()
        {
            // Lets grip edits made in the inspector during play take effect immediately.
            if (Application.isPlaying) ApplyGrip();
        }

        // Unity's combine rule for a pair of surfaces. Average is the default there.
        public static float ResolveFriction(float deck, float cargo, PhysicsMaterialCombine combine) => combine switch
        {
            PhysicsMaterialCombine.Minimum => Mathf.Min(deck, cargo),
            PhysicsMaterialCombine.Multiply => deck * cargo,
            PhysicsMaterialCombine.Maximum => Mathf.Max(deck, cargo),
            _ => (deck + cargo) * 0.5f
        };

        // The deck's contribution to friction, from its two knobs.
        public static void ResolveGrip(float grip, float spinScale, bool spinning, out float dynamicFriction, out float staticFriction)
        {
            // Spinning scales the whole of the grip rather than just one half of it: that is the
            // point of having the knob, and the name says "grip while the deck is turning".
            float effective = Mathf.Clamp01(grip) * (spinning ? Mathf.Max(0f, spinScale) : 1f);
            // With grip 0.55 and no spin, dynamic friction is 0.55 and static is 0.66. A spin
            // scale of 2 gives 1.1 dynamic and 1.32 static. Both are capped at 2.
            dynamicFriction = Mathf.Clamp(effective, 0f, 2f);
            staticFriction = Mathf.Clamp(effective * 1.2f, 0f, 2f);
        }

        private void ApplyGrip()
        {
            // Includes inactive child colliders, so they get the material as well.
            Collider[] colliders = GetComponentsInChildren<Collider>(true);
            if (colliders.Length == 0) return;

            PhysicsMaterial material;
            // An override is applied as-is, and the grip sliders are ignored.
            if (gripMaterialOverride)
            {
                material = gripMaterialOverride;
            }
            else
            {
                if (!generatedGrip)
                {
                    generatedGrip = new PhysicsMaterial($"{name} Deck Grip")
                    {
                        // Made at runtime; never saved with the scene.
                        hideFlags = UnityEngine.HideFlags.DontSave
                    };
                }
                // Any non-zero rotation rate counts as spinning for the grip calculation.
                ResolveGrip(grip, spinGripScale, degreesPerSecond != Vector3.zero, out float dynamicFriction, out float staticFriction);
                generatedGrip.dynamicFriction = dynamicFriction;
                generatedGrip.staticFriction = staticFriction;
                // Maximum combine means the higher of deck and cargo friction wins. Low-friction
                // cargo therefore still gets the deck's grip.
                generatedGrip.frictionCombine = PhysicsMaterialCombine.Maximum;
                material = generatedGrip;
            }

            foreach (Collider collider in colliders)
            {
                if (collider) collider.sharedMaterial = material;
            }
        }

        private static double NetworkSeconds()
        {
            NetworkManager network = NetworkManager.main;
            TickManager ticks = network ? network.tickModule : null;
            if (ticks == null) return Time.timeAsDouble; // Edit mode and standalone.

            // Synced tick times tick length gives the same seconds value on every peer.
            return ticks.syncedPreciseTick * ticks.tickDeltaDouble;
        }

        public static Vector3 EvaluatePosition(Vector3 origin, Vector3 offset, float period, double seconds)
        {
            if (period <= 0f) return origin;

            // The sine is mapped to 0..1. At seconds 0 the phase is 0.5, so the deck starts
            // halfway along. With a period of 4, it is at full offset at 1s and at origin at 3s.
            float phase = (Mathf.Sin((float)(seconds * System.Math.PI * 2d / period)) + 1f) * 0.5f;
            return Vector3.Lerp(origin, origin + offset, phase);
        }

        /// <summary>
        /// Rotation accumulates with elapsed time rather than oscillating.
        /// </summary>
        public static Quaternion EvaluateRotation(Quaternion origin, Vector3 degreesPerSecond, double seconds) =>
            origin * Quaternion.Euler(degreesPerSecond * (float)seconds);

        // Wakes sleeping bodies resting on the deck so they ride along instead of staying put.
        private void OnCollisionStay(Collision collision)
        {
            Rigidbody other = collision.rigidbody;
            if (other && !other.isKinematic && other.IsSleeping()) other.WakeUp();
        }

        public static void ToWorld(Transform parent, Vector3 localPosition, Quaternion localRotation, out Vector3 worldPosition, out Quaternion worldRotation)
        {
            // Without a parent, the local pose is already in world space.
            worldPosition = parent ? parent.TransformPoint(localPosition) : localPosition;
            worldRotation = parent ? parent.rotation * localRotation : localRotation;
        }

        private void FixedUpdate()
        {
            double seconds = NetworkSeconds();
            Vector3 local = EvaluatePosition(origin, localOffset, period, seconds);
            Quaternion localOrientation = EvaluateRotation(originRotation, degreesPerSecond, seconds);
            ToWorld(transform.parent, local, localOrientation, out Vector3 targetWorld, out Quaternion targetOrientation);

            // Moving through the rigidbody gives passengers the deck's motion; writing the
            // transform alone would leave them behind.
            if (body)
            {
                body.MovePosition(targetWorld);
                body.MoveRotation(targetOrientation);
                return;
            }

            if (!warnedMissingBody)
            {
                warnedMissingBody = true;
                Debug.LogError($"{name} has no Rigidbody, so it cannot carry anything it moves under.", this);
            }

            // Fallback without a body: the transform still moves, but passengers are not carried.
            transform.SetLocalPositionAndRotation(local, localOrientation);
        }
    }
}
