// Stand-in for uGUI (UnityEngine.UI): Graphic, MaskableGraphic, Image, VertexHelper and mesh effects (state only, no drawing).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;

        // The mesh is never built: dirty marks are accepted and dropped.
        public virtual void SetVerticesDirty() { }

        /// <summary>
        /// This only clears the helper; Unity's Graphic fills it with a quad of four vertices that
        /// covers the rect in the graphic's color.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] float m_FillAmount = 1f;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get; set; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public bool preserveAspect { get; set; }
    }

    public class VertexHelper : System.IDisposable
    {
        readonly List<Vector3> m_Positions = new();
        readonly List<Color32> m_Colors = new();
        readonly List<Vector4> m_Uv0 = new();
        readonly List<int> m_Indices = new();

        public int currentVertCount => m_Positions.Count;

        public void Clear()
        {
            m_Positions.Clear(); m_Colors.Clear(); m_Uv0.Clear(); m_Indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            m_Positions.Add(position); m_Colors.Add(color); m_Uv0.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2);
        }

        public void Dispose() => Clear();
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
    }

    /// <summary>
    /// No mesh is changed here; in uGUI, Shadow adds a copy of the vertices offset by
    /// effectDistance and tinted with effectColor, and Outline adds four such copies.
    /// </summary>
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }
}
