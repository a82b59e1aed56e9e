// Stand-in for the Unity engine (UnityEngine core): RectTransform with plain anchor/size geometry (no layout pass).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Imitates RectTransform with fixed anchor geometry: rect is computed on each read from
    /// sizeDelta, the anchors and the parent's rect. The anchored position is stored in
    /// localPosition, and nothing is laid out or rebuilt when a value changes.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100f, 100f), m_Pivot = new Vector2(0.5f, 0.5f);

        RectTransform() { }

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        // The anchored position is kept in localPosition (the anchors' reference point is the parent's pivot).
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }

        Vector2 ParentSize => m_Parent is RectTransform p ? p.rect.size : Vector2.zero;

        public Rect rect
        {
            get
            {
                var ps = ParentSize;
                var size = new Vector2(m_SizeDelta.x + ps.x * (m_AnchorMax.x - m_AnchorMin.x), m_SizeDelta.y + ps.y * (m_AnchorMax.y - m_AnchorMin.y));
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                var offset = value - offsetMin;
                m_SizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                var offset = value - offsetMax;
                m_SizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, m_Pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var ps = ParentSize;
            var sd = m_SizeDelta;
            if (axis == Axis.Horizontal) sd.x = size - ps.x * (m_AnchorMax.x - m_AnchorMin.x);
            else sd.y = size - ps.y * (m_AnchorMax.y - m_AnchorMin.y);
            m_SizeDelta = sd;
        }

        /// <summary>
        /// This is private in this stub, unlike Unity, where GetLocalCorners is public.
        /// </summary>
        void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }


        // Copies the rect fields when Instantiate clones a RectTransform.
        internal void CopyRectFrom(RectTransform o)
        {
            m_AnchorMin = o.m_AnchorMin; m_AnchorMax = o.m_AnchorMax; m_SizeDelta = o.m_SizeDelta; m_Pivot = o.m_Pivot;
        }
    }
}
