using UnityEngine;

namespace Actors
{
	/// <summary>A named piece of remembered state, e.g. "knows the arena exits".</summary>
	[CreateAssetMenu(menuName = "Project S/Actors/Memory Key")]
	public sealed class ActorMemoryKey : ScriptableObject { }
}
