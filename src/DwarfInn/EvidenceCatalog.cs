using System;
using System.Collections.Generic;
using Perception;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>What a perceived event type means to a guest, for events that are not evidence objects.</summary>
    [Serializable]
    public struct SoundMeaning
    {
        public PerceptionEventType type;
        public EvidenceSeverity severity;
    }

    /// <summary>
    /// The inn's reading of what guests perceive: the event types that mean something (a scream, a
    /// blow) and how much, and the everyday noises nobody looks up at.
    /// </summary>
    [CreateAssetMenu(menuName = "Project S/Dwarf Inn/Evidence Catalog")]
    public sealed class EvidenceCatalog : ScriptableObject
    {
        [SerializeField] List<SoundMeaning> soundMeanings = new();
        [SerializeField] List<PerceptionEventType> ordinaryNoises = new();

        public bool IsOrdinaryNoise(PerceptionEventType type) => type && ordinaryNoises.Contains(type);

        /// <summary>The severity listed for a type. The first entry for a type wins.</summary>
        public bool TryGetMeaning(PerceptionEventType type, out EvidenceSeverity severity)
        {
            severity = EvidenceSeverity.Minor;
            if (!type) return false;
            foreach (var meaning in soundMeanings)
            {
                if (meaning.type != type) continue;
                severity = meaning.severity;
                return true;
            }
            return false;
        }
    }
}
