/*
 * Abstract base for occupied stations that accept hits on any collider beneath them. The hit is
 * stored in the station's local space under sub-target 1, and it is turned back into a world point
 * and rigidbody when resolved.
 */
using System.Linq;
using Interaction;
using UnityEngine;

namespace Lorrenix
{
    public abstract class LorrenixMountedStation : OccupiedStation
    {
        public override bool TryCreateInteractionHit(RaycastHit hit, out ushort subTargetId, out Vector3 localHitPoint)
        {
            subTargetId = 1;
            localHitPoint = transform.InverseTransformPoint(hit.point);
            return hit.collider && hit.collider.transform.IsChildOf(transform);
        }

        public override bool TryResolveInteractionHit(ushort subTargetId, Vector3 localHitPoint, Vector3 requestedWorldPoint,
            out Vector3 worldPoint, out Rigidbody hitBody)
        {
            worldPoint = default;
            hitBody = null;
            // Any sub-target other than 1 and any non-finite coordinate are refused before
            // transforming.
            if (subTargetId != 1 || !float.IsFinite(localHitPoint.x) || !float.IsFinite(localHitPoint.y) || !float.IsFinite(localHitPoint.z))
                return false;
            worldPoint = transform.TransformPoint(localHitPoint);
            var point = worldPoint;
            // 0.0009 is 0.03 squared, so a child collider matches only within 0.03 units of the
            // point; the first match wins, and its attached rigidbody may be null.
            var source = GetComponentsInChildren<Collider>().FirstOrDefault(c => c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy &&
                (c.ClosestPoint(point) - point).sqrMagnitude <= 0.0009f);
            if (!source) return false;
            hitBody = source.attachedRigidbody;
            return true;
        }
    }
}
