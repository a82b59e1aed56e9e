using UnityEngine;

namespace Lorrenix
{
    // World signs only. Labels face the local view, stay fully visible up to five metres
    // and fade out by the tenth metre.
    public sealed class LorrenixWorldSign : MonoBehaviour
    {
        TMPro.TMP_Text label;
        Color ink;
        void Awake()
        {
            label = GetComponent<TMPro.TMP_Text>();
            if (label) ink = label.color;
        }
        void LateUpdate()
        {
            if (!label) return;
            var view = Player.NetworkPlayer.LocalViewCamera;
            // Full alpha up to 5 m, smoothed fade to zero at 10 m; with no view camera the sign is
            // hidden.
            float visibility = view
                ? 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(5, 10, Vector3.Distance(view.transform.position, transform.position)))
                : 0;
            label.enabled = visibility > .01f;
            if (!label.enabled) return;
            label.color = new Color(ink.r, ink.g, ink.b, ink.a * visibility);
            // Copies the camera rotation instead of looking at it, so every sign stays parallel to
            // the screen.
            transform.rotation = view.transform.rotation;
        }
    }
}
