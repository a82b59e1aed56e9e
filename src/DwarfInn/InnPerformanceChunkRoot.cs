/*
 * Stores an original MeshRenderer, the holder of its section renderers and the original's enabled
 * state in serialized fields, and switches drawing between the original and the sections.
 * RestoreOriginalRendering switches every active root back to its original.
 */
using System;
using UnityEngine;

namespace DwarfInn
{
    [DisallowMultipleComponent]
    public sealed class InnPerformanceChunkRoot : MonoBehaviour
    {
        [SerializeField] private MeshRenderer original;
        [SerializeField] private Transform sections;
        [SerializeField] private bool originalEnabled;

        public MeshRenderer Original => original;
        public Transform Sections => sections;

        public void Initialize(MeshRenderer source, Transform holder)
        {
            original = source;
            sections = holder;
            originalEnabled = source.enabled;
            UseOriginal(false);
        }

        public void UseOriginal(bool useOriginal)
        {
            if (!original || !sections)
                throw new InvalidOperationException("Incomplete inn render partition references");
            // The original is turned back on only if it was enabled at Initialize. The holder is
            // active exactly when useOriginal is false.
            original.enabled = useOriginal && originalEnabled;
            sections.gameObject.SetActive(!useOriginal);
        }

        public static void RestoreOriginalRendering()
        {
            foreach (var root in FindObjectsByType<InnPerformanceChunkRoot>(FindObjectsInactive.Exclude))
                root.UseOriginal(true);
        }
    }
}
