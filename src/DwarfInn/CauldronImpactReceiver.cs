/*
 * Passes anything that hits or enters this collider to the parent Cauldron's ServerAddThrown. It
 * sends the PhysicalItem found on the collider or its parents, which is null when the object is
 * not an item.
 */
using Physical;
using UnityEngine;

namespace DwarfInn
{
    [RequireComponent(typeof(Collider))]
    public sealed class CauldronImpactReceiver : MonoBehaviour
    {
        [SerializeField] private Cauldron cauldron;

        private void Awake()
        {
            if (!cauldron) cauldron = GetComponentInParent<Cauldron>();
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (cauldron && collision != null && collision.collider)
                cauldron.ServerAddThrown(collision.collider.GetComponentInParent<PhysicalItem>());
        }

        private void OnTriggerEnter(Collider other)
        {
            if (cauldron && other)
                cauldron.ServerAddThrown(other.GetComponentInParent<PhysicalItem>());
        }
    }
}
