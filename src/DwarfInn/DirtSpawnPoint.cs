using UnityEngine;


namespace DwarfInn
{
    /// <summary>
    /// Marks where the inn builds something it was never authored with. Dirt is
    /// generated for a shift from which rooms are occupied, so there is nowhere in
    /// the scene that could carry that mess in advance.
    /// </summary>
    public sealed class DirtSpawnPoint : MonoBehaviour
    {
        /// <summary>
        /// Floor unless set otherwise in the inspector.
        /// </summary>
        [SerializeField] CleanSurface surface = CleanSurface.Floor;

        public CleanSurface Surface => surface;
    }
}
