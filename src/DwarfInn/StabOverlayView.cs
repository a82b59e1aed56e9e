/*
 * Drives the execution overlay by polling the local player's active interaction each LateUpdate,
 * rather than being pushed by events. The local player's InteractionController is looked up among
 * the networked players and cached until it stops being locally controlled. When the active
 * interaction is not a SleeperStabInteraction, the root is hidden and nothing else is touched.
 * Otherwise the labels, the time bar, the life bar and its lagging trail are refreshed from the
 * interaction's progress and victim health. The static LocalThrust event only adds a scale punch
 * to the life bar, and the public static helpers hold the pure arithmetic for hint text, time,
 * colour and trail.
 */
using PurrNet;
using Interaction;
using Player;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DwarfInn
{
    /// <summary>
    /// The execution overlay. One bar shows the time that is left and one
    /// shows what is left of the victim. Each thrust punches the life bar.
    /// 
    /// A grey trail lags behind the life bar, so each loss stays visible for
    /// a moment instead of snapping down. The overlay is polled every frame
    /// rather than wired to whatever moves it.
    /// </summary>
    public sealed class StabOverlayView : MonoBehaviour
    {
        [SerializeField] private GameObject root;
        [SerializeField] private Image timeFill;
        [SerializeField] private RectTransform lifeBar;
        [SerializeField] private Image lifeFill;
        [SerializeField] private Image lifeTrail;
        [SerializeField] private CanvasGroup hint;
        [SerializeField] private TMP_Text titleLabel;
        [SerializeField] private TMP_Text timeLabel;
        [SerializeField] private Color timeCalm = new Color(0.95f, 0.92f, 0.85f, 0.9f);
        [SerializeField] private Color timeUrgent = new Color(0.95f, 0.2f, 0.12f, 1f);

        [Tooltip("How fast the pale trail catches up with the life that is left, per second."), SerializeField, Min(0.05f)]
        private float trailSpeed = 0.7f;

        /// <summary>
        /// Cached controller of the local player. LocalPlayer searches again whenever it is missing
        /// or no longer locally controlled.
        /// </summary>
        private InteractionController local;
        /// <summary>
        /// Trail fill carried across frames. It starts full and is reset to the current life each
        /// time the overlay is shown.
        /// </summary>
        private float trail = 1f;
        /// <summary>
        /// The running punch tween, kept so that a new thrust or disabling the view can kill it.
        /// </summary>
        private Tween punch;
        private TMP_Text hintLabel;

        public GameObject Root => root;
        public Image TimeFill => timeFill;
        public Image LifeFill => lifeFill;

        private void Awake()
        {
            if (hint)
            {
                hintLabel = hint.GetComponentInChildren<TMP_Text>(true);
            }
            if (root)
            {
                // The overlay starts hidden; LateUpdate shows it only once the local player is in
                // a stab.
                root.SetActive(false);
            }
        }

        private void OnEnable()
        {
            // This is a static event, so the subscription is paired with the removal in OnDisable
            // to keep a disabled or destroyed view from being called.
            SleeperStabInteraction.LocalThrust += OnThrust;
        }

        private void OnDisable()
        {
            SleeperStabInteraction.LocalThrust -= OnThrust;
            // Killing the tween leaves the scale wherever the punch had reached; the next OnThrust
            // resets it to one before punching again.
            punch?.Kill();
        }

        private void LateUpdate()
        {
            var owner = LocalPlayer();
            // A missing owner and any other interaction type both give null, which hides the
            // overlay below.
            var stab = owner && owner.ActiveInteraction is SleeperStabInteraction s
                ? s
                : null;
            if (!root)
            {
                return;
            }
            if (!stab)
            {
                if (root.activeSelf)
                {
                    root.SetActive(false);
                }
                return;
            }

            // A stab with no victim health reads as no life left.
            var life = stab.VictimHealth ? stab.VictimHealth.Fraction : 0f;
            // Gamepad wording wins when a gamepad exists and either there is no mouse or the
            // gamepad was used more recently. For example, stick input at 10.2s and mouse input at
            // 9.8s gives the look-stick text.
            bool useGamepad = Gamepad.current != null
                && (Mouse.current == null || Gamepad.current.lastUpdateTime > Mouse.current.lastUpdateTime);
            if (hintLabel)
            {
                hintLabel.text = GestureInstruction(stab.UsesAxeChop, stab.AwaitingKnifeWithdrawal, useGamepad);
            }
            if (titleLabel)
            {
                titleLabel.text = stab.UsesAxeChop ? "Axe execution" : "Knife execution";
            }
            if (timeLabel)
            {
                // Ceiling rounding keeps the count at 1s until time is fully out. For example,
                // progress 0.95 with 5 execution seconds leaves 0.25s, which shows as 1s.
                timeLabel.text = $"Time remaining  {Mathf.CeilToInt(TimeLeft(owner.Progress) * stab.ExecutionSeconds)}s";
            }
            if (!root.activeSelf)
            {
                root.SetActive(true);
                // No trail fan-in when there is nothing to run from yet.
                trail = life;
                if (hint)
                {
                    hint.alpha = 1f;
                }
            }

            float progress = owner.Progress;
            if (timeFill)
            {
                timeFill.fillAmount = TimeLeft(progress);
                timeFill.color = TimeColor(progress, timeCalm, timeUrgent);
            }
            if (lifeFill)
            {
                lifeFill.fillAmount = life;
            }
            // Unscaled time keeps the trail moving even if the time scale is changed, matching the
            // punch tween's SetUpdate(true).
            trail = TrailTowards(trail, life, Time.unscaledDeltaTime, trailSpeed);
            if (lifeTrail)
            {
                lifeTrail.fillAmount = trail;
            }
            if (hint)
            {
                hint.alpha = 1f;
            }
        }

        /// <summary>
        /// Strength sets the punch size linearly, from 0.08 at 0 up to 0.2 at 1. Lerp clamps values
        /// outside 0..1.
        /// </summary>
        private void OnThrust(float strength)
        {
            if (!lifeBar)
            {
                return;
            }
            punch?.Kill();
            // Resetting the scale after the kill keeps punches from stacking on a half-punched
            // scale.
            lifeBar.localScale = Vector3.one;
            punch = lifeBar
                .DOPunchScale(Vector3.one * Mathf.Lerp(0.08f, 0.2f, strength), 0.2f, 8, 0.6f)
                .SetLink(gameObject)
                .SetUpdate(true);
        }

        private InteractionController LocalPlayer()
        {
            if (local && local.IsLocallyControlled)
            {
                return local;
            }
            local = null;
            // The first live player this peer owns is taken. If there is none, or it has no
            // InteractionController, null is returned and the search repeats next frame.
            foreach (var p in NetworkPlayer.LivePlayers)
            {
                if (p && p.isOwner)
                {
                    local = p.GetComponent<InteractionController>();
                    break;
                }
            }
            return local;
        }

        /// <summary>
        /// The axe text ignores withdrawing. For example, (false, true, true) gives "Flick look
        /// stick up to withdraw", wrapped in a TMP rich-text colour tag.
        /// </summary>
        public static string GestureInstruction(bool axe, bool withdrawing, bool gamepad)
        {
            string input = gamepad ? "look stick" : "mouse";
            string gesture = axe
                ? "Pull " + input + " down fast to chop"
                : withdrawing
                    ? "Flick " + input + " up to withdraw"
                    : "Flick " + input + " down to stab";
            return "<color=#B9D8E6>" + gesture + "</color>";
        }

        /// <summary>The time that is left, in 0..1. <paramref name="progress"/> is how much of it has run out; out-of-range input clamps.</summary>
        public static float TimeLeft(float progress)
        {
            return 1f - Mathf.Clamp01(progress);
        }

        /// <summary>The clock's colour as it runs out. It turns urgent faster towards the end.</summary>
        public static Color TimeColor(float progress, Color calm, Color urgent)
        {
            float t = Mathf.Clamp01(progress);
            // Squaring holds the colour near calm early on: progress 0.5 moves a quarter of the
            // way to urgent, and 0.9 moves 0.81 of the way.
            return Color.Lerp(calm, urgent, t * t);
        }

        /// <summary>
        /// The trail falls towards life at speed per second and never goes below it. For example,
        /// trail 1, life 0.5, dt 0.1 and speed 0.7 gives 0.93. A negative dt or speed is treated as
        /// zero, so the trail holds still.
        /// </summary>
        public static float TrailTowards(float trail, float life, float deltaTime, float speed)
        {
            if (trail < life)
            {
                // The life has come back up: jump straight to it.
                return life;
            }
            return Mathf.MoveTowards(
                trail,
                life,
                Mathf.Max(0f, deltaTime) * Mathf.Max(0f, speed));
        }
    }
}
