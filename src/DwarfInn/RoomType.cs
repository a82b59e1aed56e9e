/*
 * Asset holding a room type's display name, nightly price and request pictogram. Its getters fall
 * back to the asset's own name when the display name is blank, trim the display name, and keep the
 * price at 1 or more even if the serialized data holds less.
 */
using UnityEngine;

namespace DwarfInn
{
    [CreateAssetMenu(menuName = "Project S/Dwarf Inn/Room Type")]
    public sealed class RoomType : ScriptableObject
    {
        [SerializeField] string displayName = "Standard Room";
        [SerializeField, Min(1)] int nightlyPrice = 100;
        [Tooltip("Pictogram shown in the guest's overhead request bubble.")]
        [SerializeField] Sprite requestIcon;

        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? name : displayName.Trim();
        public int NightlyPrice => Mathf.Max(1, nightlyPrice);
        public Sprite RequestIcon => requestIcon;
    }
}
