using System.Collections.Generic;
using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// How a run scales with its party size: entry 0 is for one player, entry 1 for two, and so
    /// on. A larger party than the list covers uses the last entry; an empty list scales nothing.
    /// </summary>
    [CreateAssetMenu(menuName = "Project S/Run/Player Count Scaling")]
    public sealed class PlayerCountScalingProfile : ScriptableObject
    {
        [SerializeField] private List<PlayerCountScalingValues> byPlayerCount = new() { PlayerCountScalingValues.Default };

        public PlayerCountScalingValues Resolve(int players)
        {
            if (byPlayerCount == null || byPlayerCount.Count == 0) return PlayerCountScalingValues.Default;
            return byPlayerCount[Mathf.Clamp(players - 1, 0, byPlayerCount.Count - 1)];
        }
    }
}
