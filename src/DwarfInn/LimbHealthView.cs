/*
 * Shows one floating bar above the body part under the local player's crosshair. LateUpdate finds
 * the local InteractionController, requires a held melee item and no SleeperStabInteraction, then
 * raycasts from the screen centre. The nearest hit that is not the player or their blade is
 * accepted only if it has a non-player NetworkHealth and resolves to a region. The bar is then
 * pinned in viewport space above that collider, with that region's fill and colour. Any failed
 * step hides the bar, and its active state is set only when it actually changes.
 */
using Interaction;
using Physical;
using Player;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    ///     A small floating health bar above whichever body part the armed player's crosshair is
    ///     on, and nothing else.
    ///     Local only; it shows nothing for other players and nothing during the sleeper stab.
    /// </summary>
    public sealed class LimbHealthView : MonoBehaviour
    {
        /// <summary>
        /// TryAim casts reach plus 0.6 m, so the default 3.2 gives a 3.8 m ray.
        /// </summary>
        [Tooltip("How far the crosshair looks for a body. A little past the longest blade.")]
        [SerializeField, Min(0.5f)] private float reach = 3.2f;

        [Tooltip("Metres above the part the bar floats.")]
        [SerializeField, Min(0f)] private float lift = 0.22f;

        [SerializeField] private Color healthy = new Color(0.45f, 0.85f, 0.35f);
        [SerializeField] private Color failing = new Color(0.9f, 0.18f, 0.12f);
        [SerializeField] private RectTransform bar;
        [SerializeField] private UnityEngine.UI.Image fill;
        /// <summary>
        /// Reused each frame so the raycast allocates nothing. RaycastNonAlloc fills at most these
        /// 12 slots.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[12];
        /// <summary>
        /// Cached until it is destroyed or stops being locally controlled; LocalPlayer then
        /// searches again.
        /// </summary>
        private InteractionController local;

        public RectTransform Bar => bar;
        public UnityEngine.UI.Image Fill => fill;

        /// <summary>
        /// Hidden from the start, so nothing shows until a valid aim is found.
        /// </summary>
        private void Awake()
        {
            if (bar)
            {
                bar.gameObject.SetActive(false);
            }
        }

        private void LateUpdate()
        {
            var camera = NetworkPlayer.LocalViewCamera;
            var player = LocalPlayer();

            // The checks short-circuit, so the raycast runs only when every reference exists and
            // the player is armed.
            if (!bar || !fill || !camera || !player || !IsArmed(player)
                || !TryAim(camera, player, out var health, out var region, out var anchor))
            {
                if (bar && bar.gameObject.activeSelf)
                {
                    bar.gameObject.SetActive(false);
                }

                return;
            }

            // z is the depth along the camera's forward axis; x and y run from 0 to 1 across the
            // screen.
            var point = camera.WorldToViewportPoint(anchor + Vector3.up * lift);
            if (point.z <= 0f)
            {
                // Behind the camera, where the viewport position would be mirrored onto the screen.

                if (bar.gameObject.activeSelf)
                {
                    bar.gameObject.SetActive(false);
                }

                return;
            }

            // With both anchors on the viewport point and a zero offset, the bar sits at that
            // fraction of its parent rect. For example, (0.5, 0.6) is centred and 60% of the way
            // up.
            var anchored = new Vector2(point.x, point.y);
            bar.anchorMin = anchored;
            bar.anchorMax = anchored;
            bar.anchoredPosition = Vector2.zero;

            var fraction = health.PartFraction(region);
            fill.fillAmount = fraction;
            fill.color = BarColor(fraction, healthy, failing);

            if (!bar.gameObject.activeSelf)
            {
                bar.gameObject.SetActive(true);
            }
        }

        private static bool IsArmed(InteractionController player)
        {
            return player.HeldItem
                && player.HeldItem.GetComponent<MeleeInteraction>()
                && player.ActiveInteraction is not SleeperStabInteraction;
        }

        private bool TryAim(Camera camera, InteractionController player,
            out NetworkHealth health, out DismembermentRegion region, out Vector3 anchor)
        {
            health = null;
            region = DismembermentRegion.None;
            anchor = default;

            // The ray goes through the viewport centre against all layers (~0), ignoring triggers.
            var count = Physics.RaycastNonAlloc(
                camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)),
                hits, reach + 0.6f, ~0, QueryTriggerInteraction.Ignore);

            // Nearest, and not this player's own body or the blade in their hand.

            var nearest = float.PositiveInfinity;
            // -1 means no usable hit yet. The buffer is not sorted by distance, so the loop finds
            // the nearest itself.
            var index = -1;

            for (var i = 0; i < count; i++)
            {
                var hitTransform = hits[i].transform;

                // IsChildOf is also true for the transform itself, so the player's root collider
                // is skipped as well.
                if (!hitTransform || hitTransform.IsChildOf(player.transform))
                {
                    continue;
                }

                if (player.HeldItem && hitTransform.IsChildOf(player.HeldItem.transform))
                {
                    continue;
                }

                if (hits[i].distance < nearest)
                {
                    nearest = hits[i].distance;
                    index = i;
                }
            }

            if (index < 0)
            {
                return false;
            }

            var hit = hits[index];

            // Searches the hit object and its ancestors, so a limb collider finds the health on
            // its body root.
            health = hit.transform.GetComponentInParent<NetworkHealth>();
            // Player bodies never get a bar, even when they have health.
            if (!health || NetworkHealth.IsPlayerTarget(hit.transform))
            {
                return false;
            }

            region = NetworkHealth.ResolveRegion(hit, health);

            if (region == DismembermentRegion.None)
            {
                return false;
            }

            // The centre of the collider's world-space bounds; lift is added later in LateUpdate.
            anchor = hit.collider.bounds.center;
            return true;
        }

        private InteractionController LocalPlayer()
        {
            if (local && local.IsLocallyControlled)
            {
                return local;
            }

            local = null;

            // The first live player with isOwner set becomes the local one.
            foreach (var player in NetworkPlayer.LivePlayers)
            {
                if (player && player.isOwner)
                {
                    local = player.GetComponent<InteractionController>();
                    break;
                }
            }

            return local;
        }

        /// <summary>
        /// Fraction 0 gives failing, 1 gives healthy and 0.5 the midpoint. Out-of-range values
        /// clamp, so 1.4 draws as healthy.
        /// </summary>
        public static Color BarColor(float fraction, Color healthy, Color failing)
        {
            return Color.Lerp(failing, healthy, Mathf.Clamp01(fraction));
        }
    }
}
