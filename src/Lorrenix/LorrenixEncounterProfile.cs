/*
 * Asset of tuning values for one enemy encounter. The inspector enforces ranges on cannon
 * interval, sail deployment, ammunition and merchandise value.
 */
using UnityEngine;

namespace Lorrenix
{
    [CreateAssetMenu(menuName = "Project S/Lorrenix/Encounter")]
    public sealed class LorrenixEncounterProfile : ScriptableObject
    {
        public LorrenixEnemyFaction faction;
        public string displayName;
        public Color color = Color.red;
        [Min(3)] public float cannonInterval = 9f;
        [Range(.1f, .8f)] public float sailDeployment = .6f;
        [Min(1)] public int ammunition = 3;
        [Min(1)] public int merchandiseValue = 35;
    }
}
