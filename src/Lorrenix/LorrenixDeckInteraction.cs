/*
 * Base deck interaction that records a hit as id 1 plus a point in the object's local space, so
 * the point moves with the object.
 */
using Interaction;
using UnityEngine;

namespace Lorrenix
{
    public abstract class LorrenixDeckInteraction : NetworkInteraction
    {
        public override bool TryCreateInteractionHit(RaycastHit hit, out ushort id, out Vector3 point)
        {
            id = 1; point = transform.InverseTransformPoint(hit.point);
            return hit.collider && hit.collider.transform.IsChildOf(transform);
        }
        public override bool TryResolveInteractionHit(ushort id, Vector3 point, Vector3 requested, out Vector3 world, out Rigidbody body)
        {
            world = default; body = null;
            BoxCollider c = GetComponent<BoxCollider>();
            // The point must be id 1, finite, and inside the collider's box grown by 0.03 on each
            // side.
            if (id != 1 || !c || !float.IsFinite(point.x) || !float.IsFinite(point.y) || !float.IsFinite(point.z) || !new Bounds(c.center, c.size + Vector3.one * .06f).Contains(point)) return false;
            world = transform.TransformPoint(point); body = c.attachedRigidbody; return true;
        }
    }
}
