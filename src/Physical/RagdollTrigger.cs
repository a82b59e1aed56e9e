/*
 * An interaction that, when completed, asks the interacting player's NetworkRagdoll to go
 * ragdolled, and acts only on the server.
 */
using Interaction;
using PurrNet;
using UnityEngine.Scripting;

namespace Physical
{
    [Preserve]
    public sealed class RagdollTrigger : NetworkInteraction
    {
        public override string Prompt => "Test ragdoll";

        protected override void OnInteractionCompleted(InteractionController player)
        {
            if (isServer)
                player.GetComponent<NetworkRagdoll>()?.SetRagdolled(true);
        }
    }
}
