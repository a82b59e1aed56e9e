using UnityEngine;

namespace Player
{
    /// <summary>
    /// Optional per-player movement locomotion. Player owns lifetime and
    /// fixed-tick ordering; the policy owns world-velocity integration and uses
    /// controller.Move only for unexpected collision reconciliation. Absent,
    /// removed, declined or faulted policy continuously falls through to
    /// LocomotionMotor without changing the held component.
    /// </summary>
    public interface IPlayerMovementMode
    {
        /// <summary>
        /// False or a fault falls through to LocomotionMotor; Move is used only for collision
        /// reconciliation.
        /// </summary>
        bool TryMove(CharacterController controller, Vector2 input, bool sprint, bool jump, bool locked, float deltaTime, out Vector3 velocity);
    }
}
