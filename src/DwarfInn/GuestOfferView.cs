/*
 * Drives the floating sign over a guest. Each LateUpdate it works out what the guest wants from
 * its stage, payment and death state, and shows or fades the sign. It then fills in the icon,
 * caption, price, patience ring and answer hint, and places the sign above the guest's body,
 * facing the local view camera. Awake records the sign's authored request layout, so ApplyLayout
 * can switch between it and the smaller compact layout used for keys and payments. Cached last
 * values let most frames skip rewriting labels, layout and icon position.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PurrNet;
using DG.Tweening;
using Player;

namespace DwarfInn
{
    /// <summary>Guest's request sign: intent icon, price, and patience.</summary>
    public sealed class GuestOfferView : MonoBehaviour
    {
        /// <summary>
        /// World-space offset from the offer's position. It is used only as the anchor point when
        /// BodyBounds finds no usable renderer.
        /// </summary>
        [SerializeField] Vector3 offset = new Vector3(0f, 2.1f, 0f);
        [SerializeField] GuestOffer offer;
        [SerializeField] GuestActor guest;
        [SerializeField] GameObject root;
        [SerializeField, Tooltip("Keeps this component alive while hiding the bubble. Never disable the GameObject that owns the view.")] CanvasGroup visibility;
        [SerializeField] TMP_Text priceLabel;
        [SerializeField, Tooltip("Circular radial image that fills as the guest runs out of patience.")] Image timeoutFill;
        [SerializeField] Image intentIcon;
        [SerializeField] Image acceptIcon;
        [SerializeField] Image refuseIcon;
        [SerializeField, Tooltip("Price height on the sign with a caption above it, and without one.")] float priceCaptionedY = 14f;
        [SerializeField] float priceCentredY = 26f;
        [SerializeField] TMP_Text intentLabel;
        [SerializeField] TMP_Text responseLabel;
        [SerializeField] Sprite keyIcon;
        [SerializeField] Sprite fallbackRoomIcon;
        [SerializeField] Sprite fallbackPaymentIcon;

        /// <summary>
        /// Pairs a sprite with the measured offset of its drawing from the sprite's middle;
        /// CentreIcon looks sprites up here and shifts the icon by the negated offset.
        /// </summary>
        [Serializable]
        public struct IconCentre
        {
            public Sprite sprite;
            public Vector2 offset;
        }

        [SerializeField, Tooltip("Where each icon's drawing sits off the middle of its sprite, as a fraction of its size. The pixel icons are not drawn centred, and their textures are not readable at runtime, so this is measured in the editor.")]
        IconCentre[] iconCentres = Array.Empty<IconCentre>();
        [SerializeField, Tooltip("Dark disc the intent icon sits on, inside the patience ring.")] RectTransform iconBacking;
        [SerializeField, Tooltip("Rule between the price and the answer hint; only a room request has both.")] GameObject divider;
        [SerializeField, Header("Compact sign (room key, payment)")] Vector2 compactSize = new Vector2(196f, 76f);
        [SerializeField] float compactRingX = -58f;
        [SerializeField, Tooltip("Left edge of the caption.")] float compactCaptionX = -16f;
        [SerializeField] float compactCaptionWidth = 110f;
        [SerializeField] float compactCaptionSize = 18f;
        [SerializeField] Color compactCaptionColor = new Color(1f, 0.96f, 0.88f, 1f);
        /// <summary>
        /// Starts at -1 so the first price seen is written; after that the label text is rebuilt
        /// only when the offer's price changes.
        /// </summary>
        int lastPrice = -1;
        /// <summary>
        /// Compared with each frame's intent, so the caption and price height are rewritten only on
        /// a change; the cast starting value makes the first shown intent count as a change unless
        /// an intent already has that value.
        /// </summary>
        GuestIntentKind lastIntent = (GuestIntentKind)255;
        /// <summary>
        /// The sign's authored size, ring position and caption styling, captured in Awake before a
        /// compact layout overwrites the same RectTransforms; it is the only way back to the
        /// request layout.
        /// </summary>
        RequestLayout request;
        /// <summary>
        /// Null until the first ApplyLayout, so the first call always applies; later calls with the
        /// same layout return at once.
        /// </summary>
        SignLayout? appliedLayout;
        Vector3 baseScale = Vector3.one;
        /// <summary>
        /// The sprite CentreIcon last positioned; ApplyLayout clears it because moving the ring
        /// means the icon must be recentred.
        /// </summary>
        Sprite centredSprite;
        Renderer[] bodyRenderers = Array.Empty<Renderer>();
        /// <summary>
        /// Four-corner buffer filled by GetWorldCorners, shared by TopHeight and the placement in
        /// LateUpdate.
        /// </summary>
        readonly Vector3[] signCorners = new Vector3[4];
        /// <summary>
        /// HasPaid as read last frame, so the change from unpaid to paid can be caught.
        /// </summary>
        bool observedPaid;
        bool shown;
        Tween pop;
        /// <summary>
        /// Unscaled time until which the payment sign is forced after the guest pays; death resets
        /// it to zero.
        /// </summary>
        float paymentUntil;
        string requestText;

        public enum SignLayout : byte { Request, Compact }

        struct RequestLayout
        {
            public Vector2 SignSize;
            public Vector2 Ring;
            public Vector2 CaptionPosition;
            public Vector2 CaptionSize;
            public float CaptionFontSize;
            public Color CaptionColor;
            public TextAlignmentOptions CaptionAlignment;
        }

        void Awake()
        {
            if (!offer) offer = GetComponentInParent<GuestOffer>();
            if (!guest) guest = GetComponentInParent<GuestActor>();
            if (!root) root = gameObject;
            if (!visibility) visibility = root.GetComponent<CanvasGroup>();
            if (GetComponent<Canvas>() && !GetComponent<FogReadableCanvas>()) gameObject.AddComponent<FogReadableCanvas>();
            // The root is shrunk to 80% of its authored scale, and the show pop in SetVisible
            // grows back to this value.
            baseScale = root.transform.localScale * 0.8f;
            root.transform.localScale = baseScale;
            bodyRenderers = offer ? offer.GetComponentsInChildren<Renderer>(true) : Array.Empty<Renderer>();

            var sign = (RectTransform)transform;
            request.SignSize = sign.sizeDelta;
            request.Ring = timeoutFill ? timeoutFill.rectTransform.anchoredPosition : Vector2.zero;
            if (intentLabel)
            {
                request.CaptionPosition = intentLabel.rectTransform.anchoredPosition;
                request.CaptionSize = intentLabel.rectTransform.sizeDelta;
                request.CaptionFontSize = intentLabel.fontSize;
                request.CaptionColor = intentLabel.color;
                request.CaptionAlignment = intentLabel.alignment;
            }
        }

        /// <summary>
        /// Room requests show the guest's name trimmed and upper-cased, so " grim " becomes "GRIM".
        /// A null or blank name gives an empty caption, which LateUpdate uses to centre the price.
        /// Keys and payments get fixed captions, and any other intent gets an empty one.
        /// </summary>
        public static string CaptionFor(GuestIntentKind intent, string guestName)
        {
            return intent switch
            {
                GuestIntentKind.RoomRequest => string.IsNullOrWhiteSpace(guestName) ? string.Empty : guestName.Trim().ToUpperInvariant(),
                GuestIntentKind.RoomKey => "ROOM KEY",
                GuestIntentKind.Payment => "PAYMENT",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Only room requests use the captured request layout; every other intent, None included,
        /// maps to the compact one.
        /// </summary>
        public static SignLayout LayoutFor(GuestIntentKind intent)
        {
            return intent == GuestIntentKind.RoomRequest ? SignLayout.Request : SignLayout.Compact;
        }

        /// <summary>
        /// Both the patience ring and the icon backing move to the same point, so the dark disc
        /// stays inside the ring. Clearing centredSprite makes the next CentreIcon recompute
        /// against the new ring position even when the sprite is unchanged.
        /// </summary>
        void ApplyLayout(SignLayout layout)
        {
            if (appliedLayout == layout) return;
            appliedLayout = layout;
            bool compact = layout == SignLayout.Compact;
            ((RectTransform)transform).sizeDelta = compact ? compactSize : request.SignSize;
            Vector2 ring = compact ? new Vector2(compactRingX, 0f) : request.Ring;
            if (timeoutFill) timeoutFill.rectTransform.anchoredPosition = ring;
            if (iconBacking) iconBacking.anchoredPosition = ring;
            centredSprite = null;
            if (!intentLabel) return;
            var caption = intentLabel.rectTransform;
            // The caption's centre is placed half its width right of compactCaptionX, so its left
            // edge stays there: with the defaults, -16 + 55 = 39.
            caption.anchoredPosition = compact ? new Vector2(compactCaptionX + compactCaptionWidth * 0.5f, 0f) : request.CaptionPosition;
            caption.sizeDelta = compact ? new Vector2(compactCaptionWidth, 30f) : request.CaptionSize;
            intentLabel.fontSize = compact ? compactCaptionSize : request.CaptionFontSize;
            intentLabel.color = compact ? compactCaptionColor : request.CaptionColor;
            intentLabel.alignment = compact ? TextAlignmentOptions.MidlineLeft : request.CaptionAlignment;
        }

        /// <summary>Moves the icon so its own drawing, not its sprite rect, sits on the ring's middle.</summary>
        void CentreIcon()
        {
            // Runs only when the sprite differs from the one last centred, so the icon is not
            // shifted again every frame.
            if (!intentIcon || intentIcon.sprite == centredSprite) return;
            centredSprite = intentIcon.sprite;
            var ring = timeoutFill ? timeoutFill.rectTransform.anchoredPosition : intentIcon.rectTransform.anchoredPosition;
            var measured = Vector2.zero;
            // A sprite missing from iconCentres keeps a zero offset and sits on the ring; if a
            // sprite appears twice, the last entry wins.
            foreach (var entry in iconCentres)
                if (entry.sprite == centredSprite) measured = entry.offset;
            // Multiplying the fraction by the icon's size gives units: an offset of (-0.1875, 0)
            // on a 64-wide icon moves it 12 right, which pulls the off-centre drawing back onto
            // the ring.
            intentIcon.rectTransform.anchoredPosition = ring - Vector2.Scale(measured, intentIcon.rectTransform.sizeDelta);
        }

        /// <summary>Where a sprite's ink sits, as a fraction of its size off the centre. The rect is in texture pixels counted from the bottom-left.</summary>
        public static Vector2 VisualOffset(Rect sprite, RectInt opaque)
        {
            // Returns zero for an empty sprite rect or a negative opaque size. Otherwise the
            // opaque middle is xMin plus half of width + 1. For a 32-pixel sprite at the origin
            // with opaque xMin 4 and width 11, the middle is 10 against a centre of 16, giving (10
            // - 16) / 32 = -0.1875.
            if (sprite.width <= 0f || sprite.height <= 0f || opaque.width < 0 || opaque.height < 0) return Vector2.zero;
            var middle = new Vector2(opaque.xMin + (opaque.width + 1) * 0.5f, opaque.yMin + (opaque.height + 1) * 0.5f);
            return new Vector2((middle.x - sprite.center.x) / sprite.width, (middle.y - sprite.center.y) / sprite.height);
        }

        public bool IsShowing => shown;

        /// <summary>World-space highest sign corner, so stacked bubbles can avoid each other.</summary>
        public float TopHeight
        {
            get
            {
                ((RectTransform)transform).GetWorldCorners(signCorners);
                // The highest of all four corners is taken because a rotated sign can have any
                // corner on top.
                return Mathf.Max(signCorners[0].y, signCorners[1].y, signCorners[2].y, signCorners[3].y);
            }
        }

        void OnDisable() => pop?.Kill();

        void LateUpdate()
        {
            // Payment is forced for three unscaled seconds from the frame HasPaid first reads
            // true, even if the stage has moved on; death cancels that window at once.
            bool dead = guest && guest.IsDead;
            if (dead) paymentUntil = 0f;
            else if (guest && guest.HasPaid && !observedPaid) paymentUntil = Time.unscaledTime + 3f;
            // Stored after the check above, so the rise to paid is seen on one frame only.
            observedPaid = guest && guest.HasPaid;
            var intent = ResolveIntent(guest ? guest.Stage : GuestStage.Gone, guest && guest.HasPaid, dead);
            if (!dead && Time.unscaledTime < paymentUntil) intent = GuestIntentKind.Payment;
            // A waiting guest whose offer is missing or not waiting shows nothing, so a request
            // never appears without a live offer behind it.
            if (guest && guest.Stage == GuestStage.Waiting && (!offer || !offer.IsWaiting)) intent = GuestIntentKind.None;
            if (guest && guest.IsSleepDialogueHidden) intent = GuestIntentKind.None;
            bool show = intent != GuestIntentKind.None;
            // SetVisible runs before the early return, so a sign with nothing to show still gets
            // its alpha set to zero.
            SetVisible(show);
            if (!show) return;

            var definition = guest ? guest.Definition : null;
            // The pattern reads as intent is (RoomRequest or RoomKey or Payment), so the ring
            // shows for any of the three while the offer waits.
            bool patience = offer && offer.IsWaiting && intent is GuestIntentKind.RoomRequest or GuestIntentKind.RoomKey or GuestIntentKind.Payment;
            // The price, divider, answer hint, and accept and refuse icons all follow this flag,
            // because only a waiting room request can be answered.
            bool answerClear = intent == GuestIntentKind.RoomRequest && patience;
            if (priceLabel) priceLabel.gameObject.SetActive(answerClear);
            if (divider) divider.SetActive(answerClear);
            if (timeoutFill) timeoutFill.gameObject.SetActive(patience);
            if (answerClear && priceLabel && lastPrice != offer.Price)
            {
                lastPrice = offer.Price;
                priceLabel.text = offer.Price.ToString(CultureInfo.InvariantCulture) + " COINS";
            }
            if (patience && timeoutFill)
            {
                // The ring drains as patience is spent: progress 0.25 gives a fill of 0.75 and
                // green.
                timeoutFill.fillAmount = RemainingFill(offer.Progress);
                timeoutFill.color = PatienceColor(offer.Progress);
            }
            if (intentIcon)
            {
                // Room requests use the wanted room's icon, and payments use the guest's own
                // payment icon; when those are unset, the fallback sprites are used.
                intentIcon.sprite = intent switch
                {
                    GuestIntentKind.RoomRequest => definition && definition.WantedRoom && definition.WantedRoom.RequestIcon ? definition.WantedRoom.RequestIcon : fallbackRoomIcon,
                    GuestIntentKind.RoomKey => keyIcon,
                    GuestIntentKind.Payment => definition && definition.PaymentIcon ? definition.PaymentIcon : fallbackPaymentIcon,
                    _ => null
                };
                intentIcon.enabled = intentIcon.sprite;
            }
            // Layout comes before centring, because ApplyLayout moves the ring and clears the
            // sprite that CentreIcon checks.
            ApplyLayout(LayoutFor(intent));
            CentreIcon();
            if (lastIntent != intent)
            {
                var caption = CaptionFor(intent, definition ? definition.DisplayName : null);
                if (intentLabel) intentLabel.text = caption;
                // An empty caption, such as a nameless room request, puts the price at
                // priceCentredY; otherwise it sits at priceCaptionedY, clear of the caption.
                if (priceLabel) priceLabel.rectTransform.anchoredPosition = new Vector2(priceLabel.rectTransform.anchoredPosition.x, caption.Length > 0 ? priceCaptionedY : priceCentredY);
            }
            lastIntent = intent;
            if (responseLabel)
            {
                responseLabel.gameObject.SetActive(answerClear);
                if (answerClear)
                {
                    // The hint names the key bound to the local player's EmoteWheel action under
                    // Keyboard&Mouse, with "E" passed as the fallback; requestText keeps the label
                    // from being rebuilt while the key stays the same.
                    var viewCamera = NetworkPlayer.LocalViewCamera;
                    var motor = viewCamera ? viewCamera.GetComponentInParent<PlayerMotor>() : null;
                    var key = Interaction.InteractionPromptView.GetBindingDisplayString(motor ? motor.GetAction("EmoteWheel") : null, "Keyboard&Mouse", "E");
                    if (requestText != key)
                    {
                        requestText = key;
                        responseLabel.text = "HOLD [" + key + "] TO ANSWER";
                    }
                }
            }
            if (acceptIcon) acceptIcon.gameObject.SetActive(answerClear);
            if (refuseIcon) refuseIcon.gameObject.SetActive(answerClear);

            // Placement needs the local view camera; without one, the sign keeps its last pose.
            var cam = NetworkPlayer.LocalViewCamera; if (!cam) return;
            var bounds = BodyBounds();
            transform.position = new Vector3(bounds.center.x, bounds.max.y + 0.15f, bounds.center.z);
            // The forward axis points from the camera toward the sign, which turns a world-space
            // canvas face-on to the viewer.
            transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, Vector3.up);
            var sign = (RectTransform)transform;
            // Once turned, a tilted sign can dip below its anchor, so it is raised by however far
            // its lowest corner falls under the 0.15 gap.
            sign.GetWorldCorners(signCorners);
            float lowest = float.PositiveInfinity;
            foreach (var corner in signCorners) lowest = Mathf.Min(lowest, corner.y);
            transform.position += Vector3.up * Mathf.Max(0f, bounds.max.y + 0.15f - lowest);

            // Lift the sign in screen space until its lowest corner clears the body's highest projected point by a small gap.
            sign.GetWorldCorners(signCorners);
            float bottom = float.PositiveInfinity, top = float.NegativeInfinity;
            foreach (var corner in signCorners) bottom = Mathf.Min(bottom, cam.WorldToScreenPoint(corner).y);
            // Bits 0, 1 and 2 of i pick minus or plus extents on x, y and z, covering all eight
            // box corners; the topmost projection is the body's highest screen point.
            for (int i = 0; i < 8; i++)
            {
                var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                top = Mathf.Max(top, cam.WorldToScreenPoint(corner).y);
            }
            // The gap is 12 pixels at 1080 rows and scales with the screen: at 720 rows it is 8.
            float gap = 12f * cam.pixelHeight / 1080f;
            float lift = Mathf.Max(0f, top + gap - bottom);
            var screen = cam.WorldToScreenPoint(transform.position);
            // The screen-space lift becomes a world move at the sign's own depth; a sign behind
            // the camera, with z not positive, is left where it is.
            if (screen.z > 0f && lift > 0f) transform.position += cam.ScreenToWorldPoint(screen + Vector3.up * lift) - cam.ScreenToWorldPoint(screen);
        }

        /// <summary>
        /// Prefers the combined bounds of enabled, active renderers under the goblin body's head,
        /// then falls back to all such renderers on the offer except particle systems. Renderers
        /// under any Canvas are skipped, so UI like this sign does not count as body. If nothing
        /// qualifies, the result is a zero-size box at the offer position plus offset. The first
        /// match replaces that box rather than extending it.
        /// </summary>
        Bounds BodyBounds()
        {
            bool found = false;
            var result = new Bounds(offer.transform.position + offset, Vector3.zero);
            var body = offer.GetComponent<GoblinBodyVisual>();
            var head = body ? body.Head : null;
            if (head)
                foreach (var renderer in bodyRenderers)
                {
                    if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy || !renderer.transform.IsChildOf(head) || renderer.GetComponentInParent<Canvas>()) continue;
                    if (!found) result = renderer.bounds; else result.Encapsulate(renderer.bounds);
                    found = true;
                }
            if (!found)
                foreach (var renderer in bodyRenderers)
                {
                    if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer.GetComponentInParent<Canvas>() || renderer is ParticleSystemRenderer) continue;
                    if (!found) result = renderer.bounds; else result.Encapsulate(renderer.bounds);
                    found = true;
                }
            return result;
        }

        void SetVisible(bool value)
        {
            // The root is reactivated if something turned it off, and hiding goes through alpha
            // instead, so this view keeps updating while invisible.
            if (root && !root.activeSelf) root.SetActive(true);
            // Only a change from hidden to shown plays the pop: 85% of the base scale up to the
            // base over 0.25 s with an overshooting ease, on unscaled time and linked to the root.
            if (value && !shown && root)
            {
                pop?.Kill();
                root.transform.localScale = baseScale * 0.85f;
                pop = root.transform.DOScale(baseScale, 0.25f).SetEase(Ease.OutBack).SetUpdate(true).SetLink(root);
            }
            shown = value;
            if (!visibility) return;
            visibility.alpha = value ? 1f : 0f;
            visibility.interactable = false;
            visibility.blocksRaycasts = false;
        }

        /// <summary>Which sign the guest shows, if anything; a dead guest shows none.</summary>
        public static GuestIntentKind ResolveIntent(GuestStage stage, bool hasPaid, bool dead)
        {
            if (dead) return GuestIntentKind.None;
            return ResolveIntent(stage, hasPaid);
        }

        /// <summary>Which sign the guest shows for its stage, if anything.</summary>
        public static GuestIntentKind ResolveIntent(GuestStage stage, bool hasPaid)
        {
            return stage switch
            {
                GuestStage.Waiting => GuestIntentKind.RoomRequest,
                GuestStage.Following => GuestIntentKind.RoomKey,
                GuestStage.AwaitingPayment => hasPaid ? GuestIntentKind.RoomKey : GuestIntentKind.Payment,
                GuestStage.Leaving when hasPaid => GuestIntentKind.Payment,
                _ => GuestIntentKind.None
            };
        }

        /// <summary>
        /// Clamps first, so progress 1.5 gives a fill of 0 and -0.2 gives 1.
        /// </summary>
        public static float RemainingFill(float progress) => 1f - Mathf.Clamp01(progress);

        /// <summary>Patience ring colour for the fraction spent: green, then orange, then red as the guest waits.</summary>
        public static Color PatienceColor(float progress)
        {
            // Thresholds sit at one and two thirds: 0.3 is green, 0.5 orange, and anything from
            // 2/3 up, past 1 included, red.
            if (progress < 1f / 3f) return new Color32(55, 196, 92, 255);
            if (progress < 2f / 3f) return new Color32(241, 148, 38, 255);
            return new Color32(220, 52, 52, 255);
        }
    }
}
