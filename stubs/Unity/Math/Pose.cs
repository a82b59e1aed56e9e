// Stand-in for the Unity engine (UnityEngine core): Pose (position and rotation).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Pose : IEquatable<Pose>
    {
        public Vector3 position;
        public Quaternion rotation;

        public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public bool Equals(Pose other) => position.Equals(other.position) && rotation.Equals(other.rotation);
        public override bool Equals(object obj) => obj is Pose p && Equals(p);
        /// <summary>
        /// HashCode.Combine varies per run; Unity's Pose hash does not.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(position, rotation);
        public override string ToString() => $"({position}, {rotation})";
    }
}
