/*
 * Plays a click sound at the world origin on each click of this object's Button.
 */
using DwarfInn;
using UnityEngine;
using UnityEngine.UI;

namespace Settings
{
    [RequireComponent(typeof(Button))]
    public sealed class MenuUiSound : MonoBehaviour
    {
        void Awake() => GetComponent<Button>().onClick.AddListener(Play);

        void Play()
        {
            InnSounds.PlayAt("UI/ButtonClick", Vector3.zero, 0.35f, 0f, 1f);
        }
    }
}
