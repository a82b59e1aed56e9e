/*
 * Keeps a static set of enabled markers, adding on enable and removing on disable, so Live holds
 * exactly the markers currently enabled.
 */
using UnityEngine;
namespace Lorrenix
{
    public sealed class LorrenixMissionMarker : MonoBehaviour
    {
        public static readonly System.Collections.Generic.HashSet<LorrenixMissionMarker> Live = new();
        public bool departure;
        public bool offer = true;
        public int offerIndex;
        private void OnEnable() { Live.Add(this); }
        private void OnDisable() { Live.Remove(this); }
    }
}
