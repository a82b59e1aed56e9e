/*
 * Holds the HUD's text fields, fill images and panels for inspector wiring; Valid is true only
 * when every one of those references is assigned.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Lorrenix
{
    public sealed class LorrenixHud : MonoBehaviour
    {
        public TMP_Text status, objective, guidance, vitals, cargoStatus, shipStatus;
        public Image underwater, travelFade, tributeFill, staminaFill, breathFill, floodFill;
        public GameObject objectivePanel, vitalsPanel, cargoPanel, shipPanel;

        public bool Valid => status && objective && guidance && vitals && cargoStatus && shipStatus && underwater && travelFade && tributeFill
            && staminaFill && breathFill && floodFill && objectivePanel && vitalsPanel && cargoPanel && shipPanel;
    }
}
