/*
 * Melee damage policy that allows hits on every target except player targets.
 */
using Physical;
using UnityEngine;

namespace Lorrenix
{
    public sealed class LorrenixCrewMeleePolicy : MonoBehaviour, IMeleeDamagePolicy
    {
        public bool AllowsDamage(Transform target) { return !NetworkHealth.IsPlayerTarget(target); }
    }
}
