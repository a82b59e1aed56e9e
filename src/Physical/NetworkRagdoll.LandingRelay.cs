/*
 * Forwards each collision this component's GameObject receives to the owning ragdoll's
 * ReportLanding.
 */
using UnityEngine;

namespace Physical
{
    internal sealed class RagdollLandingRelay : MonoBehaviour
    {
        private NetworkRagdoll owner;

        internal void Initialize(NetworkRagdoll value)
        {
            owner = value;
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Collisions before Initialize sets an owner are dropped.
            owner?.ReportLanding(collision);
        }
    }
}
