using UnityEngine;

namespace Physical
{
    /// <summary>
    /// World checks for a carried or free item, asked for a candidate root pose before the item
    /// is moved there. The item's own colliders and the holder's are never obstacles, nor are
    /// triggers and free (non-kinematic) bodies, which get pushed instead; static and kinematic
    /// geometry blocks. Shapes are posed by carrying their offset from the item's root.
    /// </summary>
    public static class CarryCollision
    {
        // Contact deeper than this counts as overlap; shallower touching is allowed.
        private const float Skin = 0.002f;
        // CorrectSmallContact repairs at most this much penetration.
        private const float MaximumCorrection = 0.05f;
        // A surface counts as support when its normal points at least this much upward.
        private const float SupportNormalY = 0.7f;
        // How far below an item a support is searched for.
        private const float SupportSearchDistance = 50f;
        // A pose may sink this far into its support and still count as above it.
        private const float SupportTolerance = 0.02f;

        /// <summary>
        /// Moves from a clear pose toward the desired one as far as it stays clear, then slides
        /// the rest along each axis that is still free. A desired pose that is clear is returned
        /// as it is; a start that is not clear gives nothing to slide from, so the desired pose
        /// is returned for the caller's own clearance check.
        /// </summary>
        public static Vector3 Slide(Transform item, Collider[] shapes, Vector3 from, Vector3 desired, Quaternion rotation,
            Interaction.InteractionController holder)
        {
            if (!item || Clear(item, shapes, desired, rotation, holder) || !Clear(item, shapes, from, rotation, holder))
                return desired;
            Vector3 reached = Advance(item, shapes, from, desired, rotation, holder);
            for (int axis = 0; axis < 3; axis++)
            {
                // Vertical first, so an item pressed onto a table slides over it rather than along the wall.
                int a = axis == 0 ? 1 : axis == 1 ? 0 : 2;
                Vector3 target = reached;
                target[a] = desired[a];
                if (Mathf.Approximately(target[a], reached[a])) continue;
                reached = Advance(item, shapes, reached, target, rotation, holder);
            }
            return reached;
        }

        /// <summary>Pushes the pose out of shallow contacts (a few centimetres at most); a deeper
        /// or unresolved overlap returns the position unchanged.</summary>
        public static Vector3 CorrectSmallContact(Transform item, Collider[] shapes, Vector3 position, Quaternion rotation,
            Interaction.InteractionController holder)
        {
            if (!item) return position;
            Vector3 corrected = position;
            for (int pass = 0; pass < 4; pass++)
            {
                if (!Deepest(item, shapes, corrected, rotation, holder, out Vector3 direction, out float distance)) break;
                corrected += direction * (distance + Skin);
                if ((corrected - position).magnitude > MaximumCorrection) return position;
            }
            return Clear(item, shapes, corrected, rotation, holder) ? corrected : position;
        }

        /// <summary>
        /// Finds the support under the posed item. centerY is the posed shapes' centre height;
        /// minimumY is the lowest centre height that keeps their bottom on top of the support.
        /// False when nothing supports the item below.
        /// </summary>
        public static bool TrySupport(Transform item, Collider[] shapes, Vector3 position, Quaternion rotation,
            Interaction.InteractionController holder, out float minimumY, out float centerY)
        {
            minimumY = float.NegativeInfinity;
            centerY = position.y;
            if (!item) return false;
            Bounds bounds = PosedBounds(item, shapes, position, rotation);
            centerY = bounds.center.y;
            // Rays from just above the top, through the centre and the inner footprint corners;
            // the highest support wins.
            Vector3 top = new(bounds.center.x, bounds.max.y + 0.05f, bounds.center.z);
            float length = bounds.size.y + 0.05f + SupportSearchDistance;
            Vector3 inset = new(bounds.extents.x * 0.8f, 0f, bounds.extents.z * 0.8f);
            bool found = false;
            for (int i = 0; i < 5; i++)
            {
                Vector3 origin = i switch
                {
                    1 => top + new Vector3(inset.x, 0f, inset.z),
                    2 => top + new Vector3(-inset.x, 0f, inset.z),
                    3 => top + new Vector3(inset.x, 0f, -inset.z),
                    4 => top + new Vector3(-inset.x, 0f, -inset.z),
                    _ => top,
                };
                if (!NearestSupport(item, holder, origin, Vector3.down, length, out RaycastHit hit)) continue;
                minimumY = Mathf.Max(minimumY, hit.point.y + bounds.extents.y);
                found = true;
            }
            return found;
        }

        /// <summary>True when no posed shape overlaps an obstacle.</summary>
        public static bool Clear(Transform item, Collider[] shapes, Vector3 position, Quaternion rotation,
            Interaction.InteractionController holder)
            => !item || !Deepest(item, shapes, position, rotation, holder, out _, out _);

        /// <summary>True unless the pose has sunk into the support below it.</summary>
        public static bool AboveSupport(Transform item, Collider[] shapes, Vector3 position, Quaternion rotation,
            Interaction.InteractionController holder)
            => !TrySupport(item, shapes, position, rotation, holder, out float minimumY, out float centerY)
               || centerY >= minimumY - SupportTolerance;

        /// <summary>True when a downward step of the root passed through a support surface;
        /// supportY is that surface's height.</summary>
        public static bool CrossedSupport(Transform item, Vector3 previous, Vector3 current, out float supportY)
        {
            supportY = 0f;
            Vector3 step = current - previous;
            if (!item || step.y >= 0f || step.sqrMagnitude < 1e-8f) return false;
            if (!NearestSupport(item, null, previous, step.normalized, step.magnitude, out RaycastHit hit)) return false;
            supportY = hit.point.y;
            return true;
        }

        // Farthest clear pose on the segment, assuming its start is clear.
        private static Vector3 Advance(Transform item, Collider[] shapes, Vector3 from, Vector3 to, Quaternion rotation,
            Interaction.InteractionController holder)
        {
            if (Clear(item, shapes, to, rotation, holder)) return to;
            float clear = 0f, blocked = 1f;
            for (int i = 0; i < 10; i++)
            {
                float middle = (clear + blocked) * 0.5f;
                if (Clear(item, shapes, Vector3.Lerp(from, to, middle), rotation, holder)) clear = middle;
                else blocked = middle;
            }
            return Vector3.Lerp(from, to, clear);
        }

        // The deepest overlap of any posed shape with an obstacle, as the move that separates it.
        private static bool Deepest(Transform item, Collider[] shapes, Vector3 position, Quaternion rotation,
            Interaction.InteractionController holder, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (shapes == null) return false;
            Quaternion delta = rotation * Quaternion.Inverse(item.rotation);
            foreach (Collider shape in shapes)
            {
                if (!Solid(shape)) continue;
                Vector3 shapePosition = position + delta * (shape.transform.position - item.position);
                Quaternion shapeRotation = delta * shape.transform.rotation;
                Bounds current = shape.bounds;
                Vector3 center = position + delta * (current.center - item.position);
                foreach (Collider other in Physics.OverlapBox(center, RotatedExtents(current.extents, delta), Quaternion.identity,
                             Physics.AllLayers, QueryTriggerInteraction.Ignore))
                {
                    if (!Blocks(item, holder, other) || Physics.GetIgnoreCollision(shape, other) ||
                        Physics.GetIgnoreLayerCollision(shape.gameObject.layer, other.gameObject.layer)) continue;
                    if (!Physics.ComputePenetration(shape, shapePosition, shapeRotation, other,
                            other.transform.position, other.transform.rotation, out Vector3 d, out float depth) ||
                        depth <= Skin || depth <= distance) continue;
                    direction = d;
                    distance = depth;
                }
            }
            return distance > 0f;
        }

        private static bool NearestSupport(Transform item, Interaction.InteractionController holder, Vector3 origin,
            Vector3 direction, float length, out RaycastHit nearest)
        {
            nearest = default;
            bool found = false;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, length, Physics.DefaultRaycastLayers,
                         QueryTriggerInteraction.Ignore))
            {
                if (!Blocks(item, holder, hit.collider) || hit.normal.y < SupportNormalY) continue;
                if (found && hit.distance >= nearest.distance) continue;
                nearest = hit;
                found = true;
            }
            return found;
        }

        private static Bounds PosedBounds(Transform item, Collider[] shapes, Vector3 position, Quaternion rotation)
        {
            Quaternion delta = rotation * Quaternion.Inverse(item.rotation);
            Bounds result = new(position, Vector3.zero);
            bool any = false;
            if (shapes != null)
                foreach (Collider shape in shapes)
                {
                    if (!Solid(shape)) continue;
                    Bounds current = shape.bounds;
                    Bounds posed = new(position + delta * (current.center - item.position), RotatedExtents(current.extents, delta) * 2f);
                    if (any) result.Encapsulate(posed);
                    else result = posed;
                    any = true;
                }
            return result;
        }

        private static bool Solid(Collider shape) => shape && shape.enabled && !shape.isTrigger && shape.gameObject.activeInHierarchy;

        private static bool Blocks(Transform item, Interaction.InteractionController holder, Collider other)
        {
            if (!other || other.isTrigger || other.transform.IsChildOf(item)) return false;
            if (holder && other.transform.IsChildOf(holder.transform)) return false;
            return !other.attachedRigidbody || other.attachedRigidbody.isKinematic;
        }

        // Half extents of an axis-aligned box after rotating it, as an axis-aligned box again.
        private static Vector3 RotatedExtents(Vector3 extents, Quaternion rotation)
        {
            Vector3 x = rotation * new Vector3(extents.x, 0f, 0f);
            Vector3 y = rotation * new Vector3(0f, extents.y, 0f);
            Vector3 z = rotation * new Vector3(0f, 0f, extents.z);
            return new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
        }
    }
}
