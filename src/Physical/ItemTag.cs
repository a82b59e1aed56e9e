using UnityEngine;

namespace Physical
{
    /// <summary>Extensible, designer-authored item/socket compatibility label.</summary>
    [CreateAssetMenu(menuName = "Project S/Items/Tag")]
    public sealed class ItemTag : ScriptableObject
    {
    }
}
