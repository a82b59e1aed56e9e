/*
 * Policy exposing a local drag anchor point and whether handler collision is ignored.
 */
using UnityEngine;

namespace Physical
{
    public interface IPhysicalDragAnchorPolicy
    {
        Vector3 DragAnchorLocal { get; }
        bool IgnoreHandlerCollision { get; }
    }
}
