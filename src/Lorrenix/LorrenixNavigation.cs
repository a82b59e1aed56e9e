/*
 * Draws the local player's navigation HUD. Update does nothing for remote players' copies and
 * builds the overlay lazily on the first local frame. Each frame it shows the route chart for an
 * open map and the sight for a raised spyglass. For a compass it prints the distance and bearing
 * to the target that the tool's synced setting selects. The held-tool checks here are shared with
 * FieldOfView, so the narrowed view and the sight switch together.
 */
using Interaction;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace Lorrenix
{
    public sealed class LorrenixNavigation : MonoBehaviour, IPlayerViewPolicy
    {
        private InteractionController interaction;
        private NetworkPlayer player;
        private TMP_Text readout;
        private GameObject chart, scope;
        private RectTransform crewMarker;
        private Canvas canvas;
        /// <summary>
        /// Looks up the held item's tool component on every read; null when nothing or a non-tool
        /// item is held.
        /// </summary>
        private LorrenixNavigationTool HeldTool => interaction && interaction.HeldItem ? interaction.HeldItem.GetComponent<LorrenixNavigationTool>() : null;
        /// <summary>
        /// True only for a living player holding a spyglass whose setting is 1.
        /// </summary>
        private bool Looking => player && !player.IsDead && HeldTool && HeldTool.setting.value == 1 &&
            HeldTool.GetComponent<LorrenixItem>().definition.kind == LorrenixItemKind.Spyglass;
        private void Awake() { interaction = GetComponent<InteractionController>(); player = GetComponent<NetworkPlayer>(); }
        /// <summary>
        /// View-policy hook: a fixed 22 while looking through the spyglass, otherwise the caller's
        /// value unchanged.
        /// </summary>
        public float FieldOfView(float movementFieldOfView) => Looking ? 22 : movementFieldOfView;
        private void Update()
        {
            // Only the local player's instance draws, so each client builds a single HUD.
            if (!player || player != NetworkPlayer.Local) return;
            if (!canvas) CreateHud();
            var session = LorrenixSessionState.Current;
            var tool = HeldTool;
            var definition = tool ? tool.GetComponent<LorrenixItem>().definition : null;
            // Everything is hidden during a session transition, when dead, or when no defined tool
            // is held.
            var usable = session && !session.IsTransitioning && !player.IsDead && tool && definition;
            chart.SetActive(usable && definition.kind == LorrenixItemKind.Map && tool.setting.value == 1);
            scope.SetActive(usable && Looking);
            // The readout is cleared every frame so text from a previous mode or tool never
            // lingers.
            readout.text = "";
            if (!usable) return;
            // The crew marker moves only while the chart is visible.
            if (chart.activeSelf) crewMarker.anchoredPosition = MapPoint(transform.position, session.config.destinationDistance);
            if (definition.kind != LorrenixItemKind.Compass) return;
            Vector3 target; string label;
            // Compass setting 2 is rescue, 1 treasure and 0 delivery, matching the cycle in
            // LorrenixNavigationTool.
            if (tool.setting.value == 2)
            {
                LorrenixSwimmer castaway = null; var best = float.PositiveInfinity;
                // Picks the nearest other living player who is swimming or incapacitated,
                // comparing squared distances.
                foreach (var candidate in NetworkPlayer.LivePlayers)
                {
                    if (!candidate || candidate == player || candidate.IsDead) continue;
                    var swimmer = candidate.GetComponent<LorrenixSwimmer>();
                    if (!swimmer || !(swimmer.swimming.value || swimmer.Incapacitated)) continue;
                    var distance = (candidate.transform.position - transform.position).sqrMagnitude;
                    if (distance < best) { best = distance; castaway = swimmer; }
                }
                if (!castaway) { readout.text = "RESCUE · No crew in distress"; return; }
                target = castaway.transform.position;
                label = "RESCUE";
            }
            else if (tool.setting.value == 1)
            {
                target = new Vector3(LorrenixNavigationRules.Detours[0].x, 0, LorrenixNavigationRules.Detours[0].y);
                // Nearest of the detour points, taken as positions on the XZ plane at y 0.
                foreach (var detour in LorrenixNavigationRules.Detours)
                {
                    var candidate = new Vector3(detour.x, 0, detour.y);
                    if ((candidate - transform.position).sqrMagnitude < (target - transform.position).sqrMagnitude) target = candidate;
                }
                label = "TREASURE ISLAND";
            }
            else
            {
                // Being parented under the ship decides between the berth on board and the dock at
                // the destination.
                var aboard = transform.IsChildOf(session.ship.transform);
                target = LorrenixNavigationRules.DeliveryTarget(session.config.destinationDistance, aboard);
                label = aboard ? "DESTINATION BERTH" : "DELIVERY DOCK";
            }
            // Bearing 0 points along +z; the relative bearing is signed, so heading 350 with
            // bearing 20 gives +30, shown as Starboard 30°, and anything within 8° either side
            // reads Ahead.
            var bearing = LorrenixNavigationRules.Bearing(transform.position, target);
            var relative = LorrenixNavigationRules.RelativeBearing(transform.eulerAngles.y, bearing);
            // Distance ignores height and is measured on the XZ plane.
            readout.text = $"{label} · {Vector2.Distance(new Vector2(transform.position.x, transform.position.z), new Vector2(target.x, target.z)):0} m\n{bearing:000}° · {(Mathf.Abs(relative) < 8 ? "Ahead" : relative < 0 ? "Port" : "Starboard")} {Mathf.Abs(relative):0}°";
        }
        /// <summary>
        /// Maps world x ±200 to ±190 and z from 0 to the destination onto -260..260, the span of
        /// the route line; with destination 800, detour (110, 495) lands at (104.5, 61.75), and
        /// points off the chart clamp to its edge.
        /// </summary>
        private static Vector2 MapPoint(Vector3 p, float distance) { var point = LorrenixNavigationRules.ChartPosition(p, distance); return new Vector2(Mathf.Clamp(point.x, -1, 1) * 190, Mathf.Clamp01(point.y) * 520 - 260); }
        private void CreateHud()
        {
            var root = new GameObject("Navigation HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            root.transform.SetParent(transform, false);
            canvas = root.GetComponent<Canvas>();
            // A screen-space overlay scaled from 1920×1080 ignores the player's transform despite
            // being parented to it; sortingOrder 16 sets its draw order against other canvases.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 16;
            var scaler = root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080);
            readout = Text(root.transform, "Compass", new Vector2(0, 350), new Vector2(700, 75), 22);
            readout.alignment = TextAlignmentOptions.Center;
            chart = Panel(root.transform, "Route chart", new Vector2(440, 640), new Color(.07f, .06f, .05f, .82f));
            chart.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 50);
            Text(chart.transform, "Route", new Vector2(0, 293), new Vector2(420, 42), 24).text = "NASSAU → DELIVERY · 800 m";
            DrawLine(chart.transform, new Vector2(0, -260), new Vector2(0, 260), new Color(.45f, .75f, .95f));
            // One label per detour; index 2 is labelled a wreck, the others islands.
            for (var i = 0; i < LorrenixNavigationRules.Detours.Length; i++)
            {
                var point = LorrenixNavigationRules.Detours[i];
                var detourLabel = Text(chart.transform, "Detour " + i, MapPoint(new Vector3(point.x, 0, point.y), 800), new Vector2(140, 50), 18);
                detourLabel.text = i == 2 ? "WRECK\n? treasure" : "ISLAND\n? treasure";
            }
            Text(chart.transform, "Nassau", new Vector2(0, -285), new Vector2(160, 28), 18).text = "NASSAU";
            Text(chart.transform, "Destination", new Vector2(0, 260), new Vector2(160, 28), 18).text = "DELIVERY";
            var weatherArea = LorrenixWeather.HurricaneArea;
            var weather = Text(chart.transform, "Hurricane", MapPoint(new Vector3(weatherArea.x, 0, weatherArea.y), 800) + new Vector2(20, -70), new Vector2(160, 55), 18);
            weather.text = "! HURRICANE\nAvoid this region";
            weather.color = new Color(1f, .67f, .38f);
            var marker = Panel(chart.transform, "Crew position", new Vector2(12, 12), Color.cyan);
            crewMarker = marker.GetComponent<RectTransform>();
            scope = Panel(root.transform, "Spyglass sight", new Vector2(230, 230), Color.clear);
            DrawLine(scope.transform, new Vector2(-35, 0), new Vector2(35, 0), Color.white);
            DrawLine(scope.transform, new Vector2(0, -35), new Vector2(0, 35), Color.white);
            Text(scope.transform, "Zoom", new Vector2(0, -160), new Vector2(300, 38), 20).text = "SPYGLASS · interact to lower";
            // Both panels start hidden; Update sets their visibility every frame.
            chart.SetActive(false); scope.SetActive(false);
        }
        private static GameObject Panel(Transform parent, string name, Vector2 size, Color color)
        {
            var panel = new GameObject(name, typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(parent, false);
            panel.GetComponent<RectTransform>().sizeDelta = size;
            var image = panel.GetComponent<Image>();
            image.color = color;
            // raycastTarget off keeps HUD images from catching UI pointer raycasts.
            image.raycastTarget = false;
            return panel;
        }
        private static TMP_Text Text(Transform parent, string name, Vector2 point, Vector2 size, int font)
        {
            var value = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            value.transform.SetParent(parent, false);
            var rect = value.GetComponent<RectTransform>();
            rect.sizeDelta = size;
            rect.anchoredPosition = point;
            var text = value.GetComponent<TextMeshProUGUI>();
            // Uses the session's presentation font when one exists; otherwise the TextMeshPro
            // default stays.
            var presentation = LorrenixSessionState.Current
                ? LorrenixSessionState.Current.GetComponent<LorrenixPresentation>()
                : null;
            if (presentation && presentation.fontAsset)
                text.font = presentation.fontAsset;
            text.fontSize = font;
            text.alignment = TextAlignmentOptions.Center;
            text.color = new Color(1, .94f, .79f);
            text.raycastTarget = false;
            return text;
        }
        private static void DrawLine(Transform parent, Vector2 a, Vector2 b, Color color)
        {
            // A line is a 2-unit-high panel as wide as the segment, centred at its midpoint and
            // rotated to its angle; (0,-260) to (0,260) gives a 520-wide panel turned 90°.
            var line = Panel(parent, "Chart line", new Vector2(Vector2.Distance(a, b), 2), color).GetComponent<RectTransform>();
            line.anchoredPosition = (a + b) * .5f;
            line.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg);
        }
    }
}
