/*
 * Plays an ambient sound at this object's position, either as a steady loop or as an occasional
 * one-shot that every instance with the same clip id shares. Looping instances start in Start and
 * retry each Update, follow the object's position, and blend between day and night volume by the
 * day/night weight. Intermittent instances join static per-clip groups on enable, and the first
 * member of a group schedules and fires the shared sound from a random live member. Disabling
 * stops any loop and leaves the group, and an emptied group also drops its schedule.
 */
using System.Collections.Generic;
using Mosaic.Audios.Runtime.Core.Emission;
using Mosaic.Audios.Runtime.Core.Handles;
using Mosaic.Audios.Runtime.Core.Handles.Abstractions;
using UnityEngine;

namespace DwarfInn
{
    public sealed class AmbientLoop : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances: for each clip id, the enabled intermittent instances and the
        /// time the next shared sound is due.
        /// </summary>
        private static readonly Dictionary<string, List<AmbientLoop>> IntermittentGroups = new();
        private static readonly Dictionary<string, float> NextIntermittentAt = new();

        [SerializeField, Range(0, 1)] private float dayVolume = .4f;
        [SerializeField, Range(0, 1)] private float nightVolume = .4f;
        [SerializeField] private Vector2 intermittentInitialDelaySeconds = new(60, 180);
        [SerializeField] private Vector2 intermittentIntervalSeconds = new(120, 300);

        [SerializeField] private string clipId;
        [Tooltip("Play a single, shared occasional sound instead of keeping this ambience in a loop.")]
        [SerializeField] private bool intermittent;
        private IAudioHandle handle;
        private AudioClip clip;

        private void Awake() { clip = InnSounds.Clip(clipId); }

        private void OnEnable()
        {
            if (!intermittent || string.IsNullOrEmpty(clipId)) return;
            if (!IntermittentGroups.TryGetValue(clipId, out var group)) IntermittentGroups.Add(clipId, group = new List<AmbientLoop>());
            if (!group.Contains(this)) group.Add(this);
            // Only the first instance enabled for a clip sets the initial delay, and later ones
            // join the existing schedule.
            if (!NextIntermittentAt.ContainsKey(clipId)) NextIntermittentAt[clipId] = Time.time + RandomDelay(intermittentInitialDelaySeconds);
        }
        private void Start() { if (!intermittent) TryStart(); }

        private void TryStart()
        {
            // Returns while a loop is still active, so the per-frame retry restarts it only after
            // it stops or fails to start.
            if (!clip || handle != null && handle.IsActive) return;
            float volume = Volume(dayVolume, nightVolume, DayNightLight.NightWeight);
            handle = InnSounds.PlayAt(clipId, transform.position, volume);
            // A random start point in the clip keeps several instances of the same loop from
            // playing in step.
            if (handle != null && handle.IsActive && clip.length > 0f && handle.Emitter.AudioSource)
                handle.Emitter.AudioSource.time = Random.Range(0, clip.length);
        }

        private void Update()
        {
            if (intermittent) { TryPlayIntermittent(); return; }
            TryStart();
            if (handle?.Emitter?.AudioSource) handle.Emitter.AudioSource.transform.position = transform.position;
            InnSounds.SetVolume(handle, clipId, Volume(dayVolume, nightVolume, DayNightLight.NightWeight));
        }
        private void TryPlayIntermittent()
        {
            // Only the group's first member drives the timer, so the shared sound fires once per
            // interval however many instances exist.
            if (!clip || !IntermittentGroups.TryGetValue(clipId, out var group) || group.Count == 0 || group[0] != this
                || Time.time < NextIntermittentAt[clipId]) return;

            var live = group.FindAll(loop => loop && loop.isActiveAndEnabled && loop.clip);
            if (live.Count == 0) return;

            var source = live[Random.Range(0, live.Count)];
            float volume = Volume(source.dayVolume, source.nightVolume, DayNightLight.NightWeight);
            if (volume > 0.001f) InnSounds.PlayAt(source.clipId, source.transform.position, volume, .04f);
            // When the chosen volume is silent, for example night volume 0 at full night, nothing
            // plays and the check retries after 10 seconds instead of a full interval.
            NextIntermittentAt[clipId] = Time.time + (volume > 0.001f ? RandomDelay(intermittentIntervalSeconds) : 10);
        }
        private void OnDisable()
        {
            InnSounds.StopLoop(ref handle);
            if (string.IsNullOrEmpty(clipId) || !IntermittentGroups.TryGetValue(clipId, out var group)) return;
            group.Remove(this);
            if (group.Count == 0) { IntermittentGroups.Remove(clipId); NextIntermittentAt.Remove(clipId); }
        }
        private static float RandomDelay(Vector2 range)
        {
            // Orders the range and floors it at 1 second: (300, 120) becomes 120 to 300, and (0,
            // 0) becomes 1 to 1.
            float min = Mathf.Max(1, Mathf.Min(range.x, range.y)), max = Mathf.Max(min, Mathf.Max(range.x, range.y));
            return Random.Range(min, max);
        }
        /// <summary>
        /// All three inputs are clamped to 0..1, so day 0.4, night 0.1 and weight 0.5 give 0.25.
        /// </summary>
        public static float Volume(float day, float night, float nightWeight) => Mathf.Lerp(Mathf.Clamp01(day), Mathf.Clamp01(night), Mathf.Clamp01(nightWeight));
    }
}
