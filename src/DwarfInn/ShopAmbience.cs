/*
 * Follows the trip's StateChanged while enabled. On arrival it plays the fade-in and sets loopAt
 * to the fade-in clip's length from now; Update starts the loop once that time passes. A loopAt of
 * 0 means no loop is waiting to start.
 */
using Mosaic.Audios.Runtime.Core.Handles.Abstractions;
using UnityEngine;

namespace DwarfInn
{
    /// Plays the ambience while the trip is at the shop: a fade-in, then the loop once the fade-in has
    /// played. Leaving stops the loop and plays the fade-out.
    public sealed class ShopAmbience : MonoBehaviour
    {
        [SerializeField] ShopTrip trip;
        [SerializeField, Range(0f, 1f)] float volume = 0.45f;

        IAudioHandle loop;
        float loopAt;

        void Awake()
        {
            // Looks on the same object first, then anywhere in the scene.
            if (!trip) trip = GetComponent<ShopTrip>();
            if (!trip) trip = FindFirstObjectByType<ShopTrip>();
        }

        void OnEnable()
        {
            if (trip) trip.StateChanged += OnStateChanged;
        }

        void OnDisable()
        {
            if (trip) trip.StateChanged -= OnStateChanged;
            // Clearing loopAt keeps a pending loop from starting after the component is
            // re-enabled.
            loopAt = 0f;
            InnSounds.StopLoop(ref loop);
        }

        void OnStateChanged()
        {
            // Stopping first keeps repeated state changes from leaving two loops playing at once.
            InnSounds.StopLoop(ref loop);
            if (trip.IsAtShop)
            {
                AudioClip cue = InnSounds.Clip("Cave/CaveFadeIn");
                InnSounds.PlayAt("Cave/CaveFadeIn", transform.position, volume);
                // If the fade-in clip cannot be found, the delay is 0 and the loop starts on the
                // next Update.
                loopAt = Time.time + (cue ? cue.length : 0f);
            }
            else
            {
                loopAt = 0f;
                InnSounds.PlayAt("Cave/CaveFadeOut", transform.position, volume);
            }
        }

        void Update()
        {
            if (loopAt <= 0f || Time.time < loopAt) return;
            loopAt = 0f;
            loop = InnSounds.PlayAt("Cave/CaveLoop", transform.position, volume);
        }
    }
}
