using Actors;
using Physical;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Makes the visual rig follow the simulated body it is tethered to while it is limp, and
    /// blends it back to its own animated pose once the body rises.
    /// </summary>
    [DefaultExecutionOrder(10010)]
    public sealed class RigRagdollFollower : MonoBehaviour
    {
        PlayerPresentation presentation;
        NetworkRagdoll ragdoll;

        Vector3[] lastLimpPositions;
        Quaternion[] lastLimpRotations;
        Quaternion[] recoveryTargets;
        float recoveryStartedAt;
        bool recovering;

        const float RecoverySeconds = 0.5f;

        /// <summary>What lives at each point of the joint chain.</summary>
        public Link[] Links => links;

        /// <summary>
        /// The presentation decides when present; otherwise the rag-doll itself.
        /// </summary>
        bool Limp => presentation ? presentation.IsRagdolled : ragdoll && ragdoll.IsRagdolled;

        void Awake()
        {
            presentation = GetComponentInParent<PlayerPresentation>();
            ragdoll = GetComponentInParent<NetworkRagdoll>();
        }

        void LateUpdate()
        {
            using var _ = InnProfiling.RagdollPose.Auto();
            // Blends while the rag-doll reports recovering, then keeps blending up to
            // RecoverySeconds after it stops.
            if (ragdoll && !ragdoll.IsRagdolled && (ragdoll.IsRecovering
                || (recovering && Time.time - recoveryStartedAt < RecoverySeconds)))
            {
                BlendRecovery();
                return;
            }

            // Cleared here so the next recovery restarts the clock and reseats the root.
            recovering = false;
            if (!Limp) { return; }
            // Buffers are resized only when the link count changes.
            if (lastLimpPositions == null || lastLimpPositions.Length != links.Length)
            {
                lastLimpPositions = new Vector3[links.Length];
                lastLimpRotations = new Quaternion[links.Length];
                recoveryTargets = new Quaternion[links.Length];
            }

            for (int i = 0; i < links.Length; i++)
            {
                Link link = links[i];
                if (!link.bone || !link.proxy || !link.body) { continue; }

                // The proxy's local rotation is the bone-to-body offset, so removing it gives the
                // bone the body's pose.
                link.bone.rotation = link.body.transform.rotation * Quaternion.Inverse(link.proxy.localRotation);
                // Only the first link is moved; the rest follow through the hierarchy.
                if (i == 0) { link.bone.position += link.body.transform.position - link.proxy.position; }
                // The last limp pose is kept as the start of the blend-back.
                lastLimpPositions[i] = link.bone.position;
                lastLimpRotations[i] = link.bone.rotation;
            }
        }

        /// <summary>
        /// Blends the last rag-doll pose back to the body's own clip. The first links settle
        /// early, the rest follow a little later, and the root's position is eased back too.
        /// </summary>
        void BlendRecovery()
        {
            if (!recovering)
            {
                recovering = true;
                recoveryStartedAt = Time.time;
                NetworkRagdoll.RecoveryState state = ragdoll.CurrentRecovery;
                // The root snaps once, at the start, to where the recovery says the body stands.
                ragdoll.transform.SetPositionAndRotation(state.RootPosition, state.RootRotation);
            }
            // Nothing to blend from if the rig was never limp with the current links.
            if (lastLimpPositions == null || lastLimpPositions.Length != links.Length) { return; }

            // Clip evaluation has already completed when this runs, so its current pose is the
            // destination.
            float t = ragdoll.IsRecovering ? ragdoll.RecoveryProgress : Mathf.Clamp01((Time.time - recoveryStartedAt) / RecoverySeconds);
            if (recoveryTargets == null || recoveryTargets.Length != links.Length)
            {
                recoveryTargets = new Quaternion[links.Length];
            }

            for (int i = 0; i < links.Length; i++)
            {
                // Targets are read before any bone is changed, since changing a parent moves its
                // children.
                recoveryTargets[i] = links[i].bone ? links[i].bone.rotation : Quaternion.identity;
            }

            for (int i = 0; i < links.Length; i++)
            {
                Transform bone = links[i].bone;
                if (!bone) { continue; }
                // The first three links finish at 82% of the blend; the rest start at 14% and
                // finish at the end.
                float done = i <= 2 ? Mathf.Clamp01(t / 0.82f) : Mathf.Clamp01((t - 0.14f) / 0.86f);
                bone.rotation = Quaternion.Slerp(lastLimpRotations[i], recoveryTargets[i], Mathf.SmoothStep(0f, 1f, done));
                if (i == 0)
                {
                    Vector3 animatedRoot = bone.position;
                    // Eases the root from its limp position to where the clip now places it.
                    bone.position = Vector3.Lerp(lastLimpPositions[i], animatedRoot, Mathf.SmoothStep(0f, 1f, t));
                }
                // The simulated bodies are put back on their proxies once the body has stood up.
                if (links[i].body && links[i].proxy)
                {
                    links[i].body.transform.SetPositionAndRotation(links[i].proxy.position, links[i].proxy.rotation);
                }
            }
        }

        /// <summary>
        /// One bone of the visual rig, the proxy it is measured against and the simulated body it
        /// follows.
        /// </summary>
        [System.Serializable]
        public struct Link
        {
            public Transform bone;
            public Transform proxy;
            public Rigidbody body;
        }

        [SerializeField]
        Link[] links = System.Array.Empty<Link>();
    }
}
