/*
 * Asset describing a contract: its key, display text, icon, color and loads.
 */
using UnityEngine;

namespace Lorrenix
{
    [CreateAssetMenu(menuName = "Project S/Lorrenix/Contract")]
    public sealed class LorrenixContractDefinition : ScriptableObject
    {
        public string contractKey, displayName, icon;
        public Color color;
        public LorrenixContractLoad[] loads;
    }
}
