using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    ///     Switches a layered burst off once all of its particle systems have finished and its
    ///     impact area, if it has one, is no longer alive.
    /// </summary>
    [RequireComponent(typeof(ParticleSystem))]
    public sealed class LayeredParticleLifetime : MonoBehaviour
    {
        private ParticleSystem particles;
        private PotionImpactArea area;

        private void Awake()
        {
            particles = GetComponent<ParticleSystem>();
            area = GetComponent<PotionImpactArea>();
        }

        private void LateUpdate()
        {
            // The flag also counts child systems, so the burst stays on until every layer has
            // finished. An object with no impact area waits only on its particles.
            if (particles && !particles.IsAlive(true) && (!area || !area.IsAlive))
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Clearing on disable means a pooled burst that is switched on again starts empty instead
        /// of showing the last frame's particles.
        /// </summary>
        private void OnDisable()
        {
            if (particles)
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }
    }
}
