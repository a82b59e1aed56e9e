/*
 * Writes a two-line label: the heading, then the room type's nightly price followed by the
 * currency text, or a dash when no room type is set. ExecuteAlways together with the Awake,
 * OnEnable and OnValidate hooks keeps the text current in the editor as well as in play.
 */
using TMPro;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// Derives a nameplate's printed rate from the room type it describes.
    /// </summary>
    [ExecuteAlways]
    public sealed class RoomRateBoard : MonoBehaviour
    {
        [SerializeField] RoomType roomType;
        [SerializeField] TMP_Text label;
        [SerializeField] string heading = "ROOM RATE";
        [SerializeField] string currency = "COINS / NIGHT";

        public RoomType RoomType => roomType;

        void Awake() => Refresh();
        void OnEnable() => Refresh();
        void OnValidate() => Refresh();

        public void Refresh()
        {
            // When no label is assigned, it searches the children, inactive ones included, and
            // stores the result in the serialized field.
            if (!label) label = GetComponentInChildren<TMP_Text>(true);
            if (!label) return;
            label.text = roomType ? $"{heading}\n{roomType.NightlyPrice} {currency}" : heading + "\n—";
        }
    }
}
