/*
 * Each frame this rebuilds the screen-space overlay for the local player's view. It draws
 * objective markers for the two shop doors and for guests needing service, alert and status icons
 * and restraint bars above guests, player pings, and a marker for the tutorial note. Pooled UI
 * elements are claimed in order by per-frame counters that reset at the start of LateUpdate, and
 * any element left unclaimed by the end of the frame is hidden. Door and guest labels go through
 * an ObjectiveMarkerPresenter bracketed by Begin and End, while the other icons are anchored
 * directly at viewport coordinates. Static helpers decide which objective, alert or badge applies
 * and where an off-screen point is clamped. Pings come in through the static ShowPing and expire
 * after four seconds.
 */
using System.Collections.Generic;
using DG.Tweening;
using Interaction;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DwarfInn
{
    /// <summary>
    /// Places the objective markers (the shop doors and guests needing service) and the icons above
    /// guests over the local player's view.
    /// </summary>
    public sealed class ObjectiveMarkersView : MonoBehaviour
    {
        /// <summary>
        /// Labels handed to the objective presenter: the first two mark the inn and shop doors, and
        /// GuestObjective returns one of the last two.
        /// </summary>
        public const string DepositLabel = "DEPOSIT & SHOP";
        public const string ReturnLabel = "BUY & RETURN";
        public const string GuestLabel = "GUEST";
        public const string PaymentLabel = "PAYMENT";

        [Tooltip("Cloned for each objective: a disc with a Label and a Distance child.")]
        [SerializeField] private RectTransform markerPrototype;

        /// <summary>
        /// Cloned at most once, lazily, by PlaceTutorial; the clone and its Label text are kept in
        /// the two fields below.
        /// </summary>
        [SerializeField] private RectTransform tutorialPrototype;
        private RectTransform tutorialMarker;
        private TMPro.TMP_Text tutorialTitle;

        [Tooltip("Fraction of the screen kept clear at the edges when an objective is off screen.")]
        [SerializeField] [Range(0f, 0.3f)] private float edgeMargin = 0.06f;

        [Tooltip("Cloned for each alerted guest: a disc with a Mark child reading \"!\".")]
        [SerializeField] private RectTransform alertPrototype;

        [Tooltip("Cloned for each guest under a potion: a disc with a Mark child carrying the symbol.")]
        [SerializeField] private RectTransform statusPrototype;

        [Tooltip("Metres above the centre of a guest's head where the alert and potion icons start.")]
        [SerializeField] [Min(0f)] private float headClearance = 0.3f;

        [Tooltip("Screen pixels between that point and the icon's centre, so the gap reads the same at any distance.")]
        [SerializeField] [Min(0f)] private float iconLift = 26f;

        [Tooltip("Screen pixels a potion badge moves up to stack above an alert shown at the same time.")]
        [SerializeField] [Min(0f)] private float iconStack = 48f;

        [Tooltip("Height above a guest's feet for the waiting marker.")]
        [SerializeField] [Min(0f)] private float waitingHeight = 2f;

        [Tooltip("Within this distance an on-screen guest's request sign is readable, so their marker stands down.")]
        [SerializeField] [Min(0f)] private float signReadableDistance = 10f;

        /// <summary>
        /// Investigating and fleeing tint the alert mark, generous and asleep tint the badge
        /// symbol, asleep also colours the sleep ring, and the restraint colour fills the timer
        /// bar.
        /// </summary>
        private static readonly Color InvestigatingColor = new Color(1f, 0.85f, 0.2f);
        private static readonly Color FleeingColor = new Color(0.9f, 0.2f, 0.15f);
        private static readonly Color GenerousColor = new Color(1f, 0.83f, 0.35f);
        private static readonly Color AsleepColor = new Color(0.6f, 0.75f, 1f);
        private static readonly Color RestraintBarColor = new Color(0.92f, 0.28f, 0.16f);

        /// <summary>
        /// Static, so ShowPing needs no instance, and keyed by player, so each player has at most
        /// one ping. LateUpdate removes an entry once it expires or its player object is destroyed.
        /// </summary>
        private static readonly Dictionary<NetworkPlayer, Ping> Pings = new Dictionary<NetworkPlayer, Ping>();

        // Marks a point under the name of who set it for a few seconds; a newer ping from the same
        // player replaces the older one.
        public static void ShowPing(NetworkPlayer source, Vector3 position, Vector3 normal, Color color, string name)
        {
            // A null or destroyed source drops the ping. EndsAt uses unscaled time, so a changed
            // time scale neither stretches nor shortens the four seconds, and PlacePing recovers
            // the elapsed time as 4 minus the time left.
            if (source) Pings[source] = new Ping
            {
                Position = position, Normal = normal, Color = color, Name = name, EndsAt = Time.unscaledTime + 4f
            };
        }

        /// <summary>
        /// Normal is the surface normal at the pinged point. It lifts the marker off the surface
        /// and decides whether the face is being seen head-on.
        /// </summary>
        private struct Ping
        {
            public Vector3 Position;
            public Vector3 Normal;
            public Color Color;
            public float EndsAt;
            public string Name;
        }

        /// <summary>
        /// Used by all three icon pools: PlayerName is set only for pings, and the two sleep rings
        /// only for badges. Pop holds the running show tween so that Show and Hide can kill it.
        /// </summary>
        private sealed class Alert
        {
            public RectTransform Root;
            public TMP_Text Mark;
            public TMP_Text PlayerName;
            public SleepCountdownRing SleepRing;
            public SleepCountdownRing SleepTrack;
            public Tween Pop;
        }

        /// <summary>
        /// Fill stretches across the backing and is shortened by moving its right anchor to the
        /// fraction of restraint left.
        /// </summary>
        private sealed class TimerBar
        {
            public RectTransform Root;
            public RectTransform Fill;
            public Tween Pop;
        }

        private readonly struct GuestParts
        {
            private readonly Transform presentationHead;
            private readonly GoblinBodyVisual body;
            public readonly GuestOfferView Sign;

            public GuestParts(Transform presentationHead, GuestOfferView sign, GoblinBodyVisual body)
            {
                this.presentationHead = presentationHead;
                Sign = sign;
                this.body = body;
            }

            /// <summary>
            /// Prefers the body visual's head when the body and its head both exist, and otherwise
            /// falls back to the presentation head, which may be null.
            /// </summary>
            public Transform Head => body && body.Head ? body.Head : presentationHead;
        }

        /// <summary>
        /// Pools never shrink. Each Place method takes the element at its used count, or creates
        /// one when the pool is exhausted, and LateUpdate hides every element from the used count
        /// onward.
        /// </summary>
        private readonly List<Alert> alerts = new List<Alert>();
        private readonly List<Alert> badges = new List<Alert>();
        private readonly List<Alert> pingMarkers = new List<Alert>();
        private readonly List<TimerBar> timerBars = new List<TimerBar>();
        private int usedAlerts;
        private int usedBadges;
        private int usedPings;
        private int usedTimerBars;

        // A guest's head and request board never change, so the hierarchy searches that find them are
        // remembered per guest rather than walked again each frame for every object on the table.
        private readonly Dictionary<GuestActor, GuestParts> parts = new Dictionary<GuestActor, GuestParts>();

        /// <summary>
        /// Found lazily by Bind, which searches again on each frame while any of these is missing.
        /// </summary>
        private InnDayCycle cycle;
        private ShopTrip trip;
        private ShopDoorButton innButton;
        private ShopDoorButton shopButton;
        private Interaction.ObjectiveMarkerPresenter objectivePresenter;

        public RectTransform MarkerPrototype => markerPrototype;
        public RectTransform AlertPrototype => alertPrototype;
        public RectTransform StatusPrototype => statusPrototype;

        private void Awake()
        {
            // Built from the marker prototype before the prototypes are deactivated. Clones
            // instantiated from an inactive prototype start inactive, so Show sees them as hidden
            // and pops them in on first use.
            objectivePresenter = new Interaction.ObjectiveMarkerPresenter(transform, markerPrototype);
            if (markerPrototype) markerPrototype.gameObject.SetActive(false);
            if (alertPrototype) alertPrototype.gameObject.SetActive(false);
            if (statusPrototype) statusPrototype.gameObject.SetActive(false);
            if (tutorialPrototype) tutorialPrototype.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs after the Update calls so that positions are final for this frame. The order is
        /// bind, begin, reset counters, place everything, end, and finally hide whatever was left
        /// unclaimed.
        /// </summary>
        private void LateUpdate()
        {
            Bind();
            objectivePresenter.Begin();
            usedAlerts = 0;
            usedBadges = 0;
            usedPings = 0;
            usedTimerBars = 0;

            // With no camera at all, nothing is placed, so every pooled icon is hidden below.
            // Pings also neither draw nor expire until a camera is back.
            Camera camera = NetworkPlayer.LocalViewCamera ? NetworkPlayer.LocalViewCamera : Camera.main;
            PlaceTutorial(camera);
            if (camera)
            {
                if (cycle && trip)
                {
                    bool pastNoon = cycle.IsPastCleanupDeadline;
                    bool atShop = trip.IsAtShop;

                    // The wall is the way out, and it is only the way out once there is something to end:
                    // the cleanup after noon, then the shop once the wall is closed behind you.
                    if (innButton && WallObjective(pastNoon, atShop, false))
                    {
                        PlaceMarker(camera, innButton.transform.position, DepositLabel);
                    }

                    if (shopButton && WallObjective(pastNoon, atShop, true))
                    {
                        PlaceMarker(camera, shopButton.transform.position, ReturnLabel);
                    }
                }

                // Covers every live guest, skipping null, destroyed and dead ones.
                for (int index = 0; index < GuestActor.Live.Count; index++)
                {
                    GuestActor guest = GuestActor.Live[index];
                    if (!guest || guest.IsDead) continue;

                    // The same point is used to place the marker and, together with the camera
                    // distance, to decide whether the marker is needed.
                    Vector3 waiting = guest.transform.position + Vector3.up * waitingHeight;
                    string objective = GuestObjective(guest.Stage, guest.Offer && guest.Offer.IsWaiting);
                    // With the default 10 m, an on-screen guest 6 m away relies on their sign and
                    // gets no marker. At 15 m, or off screen at any distance, the marker is shown.
                    if (objective != null && ShowsGuestMarker(IsOnScreen(camera.WorldToViewportPoint(waiting)),
                            Vector3.Distance(camera.transform.position, waiting), signReadableDistance))
                    {
                        PlaceMarker(camera, waiting, objective);
                    }

                    // A guest without a brain has no replicated state, so they never show an
                    // alert.
                    Actors.ActorState presented = guest.Brain ? guest.Brain.ReplicatedState : null;
                    GuestAlertKind alert = GuestAlert(presented is Actors.FleeState,
                        presented is Actors.InvestigateState);
                    GuestBadgeKind badge = GuestBadge(guest.IsGenerous, guest.IsDruggedReplicated,
                        guest.GloveSleepRemaining01 > 0f);

                    Actors.ActorRestraint restraint = guest.GetComponent<Actors.ActorRestraint>();
                    // A guest without a restraint component counts as unrestrained.
                    float restrained = restraint ? restraint.TimedEffectRemaining01 : 0f;

                    // Guests with nothing to draw skip the parts lookup and the anchor maths.
                    if (alert == GuestAlertKind.None && badge == GuestBadgeKind.None && restrained <= 0f) continue;

                    GuestParts parts = PartsOf(guest);
                    // Without a head, the icons start 1.55 units above the guest's feet.
                    Vector3 anchor = IconAnchor(parts.Head
                        ? parts.Head.position
                        : guest.transform.position + Vector3.up * 1.55f,
                        parts.Sign && parts.Sign.IsShowing, parts.Sign ? parts.Sign.TopHeight : 0f, headClearance);

                    if (alert != GuestAlertKind.None) PlaceAlert(camera, anchor, alert);
                    // When an alert is also shown, the badge is raised by iconStack so that the
                    // two do not overlap.
                    if (badge != GuestBadgeKind.None)
                        PlaceBadge(camera, anchor, badge, alert != GuestAlertKind.None ? iconStack : 0f,
                            guest.GloveSleepRemaining01);

                    if (restrained > 0f) PlaceTimerBar(camera, anchor, restrained);
                }

                // Expired keys are collected first and removed after the loop, because a
                // Dictionary cannot be modified while it is being enumerated. A destroyed player
                // key is treated as expired.
                List<NetworkPlayer> expired = null;
                foreach (KeyValuePair<NetworkPlayer, Ping> entry in Pings)
                {
                    if (!entry.Key || Time.unscaledTime >= entry.Value.EndsAt) { (expired ??= new List<NetworkPlayer>()).Add(entry.Key); continue; }
                    PlacePing(camera, entry.Value);
                }
                if (expired != null) foreach (NetworkPlayer gone in expired) Pings.Remove(gone);
            }
            // Called after every Place call of the frame, so the presenter knows which markers
            // were used.
            objectivePresenter.End();
            // Icons claimed this frame stay shown. The rest are hidden only if active, so idle
            // pool entries are left untouched.
            for (int index = usedAlerts; index < alerts.Count; index++)
            {
                if (alerts[index].Root.gameObject.activeSelf) Hide(alerts[index].Root, ref alerts[index].Pop);
            }

            for (int index = usedBadges; index < badges.Count; index++)
            {
                if (badges[index].Root.gameObject.activeSelf) Hide(badges[index].Root, ref badges[index].Pop);
            }
            for (int index = usedPings; index < pingMarkers.Count; index++)
            {
                if (pingMarkers[index].Root.gameObject.activeSelf) Hide(pingMarkers[index].Root, ref pingMarkers[index].Pop);
            }

            for (int index = usedTimerBars; index < timerBars.Count; index++)
            {
                if (timerBars[index].Root.gameObject.activeSelf) Hide(timerBars[index].Root, ref timerBars[index].Pop);
            }
        }

        // A bar above a restrained guest, shrinking as the restraint runs out.
        private void PlaceTimerBar(Camera camera, Vector3 world, float remaining)
        {
            Vector3 viewport = camera.WorldToViewportPoint(world);
            // Timer bars are drawn only on screen; unlike pings or objectives, they are never
            // clamped to an edge.
            if (!IsOnScreen(viewport)) return;

            TimerBar bar = usedTimerBars < timerBars.Count ? timerBars[usedTimerBars] : AddTimerBar();
            usedTimerBars++;
            Vector2 anchor = new Vector2(viewport.x, viewport.y);
            bar.Root.anchorMin = anchor;
            bar.Root.anchorMax = anchor;
            bar.Root.anchoredPosition = Vector2.up * 5f;
            // With 0.4 remaining, the fill spans 40% of the backing, less its 2-pixel insets.
            // Values outside 0..1 are clamped.
            bar.Fill.anchorMax = new Vector2(Mathf.Clamp01(remaining), 1f);

            // Pops in from zero scale over 0.2 seconds, and only on the frame the bar becomes
            // visible.
            if (!bar.Root.gameObject.activeSelf) Show(bar.Root, ref bar.Pop, 0f, 0.2f);
        }

        private TimerBar AddTimerBar()
        {
            // Built in code rather than from a prototype: an 86 by 10 dark backing holding a
            // coloured fill inset 2 pixels on every side. Neither graphic is a raycast target, so
            // the bar never catches pointer input.
            GameObject backing = new GameObject("Restraint Timer",
                typeof(RectTransform), typeof(Image));
            backing.transform.SetParent(transform, false);
            RectTransform root = backing.GetComponent<RectTransform>();
            root.sizeDelta = new Vector2(86f, 10f);
            Graphic backingGraphic = backing.GetComponent<Image>();
            backingGraphic.color = new Color(0.04f, 0.025f, 0.02f, 0.9f);
            backingGraphic.raycastTarget = false;

            GameObject fillObject = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillObject.transform.SetParent(root, false);
            RectTransform fill = fillObject.GetComponent<RectTransform>();
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.offsetMin = new Vector2(2f, 2f);
            fill.offsetMax = new Vector2(-2f, -2f);
            Graphic fillGraphic = fillObject.GetComponent<Image>();
            fillGraphic.color = RestraintBarColor;
            fillGraphic.raycastTarget = false;

            TimerBar bar = new TimerBar { Root = root, Fill = fill };
            timerBars.Add(bar);
            return bar;
        }

        // Where a ping is drawn on screen.
        public static Vector2 PingAnchor(Vector3 viewport, float margin) { EdgePlacement(viewport, margin, out Vector2 flat); return flat; }

        /// <summary>
        /// Pings draw only when the alert prototype exists. They are always clamped onto the
        /// screen, and a point behind the camera is mirrored by EdgePlacement.
        /// </summary>
        private void PlacePing(Camera camera, Ping value)
        {
            if (!alertPrototype) return;
            Alert icon = usedPings < pingMarkers.Count ? pingMarkers[usedPings] : AddPingMarker();
            usedPings++;
            // Lifts the point 8 mm off the surface along its normal, so that the ray below stops
            // in front of that surface.
            Vector3 target = value.Position + value.Normal.normalized * 0.008f;
            Vector3 screen = camera.WorldToViewportPoint(target);
            Vector2 anchor = PingAnchor(screen, edgeMargin);
            icon.Root.anchorMin = anchor; icon.Root.anchorMax = anchor; icon.Root.anchoredPosition = Vector2.zero;
            if (icon.Mark) { icon.Mark.text = "?"; icon.Mark.color = Color.white; }
            Vector3 toPoint = target - camera.transform.position;
            // The ray runs from the camera toward the point over all layers, ignoring triggers,
            // and stops 3.5 cm short. A hit therefore means something stands between the camera
            // and the pinged surface.
            bool occluded = Physics.Raycast(camera.transform.position, toPoint.normalized, Mathf.Max(0f, toPoint.magnitude - 0.035f), ~0, QueryTriggerInteraction.Ignore);
            // The full icon appears when the point is off screen, blocked, more than 12 m away, or
            // seen at a grazing angle. A dot product below 0.2 means the view is within about 11.5
            // degrees of the surface plane. Otherwise only the name is shown.
            bool offFace = !IsOnScreen(screen) || occluded || toPoint.magnitude > 12f || Mathf.Abs(Vector3.Dot(value.Normal.normalized, toPoint.normalized)) < 0.2f;
            if (icon.Mark) icon.Mark.gameObject.SetActive(offFace);
            // The backing is looked up by name each frame and is optional; when present it takes
            // the ping's colour.
            Image backing = icon.Root.Find("Backing")?.GetComponent<Image>();
            if (backing) { backing.color = value.Color; backing.gameObject.SetActive(offFace); }
            if (icon.PlayerName)
            {
                icon.PlayerName.text = string.IsNullOrWhiteSpace(value.Name) ? "PLAYER" : value.Name;
                icon.PlayerName.color = Color.Lerp(value.Color, Color.white, 0.35f);
                // The name sits lower when the full icon is shown, so it clears the disc.
                icon.PlayerName.rectTransform.anchoredPosition = new Vector2(0f, offFace ? -38f : -24f);
                // Fade is given the seconds elapsed since the ping, which is four minus the time
                // left.
                icon.PlayerName.alpha = WorldMarkerView.Fade(4f - (value.EndsAt - Time.unscaledTime));
            }
            // Pops in from 30% scale over a quarter second.
            if (!icon.Root.gameObject.activeSelf) Show(icon.Root, ref icon.Pop, 0.3f, 0.25f);
        }

        private Alert AddPingMarker()
        {
            // Cloned from the alert prototype, with a player-name label added in code. The label
            // is centred, copies the mark's font when there is a mark, and auto-sizes from 12 to
            // 18 inside a 180 by 28 box.
            RectTransform root = global::PurrNet.UnityProxy.Instantiate(alertPrototype, transform);
            root.name = "Ping Objective";
            Alert created = new Alert { Root = root, Mark = root.Find("Mark")?.GetComponent<TMP_Text>() };
            GameObject nameObject = new GameObject("Player Name", typeof(RectTransform), typeof(TextMeshProUGUI));
            nameObject.transform.SetParent(root, false);
            created.PlayerName = nameObject.GetComponent<TextMeshProUGUI>();
            if (created.Mark) created.PlayerName.font = created.Mark.font;
            created.PlayerName.fontSize = 18f;
            created.PlayerName.alignment = TextAlignmentOptions.Center;
            created.PlayerName.fontStyle = FontStyles.Bold;
            // With rich text off, a player name containing tags is shown literally rather than
            // parsed.
            created.PlayerName.richText = false;
            created.PlayerName.raycastTarget = false;
            Shadow shadow = nameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            shadow.effectDistance = new Vector2(1f, -1f);
            created.PlayerName.enableAutoSizing = true; created.PlayerName.fontSizeMin = 12f; created.PlayerName.fontSizeMax = 18f;
            created.PlayerName.rectTransform.anchorMin = created.PlayerName.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            created.PlayerName.rectTransform.sizeDelta = new Vector2(180f, 28f);
            pingMarkers.Add(created);
            return created;
        }

        /// <summary>
        /// Glove sleep outranks generosity, which outranks deep sleep. A generous guest under glove
        /// sleep gets the asleep badge, while a generous guest who is drugged gets the generous
        /// badge.
        /// </summary>
        public static GuestBadgeKind GuestBadge(bool generous, bool deeplyAsleep, bool gloveSleep = false) =>
            gloveSleep
                ? GuestBadgeKind.Asleep
                : generous
                    ? GuestBadgeKind.Generous
                    : deeplyAsleep
                        ? GuestBadgeKind.Asleep
                        : GuestBadgeKind.None;

        /// <summary>
        /// Returns the cached parts when present. Otherwise it searches the guest's hierarchy once,
        /// including inactive children, and stores the result.
        /// </summary>
        private GuestParts PartsOf(GuestActor guest)
        {
            if (parts.TryGetValue(guest, out GuestParts found)) return found;

            Actors.ActorPresentation presentation = guest.GetComponentInChildren<Actors.ActorPresentation>(true);
            found = new GuestParts(presentation ? presentation.Head : null, guest.GetComponentInChildren<GuestOfferView>(true),
                guest.GetComponent<GoblinBodyVisual>());

            // Destroyed guests must not grow this map forever: once it is large, prune the entries whose
            // guest has gone before storing the new one.
            if (parts.Count > 64)
            {
                List<GuestActor> gone = null;
                foreach (GuestActor key in parts.Keys) if (!key) (gone ??= new List<GuestActor>()).Add(key);
                if (gone != null) foreach (GuestActor key in gone) parts.Remove(key);
            }

            parts[guest] = found;
            return found;
        }

        /// <summary>
        /// With the head at 1.6 and clearance 0.3, the anchor is at 1.9. A showing board whose top
        /// is at 2.2 raises it to 2.2, and a board below 1.9 leaves it unchanged.
        /// </summary>
        public static Vector3 IconAnchor(Vector3 head, bool signShowing, float signTop, float clearance)
        {
            Vector3 anchor = head + Vector3.up * clearance;

            // Icons sit no lower than the top of a showing request board.
            if (signShowing && signTop > anchor.y) anchor.y = signTop;
            return anchor;
        }

        private void PlaceBadge(Camera camera, Vector3 world, GuestBadgeKind kind, float stack, float sleepRemaining)
        {
            if (!statusPrototype) return;

            Vector3 viewport = camera.WorldToViewportPoint(world);
            if (!IsOnScreen(viewport)) return;

            Alert badge = usedBadges < badges.Count ? badges[usedBadges] : AddBadge();
            usedBadges++;

            Vector2 anchor = new Vector2(viewport.x, viewport.y);
            badge.Root.anchorMin = anchor;
            badge.Root.anchorMax = anchor;
            // The badge sits iconLift pixels above the anchor, plus the stack offset when an alert
            // shares the spot.
            badge.Root.anchoredPosition = Vector2.up * (iconLift + stack);

            if (badge.Mark)
            {
                string symbol = kind == GuestBadgeKind.Generous ? "$" : "z";
                if (badge.Mark.text != symbol) badge.Mark.text = symbol;
                badge.Mark.color = kind == GuestBadgeKind.Generous ? GenerousColor : AsleepColor;
            }

            // Only glove sleep counts down: a drugged, deeply asleep guest shows the z without
            // rings. Both rings are created together in AddBadge, so checking one covers both.
            bool countsDown = kind == GuestBadgeKind.Asleep && sleepRemaining > 0f;
            if (badge.SleepRing)
            {
                badge.SleepRing.gameObject.SetActive(countsDown);
                badge.SleepTrack.gameObject.SetActive(countsDown);
                badge.SleepRing.Remaining = sleepRemaining;
            }

            if (!badge.Root.gameObject.activeSelf) Show(badge.Root, ref badge.Pop, 0f, 0.3f);
        }

        private Alert AddBadge()
        {
            RectTransform root = global::PurrNet.UnityProxy.Instantiate(statusPrototype, transform);
            root.name = "Status";
            Alert badge = new Alert { Root = root, Mark = root.Find("Mark") ? root.Find("Mark").GetComponent<TMP_Text>() : null };

            // The rings are 8 units wider than the badge disc, so they circle its edge. The
            // recessed track is created first, so the countdown ring is drawn on top of it as the
            // later sibling.
            float diameter = Mathf.Max(root.rect.width, root.rect.height) + 8f;
            foreach (bool recessed in new[] { true, false })
            {
                GameObject countdown = new GameObject(recessed ? "Sleep Track" : "Sleep Countdown",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(SleepCountdownRing));
                countdown.transform.SetParent(root, false);

                RectTransform ring = countdown.GetComponent<RectTransform>();
                ring.pivot = ring.anchorMin = ring.anchorMax = new Vector2(0.5f, 0.5f);
                ring.sizeDelta = Vector2.one * diameter;

                SleepCountdownRing graphic = countdown.GetComponent<SleepCountdownRing>();
                graphic.color = recessed ? new Color(0.16f, 0.22f, 0.3f, 0.8f) : AsleepColor;
                graphic.raycastTarget = false;
                // The rings start hidden, and PlaceBadge turns them on only while a countdown
                // runs.
                countdown.SetActive(false);

                if (recessed) badge.SleepTrack = graphic;
                else badge.SleepRing = graphic;
            }

            badges.Add(badge);
            return badge;
        }

        /// <summary>
        /// Any running pop is killed first, so two tweens never fight over the scale. The new tween
        /// overshoots slightly on the way to full size, runs on unscaled time, and is tied to the
        /// object's lifetime.
        /// </summary>
        private static void Show(RectTransform root, ref Tween pop, float fromScale, float seconds)
        {
            root.gameObject.SetActive(true);
            if (pop != null && pop.IsActive()) pop.Kill();
            root.localScale = Vector3.one * fromScale;
            pop = root.DOScale(1f, seconds).SetEase(Ease.OutBack).SetUpdate(true).SetLink(root.gameObject);
        }

        /// <summary>
        /// Scale is reset to one so that a pop cut off partway leaves no shrunken icon behind. Show
        /// then sees the icon as inactive and pops it in again next time.
        /// </summary>
        private static void Hide(RectTransform root, ref Tween pop)
        {
            if (pop != null && pop.IsActive()) pop.Kill();
            root.localScale = Vector3.one;
            root.gameObject.SetActive(false);
        }

        private void Bind()
        {
            if (!cycle) cycle = FindFirstObjectByType<InnDayCycle>();
            if (!trip) trip = FindFirstObjectByType<ShopTrip>();

            // Once both doors are known the search is skipped. Until then every door found is
            // assigned to its side, and the last one of each side wins.
            if (innButton && shopButton) return;

            foreach (ShopDoorButton door in FindObjectsByType<ShopDoorButton>(FindObjectsSortMode.None))
            {
                if (door.ShopSide) shopButton = door; else innButton = door;
            }
        }

        // While the local player has a note to read, a marker draws them to it, anchored at the
        // viewport edge when it is off screen.
        private void PlaceTutorial(Camera camera)
        {
            NetworkPlayer player = NetworkPlayer.Local;
            InnNoteTutorial tutorial = player ? player.GetComponent<InnNoteTutorial>() : null;
            Notes.ReadableNote note = tutorial ? tutorial.ActiveNote : null;
            // The marker is hidden when there is no camera or note, or while the local player is
            // spectating.
            if (!camera || !note || NetworkSpectator.Local)
            {
                if (tutorialMarker) tutorialMarker.gameObject.SetActive(false);
                return;
            }

            if (!tutorialMarker)
            {
                if (!tutorialPrototype) return;
                tutorialMarker = global::PurrNet.UnityProxy.Instantiate(tutorialPrototype, transform);
                tutorialMarker.name = "Tutorial Note Marker";
                Transform label = tutorialMarker.Find("Label");
                tutorialTitle = label ? label.GetComponent<TMP_Text>() : null;
            }

            // The title card is the widest marker here, so an off-screen one pulls the whole clamp in
            // rather than clipping: it must be fully visible, not merely its arrow.
            Canvas canvas = GetComponentInParent<Canvas>();
            RectTransform canvasRect = canvas ? canvas.transform as RectTransform : null;
            // On a 1920 by 1080 canvas, 172/1920 gives 0.0896 and 78/1080 gives 0.0722, so the
            // margin becomes 0.0896 instead of the default 0.06.
            float margin = canvasRect ? Mathf.Max(edgeMargin, 172f / Mathf.Max(1f, canvasRect.rect.width),
                78f / Mathf.Max(1f, canvasRect.rect.height)) : edgeMargin;
            EdgePlacement(camera.WorldToViewportPoint(note.transform.position + Vector3.up * 0.2f), margin,
                out Vector2 anchor);
            tutorialMarker.anchorMin = tutorialMarker.anchorMax = anchor;
            tutorialMarker.anchoredPosition = Vector2.zero;
            // A slow, eased swelling rather than a flicker.
            tutorialMarker.localScale = Vector3.one * (1f + 0.025f * Mathf.Sin(Time.unscaledTime * 2.5f));
            // A note without a definition shows an empty title.
            if (tutorialTitle) tutorialTitle.text = note.Definition ? note.Definition.Title : string.Empty;
            tutorialMarker.gameObject.SetActive(true);
        }

        /// <summary>
        /// Before noon at the inn, neither door is marked. After noon at the inn, only the inn door
        /// is marked. At the shop, only the shop door is marked, whatever the time.
        /// </summary>
        public static bool WallObjective(bool pastNoon, bool atShop, bool shopSide)
        {
            if (shopSide) return atShop;
            return pastNoon && !atShop;
        }

        private void PlaceMarker(Camera camera, Vector3 world, string label)
        {
            objectivePresenter.Place(camera, world, label, edgeMargin);
        }

        private void PlaceAlert(Camera camera, Vector3 world, GuestAlertKind kind)
        {
            if (!alertPrototype) return;

            Vector3 viewport = camera.WorldToViewportPoint(world);
            // Alerts appear only for on-screen guests; the mark keeps the prototype's text and
            // only its colour changes with the kind.
            if (!IsOnScreen(viewport)) return;

            Alert alert = usedAlerts < alerts.Count ? alerts[usedAlerts] : AddAlert();
            usedAlerts++;

            Vector2 anchor = new Vector2(viewport.x, viewport.y);
            alert.Root.anchorMin = anchor;
            alert.Root.anchorMax = anchor;
            alert.Root.anchoredPosition = Vector2.up * iconLift;

            if (alert.Mark) alert.Mark.color = kind == GuestAlertKind.Fleeing ? FleeingColor : InvestigatingColor;
            if (!alert.Root.gameObject.activeSelf) Show(alert.Root, ref alert.Pop, 0f, 0.3f);
        }

        private Alert AddAlert()
        {
            RectTransform root = global::PurrNet.UnityProxy.Instantiate(alertPrototype, transform);
            root.name = "Alert";
            Alert alert = new Alert { Root = root, Mark = root.Find("Mark") ? root.Find("Mark").GetComponent<TMP_Text>() : null };
            alerts.Add(alert);
            return alert;
        }

        /// <summary>
        /// What a guest shows above their head: fleeing outranks investigating.
        /// </summary>
        public static GuestAlertKind GuestAlert(bool fleeing, bool investigating) =>
            fleeing ? GuestAlertKind.Fleeing : investigating ? GuestAlertKind.Investigating : GuestAlertKind.None;

        /// <summary>
        /// A waiting guest counts only while their offer is waiting. Guests awaiting payment always
        /// count, and every other stage returns null, so no marker is drawn.
        /// </summary>
        public static string GuestObjective(GuestStage stage, bool offerWaiting)
        {
            return stage switch
            {
                GuestStage.Waiting when offerWaiting => GuestLabel,
                GuestStage.AwaitingPayment => PaymentLabel,
                _ => null
            };
        }
        public static bool ShowsGuestMarker(bool signOnScreen, float distance, float readableDistance) =>
            !signOnScreen || distance > readableDistance;

        /// <summary>
        /// A positive depth excludes points behind the camera, and all four bounds are inclusive.
        /// </summary>
        public static bool IsOnScreen(Vector3 viewport) =>
            viewport.z > 0f && viewport.x >= 0f && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f;

        // A point always has to stand somewhere: clamped to the margined rectangle, in the direction you
        // have to turn, with one behind you mirrored. Returns whether it had to be clamped.
        public static bool EdgePlacement(Vector3 viewport, float margin, out Vector2 placed)
        {
            // The margin is clamped so that the inner half-size below stays at least 0.05.
            margin = Mathf.Clamp(margin, 0f, 0.45f);
            bool behind = viewport.z < 0f;

            Vector2 from = new Vector2(viewport.x, viewport.y);
            // A point behind the camera projects flipped, so it is mirrored through the centre to
            // point the way you must turn.
            if (behind) from = Vector2.one - from;

            if (!behind && from.x >= margin && from.x <= 1f - margin && from.y >= margin && from.y <= 1f - margin)
            {
                placed = from;
                return false;
            }

            Vector2 centre = new Vector2(0.5f, 0.5f);
            Vector2 direction = from - centre;
            // A point exactly at the centre, or behind you, has no direction, so it is sent to the
            // bottom edge.
            if (direction.sqrMagnitude < 1e-6f) direction = Vector2.down;

            float half = 0.5f - margin;
            // With margin 0.06, the point (1.3, 0.7) gives direction (0.8, 0.2) and half 0.44. The
            // scale is 0.44 / 0.8 = 0.55, which places it at (0.94, 0.61) on the right edge.
            placed = centre + direction * (half / Mathf.Max(Mathf.Abs(direction.x), Mathf.Abs(direction.y)));
            return true;
        }

        /// <summary>
        /// Negative metres are shown as 0, and 12 becomes "12 m".
        /// </summary>
        public static string DistanceText(int meters) => $"{Mathf.Max(0, meters)} m";
    }
}
