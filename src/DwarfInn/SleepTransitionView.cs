/*
 * Each frame, checks whether the local player is sleeping or waking and turns the time since each
 * began into a 0 to 1 emphasis through BlackoutEmphasis. That emphasis sets the blackout alpha and
 * blends the timeline from its stored rest pose toward the screen centre and a larger scale. The
 * rest pose is stored once, so all blending starts from the untouched layout. A missing day cycle
 * is looked up each frame until one is found.
 */
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// Fades the sleep black screen for the local player and moves the
    /// timeline to the screen centre, scaling it up while the screen is dark.
    /// </summary>
    public sealed class SleepTransitionView : MonoBehaviour
    {
        [SerializeField] private InnDayCycle cycle;
        [SerializeField] private CanvasGroup blackout;
        [SerializeField] private RectTransform timeline;

        private Vector2 restAnchorMin;
        private Vector2 restAnchorMax;
        private Vector2 restPosition;
        private Vector2 restPivot;
        private Vector3 restScale;
        /// <summary>
        /// Set after the first capture so later calls cannot overwrite the rest pose with a pose
        /// that Update has already moved.
        /// </summary>
        private bool captured;
        private bool localSleeping;
        private float localSleepBeganAt;
        private bool localWaking;
        private float localWakeBeganAt;

        private void Awake() => CaptureTimelinePose();

        private void CaptureTimelinePose()
        {
            // Also called from Update, so a timeline assigned after Awake is still captured before
            // it is first moved.
            if (captured || !timeline) return;
            captured = true;
            restAnchorMin = timeline.anchorMin;
            restAnchorMax = timeline.anchorMax;
            restPosition = timeline.anchoredPosition;
            restPivot = timeline.pivot;
            restScale = timeline.localScale;
        }

        private void Update()
        {
            if (!cycle) cycle = FindFirstObjectByType<InnDayCycle>();
            CaptureTimelinePose();

            float phase = 0f, progress = 0f;
            bool inSleepWindow = cycle && cycle.Plan
                && cycle.TryGetSleepProgress(out _, out phase, out progress);

            bool predictedSleep = IsLocalPlayerSleeping(out bool predictedWaking);
            // Timestamped only on the frame sleep starts, so elapsed time counts from that moment
            // rather than resetting each frame.
            if (predictedSleep && !localSleeping)
                localSleepBeganAt = Time.unscaledTime;
            localSleeping = predictedSleep;
            if (predictedWaking && !localWaking)
                localWakeBeganAt = Time.unscaledTime;
            localWaking = predictedWaking;

            // Only the local player's own sleep darkens the screen.
            float emphasis = 0f;
            if (predictedSleep && cycle && cycle.Plan)
            {
                emphasis = BlackoutEmphasis(
                    Time.unscaledTime - localSleepBeganAt,
                    cycle.Plan.CollapseLeadSeconds,
                    cycle.Plan.BlackoutFadeSeconds,
                    predictedWaking,
                    Time.unscaledTime - localWakeBeganAt);
            }

            if (blackout)
            {
                blackout.alpha = emphasis;
                // Clicks are blocked only while the screen is noticeably dark, not during the
                // near-transparent ends of the fade.
                blackout.blocksRaycasts = emphasis > 0.01f;
                blackout.interactable = false;
            }

            if (!timeline || !captured) return;

            Vector2 center = new Vector2(0.5f, 0.5f);
            timeline.anchorMin = Vector2.Lerp(restAnchorMin, center, emphasis);
            timeline.anchorMax = Vector2.Lerp(restAnchorMax, center, emphasis);
            timeline.pivot = Vector2.Lerp(restPivot, center, emphasis);
            timeline.anchoredPosition = Vector2.Lerp(restPosition, Vector2.zero, emphasis);
            float maxScale = cycle && cycle.Plan ? cycle.Plan.SleepTimelineScale : 1.65f;
            var parent = timeline.parent as RectTransform;
            if (parent != null && timeline.rect.width > 0f)
                maxScale = Mathf.Min(maxScale, parent.rect.width * 0.94f / timeline.rect.width);
            timeline.localScale = Vector3.Lerp(restScale, restScale * maxScale, emphasis);
        }

        /// <summary>Emphasis starts rising once the collapse lead has passed and
        /// reaches full black over the fade time. While waking, it falls over
        /// the same fade time.</summary>
        public static float BlackoutEmphasis(float sinceAsleep, float collapseLead,
            float fade, bool waking, float sinceWaking)
        {
            // With a lead of 2, a fade of 1 and 2.5 seconds asleep, rise is 0.5. The 0.01 floor
            // avoids dividing by zero when fade is 0.
            float rise = Mathf.Clamp01((sinceAsleep - collapseLead) / Mathf.Max(0.01f, fade));
            float release = waking ? 1f - Mathf.Clamp01(sinceWaking / Mathf.Max(0.01f, fade)) : 1f;
            // Taking the minimum means waking can only lower the emphasis, and SmoothStep eases
            // both ends of the fade.
            return Mathf.SmoothStep(0f, 1f, Mathf.Min(rise, release));
        }

        private static bool IsLocalPlayerSleeping(out bool waking)
        {
            waking = false;
            var players = Player.NetworkPlayer.LivePlayers;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                // The first live local player decides the result. If none is found, the method
                // reports not sleeping and not waking.
                if (!p || !p.IsLocalPlayer) continue;
                waking = p.IsWakingFromCollapse || p.IsWakingFromBed;
                return p.IsSleeping;
            }
            return false;
        }
    }
}
