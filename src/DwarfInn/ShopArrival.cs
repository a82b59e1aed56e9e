/*
 * Keeps a static reference to the most recently awakened ShopArrival so other code can read its
 * pose; with none alive, it reports the world origin and identity rotation.
 */
using UnityEngine;

namespace DwarfInn
{
    public sealed class ShopArrival : MonoBehaviour
    {
        private static ShopArrival current;

        private void Awake() { current = this; }

        private void OnDestroy()
        {
            // Only clears the reference if a newer instance has not already replaced it.
            if (current == this) current = null;
        }

        public static Vector3 Position()
        {
            return current ? current.transform.position : Vector3.zero;
        }

        public static Quaternion Rotation()
        {
            return current ? current.transform.rotation : Quaternion.identity;
        }

        public static bool Exists { get { return current; } }
    }
}
