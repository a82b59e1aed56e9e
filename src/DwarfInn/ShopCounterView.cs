/*
 * Shows a screen card in the top-right corner while the local player stands inside the shop area,
 * comparing the inn's coins and bones with the current order's cost. LateUpdate finds the scene
 * objects lazily, works out where the player is, and when that changes slides the card in or out
 * with DOTween. While the card is up, its text is refreshed at most every quarter second of
 * unscaled time.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DwarfInn
{
    public sealed class ShopCounterView : MonoBehaviour
    {
        public enum Place
        {
            None,
            Deposit,
            Shop
        }

        [SerializeField] private RectTransform panel;
        [SerializeField] private TMP_Text captionLabel;
        [SerializeField] private TMP_Text firstName;
        [SerializeField] private TMP_Text firstValue;
        [SerializeField] private TMP_Text secondName;
        [SerializeField] private TMP_Text secondValue;
        [SerializeField] private TMP_Text noteLabel;
        [SerializeField] private RectTransform barBack;
        [SerializeField] private Image barFill;
        [Tooltip("Where the card rests on screen, and how far to the right it hides.")]
        [SerializeField] private Vector2 shownPosition = new Vector2(-24, 0f);
        [SerializeField, Min(0f)] private float hiddenOffset = 540f;
        [SerializeField] private Color pending = new Color(0.24f, 0.72f, 0.67f);
        [SerializeField] private Color met = new Color(0.35f, 0.8f, 0.35f);
        [SerializeField] private Color shortage = new Color(0.88f, 0.29f, 0.23f);

        private ShopTrip trip;
        private InnLedger ledger;
        private ShopSelectionBox checkout;
        private Place current;
        private float nextSample;
        private Tween slide;

        public RectTransform Panel { get { return panel; } }

        private void Awake()
        {
            if (!panel) return;
            InnHudCards.ConfigureCounter(panel);
            panel.pivot = panel.anchorMin = panel.anchorMax = new Vector2(1f, 1f);
            // Overrides any serialized shownPosition so the card always rests 24 pixels in from
            // the top-right corner.
            shownPosition = new Vector2(-24f, -24f);
            panel.anchoredPosition = HiddenPosition;
            panel.gameObject.SetActive(false);
        }

        private void OnDisable()
        {
            if (slide != null) slide.Kill();
            slide = null;
            // Resetting to None means the next LateUpdate after re-enabling sees a change and
            // slides the card back in if the player is still inside.
            current = Place.None;
            if (panel) panel.gameObject.SetActive(false);
        }

        /// <summary>
        /// With the right-edge anchor, the default gives (-24, -24) + (540, 0) = (516, -24), fully
        /// off screen to the right.
        /// </summary>
        private Vector2 HiddenPosition { get { return shownPosition + Vector2.right * hiddenOffset; } }

        private void LateUpdate()
        {
            if (!panel) return;
            Bind();
            Player.NetworkPlayer local = Player.NetworkPlayer.Local;
            // Without a local player or a trip the place is None, which hides the card.
            Place next = local && trip ? PlaceOf(trip, local.transform.position) : Place.None;
            if (next != current)
            {
                current = next;
                if (next != Place.None) Show(); else Hide();
            }
            if (current == Place.None || Time.unscaledTime < nextSample) return;
            nextSample = Time.unscaledTime + 0.25f;
            Refresh();
        }

        private void Bind()
        {
            // Each search runs only while its reference is missing, so it repeats every frame
            // until the object exists.
            if (!trip) trip = FindFirstObjectByType<ShopTrip>();
            if (!ledger) ledger = FindFirstObjectByType<InnLedger>();
            if (!checkout) checkout = FindFirstObjectByType<ShopSelectionBox>();
        }

        private static Place PlaceOf(ShopTrip trip, Vector3 position)
        {
            if (trip.ShopArea && trip.ShopArea.IsInside(position)) return Place.Shop;
            return Place.None;
        }

        private void Show()
        {
            Refresh();
            nextSample = Time.unscaledTime + 0.25f;
            if (slide != null) slide.Kill();
            // A hidden card snaps to the off-screen spot first so it slides in; a card caught mid
            // slide-out instead reverses from where it is.
            if (!panel.gameObject.activeSelf) panel.anchoredPosition = HiddenPosition;
            panel.gameObject.SetActive(true);
            panel.pivot = panel.anchorMin = panel.anchorMax = new Vector2(1f, 1f);
            shownPosition = new Vector2(-24f, -24f);
            // SetUpdate(true) runs the tween on unscaled time, so it still moves while the game is
            // paused, and SetLink kills it with this object.
            slide = panel.DOAnchorPos(shownPosition, 0.45f).SetEase(Ease.OutBack).SetUpdate(true).SetLink(gameObject);
        }

        private void Hide()
        {
            if (!panel.gameObject.activeSelf) return;
            if (slide != null) slide.Kill();
            slide = panel.DOAnchorPos(HiddenPosition, 0.30f).SetEase(Ease.InBack).SetUpdate(true).SetLink(gameObject)
                .OnComplete(() => { if (panel && current == Place.None) panel.gameObject.SetActive(false); });
        }

        private void Refresh()
        {
            int coins = ledger ? ledger.TotalCoins : 0;
            int bones = ledger ? ledger.DepositedBodyParts : 0;
            int cost = 0;
            int targetBones = 0;
            // Without a selection box the order reads as 0 coins and no bones.
            if (checkout) checkout.OrderCost(out cost, out targetBones);

            Set(captionLabel, "SHOP");
            Set(firstName, "Inn has");
            Set(firstValue, Amount(coins, bones));
            Set(secondName, "Order");
            Set(secondValue, Amount(cost, targetBones));

            if (noteLabel) noteLabel.gameObject.SetActive(true);
            string note = ShopSelectionBox.ShortageHint(cost, targetBones, coins, bones);
            Set(noteLabel, note);
            // The hint is always coloured as a shortage; the pending and met colours and the
            // progress bar are not used here.
            if (noteLabel) noteLabel.color = shortage;
            if (barBack) barBack.gameObject.SetActive(false);
        }

        private static void Set(TMP_Text label, string text)
        {
            // Skipping identical text avoids making TMP rebuild its mesh on every sample.
            if (label && label.text != text) label.text = text;
        }

        /// <summary>
        /// Negative values count as zero and bones are left out when zero: (1, 3) gives "1 coin · 3
        /// bones" and (5, 0) gives "5 coins".
        /// </summary>
        public static string Amount(int coins, int bodyParts)
        {
            coins = Mathf.Max(0, coins);
            bodyParts = Mathf.Max(0, bodyParts);
            string coinText = coins + " coin" + (coins == 1 ? "" : "s");
            if (bodyParts <= 0) return coinText;
            return coinText + " · " + bodyParts + " bone" + (bodyParts == 1 ? "" : "s");
        }

        /// <summary>
        /// A target of zero or less gives an empty bar; 30 of 40 gives 0.75 and anything over the
        /// target caps at 1.
        /// </summary>
        public static float Fill(int income, int target)
        {
            return target <= 0 ? 0f : Mathf.Clamp01((float)income / target);
        }
    }
}
