using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace DwarfInn
{
    /// <summary>
    /// The Day Controls clock track, drawn as a strip that passes behind a fixed
    /// vertical NOW needle.
    ///
    /// The digital clock reading sits above the needle (from
    /// <see cref="InnDayCycle.ClockText"/>). The strip scrolls continuously with the
    /// minutes elapsed since the day started, at a fixed number of pixels per minute,
    /// and carries three copies of the day's markers so the end of one day and the
    /// start of the next are both visible around the needle.
    ///
    /// One tick is drawn per clock hour from the instant marker prototype, small and
    /// translucent, so the motion of the strip stays visible even when a day has few
    /// authored events.
    /// </summary>
    public sealed class DayTimelineView : MonoBehaviour
    {
        /// <summary>The strip is three days wide. The middle one is the one that matters.</summary>
        const int DayCopies = 3;

        /// <summary>One tick per clock hour.</summary>
        const int MinutesPerTick = DwarfInnDayPlan.MinutesPerHour;

        /// <summary>The event title's centre, above the needle.</summary>
        const float TitleRowY = 26f;

        /// <summary>The markers' shared vertical centre.</summary>
        public const float MarkerCenterY = -22f;

        [SerializeField] InnDayCycle cycle;

        [Tooltip("The visible, masked window. Its width spans Visible Hours.")]
        [SerializeField] RectTransform track;

        [Tooltip("Scrolling parent for three copies of the day's markers.")]
        [SerializeField] RectTransform strip;

        [SerializeField] TMP_Text clockLabel;

        [Tooltip("The vertical NOW needle. It stays centred while the strip scrolls.")]
        [SerializeField] RectTransform nowMarker;

        [Tooltip("Hours of the day visible across the track, centred on now.")]
        [SerializeField, Min(1f)] float visibleHours = 6f;

        [Tooltip("Prototype markers, cloned per event. A label with an optional image beneath it.")]
        [SerializeField] RectTransform instantMarkerPrototype;
        [SerializeField] RectTransform rangedMarkerPrototype;

        DwarfInnDayPlan builtFor;
        float builtWidth;
        readonly List<RectTransform> spawned = new();
        readonly List<DayTimelineEvent> entries = new();
        int displayedMinute = -1;

        void Awake()
        {
            if (!cycle)
            {
                cycle = FindFirstObjectByType<InnDayCycle>();
            }

            if (instantMarkerPrototype)
            {
                instantMarkerPrototype.gameObject.SetActive(false);
            }

            if (rangedMarkerPrototype)
            {
                rangedMarkerPrototype.gameObject.SetActive(false);
            }
        }

        void Update()
        {
            if (!cycle)
            {
                cycle = FindFirstObjectByType<InnDayCycle>();
            }

            if (!cycle || !cycle.Plan || !track || !strip)
            {
                return;
            }

            // Layout can report a zero width before it has settled. Rebuild only once the
            // track has a real width, and again whenever that width changes.
            float width = track.rect.width;
            if (width <= 1f)
            {
                return;
            }

            // Rebuilding destroys and re-clones every marker, so it is done only when the plan or
            // the width changes.
            if (builtFor != cycle.Plan || !Mathf.Approximately(builtWidth, width))
            {
                Build(cycle.Plan, width);
            }

            // The label text is reassigned only when the minute changes, not every frame.
            if (clockLabel && displayedMinute != cycle.ClockMinute)
            {
                displayedMinute = cycle.ClockMinute;
                clockLabel.text = cycle.ClockText;
            }

            // The strip is offset by the minutes elapsed since the day started, at a fixed
            // pixels-per-minute scale, so the needle always sits on the current time.
            float clampedMinute = Mathf.Max(0f, cycle.MinutesFromDayStart);
            strip.anchoredPosition = new Vector2(StripOffset(clampedMinute, PixelsPerMinute(width)), strip.anchoredPosition.y);
        }

        /// <summary>
        /// Where a day-relative minute sits on the strip in the given day copy (-1, 0 or 1).
        /// Static so it can be tested without a Canvas.
        /// </summary>
        public static float StripX(float minutesFromDayStart, int dayCopy, float pixelsPerMinute)
        {
            // Copy -1 starts at x 0, copy 0 at one day and copy 1 at two days. Example: minute 90,
            // copy 0, 2 px per minute gives (90 + 1440) × 2 = 3060.
            return (minutesFromDayStart + (dayCopy + 1) * DwarfInnDayPlan.MinutesPerDay) * pixelsPerMinute;
        }

        /// <summary>
        /// The strip offset that puts the given minute of the middle day copy under the needle.
        /// </summary>
        public static float StripOffset(float minutesFromDayStart, float pixelsPerMinute)
        {
            // The strip's pivot is its left edge at the track centre, so shifting it left by a
            // minute's x puts that minute at the needle's x of 0.
            return -StripX(minutesFromDayStart, 0, pixelsPerMinute);
        }

        /// <summary>The track's width spread over Visible Hours.</summary>
        float PixelsPerMinute(float width)
        {
            // Example: a 720-pixel track over 6 hours gives 720 / 360 = 2 pixels per minute.
            return width / (Mathf.Max(1f, visibleHours) * DwarfInnDayPlan.MinutesPerHour);
        }

        void Build(DwarfInnDayPlan plan, float width)
        {
            builtFor = plan;
            builtWidth = width;
            if (nowMarker)
            {
                nowMarker.anchoredPosition = new Vector2(nowMarker.anchoredPosition.x, MarkerCenterY);
            }

            for (int i = 0; i < spawned.Count; i++)
            {
                if (spawned[i])
                {
                    global::PurrNet.UnityProxy.Destroy(spawned[i].gameObject);
                }
            }
            spawned.Clear();

            float ppm = PixelsPerMinute(width);

            // Only horizontal motion: a single horizontal anchor point at the track's
            // centre, so only anchoredPosition.x ever moves.
            strip.anchorMin = new Vector2(0.5f, strip.anchorMin.y);
            // Uses anchorMin.y for both anchors, so the strip is pinned to a single point
            // vertically as well.
            strip.anchorMax = new Vector2(0.5f, strip.anchorMin.y);
            strip.pivot = new Vector2(0f, strip.pivot.y);
            // Sized to exactly three days, so copy -1 starts at the left edge and copy 1 ends at
            // the right edge.
            strip.sizeDelta = new Vector2(DayCopies * DwarfInnDayPlan.MinutesPerDay * ppm, strip.sizeDelta.y);
            if (nowMarker)
            {
                nowMarker.anchoredPosition = new Vector2(0f, nowMarker.anchoredPosition.y);
            }

            if (clockLabel)
            {
                clockLabel.rectTransform.anchoredPosition = new Vector2(0f, clockLabel.rectTransform.anchoredPosition.y);
            }

            // The entries list is reused between builds, so each build fills it from the plan
            // again.
            plan.GetTimelineEvents(entries);

            // A plan that cannot be drawn on a single row is bad data.
            if (!DwarfInnDayPlan.IsDrawable(entries, plan.DayStartTime, out string reason))
            {
                // The error is only logged and the markers are still built, so a bad plan shows
                // overlapping titles rather than an empty strip.
                Debug.LogError(plan.name + " cannot be drawn: " + reason
                    + ". The timeline has no second row to fall back to, so this is bad data rather than a layout problem.", plan);
            }

            // Builds the markers for all three copies, so the previous and next day appear beside
            // the current one near midnight.
            for (int i = -1; i <= 1; i++)
            {
                if (instantMarkerPrototype)
                {
                    for (int minute = 0; minute < DwarfInnDayPlan.MinutesPerDay; minute += MinutesPerTick)
                    {
                        spawned.Add(CreateTick(plan, minute, StripX(minute, i, ppm)));
                    }
                }

                foreach (DayTimelineEvent entry in entries)
                {
                    RectTransform marker = CreateEvent(plan, entry, i, ppm);
                    if (marker)
                    {
                        spawned.Add(marker);
                    }
                }
            }
        }

        /// <summary>
        /// One tick on the strip, at its clock minute's position in a day copy. Part of
        /// the strip's motion rather than its information: a day with no authored events
        /// would otherwise scroll as a blank strip.
        /// </summary>
        RectTransform CreateTick(DwarfInnDayPlan plan, int minute, float x)
        {
            RectTransform tick = global::PurrNet.UnityProxy.Instantiate(instantMarkerPrototype, strip);
            tick.name = string.Format("Hour {0}", minute / MinutesPerTick);
            tick.gameObject.SetActive(true);
            tick.anchoredPosition = new Vector2(x, MarkerCenterY);

            // The clone carries its marker's footprint; the tick is a thin, translucent line instead.
            tick.sizeDelta = new Vector2(2f, 12f);
            Image pip = tick.GetComponent<Image>();
            if (pip)
            {
                pip.color = new Color(1f, 1f, 1f, 0.35f);
            }

            TMP_Text title = tick.GetComponentInChildren<TMP_Text>(true);
            if (!title)
            {
                return tick;
            }

            // The hour's clock reading, small, just beneath the tick.
            title.color = new Color(1f, 1f, 1f, 0.6f);
            // Tick minutes count from the day start, so each label shows its clock time. With a
            // 06:00 start, the tick at minute 120 reads 08:00.
            title.text = DwarfInnDayPlan.FormatClock(DwarfInnDayPlan.ClockMinuteOf(plan.DayStartClockMinute, minute));
            title.fontSize = Mathf.Min(title.fontSize, 18f);
            RectTransform rect = title.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -5f);
            return tick;
        }

        RectTransform CreateEvent(DwarfInnDayPlan plan, DayTimelineEvent entry, int copy, float ppm)
        {
            RectTransform prototype = entry.kind == DayEventKind.Ranged
                ? rangedMarkerPrototype : instantMarkerPrototype;
            if (!prototype)
            {
                return null;
            }

            plan.GetEventMinutes(entry, out int start, out int end);
            RectTransform marker = global::PurrNet.UnityProxy.Instantiate(prototype, strip);
            marker.gameObject.SetActive(true);
            marker.anchoredPosition = new Vector2(StripX(start, copy, ppm), MarkerCenterY);
            if (entry.kind == DayEventKind.Ranged)
            {
                // Ranged markers are at least 2 pixels wide, so a zero-length or reversed range
                // still shows.
                marker.sizeDelta = new Vector2(Mathf.Max(2f, (end - start) * ppm), marker.sizeDelta.y);
            }

            TMP_Text title = marker.GetComponentInChildren<TMP_Text>(true);
            if (title)
            {
                // An event without a label falls back to its start time.
                title.text = string.IsNullOrEmpty(entry.label)
                    ? DwarfInnDayPlan.FormatClock(entry.startTime.ClockMinute) : entry.label;
                title.fontSize = 16f;
                if (entry.important)
                {
                    title.fontStyle |= FontStyles.Bold;
                }

                // Alpha 0 means no authored colour, so the prototype's colours are kept.
                if (entry.color.a > 0f)
                {
                    title.color = TitleColor(entry.color);
                }

                // A ranged title starts just inside the marker's left edge; an
                // instantaneous one is centred on its marker.
                bool ranged = entry.kind == DayEventKind.Ranged;
                RectTransform rect = title.rectTransform;
                rect.anchorMin = new Vector2(ranged ? 0f : 0.5f, 0.5f);
                rect.anchorMax = new Vector2(ranged ? 0f : 0.5f, 0.5f);
                rect.pivot = new Vector2(ranged ? 0f : 0.5f, 0.5f);
                rect.anchoredPosition = new Vector2(ranged ? 4f : 0f,
                    TitleRowY - marker.anchoredPosition.y);
                title.alignment = ranged
                    ? TMPro.TextAlignmentOptions.Left
                    : TMPro.TextAlignmentOptions.Center;
            }

            Image pictogram = marker.GetComponentInChildren<Image>(true);
            if (pictogram && entry.icon)
            {
                pictogram.sprite = entry.icon;
            }

            if (pictogram && entry.color.a > 0f)
            {
                pictogram.color = entry.color;
            }

            return marker;
        }

        /// <summary>
        /// The event's colour, lifted towards white for the title. The marker itself
        /// keeps the authored colour.
        /// </summary>
        public static Color TitleColor(Color eventColor)
        {
            // Example: pure red lerped 40% towards white gives (1, 0.4, 0.4), with full alpha.
            Color title = Color.Lerp(eventColor, Color.white, 0.4f);
            title.a = 1f;
            return title;
        }
    }
}
