/*
 * Lays out screen-space markers for world positions from a pool of copies of one prototype that
 * grows on demand and is never shrunk. Each frame the caller runs Begin, then Place once per
 * target, then End: Begin rewinds the shared `used` cursor, each Place takes the next pooled
 * marker, and End hides whatever was not taken. EdgePlacement decides whether a target sits inside
 * the margin box or is pushed onto its border, and that choice also shows or hides the edge arrow.
 */
using System.Collections.Generic;
using DG.Tweening;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Interaction
{
    /// <summary>
    /// Places a pool of UI markers on world-space objectives: a ring in view, an arrow
    /// pinned to the screen edge when the target is off-screen or behind the camera, the
    /// optional symbol, and a live distance read-out. Markers not placed between
    /// <see cref="Begin"/> and <see cref="End"/> are hidden.
    /// </summary>
    public sealed class ObjectiveMarkerPresenter
    {
        /// <param name="tint">Optional colour for the prototype's <c>Icon</c> image.</param>
        /// <param name="symbol">Glyph placed in the prototype's <c>Symbol</c> label; null leaves
        /// the prototype art untouched.</param>
        public void Place(Camera camera, Vector3 world, string label, float margin = 0.06f,
            Color? tint = null, string symbol = null)
        {
            if (!camera || !prototype)
            {
                return;
            }
            // All pooled markers are taken this frame, so one more copy is added; otherwise an
            // existing marker is reused.
            if (used == pool.Count)
            {
                var copy = Object.Instantiate(prototype, parent);
                copy.name = "Marker";
                // Pointer raycasts are turned off on every graphic of the copy, inactive ones
                // included.
                foreach (var graphic in copy.GetComponentsInChildren<Graphic>(true))
                {
                    graphic.raycastTarget = false;
                }
                pool.Add(new()
                {
                    root = copy,
                    label = copy.Find("Label")?.GetComponent<TMP_Text>(),
                    distance = copy.Find("Distance")?.GetComponent<TMP_Text>(),
                    icon = copy.Find("Symbol")?.GetComponent<TMP_Text>(),
                    arrow = copy.Find("EdgeArrow")?.GetComponent<TMP_Text>(),
                    tint = copy.Find("Icon")?.GetComponent<Image>()
                });
                // Prototype symbol and colour are captured once at creation so a later null symbol
                // or tint can put them back.
                var made = pool[pool.Count - 1];
                made.baseSymbol = made.icon ? made.icon.text : null;
                made.baseColor = made.tint ? made.tint.color : Color.white;
            }
            var marker = pool[used++];
            // WorldToViewportPoint gives 0..1 across the screen, with z < 0 when the point is
            // behind the camera; the result is used as the anchor itself.
            var pinnedToEdge = EdgePlacement(camera.WorldToViewportPoint(world), margin, out var placed);
            marker.root.anchorMin = marker.root.anchorMax = placed;
            marker.root.anchoredPosition = Vector2.zero;
            if (marker.label && marker.label.text != label)
            {
                marker.label.text = label;
            }
            if (marker.icon && marker.icon.text != (symbol ?? marker.baseSymbol))
            {
                marker.icon.text = symbol ?? marker.baseSymbol;
            }
            // A null tint restores the prototype's icon colour.
            if (marker.tint)
            {
                marker.tint.color = tint ?? marker.baseColor;
            }
            if (marker.arrow)
            {
                marker.arrow.gameObject.SetActive(pinnedToEdge);
                // The angle is taken from the screen centre to the placed point, so a marker on
                // the right edge gets 0° and one on the top edge 90°.
                marker.arrow.rectTransform.localRotation =
                    Quaternion.Euler(0f, 0f, Mathf.Atan2(placed.y - 0.5f, placed.x - 0.5f) * Mathf.Rad2Deg);
            }
            var meters = Mathf.RoundToInt(Vector3.Distance(camera.transform.position, world));
            // The text is rebuilt only when the rounded distance changes; meters starts at -1, so
            // the first placement always writes it.
            if (marker.distance && marker.meters != meters)
            {
                marker.meters = meters;
                marker.distance.text = $"{Mathf.Max(0, meters)} m";
            }
            // The pop plays only when a marker goes from hidden to shown, not on every frame.
            if (!marker.root.gameObject.activeSelf)
            {
                marker.root.gameObject.SetActive(true);
                marker.pop?.Kill();
                marker.root.localScale = Vector3.one * 0.3f;
                // SetUpdate(true) runs the pop independent of Time.timeScale, and SetLink kills
                // the tween if the marker object is destroyed.
                marker.pop = marker.root.DOScale(1f, 0.25f)
                    .SetEase(Ease.OutBack)
                    .SetUpdate(true)
                    .SetLink(marker.root.gameObject);
            }
        }

        public void Begin()
        {
            used = 0;
        }

        public void End()
        {
            // Only markers past the cursor are hidden; their scale is reset so a stopped pop
            // cannot leave them shrunk.
            for (var i = used; i < pool.Count; i++)
            {
                pool[i].pop?.Kill();
                pool[i].root.localScale = Vector3.one;
                pool[i].root.gameObject.SetActive(false);
            }
        }

        private sealed class Marker
        {
            public RectTransform root;
            public TMP_Text label;
            public TMP_Text distance;
            public TMP_Text icon;
            public TMP_Text arrow;
            public Image tint;
            public string baseSymbol;
            public Color baseColor;
            public Tween pop;
            public int meters = -1;
        }

        public static bool EdgePlacement(Vector3 viewport, float margin, out Vector2 placed)
        {
            // Capped at 0.45 so the inset box keeps a width of at least 0.1 around the centre.
            margin = Mathf.Clamp(margin, 0f, 0.45f);
            var behind = viewport.z < 0f;
            var point = new Vector2(viewport.x, viewport.y);
            if (behind)
            {
                // Points behind the camera come out mirrored through the centre, so they are
                // flipped back before choosing an edge.
                point = Vector2.one - point;
            }
            if (!behind && point.x >= margin && point.x <= 1f - margin
                && point.y >= margin && point.y <= 1f - margin)
            {
                placed = point;
                return false;
            }
            // Off-screen points are scaled along their direction from the centre until the larger
            // axis reaches 0.5 - margin, which lands them on the inset border: with margin 0.06, a
            // point at (1.5, 0.5) gives direction (1, 0) and is placed at (0.94, 0.5).
            var direction = point - new Vector2(0.5f, 0.5f);
            if (direction.sqrMagnitude < 1e-6f)
            {
                // A target exactly behind the centre has no direction, so it is pinned to the
                // bottom edge.
                direction = Vector2.down;
            }
            placed = new Vector2(0.5f, 0.5f)
                + direction * ((0.5f - margin) / Mathf.Max(Mathf.Abs(direction.x), Mathf.Abs(direction.y)));
            return true;
        }

        private readonly Transform parent;
        private readonly RectTransform prototype;
        private readonly List<Marker> pool = new();
        private int used;

        public ObjectiveMarkerPresenter(Transform parent, RectTransform prototype)
        {
            this.parent = parent;
            this.prototype = prototype;
        }
    }
}
