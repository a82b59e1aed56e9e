/*
 * Protects crew on the server. A knockdown on a living crew member who is not incapacitated
 * becomes a small horizontal shove, sent to all observers. While the player is ragdolled in water,
 * each physics step adds buoyancy and drag to the ragdoll bodies.
 */
using Player;
using PurrNet;
using UnityEngine;

namespace Lorrenix
{
    public sealed class LorrenixCrewSafety : NetworkBehaviour, IPlayerKnockdownPolicy
    {
        Physical.NetworkRagdoll ragdoll;
        NetworkPlayer crew;
        PlayerMotor motor;
        void Awake()
        {
            ragdoll = GetComponent<Physical.NetworkRagdoll>();
            crew = GetComponent<NetworkPlayer>();
            motor = GetComponent<PlayerMotor>();
        }
        public bool TryHandleKnockdown(Vector3 impulse)
        {
            // Returning false means no shove was applied.
            if (!isServer || !crew || crew.IsDead || !motor || GetComponent<LorrenixSwimmer>().Incapacitated) return false;
            // The vertical part is removed and the length capped at 2.
            ShoveObserversRpc(Vector3.ClampMagnitude(Vector3.ProjectOnPlane(impulse, Vector3.up), 2));
            return true;
        }
        [ObserversRpc(excludeServer: false)]
        void ShoveObserversRpc(Vector3 velocity)
        {
            // Only the owning client applies the push, and not while it is at a station.
            if (!isOwner || !motor || GetComponent<Interaction.InteractionController>().CurrentStation) return;
            motor.AddExternalPush(velocity);
        }
        void FixedUpdate()
        {
            LorrenixSessionState session = LorrenixSessionState.Current; LorrenixWater water = LorrenixWater.Current;
            if (!isServer || !isSpawned || !ragdoll || !ragdoll.IsRagdolled || !water || !session || session.IsTransitioning) return;
            foreach (Rigidbody body in ragdoll.Bodies)
            {
                if (!body || body.isKinematic) continue;
                if (body.collisionDetectionMode != CollisionDetectionMode.ContinuousDynamic) body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                // The 0.12 offset counts a body as submerged slightly before its center reaches
                // the surface.
                float submerged = water.Height(body.worldCenterOfMass) - body.worldCenterOfMass.y + .12f;
                if (submerged <= 0) continue;
                // Depth 0.5 while sinking at 1 per second gives 14 + 6 = 20. Rising lowers the
                // support, and it stays within 0 to 80.
                float support = Mathf.Clamp(submerged * 28 - body.linearVelocity.y * 6, 0, 80);
                body.AddForce(Vector3.up * support - Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up) * 1.6f, ForceMode.Acceleration);
            }
        }
    }
}
