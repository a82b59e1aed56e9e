/*
 * Animates a reception bell's plunger and plays its ring sound. Every enabled bell is kept in a
 * static list, so RingNearest can ring the bell closest to a guest. Ringing records a press time;
 * Update then pushes the plunger down and back along a half-sine over pressSeconds, and restores
 * the rest position when it finishes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DwarfInn
{
    public sealed class ReceptionBell : MonoBehaviour
    {
        [SerializeField] private Transform plunger;
        [SerializeField, Range(0f, 1f)] private float volume = 0.85f;
        [SerializeField, Min(.01f)] private float pressDepth = .035f;
        [SerializeField, Min(.05f)] private float pressSeconds = .18f;
        public const string RingSound = "Ring/Reception Ring";
        /// <summary>
        /// Bells are registered in OnEnable and removed in OnDisable. RingNearest also skips
        /// destroyed or inactive entries.
        /// </summary>
        private static readonly List<ReceptionBell> Active = new List<ReceptionBell>();
        private Vector3 plungerRest;
        /// <summary>
        /// A negative value means no press is running.
        /// </summary>
        private float pressedAt = -1f;

        void Awake()
        {
            // Without an assigned plunger the last child is used. With no children at all, the
            // bell rings without animating.
            if (!plunger && transform.childCount > 0)
                plunger = transform.GetChild(transform.childCount - 1);
            if (plunger) plungerRest = plunger.localPosition;
        }

        void OnEnable()
        {
            if (!Active.Contains(this)) Active.Add(this);
        }

        void OnDisable()
        {
            Active.Remove(this);
            // Disabling in the middle of a press snaps the plunger back and cancels the animation,
            // so re-enabling does not resume a stale press.
            if (plunger) plunger.localPosition = plungerRest;
            pressedAt = -1f;
        }

        void Update()
        {
            if (!plunger || pressedAt < 0f) return;
            // The phase runs from 0 to 1 over pressSeconds. With 0.18 s, the plunger is at full
            // depth (0.035) 0.09 s after the press and back at rest at 0.18 s.
            var phase = (Time.time - pressedAt) / pressSeconds;
            if (phase >= 1f)
            {
                plunger.localPosition = plungerRest;
                pressedAt = -1f;
            }
            else
                plunger.localPosition = plungerRest +
                    Vector3.down * (Mathf.Sin(phase * Mathf.PI) * pressDepth);
        }

        public static bool RingNearest(Vector3 guestPosition)
        {
            ReceptionBell nearest = null;
            var best = float.PositiveInfinity;
            // Squared distances are compared, which gives the same order without square roots. The
            // strict comparison keeps the first-registered bell when two are equally close.
            foreach (var candidate in Active)
            {
                if (!candidate || !candidate.isActiveAndEnabled) continue;
                var distance = (candidate.transform.position - guestPosition).sqrMagnitude;
                if (distance >= best) continue;
                nearest = candidate;
                best = distance;
            }
            // Returns false when no enabled bell exists, so the caller can tell the ring did not
            // happen.
            if (!nearest) return false;
            nearest.Ring();
            return true;
        }

        private void Ring()
        {
            pressedAt = Time.time;
            // Restarts the press from rest even if an earlier press is still running.
            if (plunger) plunger.localPosition = plungerRest;
            InnSounds.PlayAt(RingSound, transform.position, volume, .03f, 1f);
        }

        public void RingFromInteraction() => Ring();
    }
}
