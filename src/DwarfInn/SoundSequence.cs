/*
 * Plays takes back to back without overlap: while active, each Tick starts a new take only after
 * the last clip's length has passed.
 */
using UnityEngine;

namespace DwarfInn
{
    public sealed class SoundSequence
    {
        public void Tick(bool active, string prefix, int takes, Vector3 position,
                         float volumeMultiplier)
        {
            if (!active || Time.time < busyUntil) return;
            string id = takes > 1 ? InnSounds.Variant(prefix, takes) : prefix;
            AudioClip clip = InnSounds.Clip(id);
            if (!clip) return;
            // Pitch jitter is zero, so every take plays at its asset's own pitch.
            InnSounds.PlayAt(id, position, volumeMultiplier, 0f);
            busyUntil = Time.time + clip.length;
        }

        private float busyUntil;
    }
}
