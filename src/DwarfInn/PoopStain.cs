using System;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>
    /// An item that leaves a mess on the floor when it is dropped.
    ///
    /// Re-arms off the PhysicalItem state edge back to Free — after being held, thrown or attached — rather
    /// than tracking its own notion of what counts as "just dropped".
    /// </summary>
    [RequireComponent(typeof(PhysicalItem))]
    [PreserveAttribute]
    public sealed class PoopStain : NetworkBehaviour
    {
        [SerializeField] private PhysicalItem item;
        [SerializeField] private Cleanable floorStainPrefab;

        private bool armed;
        private PhysicalItemState lastState;

        public Cleanable FloorStainPrefab => floorStainPrefab;

        void Awake()
        {
            if (!item) item = GetComponent<PhysicalItem>();
        }

        protected override void OnSpawned()
        {
            // Seeded with the spawn state so the first change is compared with a real previous
            // state, and spawning Free never arms.
            if (item) lastState = item.State;
            if (item) item.StateChanged += OnStateChanged;
        }

        protected override void OnDespawned()
        {
            if (item) item.StateChanged -= OnStateChanged;
            base.OnDespawned();
        }

        private void OnStateChanged()
        {
            if (!isServer || !item) return;
            PhysicalItemState state = item.State;
            // Only arms; disarming happens when a stain is actually placed.
            if (ArmsOn(lastState, state)) armed = true;
            lastState = state;
        }

        /// <summary>Dropped back to the floor after being carried, thrown, or released — not spawned.</summary>
        public static bool ArmsOn(PhysicalItemState from, PhysicalItemState to) =>
            to == PhysicalItemState.Free &&
            (from == PhysicalItemState.Carried || from == PhysicalItemState.CoCarried
             || from == PhysicalItemState.Socketed);

        /// <summary>One stain per drop, so a rat that bumps what it holds does not decorate the floor.</summary>
        private void OnCollisionEnter(Collision collision)
        {
            if (!isServer || !armed || !floorStainPrefab || !NetworkManager.main) return;
            if (collision == null || collision.contactCount == 0) return;

            // The impact is placed on whatever stain-bearing surface is actually under the contact, or not
            // at all. Armed stays set until one is found, because the item can land on a prop first and the
            // floor second.
            ContactPoint contact = collision.GetContact(0);
            if (!StainSurface.TryFind(contact.point + Vector3.up * 0.3f, Vector3.down, 0.8f,
                    transform, out RaycastHit hit)) return;
            // Surfaces tilted more than about 45 degrees from up are skipped, leaving the item
            // armed for a flatter one.
            if (Vector3.Dot(hit.normal, Vector3.up) < 0.7f) return;

            // Cleared before spawning, so one drop gives exactly one stain.
            armed = false;
            Cleanable stain = UnityProxy.Instantiate(
                floorStainPrefab, hit.point, StainSurface.Rotation(hit.normal, UnityEngine.Random.Range(0f, 360f)));
            NetworkManager.main.Spawn(stain.gameObject);
        }
    }
}
