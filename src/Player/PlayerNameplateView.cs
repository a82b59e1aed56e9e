/*
 * Shows a floating name above each remote player's avatar. It hides the name for the local player,
 * for players not in gameplay presentation or not in the Player role, and for whoever the local
 * spectator follows in first person. Each LateUpdate refreshes the text, eases the color toward a
 * speaking tint, raises the anchor to the top of the visible skinned meshes and places the
 * camera-facing plate a fixed pixel gap above it. A screen-space overlay copy, built once in
 * Awake, is hidden every frame and shown only when the plate is in front of the camera and
 * unblocked.
 */
using Voice;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    public sealed class PlayerNameplateView : MonoBehaviour
    {
        /// <summary>
        /// Four-slot buffer reused by GetWorldCorners so LateUpdate allocates no array each frame.
        /// </summary>
        private readonly Vector3[] backplateCorners = new Vector3[4];
        [SerializeField] private NetworkPlayer player;
        [SerializeField] private PlayerPresentation presentation;
        [SerializeField] private PurrNetVoiceProvider voice;
        [SerializeField] private TMP_Text label;
        [SerializeField] private Image backplate;

        /// <summary>
        /// Scale captured in Awake; the speaking pulse multiplies this, so the pulse never
        /// compounds.
        /// </summary>
        private Vector3 restScale;
        /// <summary>
        /// Starts at the player's color, or white with no player, and is eased toward the target
        /// each visible frame.
        /// </summary>
        private Color displayedColor;
        /// <summary>
        /// Cached so label.text is assigned only when the username changes.
        /// </summary>
        private string displayedName;
        private Canvas overlay;
        private RectTransform overlayRoot;
        private TMP_Text overlayLabel;
        private Image overlayBackplate;

        private void Awake()
        {
            if (!player)
            {
                player = GetComponentInParent<NetworkPlayer>();
            }

            if (!presentation)
            {
                presentation = GetComponentInParent<PlayerPresentation>();
            }

            if (!voice)
            {
                voice = GetComponentInParent<PurrNetVoiceProvider>(true);
            }

            if (!label)
            {
                label = GetComponentInChildren<TMP_Text>(true);
            }

            if (!backplate)
            {
                backplate = GetComponentInChildren<Image>(true);
            }

            // Reference lookup above must finish first, because CreateOverlay clones the label and
            // backplate found here.
            restScale = transform.localScale;
            displayedColor = player ? player.PlayerColor : Color.white;
            if (backplate)
            {
                // Neither plate nor label should catch UI pointer events.
                backplate.raycastTarget = false;
            }

            if (label)
            {
                label.raycastTarget = false;
                label.enableWordWrapping = false;
            }

            CreateOverlay();
        }

        /// <summary>
        /// Does nothing without a label or once built. When this object has its own Canvas, that
        /// world canvas is switched off. The root copies the world rect's size and pivot so the
        /// cloned children lay out as in the world plate, and it starts inactive.
        /// </summary>
        private void CreateOverlay()
        {
            if (!label || overlay)
            {
                return;
            }

            Canvas worldCanvas = GetComponent<Canvas>();
            if (worldCanvas)
            {
                worldCanvas.enabled = false;
            }

            GameObject overlayObject = new GameObject("Player name overlay", typeof(RectTransform), typeof(Canvas));
            overlay = overlayObject.GetComponent<Canvas>();
            overlay.renderMode = RenderMode.ScreenSpaceOverlay;

            GameObject root = new GameObject("Nameplate", typeof(RectTransform));
            overlayRoot = root.GetComponent<RectTransform>();
            overlayRoot.SetParent(overlayObject.transform, false);
            RectTransform worldRoot = transform as RectTransform;
            if (worldRoot)
            {
                overlayRoot.sizeDelta = worldRoot.rect.size;
                overlayRoot.pivot = worldRoot.pivot;
            }

            if (backplate)
            {
                overlayBackplate = Instantiate(backplate, overlayRoot, false);
                overlayBackplate.raycastTarget = false;
            }

            overlayLabel = Instantiate(label, overlayRoot, false);
            overlayLabel.raycastTarget = false;
            overlayRoot.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (!overlay)
            {
                return;
            }

            // Destroy is deferred and meant for play mode; DestroyImmediate covers edit mode. The
            // overlay is not parented here, so it would otherwise outlive this object.
            if (Application.isPlaying) Destroy(overlay.gameObject);
            else DestroyImmediate(overlay.gameObject);
        }

        private void OnDisable()
        {
            // LateUpdate no longer runs once disabled, so the overlay must be hidden here.
            if (overlayRoot)
            {
                overlayRoot.gameObject.SetActive(false);
            }
        }

        private void LateUpdate()
        {
            if (!player || !presentation || !label)
            {
                return;
            }

            bool followed = NetworkSpectator.Local && NetworkSpectator.Local.FirstPersonTarget == player;
            bool visible = !player.IsLocalPlayer && player.IsGameplayPresentation &&
                           player.Role == Session.SessionRole.Player && !followed;
            if (label.gameObject.activeSelf != visible)
            {
                label.gameObject.SetActive(visible);
            }

            if (backplate && backplate.gameObject.activeSelf != visible)
            {
                backplate.gameObject.SetActive(visible);
            }

            // Hidden first on every frame; only the checks further down re-show it, so any early
            // return leaves it hidden.
            if (overlayRoot)
            {
                overlayRoot.gameObject.SetActive(false);
            }

            if (!visible)
            {
                return;
            }

            if (displayedName != player.Username)
            {
                displayedName = player.Username;
                label.text = displayedName;
            }

            bool speaking = voice && voice.IsSpeaking;
            Color target = ResolveNameColor(player.PlayerColor, speaking);
            // Frame-rate independent easing. At 60 fps dt is about 0.0167, so each frame moves
            // about 18% of the gap, and after 0.25 s about 95% (e^-3 ≈ 0.05). Unscaled time keeps
            // it moving when timeScale is 0.
            displayedColor = Color.Lerp(displayedColor, target,
                1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));
            label.color = displayedColor;

            Vector3 anchor = presentation.NameplatePosition;
            // Raises the anchor to the highest top of the enabled skinned mesh bounds, skipping
            // meshes under a PhysicalItem or a Canvas. It only ever raises, never lowers.
            foreach (SkinnedMeshRenderer renderer in player.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!renderer.enabled || renderer.GetComponentInParent<Physical.PhysicalItem>() ||
                    renderer.GetComponentInParent<Canvas>()) continue;
                anchor.y = Mathf.Max(anchor.y, renderer.bounds.max.y);
            }

            // Pulses ±2.5% at 8 rad/s, a cycle of about 0.79 s, only while speaking.
            float scale = speaking ? 1f + Mathf.Sin(Time.unscaledTime * 8f) * 0.025f : 1f;
            transform.localScale = restScale * scale;

            Camera camera = NetworkPlayer.LocalViewCamera;
            if (camera && camera.isActiveAndEnabled)
            {
                transform.rotation = camera.transform.rotation;
                Vector3 anchorScreen = camera.WorldToScreenPoint(anchor);
                // 12 px at 1080 px screen height, scaled proportionally: 24 px at 2160.
                float clearance = 12f * camera.pixelHeight / 1080f;
                // Placed at the anchor first so the corners below are measured from that spot.
                transform.position = anchor;
                RectTransform boundsRect = backplate ? backplate.rectTransform : label.rectTransform;
                boundsRect.GetWorldCorners(backplateCorners);

                float minScreenY = float.PositiveInfinity;
                for (int i = 0; i < backplateCorners.Length; i++)
                {
                    minScreenY = Mathf.Min(minScreenY, camera.WorldToScreenPoint(backplateCorners[i]).y);
                }

                Vector3 screen = camera.WorldToScreenPoint(transform.position);
                // Lifts the plate so its lowest projected corner sits the clearance above the
                // anchor. Anchor at y 500, lowest corner 480, clearance 12: y grows by 32, and the
                // bottom lands at 512.
                screen.y += anchorScreen.y + clearance - minScreenY;
                transform.position = camera.ScreenToWorldPoint(screen);

                // Positive z means the point is in front of the camera.
                if (overlayRoot && screen.z > 0f && !IsNameOccluded(camera, transform.position))
                {
                    // Use the world root as the exact layout reference, rather
                    // than inferring it from TMP's measured character bounds.
                    Vector3 center = camera.WorldToScreenPoint(transform.position);
                    // Projects one local unit along the plate's right and up axes. The pixel spans
                    // become the overlay scale, so overlay layout matches the world plate on
                    // screen.
                    Vector3 right = camera.WorldToScreenPoint(transform.position + transform.right * transform.lossyScale.x);
                    Vector3 up = camera.WorldToScreenPoint(transform.position + transform.up * transform.lossyScale.y);
                    overlayRoot.position = center;
                    overlayRoot.localScale = new Vector3(
                        Mathf.Abs(right.x - center.x), Mathf.Abs(up.y - center.y), 1f);
                    overlayRoot.gameObject.SetActive(true);
                    overlayLabel.text = label.text;
                    overlayLabel.color = label.color;
                }
            }
            else
            {
                // Without an active camera, the plate sits 0.15 units above the anchor, unrotated,
                // and the overlay stays hidden.
                transform.position = anchor + Vector3.up * 0.15f;
            }
        }

        /// <summary>
        /// Casts from the camera to the point on the camera's culling mask, ignoring triggers. Hits
        /// on this player, the local player or pose-driven items are skipped; any other hit counts
        /// as blocking, so hit order does not matter.
        /// </summary>
        private bool IsNameOccluded(Camera camera, Vector3 point)
        {
            Vector3 toPoint = point - camera.transform.position;
            foreach (RaycastHit hit in Physics.RaycastAll(camera.transform.position,
                         toPoint.normalized, toPoint.magnitude, camera.cullingMask, QueryTriggerInteraction.Ignore))
            {
                NetworkPlayer hitPlayer = hit.collider.GetComponentInParent<NetworkPlayer>();
                if (hitPlayer == player) continue;
                if (hitPlayer && hitPlayer.IsLocalPlayer) continue;
                var item = hit.collider.GetComponentInParent<Physical.PhysicalItem>();
                if (item?.IsPoseDriven == true) continue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Speaking always overrides the player's color; public and static so other code can apply
        /// the same rule.
        /// </summary>
        public static Color ResolveNameColor(Color playerColor, bool speaking)
        {
            return speaking ? PlayerColorPalette.SpeakingBlue : playerColor;
        }
    }
}
