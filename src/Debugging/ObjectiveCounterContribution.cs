using Gameplay;
using UnityEngine;

namespace Debugging
{
    /// <summary>
    /// Button hook that adds a fixed amount to a shared objective counter.
    /// </summary>
    public sealed class ObjectiveCounterContribution : MonoBehaviour
    {
        [SerializeField] private ObjectiveCounter counter;
        [SerializeField] private float amount = 25f;

        /// <summary>
        /// Null-conditional: with no counter assigned, the call does nothing.
        /// </summary>
        public void Add() => counter?.ServerAdd(amount);
    }
}
