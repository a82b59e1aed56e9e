/*
 * Draws a throw-charge meter as a lower arc and keeps its visibility, hint text and mesh in step
 * with the InteractionController it finds in its parents. Update reads the charge, where -1 means
 * not charging, and stops early unless the value moved; otherwise it shows or hides the
 * CanvasGroup, rewrites the hint and marks the vertices dirty so that OnPopulateMesh rebuilds the
 * arcs from the cached `shown` value.
 */
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace Interaction
{
    /// <summary>
    /// Live throw-power reticle while a held item is being charged: a ring arc whose
    /// filled fraction tracks the controller's charge, with a hint naming the binding to
    /// release. The arc is drawn in a brighter colour once the charge is full.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class ThrowChargeArc : MaskableGraphic
    {
        public InteractionController controller;

        /// <summary>
        /// Starts at -2 so the first Update, which reads -1 when idle, still differs and hides the
        /// meter.
        /// </summary>
        private float shown = -2f;
        private CanvasGroup group;
        private TMP_Text hint;

        protected override void Awake()
        {
            base.Awake();
            group = GetComponent<CanvasGroup>();
            hint = GetComponentInChildren<TMP_Text>();
            if (group)
            {
                group.alpha = 0f;
            }
        }

        private void Update()
        {
            if (!controller)
            {
                controller = GetComponentInParent<InteractionController>();
            }
            var level = controller != null && controller.IsChargingThrow ? controller.ThrowCharge : -1f;
            if (Mathf.Abs(level - shown) < 0.001f)
            {
                return;
            }
            shown = level;
            if (group)
            {
                group.alpha = level >= 0f ? 1f : 0f;
            }
            if (hint && controller)
            {
                var motor = controller.GetComponent<PlayerMotor>();
                // The hint names a different input action depending on IsChargingPlayerThrow.
                var action = motor ? motor.GetAction(controller.IsChargingPlayerThrow ? "SecondaryInteract" : "ReleaseItem") : null;
                // The gamepad binding is shown only if the gamepad sent input this frame; "RMB" is
                // the fallback text.
                var device = Gamepad.current?.wasUpdatedThisFrame == true ? "Gamepad" : "Keyboard&Mouse";
                hint.text = $"Release [{InteractionPromptView.GetBindingDisplayString(action, device, "RMB")}] to throw";
            }
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (shown < 0f)
            {
                return;
            }
            // A faint full-length track is drawn first, then the charged part over it.
            Draw(vh, 1f, new Color(0.65f, 0.7f, 0.75f, 0.25f));
            Draw(vh, shown, shown >= 1f ? new Color(0.65f, 1f, 0.85f, 1f) : new Color(0.35f, 0.7f, 0.8f, 1f));
        }

        private static void Draw(VertexHelper vh, float fraction, Color tint)
        {
            const int segments = 48;
            for (var i = 0; i < segments; i++)
            {
                // Each segment covers 1/48 of the arc; the last drawn segment is cut at
                // `fraction`, so 0.5 stops exactly at 24 segments.
                var t0 = i / (float)segments;
                var t1 = Mathf.Min((i + 1f) / segments, fraction);
                if (t0 >= fraction)
                {
                    break;
                }
                var start = vh.currentVertCount;
                Vector2[] corners =
                {
                    new(t0, 36f), new(t0, 40f), new(t1, 40f), new(t1, 36f)
                };
                foreach (var uv in corners)
                {
                    // x is the fraction along the arc, mapped to 210°..330°, a 120° span below the
                    // centre that reaches 270° at half charge; y is the radius, making a band from
                    // 36 to 40 units.
                    var a = Mathf.Lerp(210f, 330f, uv.x) * Mathf.Deg2Rad;
                    vh.AddVert(new Vector3(Mathf.Cos(a) * uv.y, Mathf.Sin(a) * uv.y), tint, Vector2.zero);
                }
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start, start + 2, start + 3);
            }
        }
    }
}
