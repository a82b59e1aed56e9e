// Stand-in for the Unity engine (UnityEngine core): Transform hierarchy and its matrix math.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        protected Transform() { }

        // ---- local ----
        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = Normalize(value); hasChanged = true; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public bool hasChanged { get; set; }

        // ---- world ----
        public Vector3 position
        {
            get => m_Parent is null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = m_Parent is null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get
            {
                var r = m_LocalRotation;
                for (var t = m_Parent; t is not null; t = t.m_Parent) r = t.m_LocalRotation * r;
                return r;
            }
            set => localRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale
        {
            get
            {
                var s = m_LocalScale;
                for (var t = m_Parent; t is not null; t = t.m_Parent) s = Vector3.Scale(t.m_LocalScale, s);
                return s;
            }
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { this.localPosition = localPosition; this.localRotation = localRotation; }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { position = this.position; rotation = this.rotation; }

        // ---- conversions ----
        public Vector3 TransformPoint(Vector3 position)
        {
            for (var t = this; t is not null; t = t.m_Parent)
                position = t.m_LocalRotation * Vector3.Scale(t.m_LocalScale, position) + t.m_LocalPosition;
            return position;
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (m_Parent is not null) position = m_Parent.InverseTransformPoint(position);
            return Vector3.Scale(Inv(m_LocalScale), Quaternion.Inverse(m_LocalRotation) * (position - m_LocalPosition));
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 TransformVector(Vector3 vector)
        {
            for (var t = this; t is not null; t = t.m_Parent)
                vector = t.m_LocalRotation * Vector3.Scale(t.m_LocalScale, vector);
            return vector;
        }
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            if (m_Parent is not null) vector = m_Parent.InverseTransformVector(vector);
            return Vector3.Scale(Inv(m_LocalScale), Quaternion.Inverse(m_LocalRotation) * vector);
        }

        public Matrix4x4 localToWorldMatrix => MatrixFromColumns(TransformVector(Vector3.right), TransformVector(Vector3.up), TransformVector(Vector3.forward), position);
        public Matrix4x4 worldToLocalMatrix => MatrixFromColumns(InverseTransformVector(Vector3.right), InverseTransformVector(Vector3.up), InverseTransformVector(Vector3.forward), InverseTransformPoint(Vector3.zero));

        // ---- movement ----
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        /// <summary>
        /// Unity's Transform also has Translate, LookAt and a Rotate taking Euler angles, none of
        /// which are given here.
        /// </summary>
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        // ---- hierarchy ----
        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_Parent is not null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index)
        {
            if ((uint)index >= (uint)m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        /// <summary>
        /// Unity also offers SetParent with only the parent, which keeps the world position; here
        /// both arguments must be passed.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is not null && parent.m_Destroyed) parent = null;
            if (ReferenceEquals(parent, m_Parent)) return;
            if (parent is not null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot set the parent of a Transform to one of its own children.");
                return;
            }
            Vector3 wp = default; Quaternion wr = default; Vector3 ws = default;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            bool wasActive = m_GameObject.activeInHierarchy;
            if (m_Parent is null) Engine.RemoveRoot(m_GameObject);
            else m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if (parent is null) Engine.AddRoot(m_GameObject);
            else
            {
                parent.m_Children.Add(this);
                if (!ReferenceEquals(parent.m_GameObject.m_Scene, m_GameObject.m_Scene))
                    Engine.SetSceneRecursive(m_GameObject, parent.m_GameObject.m_Scene);
            }
            if (worldPositionStays)
            {
                m_LocalRotation = parent is null ? wr : Normalize(Quaternion.Inverse(parent.rotation) * wr);
                var ps = parent is null ? Vector3.one : parent.lossyScale;
                m_LocalScale = Vector3.Scale(ws, Inv(ps));
                m_LocalPosition = parent is null ? wp : parent.InverseTransformPoint(wp);
            }
            hasChanged = true;
            bool nowActive = m_GameObject.activeInHierarchy;
            if (wasActive != nowActive) Engine.OnHierarchyActiveChanged(m_GameObject, nowActive);
        }

        public bool IsChildOf(Transform parent)
        {
            if (parent is null) return false;
            for (var t = this; t is not null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>
        /// A null name gives null here, unlike Unity, whose Find throws ArgumentNullException.
        /// </summary>
        public Transform Find(string n)
        {
            if (n is null) return null;
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in cur.m_Children) if (c.m_GameObject.name == part) { next = c; break; }
                if (next is null) return null;
                cur = next;
            }
            return cur;
        }

        public void SetSiblingIndex(int index)
        {
            if (m_Parent is null) { Engine.SetRootSiblingIndex(m_GameObject, index); return; }
            var list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        // ---- helpers ----
        static Vector3 Inv(Vector3 s) => new Vector3(s.x == 0f ? 0f : 1f / s.x, s.y == 0f ? 0f : 1f / s.y, s.z == 0f ? 0f : 1f / s.z);
        static Quaternion Normalize(Quaternion q)
        {
            float m = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m < 1e-12f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
        static Matrix4x4 MatrixFromColumns(Vector3 c0, Vector3 c1, Vector3 c2, Vector3 c3)
        {
            var m = Matrix4x4.identity;
            m.m00 = c0.x; m.m10 = c0.y; m.m20 = c0.z;
            m.m01 = c1.x; m.m11 = c1.y; m.m21 = c1.z;
            m.m02 = c2.x; m.m12 = c2.y; m.m22 = c2.z;
            m.m03 = c3.x; m.m13 = c3.y; m.m23 = c3.z;
            m.m30 = 0f; m.m31 = 0f; m.m32 = 0f; m.m33 = 1f;
            return m;
        }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
