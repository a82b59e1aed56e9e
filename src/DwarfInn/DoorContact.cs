/*
 * Decides whether an upright capsule body, given by center, radius and height, lies within a small
 * margin of a door panel, and plays door cues by polling a door's open and locked state every
 * frame. The Collider version rejects by bounds first, then samples the capsule's axis with a
 * ternary search. The Renderer version checks that the panel is live and then defers to the Bounds
 * version, which tests only the axis ends and middle.
 */
using UnityEngine;

namespace DwarfInn
{
    /// Whether an upright capsule-shaped body comes within skin distance of a door panel.
    public static class DoorContact
    {
        private const float Skin = 0.04f;

        public static bool Touches(
            Collider panel, Vector3 bodyCenter, float radius, float height, float skinWidth = 0f)
        {
            float Distance(float y)
            {
                Vector3 p = bodyCenter + Vector3.up * y;
                return (panel.ClosestPoint(p) - p).sqrMagnitude;
            }

            if (!panel || !panel.enabled || !panel.gameObject.activeInHierarchy
                || radius <= 0f || height <= 0f)
                return false;
            // Half-length of the capsule's inner segment; the inflated radius covers the rounded
            // caps. Height 1.8 and radius 0.3 give 0.6, and a height under twice the radius
            // collapses the body to a sphere at 0.
            float half = Mathf.Max(0f, height * 0.5f - radius);
            // Radius plus margin, with the margin at least Skin: skinWidth 0 gives 0.3 + 0.04 =
            // 0.34, and skinWidth 0.08 gives 0.3 + 0.09 = 0.39.
            float r = radius + Mathf.Max(Skin, skinWidth + 0.01f);
            var area = new Bounds(bodyCenter,
                new Vector3(r * 2f, (half + r) * 2f, r * 2f));
            // Cheap box rejection before any ClosestPoint queries.
            if (!panel.bounds.Intersects(area)) return false;
            float rSqr = r * r;
            if (Distance(-half) <= rSqr || Distance(0f) <= rSqr
                || Distance(half) <= rSqr)
                return true;

            // Ternary search along the body's axis for the closest approach.
            float lo = -half, hi = half;
            // Each round keeps two thirds of the interval, so twelve rounds narrow it to about
            // 0.8% of the segment, roughly 9 mm for a 1.2 m segment.
            for (int iteration = 0; iteration < 12; iteration++)
            {
                float a = Mathf.Lerp(lo, hi, 1f / 3f);
                float b = Mathf.Lerp(lo, hi, 2f / 3f);
                float da = Distance(a), db = Distance(b);
                if (da <= rSqr || db <= rSqr) return true;
                if (da < db) hi = b;
                else lo = a;
            }
            return Distance((lo + hi) * 0.5f) <= rSqr;
        }

        public static bool Touches(
            Renderer panel, Vector3 bodyCenter, float radius, float height,
            float skinWidth = 0f)
        {
            if (!panel || !panel.enabled
                || !panel.gameObject.activeInHierarchy)
                return false;
            return Touches(panel.bounds, bodyCenter, radius, height, skinWidth);
        }

        /// <summary>
        /// Only the bottom, middle and top of the axis are tested against the box, with no search
        /// between them.
        /// </summary>
        public static bool Touches(
            Bounds panel, Vector3 bodyCenter, float radius, float height,
            float skinWidth = 0f)
        {
            if (radius <= 0f || height <= 0f) return false;
            float half = Mathf.Max(0f, height * 0.5f - radius);
            float r = radius + Mathf.Max(Skin, skinWidth + 0.01f);
            float rSqr = r * r;
            for (int i = -1; i <= 1; i++)
            {
                Vector3 p = bodyCenter + Vector3.up * (i * half);
                if ((panel.ClosestPoint(p) - p).sqrMagnitude <= rSqr) return true;
            }
            return false;
        }
    }

    /// One-shot cues after door state changes, whatever their cause.
    public sealed class DoorSounds : MonoBehaviour
    {
        [SerializeField] private Gameplay.Door door;
        private bool primed, wasOpen, wasLocked;

        private void Awake()
        {
            if (!door) door = GetComponent<Gameplay.Door>();
        }

        private void LateUpdate()
        {
            if (!door) return;
            bool open = door.IsOpen, locked = door.IsLocked;
            // The first frame only records the state, so a door that starts open or locked makes
            // no sound.
            if (!primed)
            {
                primed = true; wasOpen = open; wasLocked = locked;
                return;
            }
            if (locked != wasLocked)
            {
                wasLocked = locked;
                InnSounds.PlayAt(
                    InnSounds.Variant("Door/DoorKey", 2), transform.position,
                    0.8f, 0.06f);
            }
            // Checked separately from the lock branch, so a frame with both changes plays both
            // cues.
            if (open == wasOpen) return;
            wasOpen = open;
            if (!open)
            {
                InnSounds.PlayAt(
                    "Door/DoorClose", transform.position, 0.7f, 0.06f);
            }
            else
            {
                InnSounds.PlayAt(
                    door.OpenedByHand ? "Door/DoorOpenShort" : "Door/DoorOpenLong",
                    transform.position, 0.7f, 0.06f);
            }
        }
    }
}
