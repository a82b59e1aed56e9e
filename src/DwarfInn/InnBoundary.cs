/*
 * Tests whether a world point lies outside a box placed in front of a door, measuring the point in
 * the box's own local space so the box follows the object's position, rotation and scale, and
 * draws that box in the editor when the object is selected.
 */
using PurrNet;
using System.Runtime.Versioning;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>
    /// A box in front of a door opening; points are tested against it in its local space.
    /// </summary>
    [Preserve]
    public sealed class InnBoundary : NetworkBehaviour
    {
        [Tooltip("Full extents in local space. The design asks for the door opening plus half a " +
                 "metre wide, and two metres deep.")]
        [SerializeField] private Vector3 size = new Vector3(2.1f, 3f, 2f);

        public Vector3 Size { get { return size; } }

        /// <summary>
        /// Inclusive test against half extents. Absolute values let a negative size act like a
        /// positive one. For example, a size of (2.1, 3, 2) and point (1.0, 0, 0.9) gives 1.0 &lt;=
        /// 1.05 and 0.9 &lt;= 1.0, so the point is inside.
        /// </summary>
        public static bool Contains(Vector3 localPoint, Vector3 size)
        {
            size.x = Mathf.Abs(size.x);
            size.y = Mathf.Abs(size.y);
            size.z = Mathf.Abs(size.z);
            return Mathf.Abs(localPoint.x) <= size.x * 0.5f &&
                   Mathf.Abs(localPoint.y) <= size.y * 0.5f &&
                   Mathf.Abs(localPoint.z) <= size.z * 0.5f;
        }

        /// <summary>
        /// The world point is converted into local space first, so size is checked in unscaled
        /// local units.
        /// </summary>
        public bool IsOutside(Vector3 worldPoint)
        {
            return !Contains(transform.InverseTransformPoint(worldPoint), size);
        }

        /// <summary>
        /// Setting the gizmo matrix draws the cube in the same local space Contains uses.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = new Color(0.9f, 0.35f, 0.3f, 0.3f);
            Gizmos.DrawCube(Vector3.zero, size);
            Gizmos.color = new Color(0.9f, 0.35f, 0.3f, 0.9f);
            Gizmos.DrawWireCube(Vector3.zero, size);
        }
    }
}
