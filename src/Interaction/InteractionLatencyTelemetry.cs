/*
 * Keeps a bounded in-memory log of interaction latency samples in one static queue shared by all
 * callers. Record stamps each sample with unscaled real time and appends it, Snapshot copies the
 * entries oldest first, Dump writes them to the Unity log, and Clear empties the queue.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Interaction
{
    public static class InteractionLatencyTelemetry
    {
        public readonly struct Sample
        {
            public readonly double At;
            public readonly uint ActionId;
            public readonly string Phase;
            public readonly string Target;
            public readonly float Value;

            public Sample(uint actionId, string phase, string target, float value)
            {
                At = Time.realtimeSinceStartupAsDouble;
                ActionId = actionId;
                Phase = phase;
                Target = target;
                Value = value;
            }
        }

        const int Capacity = 512;
        static readonly Queue<Sample> samples = new(Capacity);

        public static IReadOnlyList<Sample> Snapshot()
        {
            // Returns a copy, so later Record calls don't change what the caller holds.
            return new List<Sample>(samples);
        }

        public static void Clear()
        {
            samples.Clear();
        }

        public static void Record(
            uint actionId,
            string phase,
            Object target = null,
            float value = 0f)
        {
            // Drops the oldest sample before adding one, so the count never passes 512.
            if (samples.Count == Capacity)
                samples.Dequeue();
            // A null or destroyed target is stored as an empty name.
            samples.Enqueue(new Sample(
                actionId,
                phase,
                target ? target.name : string.Empty,
                value));
        }

        public static void Dump()
        {
            foreach (Sample sample in samples)
                Debug.Log(
                    $"[InteractionLatency] {sample.At:F4} id={sample.ActionId} " +
                    $"{sample.Phase} {sample.Target} value={sample.Value:F4}");
        }
    }
}
