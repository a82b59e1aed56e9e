using UnityEngine;

namespace Actors
{
    /// <summary>
    /// Authored replacement armed-arm pose for a server actor action.
    /// Arm rotations are expressed relative to the torso, preserving
    /// the actor's world heading independently of locomotion facing.
    /// </summary>
    public interface IActorActionPresentation
    {
        /// <summary>
        /// Euler angles relative to the torso, not world space.
        /// </summary>
        Vector3 LeftArmEuler { get; }
        Vector3 RightArmEuler { get; }
    }
}
