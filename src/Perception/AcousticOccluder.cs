/*
 * Reports how much this solid muffles a sound, choosing one of two amounts by its open or shut
 * flag; IsOpen and SetOpen both write that same flag.
 */
using UnityEngine;

namespace Perception
{
    // A solid between a sound and a listener muffles it.
    public sealed class AcousticOccluder : MonoBehaviour
    {
        [Tooltip("Loudness subtracted when sound crosses this, in the same units as a stimulus's loudness.")]
        [SerializeField, Min(0f)] private float penalty = 10f;
        [Tooltip("Penalty used while open. Doors muffle far less when they are not shut; leave the open penalty low and the closed one high.")]
        [SerializeField, Min(0f)] private float openPenalty;
        [SerializeField] private bool isOpen;

        /// <summary>
        /// The value swaps outright rather than blending: with penalty 10 and openPenalty 2 this
        /// reads 2 while open and 10 while shut.
        /// </summary>
        public float Penalty => isOpen ? openPenalty : penalty;

        public bool IsOpen
        {
            get => isOpen;
            set => isOpen = value;
        }

        public void SetOpen(bool value) => isOpen = value;
    }
}
