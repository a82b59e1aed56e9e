using UnityEngine;

namespace Perception
{
    /// <summary>
    /// Names one kind of thing a person can react to.
    ///
    /// Deliberately a loose asset rather than an enum, and deliberately
    /// nothing more than its own identity: the game decides what
    /// happening means.
    /// </summary>
    [CreateAssetMenu(menuName = "Project S/Perception/Event Type")]
    public sealed class PerceptionEventType : ScriptableObject
    {
    }
}
