using System.Collections.Generic;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// An axis-aligned region of the Inn.
    /// </summary>
    public sealed class InnArea : MonoBehaviour
    {
        [SerializeField] private InnAreaKind kind;

        /// <summary>Full size in world units, before this object's own scale.</summary>
        [SerializeField] private Vector3 size = new Vector3(10f, 3f, 6f);

        [SerializeField] private Vector3 center;

        private static readonly List<InnArea> Live = new List<InnArea>();

        public InnAreaKind Kind { get { return kind; } }
        /// <summary>
        /// Returns the shared list itself, so callers see areas appear and vanish as they are
        /// enabled and disabled.
        /// </summary>
        public static IReadOnlyList<InnArea> Active { get { return Live; } }

        /// <summary>World bounds with this object's scale applied.</summary>
        public Bounds WorldBounds
        {
            get
            {
                // Absolute values keep a mirrored object from giving the box a negative size.
                // Rotation is ignored, so a rotated area still gets an axis-aligned box.
                Vector3 scale = transform.lossyScale;
                return new Bounds(transform.TransformPoint(center), Vector3.Scale(size, new Vector3(
                    Mathf.Abs(scale.x),
                    Mathf.Abs(scale.y),
                    Mathf.Abs(scale.z))));
            }
        }

        /// <summary>Cleanliness of the mess inside this room.</summary>
        public float Cleanliness
        {
            get { return RoomCleanlinessZone.Cleanliness(RoomCleanlinessZone.MessIn(WorldBounds)); }
        }

        private void OnEnable()
        {
            // The check keeps one entry per area even if enable is called twice without a disable
            // in between.
            if (!Live.Contains(this)) Live.Add(this);
        }

        private void OnDisable()
        {
            Live.Remove(this);
        }

        /// <summary>True when the point is inside any live area of this kind.</summary>
        public static bool Contains(InnAreaKind kind, Vector3 point)
        {
            for (int i = 0; i < Live.Count; i++)
            {
                InnArea area = Live[i];
                // Skips entries whose object was destroyed without being disabled first.
                if (!area) continue;
                if (area.kind != kind) continue;
                // Returns at the first match, so overlapping areas of the same kind are counted
                // once.
                if (area.WorldBounds.Contains(point)) return true;
            }
            return false;
        }

        /// <summary>Fills the list with the live lobby areas, and with all other live areas too when asked.</summary>
        public static void Collect(List<InnArea> into, bool corridorToo)
        {
            // The list is cleared first, so any entries left by the caller are dropped.
            into.Clear();
            for (int i = 0; i < Live.Count; i++)
            {
                InnArea area = Live[i];
                if (!area) continue;
                // With corridorToo set, every live area is added whatever its kind, not only
                // corridors.
                if (corridorToo || area.kind == InnAreaKind.Lobby) into.Add(area);
            }
        }
    }
}
