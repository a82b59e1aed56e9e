using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DwarfInn
{
    /// <summary>
    /// Cleanliness of whichever room the local player is standing in.
    /// </summary>
    public sealed class RoomCleanlinessView : MonoBehaviour
    {
        [SerializeField] private RectTransform panel;
        [SerializeField] private TMP_Text roomLabel;
        [SerializeField] private TMP_Text percentLabel;
        [SerializeField] private Image fill;
        [SerializeField] private Image roomAccent;
        [Tooltip("Where the card rests on screen, and how far to the right it hides.")]
        [SerializeField] private Vector2 shownPosition = new Vector2(-24f, -24f);
        [SerializeField, Min(0f)] private float hiddenOffset = 420f;
        [SerializeField] private Color dirty = new Color(0.85f, 0.16f, 0.12f);
        [SerializeField] private Color middling = new Color(0.95f, 0.66f, 0.18f);
        [SerializeField] private Color clean = new Color(0.36f, 0.82f, 0.4f);
        public RectTransform Panel => panel;

        /// <summary>
        /// Held as Component so either type can be compared by reference to notice a place change.
        /// </summary>
        private Component current;   // The InnRoom or lobby InnArea under the player, if any.
        /// <summary>
        /// Target is the sampled value and shown eases toward it.
        /// </summary>
        private float shown, target = 1f;
        private float nextSample;
        private DG.Tweening.Tween slide;
        private ShopTrip trip;
        private Vector2 HiddenPosition => shownPosition + Vector2.right * hiddenOffset;

        private void Awake()
        {
            // Starts hidden off to the right so the first Show slides in.
            if (panel) { panel.anchoredPosition = HiddenPosition; panel.gameObject.SetActive(false); }
        }

        private void OnDisable()
        {
            slide?.Kill();
            slide = null;
            current = null;
            if (panel) panel.gameObject.SetActive(false);
        }

        private void LateUpdate()
        {
            if (!panel) return;
            var player = Player.NetworkPlayer.Local;
            string label = null;
            var place = player ? PlaceAt(player.transform.position, out label) : null;
            if (place != current)
            {
                current = place;
                // Runs only when the place changes, so the slide is not restarted every frame.
                if (place) Show(label); else Hide();
            }
            if (!current) return;
            // Sample a few times a second rather than per frame.
            if (Time.unscaledTime >= nextSample)
            {
                nextSample = Time.unscaledTime + 0.25f;
                target = CurrentCleanliness();
            }
            // Moves at most 1.5 per second, so a full sweep takes about two thirds of a second.
            shown = Mathf.MoveTowards(shown, target, Time.unscaledDeltaTime * 1.5f);
            if (fill)
            {
                fill.fillAmount = shown;
                fill.color = BarColor(shown, dirty, middling, clean);
            }
            if (percentLabel) percentLabel.text = Percent(shown);
        }

        /// <summary>
        /// A room reports its own cleanliness; a lobby measures the mess inside its displayed bounds.
        /// Anything else counts as clean.
        /// </summary>
        private float CurrentCleanliness()
        {
            if (current is InnRoom room) return room.Cleanliness;
            // Anything that is neither a room nor a lobby reads as fully clean.
            return current is InnArea lobby ? RoomCleanlinessZone.Cleanliness(
                RoomCleanlinessZone.MessIn(LobbyDisplayBounds(lobby))) : 1f;
        }

        /// <summary>The lobby's bounds, grown to take in the eight corners of the trip's area.</summary>
        private Bounds LobbyDisplayBounds(InnArea area)
        {
            var bounds = area.WorldBounds;
            // Without a trip area the lobby's own bounds are used.
            if (trip && trip.Area)
                for (var i = 0; i < 8; i++)
                    bounds.Encapsulate(trip.Area.transform.TransformPoint(Vector3.Scale(
                        trip.Area.Size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return bounds;
        }

        /// <summary>
        /// The room containing the position, or else the first active lobby whose displayed
        /// bounds contain it.
        /// </summary>
        private Component PlaceAt(Vector3 position, out string label)
        {
            if (!trip) trip = FindFirstObjectByType<ShopTrip>();
            // A room takes priority over a lobby that overlaps it.
            var room = InnRoom.FindContaining(position);
            InnArea lobby = null;
            if (!room)
            {
                var areas = InnArea.Active;
                for (var i = 0; i < areas.Count && !lobby; i++)
                    if (areas[i] && areas[i].Kind == InnAreaKind.Lobby &&
                        LobbyDisplayBounds(areas[i]).Contains(position)) lobby = areas[i];
            }
            label = PlaceLabel(room, room ? room.RoomId : null, lobby);
            return room ? (Component)room : lobby;
        }

        /// <summary>The headline for whichever room the player is standing in; null outside them.</summary>
        public static string PlaceLabel(bool inRoom, string roomId, bool inLobby) =>
            inRoom ? InnRoom.ColorName(roomId) + " Room" : inLobby ? "Lobby" : null;

        private void Show(string label)
        {
            if (roomLabel) roomLabel.text = label;
            var accent = current is InnRoom accentedRoom ? accentedRoom.Accent : Color.white;
            if (roomAccent) roomAccent.color = accent;
            if (roomLabel) roomLabel.color = accent;
            // Snaps the bar to the new place's value instead of sliding from the old place's.
            target = CurrentCleanliness(); shown = target; nextSample = Time.unscaledTime + 0.25f;
            slide?.Kill();   // Stops an in-flight slide-out before sliding back in.
            // A card that is already showing or still sliding out keeps its position; only a
            // hidden card is reset off screen.
            if (!panel.gameObject.activeSelf) panel.anchoredPosition = HiddenPosition;
            panel.gameObject.SetActive(true);
            // Unscaled update keeps the slide running while time is paused; the link kills it with
            // this object.
            slide = panel.DOAnchorPos(shownPosition, 0.45f).SetEase(Ease.OutBack).SetUpdate(true).SetLink(gameObject);
        }

        private void Hide()
        {
            // Nothing to hide when the card is already inactive.
            if (!panel.gameObject.activeSelf) return;
            slide?.Kill();
            slide = panel.DOAnchorPos(HiddenPosition, 0.3f).SetEase(Ease.InBack).SetUpdate(true).SetLink(gameObject)
                .OnComplete(() => { if (panel && !current) panel.gameObject.SetActive(false); });
        }

        /// <summary>Whole percent, capped at 99 until the room is fully clean.</summary>
        public static string Percent(float cleanliness)
        {
            var value = Mathf.Clamp01(cleanliness);
            // Capped at 99 below full, so 0.999 shows 99% and only a fully clean place shows 100%.
            var whole = value >= 1f ? 100 : Mathf.Min(99, Mathf.FloorToInt(value * 100f));
            return $"{whole}%";
        }

        /// <summary>
        /// Blends from dirty to middling over the lower half and from middling to clean over the
        /// upper half.
        /// </summary>
        public static Color BarColor(float cleanliness, Color dirty, Color middling, Color clean)
        {
            var value = Mathf.Clamp01(cleanliness);
            // Example: 0.25 is halfway from dirty to middling, and 0.75 is halfway from middling
            // to clean.
            return value < 0.5f
                ? Color.Lerp(dirty, middling, value / 0.5f)
                : Color.Lerp(middling, clean, (value - 0.5f) / (1f - 0.5f));
        }
    }
}
