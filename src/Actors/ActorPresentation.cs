/*
 * Poses a simple jointed body each frame after movement has run. It scales body parts for the
 * exploding draught, sinks and pitches the body into a crawl once no legs remain, swings arms and
 * legs from travel speed, and turns the head toward a looked-at point. Awake records each part's
 * rest rotation and scale. Each LateUpdate rebuilds limb rotations from those rest values, then
 * layers on the walk swing, any action pose, the seated bend and the head aim, in that order. A
 * dead body or a live ragdoll stops all of it.
 */
using UnityEngine;

namespace Actors
{
    public sealed class ActorPresentation : MonoBehaviour
    {
        /// <summary>
        /// Crawl blend rate per second: going from standing (0) to fully crawling (1) takes 1 / 2.5
        /// = 0.4 seconds.
        /// </summary>
        private const float CrawlSettle = 2.5f;
        [SerializeField] private BasicActor actor;
        [SerializeField] private Transform head, leftArm, rightArm, leftLeg, rightLeg;
        [Tooltip("How far the exploding draught swells a limb before the body gives out.")]
        [SerializeField, Min(1)] private float maximumSwell = 2.4f;
        [Tooltip("Torso, animated only by the exploding draught.")]
        [SerializeField] private Transform torso;
        [Tooltip("How far the body sinks, and how far it pitches forward, once it has no legs left to stand on.")]
        [SerializeField] private float crawlDrop = 0.62f, crawlPitch = 62f;
        /// <summary>
        /// Rest rotations are indexed head 0, left arm 1, right arm 2, left leg 3, right leg 4, and
        /// the Reset calls in LateUpdate rely on this order.
        /// </summary>
        private Quaternion[] rest;
        private Vector3[] restScales;
        private Transform[] swellParts;
        private DwarfInn.GuestActor guest;
        private bool swollen;
        private Physical.NetworkDismemberment dismemberment;
        private Physical.NetworkHealth health;
        private Physical.NetworkRagdoll ragdoll;
        private Transform body;
        private Vector3 bodyRestPosition;
        private Quaternion bodyRestRotation;
        private float crawl;
        private Vector3 previousPosition;
        private float stride;
        private IActorLocomotionPresentation motionSource;
        private IActorActionPresentation actionSource;
        public Transform Head => head;
        public Transform Torso => torso;
        /// <summary>
        /// The Min attribute only limits the inspector, so the value is clamped again here and in
        /// ApplySwell.
        /// </summary>
        public float MaximumSwell => Mathf.Max(1f, maximumSwell);
        private void Awake()
        {
            if (!actor) actor = GetComponentInParent<BasicActor>();
            motionSource = GetComponentInParent<IActorLocomotionPresentation>();
            actionSource = GetComponentInParent<IActorActionPresentation>();
            rest = new Quaternion[] { Rest(head), Rest(leftArm), Rest(rightArm), Rest(leftLeg), Rest(rightLeg) };
            swellParts = new[] { head, torso, leftArm, rightArm, leftLeg, rightLeg };
            restScales = new Vector3[swellParts.Length];
            // A missing part gets a unit scale so the indexes still line up with swellParts.
            for (int i = 0; i < swellParts.Length; i++) restScales[i] = swellParts[i] ? swellParts[i].localScale : Vector3.one;
            guest = GetComponentInParent<DwarfInn.GuestActor>();
            dismemberment = GetComponentInParent<Physical.NetworkDismemberment>();
            health = GetComponentInParent<Physical.NetworkHealth>();
            ragdoll = GetComponentInParent<Physical.NetworkRagdoll>();
            // The head's parent is the body that crawling lowers and tilts, so without a head
            // there is no crawl.
            body = head ? head.parent : null;
            if (body) { bodyRestPosition = body.localPosition; bodyRestRotation = body.localRotation; }
            previousPosition = transform.position;
        }
        // At rest this pitch and sink are zero, so an unsevered body never touches its pelvis.
        private void ApplyCrawl()
        {
            if (!body || (health && health.IsDead)) return;
            float target = dismemberment && dismemberment.AvailableLegs == 0 ? 1f : 0f;
            // Once fully upright nothing is written, which leaves the authored body pose alone;
            // while crawling, the pose is rewritten every frame even after it settles.
            if (Mathf.Approximately(crawl, target) && target == 0f) return;
            crawl = Mathf.MoveTowards(crawl, target, Time.deltaTime * CrawlSettle);
            // Example at crawl 0.5 with the defaults: the body sits 0.31 lower than its rest pose
            // and pitched 31 degrees forward.
            body.localPosition = bodyRestPosition + Vector3.down * (crawlDrop * crawl);
            body.localRotation = bodyRestRotation * Quaternion.Euler(crawlPitch * crawl, 0f, 0f);
        }
        // The per-part swell owns part scales; at rest it just restores them, so unswollen bodies never diverge.
        private void ApplySwell()
        {
            float progress = guest ? guest.SwellProgress : 0f;
            // The swollen flag lets exactly one more pass run after progress returns to zero, and
            // since SwellCurve(0) is 0, that pass writes the rest scales back.
            if (progress <= 0f && !swollen) return;
            swollen = progress > 0f;
            // Progress 1 gives curve 1 and the full maximumSwell. With the default 2.4, progress
            // 0.5 gives curve 1.0877 and scale 1 + 1.4 × 1.0877 ≈ 2.52, above the maximum, because
            // the curve overshoots before settling.
            float scale = Mathf.Max(1f, Mathf.LerpUnclamped(1f, Mathf.Max(1f, maximumSwell), SwellCurve(progress)));
            for (int i = 0; i < swellParts.Length; i++)
                if (swellParts[i]) swellParts[i].localScale = restScales[i] * scale;
        }
        // An overshoot curve, near 1 until the draught has worked its way through the body.
        public static float SwellCurve(float progress)
        {
            const float overshoot = 1.70158f;
            // With invert = p − 1 this is 1 + 2.70158·invert³ + 1.70158·invert², which is 0 at p =
            // 0, 1 at p = 1, and above 1 in between; p = 0.1 already gives about 0.41, and inputs
            // outside 0..1 are clamped first.
            float invert = Mathf.Clamp01(progress) - 1f;
            return 1f + (overshoot + 1f) * invert * invert * invert + overshoot * invert * invert;
        }
        private void LateUpdate()
        {
            if ((health && health.IsDead) || (ragdoll && ragdoll.IsRagdolled)) return; // The doll owns the body now.
            ApplySwell();
            ApplyCrawl();
            // && binds tighter than ||, so the limbs are left alone when there is neither an actor
            // nor a locomotion source, or when the rest table is missing.
            if (!actor && motionSource == null || rest == null) return;
            // Rotate multiplies onto the current rotation, so every limb must go back to rest
            // first or the swing would build up frame after frame.
            Reset(head, 0); Reset(leftArm, 1); Reset(rightArm, 2); Reset(leftLeg, 3); Reset(rightLeg, 4);
            // The fallback speed is horizontal travel per second since the last frame; the 0.001
            // floor avoids dividing by a zero frame time.
            float speed = Vector3.ProjectOnPlane(transform.position - previousPosition, Vector3.up).magnitude / Mathf.Max(Time.deltaTime, 0.001f);
            if (motionSource != null) speed = Mathf.Max(0f, motionSource.PresentationSpeed);
            previousPosition = transform.position;
            // The phase advances 4 radians per metre travelled, so at 2 m/s one full swing cycle
            // takes 2π / 8 ≈ 0.79 seconds.
            stride += speed * Time.deltaTime * 4f;
            // Amplitude grows with speed up to 28 degrees at 2 m/s and above; at 1 m/s it peaks at
            // 14 degrees.
            float swing = Mathf.Sin(stride) * Mathf.Clamp01(speed / 2f) * 28f;
            Rotate(leftArm, Vector3.right * swing); Rotate(rightArm, Vector3.right * -swing);
            // Action poses come after the walk swing, so they add to it rather than replacing it.
            if (actionSource != null)
            {
                Rotate(leftArm, actionSource.LeftArmEuler);
                Rotate(rightArm, actionSource.RightArmEuler);
            }
            Rotate(leftLeg, Vector3.right * -swing); Rotate(rightLeg, Vector3.right * swing);
            // Seated legs bend a further 75 degrees on top of any walk swing.
            if (actor && actor.IsSeated) { Rotate(leftLeg, Vector3.right * 75f); Rotate(rightLeg, Vector3.right * 75f); }
            if (head && actor && actor.CurrentTask == ActorTaskType.LookAt)
            {
                // The target direction is taken in the actor root's space, not the head's.
                Vector3 direction = transform.InverseTransformDirection(actor.LookPosition - head.position);
                // Pitch comes from the up/forward ratio and yaw from the side/forward ratio, with
                // yaw held within 65 degrees either side; a target almost at the head leaves it at
                // rest.
                if (direction.sqrMagnitude > .001f) head.localRotation = rest[0] * Quaternion.Euler(-Mathf.Atan2(direction.y, direction.z) * Mathf.Rad2Deg, Mathf.Clamp(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, -65f, 65f), 0f);
            }
        }
        private static Quaternion Rest(Transform value) => value ? value.localRotation : Quaternion.identity;
        private void Reset(Transform value, int index) { if (value) value.localRotation = rest[index]; }
        private static void Rotate(Transform value, Vector3 euler) { if (value) value.localRotation *= Quaternion.Euler(euler); }
    }
}
