/*
 * Gives a guest audible pain when a limb is severed. The server listens for severing, sends one
 * scream to all observers unless a waking scream is already playing, and then sends grunts at
 * random intervals until the guest dies or despawns. Each sound plays through the required
 * GuestVocalAudio on every observer and on the server, 1.5 units above the guest.
 */
using UnityEngine;
using PurrNet;
using Physical;

namespace DwarfInn
{
    /// <summary>
    /// Pained noises while a guest's body is broken, so losing a part sounds like losing one.
    /// </summary>
    [RequireComponent(typeof(GuestVocalAudio))]
    public sealed class GuestPainVoice : NetworkBehaviour
    {
        [SerializeField] NetworkDismemberment dismemberment;
        [SerializeField] NetworkHealth health;
        [SerializeField] GuestWaking waking;
        [SerializeField, Tooltip("Seconds between grunts once the screaming is done, drawn per grunt.")] Vector2 gruntInterval = new Vector2(2.2f, 4f);
        [SerializeField, Tooltip("Grunt loudness relative to the scream. Pain, not panic."), Range(0.05f, 1f)] float gruntVolume = 0.45f;
        public const int GruntTakes = 3;
        bool hurting;
        float nextGruntAt;
        int lastTake = -1;
        GuestVocalAudio vocals;

        public bool IsHurting => hurting;

        void Awake()
        {
            vocals = GetComponent<GuestVocalAudio>();
            if (!dismemberment) dismemberment = GetComponent<NetworkDismemberment>();
            if (!health) health = GetComponent<NetworkHealth>();
            if (!waking) waking = GetComponent<GuestWaking>();
        }

        protected override void OnSpawned()
        {
            // Only the server subscribes. Despawn unsubscribes regardless, which does nothing on
            // clients because removing a handler that was never added has no effect.
            if (isServer && dismemberment) dismemberment.PartSevered += OnSevered;
        }

        protected override void OnDespawned()
        {
            if (dismemberment) dismemberment.PartSevered -= OnSevered;
            hurting = false;
        }

        void OnSevered(DismembermentRegion region, DismembermentCause cause)
        {
            if (!isServer || !Screams(region, health && health.IsDead)) return;
            // A waking scream is already playing: stacking a second one would talk over it, so only the grunts follow.
            if (!waking || !waking.IsScreaming) VoiceObserversRpc(true, 0);
            hurting = true;
            // The first grunt follows one random interval, between gruntInterval.x and
            // gruntInterval.y seconds, after the severing.
            nextGruntAt = Time.time + Random.Range(gruntInterval.x, gruntInterval.y);
        }

        void Update()
        {
            if (!isServer || !hurting) return;
            // A missing health reference or a death ends the grunting; a later severing on a
            // living guest can start it again.
            if (!health || health.IsDead)
            {
                hurting = false;
                return;
            }
            if (Time.time < nextGruntAt) return;
            nextGruntAt = Time.time + Random.Range(gruntInterval.x, gruntInterval.y);
            // The previous take is passed back into NextVariant with a fresh random value, and the
            // result is kept for the next grunt.
            lastTake = InnSounds.NextVariant(lastTake, GruntTakes, Random.value);
            VoiceObserversRpc(false, (byte)lastTake);
        }

        [ObserversRpc(runLocally: true, bufferLast: false)]
        void VoiceObserversRpc(bool scream, byte take)
        {
            var at = transform.position + Vector3.up * 1.5f;
            if (scream) vocals.Play(InnSounds.Variant("Scream/Scream ", 3, 1), at, 1f, 0.08f, 1f);
            else vocals.Play("PainGrunt" + take, at, gruntVolume, 0.1f, 1f);
        }

        /// <summary>Which severing cries out: none on a dead body, and none for the torso or the head.</summary>
        public static bool Screams(DismembermentRegion region, bool dead) => !dead && region != DismembermentRegion.Torso && region != DismembermentRegion.Head;
    }
}
