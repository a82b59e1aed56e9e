/*
 * Spawns a blood jet under a parent transform from a particle prefab that is loaded from Resources
 * once, then drives it frame by frame. Until its lifetime ends, each frame ticks a spurt sound,
 * and every BeatSeconds it emits a burst of large droplets and small flecks. The burst size falls
 * off quadratically over the lifetime. Particles simulate in world space, and a collision
 * component ends them where they cross a stain surface. The object destroys itself once no
 * particles remain, or two seconds after the lifetime.
 */
using Unity.Profiling;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>A short-lived jet effect which emits a surface pulse on each heartbeat.</summary>
    public sealed class BloodFountain : MonoBehaviour
    {
        private const string EffectPath = "Effects/BloodFountain";
        public const float BeatSeconds = .45f;
        private static ParticleSystem prefab;
        /// <summary>
        /// Records that the load was tried, so a missing prefab is looked up only once and every
        /// later spawn returns null.
        /// </summary>
        private static bool looked;
        private ParticleSystem particles;
        private readonly SoundSequence spurt = new();
        private Vector3 localOutward;
        private float seconds, strength, elapsed, nextBeat;

        public static BloodFountain Spawn(Transform parent, Vector3 localPoint, Vector3 localOutward, float seconds, float strength)
        {
            if (!parent) return null;
            if (!looked) { looked = true; prefab = Resources.Load<ParticleSystem>(EffectPath); }
            if (!prefab) return null;
            var instance = Object.Instantiate(prefab, parent);
            instance.transform.localPosition = localPoint;
            instance.transform.localRotation = Quaternion.identity;
            var effect = instance.gameObject.AddComponent<BloodFountain>();
            effect.particles = instance;
            // A near-zero outward direction falls back to straight up, seconds is floored at 0.1,
            // and strength is clamped to 0..1.
            effect.localOutward = localOutward.sqrMagnitude > .0001f ? localOutward.normalized : Vector3.up;
            effect.seconds = Mathf.Max(.1f, seconds); effect.strength = Mathf.Clamp01(strength);
            // World space lets drops already emitted keep their own path when the parent moves.
            var main = instance.main; main.simulationSpace = ParticleSystemSimulationSpace.World;
            if (!instance.GetComponent<BloodParticleCollision>()) instance.gameObject.AddComponent<BloodParticleCollision>();
            instance.Play();
            return effect;
        }
        private void Update()
        {
            if (!particles) return;
            elapsed += Time.deltaTime;
            if (elapsed >= seconds)
            {
                // After the lifetime, remaining drops may die out, but the object is destroyed at
                // most two seconds later.
                if (particles.particleCount == 0 || elapsed >= seconds + 2f) Object.Destroy(gameObject);
                return;
            }
            spurt.Tick(elapsed < seconds, "Knife Stab/Blood", 2, transform.position, Mathf.Lerp(.35f, .9f, strength));
            if (elapsed < nextBeat) return;
            // nextBeat starts at 0, so the first pulse fires on the first frame; with seconds 2,
            // pulses fall at elapsed 0, 0.45, 0.9, 1.35 and 1.8 or just after.
            nextBeat += BeatSeconds;
            Pulse(PulseStrength(elapsed, seconds) * strength);
        }
        private void Pulse(float power)
        {
            if (power <= .01f) return;
            var outward = transform.parent ? transform.parent.TransformDirection(localOutward) : localOutward;
            var bias = (outward + Vector3.up * .35f).normalized;
            var start = transform.position + outward.normalized * .02f;
            // If a stain surface lies within 2 cm along the outward direction, the jet starts just
            // off that surface instead.
            if (StainSurface.TryBarrier(transform.position, outward, .02f, null, true, out var hit)) start = hit.point + hit.normal * .002f;
            var emit = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            // Counts scale with power: power 1 gives 7 droplets and 30 flecks, and power 0.2 gives
            // 3 droplets and 11 flecks (10.8 rounded).
            int droplets = Mathf.RoundToInt(Mathf.Lerp(2, 7, power));
            for (int i = 0; i < droplets; i++)
            {
                emit.position = start;
                emit.velocity = (bias + Random.insideUnitSphere * .08f).normalized * Random.Range(3.2f, 5.5f) * Mathf.Lerp(.5f, 1, power);
                emit.startSize = Random.Range(.04f, .06f);
                particles.Emit(emit, 1);
            }
            int flecks = Mathf.RoundToInt(Mathf.Lerp(6, 30, power));
            for (int i = 0; i < flecks; i++)
            {
                emit.position = start;
                emit.velocity = (bias + Random.insideUnitSphere * .22f).normalized * Random.Range(2.5f, 4.8f) * Mathf.Lerp(.5f, 1, power);
                emit.startSize = Random.Range(.012f, .03f);
                particles.Emit(emit, 1);
            }
        }
        /// <summary>Peaks at the first beat and settles together with the burst.</summary>
        public static float PulseStrength(float elapsed, float seconds)
        {
            // With seconds 2, elapsed near 0 gives about 1, elapsed 0.9 gives 0.55 squared, about
            // 0.30, and the beat at 1.8 gives 0.01, which Pulse skips at its threshold.
            if (elapsed < 0 || seconds <= 0 || elapsed >= seconds) return 0;
            float fade = 1 - elapsed / seconds;
            return fade * fade;
        }
    }
}
