using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// Plays an effect and a sound where this object appears. Objects that
    /// are already there when the level loads stay quiet.
    /// </summary>
    public sealed class SpawnBurst : MonoBehaviour
    {
        [SerializeField] private string effect = "BloodSplash";
        [SerializeField] private string sound;
        [SerializeField, Range(0f, 1f)] private float volume = 0.6f;

        private void Start()
        {
            // Anything that starts within the first second after the level loads is treated as
            // part of the level and plays nothing.
            if (Time.timeSinceLevelLoad < 1f)
            {
                return;
            }
            InnEffects.Play(effect, transform.position);
            InnSounds.PlayAt(sound, transform.position, volume, 0.06f);
        }
    }
}
