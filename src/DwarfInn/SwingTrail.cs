using Physical;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// The streak a weapon leaves while it is being swung, with a whoosh each
    /// time a swing starts. It runs late in the frame, so it sees the item's
    /// final pose for that frame.
    /// </summary>
    [DefaultExecutionOrder(10200)]
    [RequireComponent(typeof(TrailRenderer))]
    public sealed class SwingTrail : MonoBehaviour
    {
        [SerializeField] private PhysicalItem item;
        [SerializeField] private TrailRenderer trail;
        [SerializeField, Range(0f, 1f)] private float whooshVolume = 0.5f;

        private void Awake()
        {
            if (!item)
            {
                item = GetComponentInParent<PhysicalItem>();
            }
            if (!trail)
            {
                trail = GetComponent<TrailRenderer>();
            }
            if (trail)
            {
                trail.emitting = false;
            }
        }

        private void LateUpdate()
        {
            if (!item || !trail)
            {
                return;
            }
            bool swinging = item.IsSwinging;
            // Only changes of swing state are acted on, so the whoosh and Clear happen once per
            // swing start.
            if (trail.emitting == swinging)
            {
                return;
            }
            trail.emitting = swinging;
            if (swinging)
            {
                // Clearing first stops the new streak from joining onto where the previous swing
                // ended.
                trail.Clear();
                // One whoosh each time the trail starts.
                InnSounds.PlayAt(
                    "Knife Stab/BladeThrow",
                    transform.position,
                    whooshVolume,
                    0.12f);
            }
        }
    }
}
