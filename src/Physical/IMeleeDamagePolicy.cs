using UnityEngine;
namespace Physical
{
    /// <summary>Optional per-attack policy over the ordinary melee hit component.</summary>
    public interface IMeleeDamagePolicy
    {
        /// <summary>
        /// False blocks damage to this target.
        /// </summary>
        bool AllowsDamage(Transform target);
    }
}
