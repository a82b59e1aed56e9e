/*
 * Editor-creatable asset pairing a weather kind with its state values.
 */
using UnityEngine;

namespace Lorrenix
{
    [CreateAssetMenu(menuName = "Project S/Lorrenix/Weather profile")]
    public sealed class LorrenixWeatherProfile : ScriptableObject
    {
        public LorrenixWeatherKind kind;
        public LorrenixWeatherState state;
    }
}
