using UnityEngine;
using UnityEngine.UI;

namespace DwarfInn
{
    /// <summary>
    /// A full-screen ring whose clockwise drain from full to nothing is the
    /// sleep screen's own countdown. Drawn — not a Filled Image — so the
    /// uncovered remainder can sit where the eyes watch: the top, at the notice.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class SleepCountdownRing : MaskableGraphic
    {
        private float remaining = 1f;

        public float Remaining
        {
            get => remaining;
            set
            {
                // Values outside 0 to 1 are clamped, and near-equal values skip rebuilding the
                // mesh.
                float clamped = Mathf.Clamp01(value);
                if (Mathf.Approximately(clamped, remaining)) return;
                remaining = clamped;
                SetVerticesDirty();
            }
        }

        protected override void OnPopulateMesh(VertexHelper helper)
        {
            helper.Clear();
            // At zero nothing is drawn at all, not even a sliver.
            if (remaining <= 0f) return;

            Rect rect = rectTransform.rect;
            float outer = Mathf.Min(rect.width, rect.height) * 0.5f;
            // The ring is a fixed 3 units thick, shrinking to a full disc when outer is under 3.
            float inner = Mathf.Max(0f, outer - 3f);
            // Segments scale with what remains: 96 for a full ring, 48 at half, never fewer than
            // 1.
            int segments = Mathf.Max(1, Mathf.CeilToInt(96f * remaining));

            for (int i = 0; i <= segments; i++)
            {
                float angle = (float)i / segments * remaining * Mathf.PI * 2f;
                // Sin for x and cos for y starts the arc at the top and runs it clockwise, so the
                // drain leaves the top covered last.
                var direction = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));
                helper.AddVert(rect.center + direction * outer, color, Vector2.zero);
                helper.AddVert(rect.center + direction * inner, color, Vector2.zero);
                if (i == 0) continue;
                // Each step adds an outer and inner vertex; two triangles join them to the
                // previous pair into one quad.
                int first = i * 2;
                helper.AddTriangle(first - 2, first, first + 1);
                helper.AddTriangle(first - 2, first + 1, first - 1);
            }
        }
    }
}
