// Stand-in for the Unity engine (UnityEngine core): LayerMask and the project's layer table.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        // Unity's built-in layers plus the user layers the game asks for by name.
        private static readonly string[] layerNames = BuildNames();

        private static string[] BuildNames()
        {
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[8] = "Carried";
            names[9] = "Stain";
            return names;
        }

        private int m_Mask;

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new() { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(layerNames, layerName);
        }

        public override string ToString() => m_Mask.ToString();
    }
}
