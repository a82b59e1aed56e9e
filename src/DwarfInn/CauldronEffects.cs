/*
 * Drives a cauldron's steam and bubble particles and a looping bubbling sound from one boil value.
 * That value eases between 0 and 1 as the parent Cauldron's IsBoiling flag changes. Each
 * LateUpdate moves boil toward its target, lerps the emission rates and the volume across their
 * x-to-y ranges, and restarts the sound if its handle has gone inactive. Disabling the component
 * stops the loop.
 */
using Mosaic.Audios.Runtime.Core.Handles.Abstractions;
using UnityEngine;

namespace DwarfInn
{
    public sealed class CauldronEffects : MonoBehaviour
    {
        [SerializeField] private Cauldron cauldron;
        [SerializeField] private ParticleSystem steam;
        [SerializeField] private ParticleSystem bubbles;

        [SerializeField] private string bubblingSound = "CauldronBubble";
        [SerializeField] private Vector2 steamRate = new(2, 14);
        [SerializeField] private Vector2 bubbleRate = new(0, 22);
        [SerializeField] private Vector2 bubblingVolume = new(0.05f, 0.6f);
        [SerializeField, Min(0.1f)] private float blendSpeed = 1.5f;

        private float boil;
        private IAudioHandle bubbling;

        private void Awake()
        {
            if (!cauldron) cauldron = GetComponentInParent<Cauldron>();
        }

        private void Start() => TryStartBubbling();

        private void LateUpdate()
        {
            // The blend rate is never below 2 per second, so a full 0-to-1 swing takes at most
            // half a second. Without a cauldron the target is 0.
            boil = Mathf.MoveTowards(boil,
                cauldron && cauldron.IsBoiling ? 1 : 0,
                Time.deltaTime * Mathf.Max(2, blendSpeed));

            SetRate(steam, Mathf.Lerp(steamRate.x, steamRate.y, boil));
            SetRate(bubbles, Mathf.Lerp(bubbleRate.x, bubbleRate.y, boil));

            // This runs every frame so that a bubbling handle which has ended is replaced before
            // its volume is set.
            TryStartBubbling();
            InnSounds.SetVolume(bubbling, bubblingSound,
                Mathf.Lerp(bubblingVolume.x, bubblingVolume.y, boil));
        }

        private void TryStartBubbling()
        {
            if (bubbling is { IsActive: true }) return;
            bubbling = InnSounds.PlayAt(bubblingSound, transform.position,
                Mathf.Lerp(bubblingVolume.x, bubblingVolume.y, boil));
        }

        private void OnDisable() => InnSounds.StopLoop(ref bubbling);

        private static void SetRate(ParticleSystem system, float rate)
        {
            if (!system) return;
            var emission = system.emission;
            emission.rateOverTime = rate;
        }
    }
}
