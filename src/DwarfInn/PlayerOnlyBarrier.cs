using Player;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// A real collider that blocks living players without solving for them. Runtime-spawned guests are not
    /// scene objects with prior collision registration, so we use a per-collider physics filter instead of
    /// Physics.IgnoreLayerCollision, which is unsafe here.
    /// </summary>
    [RequireComponent(typeof(BoxCollider))]
    public sealed class PlayerOnlyBarrier : MonoBehaviour
    {
        private Collider barrier;

        [SerializeField] private bool trashAndBodyPartsOnly;

        /// <summary>True when this barrier should keep its rigid body apart from the supplied object's body.</summary>
        public bool BlocksTarget(Transform target) =>
            trashAndBodyPartsOnly
                ? target && !DisposalZone.CanEnterDitch(target)
                : Blocks(target);

        private void Awake() => barrier = GetComponent<Collider>();

        /// <summary>
        /// Re-applies the filter to nearby newly-spawned actors, including bodies that were already on the
        /// floor when the barrier first became active. Keeping the original transforms unchanged makes this
        /// reversible.
        /// </summary>
        private void FixedUpdate()
        {
            if (!barrier || !barrier.enabled) return;
            Bounds bounds = barrier.bounds;
            // The box is widened by 2 m in every direction so actors arriving from the side are
            // filtered before they touch the barrier.
            Collider[] nearby = Physics.OverlapBox(
                bounds.center, bounds.extents + Vector3.one * 2f, Quaternion.identity, ~0,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < nearby.Length; i++)
            {
                Collider other = nearby[i];
                if (!other || other == barrier) continue;
                // Reapplied every physics step for everything nearby, so a target whose status
                // changes is re-filtered without tracking it.
                Physics.IgnoreCollision(barrier, other, !BlocksTarget(other.transform));
            }
        }

        public static bool Blocks(Transform target) =>
            target && target.GetComponentInParent<NetworkPlayer>();
    }
}
