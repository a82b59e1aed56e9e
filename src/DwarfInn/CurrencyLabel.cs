/*
 * Creates a world-space TextMeshPro label in Awake that shows a coin item's value. Each LateUpdate
 * places the label just above the top of the item's enabled renderers, facing the local view
 * camera. The label hides while the item is not free, when there is no camera, when no renderer is
 * enabled, or beyond the fade distance. Its text is rebuilt only when the value changes.
 */
using Player;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// The value of a loose coin, standing above it in space. Money in a bag tells you
    /// nothing, so a coin on the bar says what it is. Only coins that are free: once one
    /// is in your hand or in your purse there is no need to say.
    /// </summary>
    [RequireComponent(typeof(CurrencyItem))]
    public sealed class CurrencyLabel : MonoBehaviour
    {
        [SerializeField, Min(0)] private float lift = 0.2f;
        [SerializeField, Min(0.1f)] private float fontSize = 0.55f;
        [SerializeField] private Color color = new(1.0f, 0.84f, 0.36f);
        [Tooltip("Fully visible up to the first distance, gone by the second.")]
        [SerializeField] private Vector2 fade = new(5, 7);

        private CurrencyItem currency;
        private Physical.PhysicalItem item;
        private Renderer[] renderers;
        private TMPro.TextMeshPro text;
        /// <summary>
        /// Starting at -1 makes the first visible frame set the text, because Value is never below
        /// 1.
        /// </summary>
        private int shownValue = -1;

        private void Awake()
        {
            currency = GetComponent<CurrencyItem>();
            item = GetComponent<Physical.PhysicalItem>();
            // The renderers are collected before the label object is created, so the array holds
            // only the coin's own renderers.
            renderers = GetComponentsInChildren<Renderer>(true);

            var labelObject = new GameObject("Value Label");
            labelObject.transform.SetParent(transform, worldPositionStays: false);
            text = labelObject.AddComponent<TMPro.TextMeshPro>();
            text.fontSize = fontSize;
            text.alignment = TMPro.TextAlignmentOptions.Center;
            text.color = color;
            text.outlineColor = new Color32(43, 30, 18, 255);
            text.outlineWidth = 0.3f;
            text.rectTransform.sizeDelta = new Vector2(0.9f, 0.25f);
            text.enableWordWrapping = false;
            text.raycastTarget = false;
            text.renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void LateUpdate()
        {
            // Prefers the local player's view camera and falls back to the main camera.
            Camera view = NetworkPlayer.LocalViewCamera ? NetworkPlayer.LocalViewCamera : Camera.main;
            // An object with no PhysicalItem counts as free.
            bool free = !item || item.State == Physical.PhysicalItemState.Free;
            if (!view || !free || !Top(out Vector3 top))
            {
                text.enabled = false;
                return;
            }

            // The lift above the mesh top is capped at 0.06, however large a value is set.
            Vector3 anchor = top + Vector3.up * Mathf.Min(lift, 0.06f);
            // Example with fade (5, 7): at 6 m InverseLerp gives 0.5, so alpha is 0.5. At 5 m or
            // closer alpha is 1, and at 7 m or farther it is 0.
            float alpha = 1f - Mathf.InverseLerp(fade.x, fade.y,
                Vector3.Distance(view.transform.position, anchor));
            text.enabled = alpha > 0.01f;
            if (!text.enabled) return;

            // Copying the camera's rotation keeps the text parallel to the view plane so it reads
            // head-on.
            text.transform.SetPositionAndRotation(anchor, view.transform.rotation);
            text.alpha = alpha;

            // The string is rebuilt only when the value changes, not every frame.
            if (currency.Value == shownValue) return;
            shownValue = currency.Value;
            text.text = Text(shownValue);
        }

        /// <summary>The centre and height of a coin's own meshes, so the label sits on it.</summary>
        private bool Top(out Vector3 top)
        {
            top = transform.position;
            bool found = false;
            // The box starts from the first found renderer's bounds rather than the default
            // Bounds. The default sits at the origin and would stretch the box there.
            var bounds = new Bounds();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer candidate = renderers[i];
                if (!candidate || !candidate.enabled || candidate == text.renderer) continue;
                if (!found) { bounds = candidate.bounds; found = true; }
                else bounds.Encapsulate(candidate.bounds);
            }
            if (found) top = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
            return found;
        }

        /// <summary>
        /// Negative values show as 0. For example, 25 renders as a bold 25 followed by a smaller
        /// "coins".
        /// </summary>
        public static string Text(int value) => $"<b>{Mathf.Max(0, value)}</b> <size=70%>coins</size>";
    }
}
