/*
 * Fades and scales a radial emote wheel in and out as the player's motor opens and closes it,
 * turns a selector toward the stick, and eases each wedge's colour and size toward the highlighted
 * emote. Awake finds the motor if none is assigned, fills the labels, hides the group and seeds
 * one scale per wedge; Update then reads the motor's state every frame. Wedge index i stands for
 * the emote whose value is i + 1, in the sectors, labels and icons arrays alike. All animation
 * uses unscaled time, so the wheel still moves while the game's time scale is zero.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    public sealed class EmoteWheelView : MonoBehaviour
    {
        /// <summary>
        /// Looked up on a parent in Awake when left empty; without a motor the wheel stays closed.
        /// </summary>
        [SerializeField] private PlayerMotor motor;
        [SerializeField] private CanvasGroup group;
        [Tooltip("Turns toward the stick from the centre of the wheel.")]
        [SerializeField] private RectTransform selector;
        [SerializeField] private Image[] sectors;
        [SerializeField] private TMP_Text[] labels;
        [SerializeField] private Image[] icons;
        [SerializeField] private Color idleColor = new(0.12f, 0.10f, 0.09f, 0.86f);
        [SerializeField] private Color selectedColor = new(0.9f, 0.55f, 0.2f, 1f);
        [SerializeField] private Color idleGlyph = new(0.86f, 0.8f, 0.68f, 0.85f);
        [SerializeField] private Color selectedGlyph = new(1f, 0.98f, 0.92f, 1f);
        [SerializeField, Min(1f)] private float selectedScale = 1.06f;
        [SerializeField] private Color likeIdle = new(0.13f, 0.23f, 0.15f, 0.92f);
        [SerializeField] private Color likeSelected = new(0.28f, 0.49f, 0.29f, 1f);
        [SerializeField] private Color dislikeIdle = new(0.29f, 0.13f, 0.12f, 0.92f);
        [SerializeField] private Color dislikeSelected = new(0.6f, 0.25f, 0.22f, 1f);
        /// <summary>
        /// Current eased scale of each wedge, kept across frames so Update can move it a little
        /// toward its target each frame.
        /// </summary>
        private float[] scales;

        /// <summary>
        /// Like and Dislike get their own idle and selected palettes; every other emote shares the
        /// generic pair.
        /// </summary>
        private Color SectorColor(PlayerEmote emote, bool selected) => emote switch
        {
            PlayerEmote.Like => selected ? likeSelected : likeIdle,
            PlayerEmote.Dislike => selected ? dislikeSelected : dislikeIdle,
            _ => selected ? selectedColor : idleColor
        };

        // A selected wedge's mark uses the selected glyph colour; idle marks are tinted for
        // Like and Dislike and cream on the other wedges.
        private Color GlyphColor(PlayerEmote emote, bool selected) => selected ? selectedGlyph : emote switch
        {
            PlayerEmote.Like => new Color(0.69f, 0.83f, 0.62f, 1f),
            PlayerEmote.Dislike => new Color(0.91f, 0.65f, 0.57f, 1f),
            _ => idleGlyph
        };

        private void Awake()
        {
            if (!motor) motor = GetComponentInParent<PlayerMotor>();
            RefreshLabels();

            if (group) group.alpha = 0f;
            // Sized to match sectors; a null sectors array gives an empty array, and the wedge
            // loop in Update is then skipped as well.
            scales = new float[sectors == null ? 0 : sectors.Length];
            for (int index = 0; index < scales.Length; index++) scales[index] = 1f;
        }

        // Label text comes from the emote catalogue; only as many labels as there are emotes
        // get a name.
        private void RefreshLabels()
        {
            if (labels == null) return;

            int count = Mathf.Min(labels.Length, PlayerEmotes.Count);
            for (int index = 0; index < count; index++)
            {
                if (labels[index]) labels[index].text = PlayerEmotes.DisplayName((PlayerEmote)(index + 1));
            }
        }

        private void Update()
        {
            // Any of the three being false fades the wheel out.
            bool open = motor && motor.InputActive && motor.IsEmoteWheelOpen;
            float delta = Time.unscaledDeltaTime;
            if (group)
            {
                // A step of delta * 10 gives a full fade in 0.1 s: at 60 fps (delta ≈ 0.0167) that
                // is about 6 frames.
                group.alpha = Mathf.MoveTowards(group.alpha, open ? 1f : 0f, delta * 10f);
                // Pointer input is never taken; the wheel is steered only through the motor.
                group.blocksRaycasts = false;
                group.interactable = false;
                // Grows from 0.9 to 1 as it fades in, eased by SmoothStep; at alpha 0.5 the scale
                // is 0.95.
                transform.localScale = Vector3.one * Mathf.Lerp(0.9f, 1f, Mathf.SmoothStep(0f, 1f, group.alpha));
            }
            // Stops here once fully hidden, but keeps animating through a fade-out. Without a
            // group it stops as soon as the wheel is closed.
            if (!open && (!group || group.alpha <= 0f)) return;

            Vector2 direction = motor ? motor.EmoteWheelDirection : Vector2.zero;
            PlayerEmote highlighted = motor ? motor.HighlightedEmote : PlayerEmote.None;
            if (selector)
            {
                // 0.09 is 0.3 squared, a dead zone that hides the selector for small stick
                // deflections.
                bool active = direction.sqrMagnitude >= 0.09f;
                selector.gameObject.SetActive(active);
                // Atan2(x, y) measures the angle clockwise from straight up, and Unity's Z
                // rotation turns counter-clockwise, hence the minus sign: a stick pushed right,
                // (1, 0), gives 90° and a rotation of -90°.
                if (active) selector.localRotation = Quaternion.Euler(0f, 0f, -Mathf.Atan2(direction.x, direction.y) * Mathf.Rad2Deg);
            }

            int count = sectors == null ? 0 : sectors.Length;
            for (int index = 0; index < count; index++)
            {
                PlayerEmote emote = (PlayerEmote)(index + 1);
                bool selected = highlighted == emote;
                if (sectors[index])
                {
                    // 1 - exp(-18 * delta) makes the easing independent of frame rate; at 60 fps
                    // it closes about 26% of the gap each frame.
                    sectors[index].color = Color.Lerp(sectors[index].color, SectorColor(emote, selected), 1f - Mathf.Exp(-18f * delta));
                    if (scales != null && index < scales.Length)
                    {
                        scales[index] = Mathf.Lerp(scales[index], selected ? selectedScale : 1f, 1f - Mathf.Exp(-16f * delta));
                        sectors[index].rectTransform.localScale = Vector3.one * scales[index];
                    }
                }
                if (labels != null && index < labels.Length && labels[index])
                {
                    labels[index].color = GlyphColor(emote, selected);
                }
                if (icons != null && index < icons.Length && icons[index])
                {
                    icons[index].color = GlyphColor(emote, selected);
                }
            }
        }

        /// <summary>
        /// Wedge angles start at 0° for index 0 and are spaced evenly: with 8 emotes, index 2 sits
        /// at 90°.
        /// </summary>
        public static float SectorAngle(int index) => index * 360f / PlayerEmotes.Count;
    }
}
