/*
 * Draws a chalk outline and a translucent box over a ShopDepartureArea, in the editor as well as
 * in play, and shows them only while the linked ShopTrip is in its delivery phase. Refresh runs
 * every Update: it first sets renderer visibility, then rebuilds transforms and material
 * properties only when the area size or world scale has changed or the component was marked dirty.
 * The boundary quad lies flat on the floor of the volume and up to five face quads form the walls
 * and lid; the open bottom is left to the boundary.
 */
using UnityEngine;

namespace DwarfInn
{
    [ExecuteAlways]
    [RequireComponent(typeof(ShopDepartureArea))]
    public sealed class ShopAreaChalk : MonoBehaviour
    {
        [SerializeField] private ShopDepartureArea area;
        [SerializeField] private ShopTrip trip;
        [SerializeField] private Transform boundary;
        [SerializeField] private MeshRenderer boundaryRenderer;
        [SerializeField] private Transform[] volumeFaces;
        [SerializeField] private MeshRenderer[] volumeRenderers;
        [SerializeField, Min(0.001f)] private float surfaceOffset = 0.025f;
        private MaterialPropertyBlock properties;
        private Vector3 previousSize;
        private Vector3 previousScale;
        /// <summary>
        /// Starts true so the first Refresh always lays out the quads even if size and scale match
        /// the zero defaults.
        /// </summary>
        private bool dirty = true;

        public Transform Boundary { get { return boundary; } }

        private void OnEnable()
        {
            if (!area) area = GetComponent<ShopDepartureArea>();
            dirty = true;
            Refresh();
        }

        /// <summary>
        /// Inspector edits can change surfaceOffset or the face arrays without changing size or
        /// scale, so the cache check alone would miss them.
        /// </summary>
        private void OnValidate() { dirty = true; }
        private void Update() { Refresh(); }
        private void OnDisable() { SetVisible(false); }

        private void SetVisible(bool visible)
        {
            if (boundaryRenderer && boundaryRenderer.enabled != visible)
                boundaryRenderer.enabled = visible;
            if (volumeRenderers == null) return;
            for (int i = 0; i < volumeRenderers.Length; i++)
                if (volumeRenderers[i] && volumeRenderers[i].enabled != visible)
                    volumeRenderers[i].enabled = visible;
        }

        /// <summary>
        /// The quad is rotated 90 degrees about X, so its local Y spans the area's depth; for size
        /// (4, 2, 6) this gives (4, 6, 1).
        /// </summary>
        public static Vector3 BoundaryScale(Vector3 size)
        {
            return new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.z), 1f);
        }

        /// <summary>
        /// Puts the quad on the bottom face, lifted by the offset to avoid z-fighting with the
        /// ground; size.y 2 and offset 0.025 give y = -0.975.
        /// </summary>
        public static Vector3 BoundaryPosition(Vector3 size, float offset)
        {
            return new Vector3(0f, -Mathf.Abs(size.y) * 0.5f + offset, 0f);
        }

        public void Refresh()
        {
            // Visibility is set before the early returns so the quads hide as soon as the delivery
            // phase ends, even when the layout is unchanged.
            SetVisible(isActiveAndEnabled && trip && trip.IsDeliveryPhase);
            if (!area || !boundary || !boundaryRenderer) return;
            Vector3 size = area.Size;
            Vector3 componentScale = transform.lossyScale;
            // Scale is cached too because _RegionSize below is in world units and changes when a
            // parent is scaled.
            if (!dirty && size == previousSize && componentScale == previousScale) return;

            previousSize = size;
            previousScale = componentScale;
            dirty = false;
            boundary.localPosition = BoundaryPosition(size, surfaceOffset);
            boundary.localRotation = Quaternion.Euler(90f, 0f, 0f);
            boundary.localScale = BoundaryScale(size);
            if (properties == null) properties = new MaterialPropertyBlock();
            properties.Clear();
            // Local size times lossy scale gives the outline's world width and depth, so the
            // shader can keep chalk lines a constant width.
            properties.SetVector("_RegionSize", new Vector4(Mathf.Abs(size.x * componentScale.x), Mathf.Abs(size.z * componentScale.z), 0f, 0f));
            boundaryRenderer.SetPropertyBlock(properties);

            if (volumeFaces == null || volumeRenderers == null) return;
            Vector3 edge = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            // Faces 0 and 1 are the -Z and +Z walls, 2 and 3 the -X and +X walls turned 90 degrees
            // about Y, and 4 the lid; extra array entries are ignored.
            int faceCount = Mathf.Min(5, Mathf.Min(volumeFaces.Length, volumeRenderers.Length));
            for (int face = 0; face < faceCount; face++)
            {
                Transform t = volumeFaces[face];
                MeshRenderer r = volumeRenderers[face];
                if (!t || !r) continue;
                if (face < 2)
                {
                    t.localPosition = new Vector3(0f, 0f, edge.z * (face == 0 ? -0.5f : 0.5f));
                    t.localRotation = Quaternion.identity;
                    t.localScale = new Vector3(edge.x, edge.y, 1f);
                }
                else if (face < 4)
                {
                    t.localPosition = new Vector3(edge.x * (face == 2 ? -0.5f : 0.5f), 0f, 0f);
                    t.localRotation = Quaternion.Euler(0f, 90f, 0f);
                    t.localScale = new Vector3(edge.z, edge.y, 1f);
                }
                else
                {
                    // The lid sits just below the top, mirroring the boundary's offset above the
                    // bottom; for height 2 it lands at y = 0.975.
                    t.localPosition = new Vector3(0f, edge.y * 0.5f - surfaceOffset, 0f);
                    t.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    t.localScale = BoundaryScale(size);
                }
                properties.Clear();
                // The world lengths of the face's local X and Y axes give its on-screen size in
                // metres, including every parent scale.
                properties.SetVector("_RegionSize", new Vector4(
                    t.TransformVector(Vector3.right).magnitude,
                    t.TransformVector(Vector3.up).magnitude,
                    0f,
                    0f
                ));
                properties.SetFloat("_Opacity", 0.24f);
                properties.SetFloat("_Glow", 1f);
                r.SetPropertyBlock(properties);
            }
        }
    }
}
