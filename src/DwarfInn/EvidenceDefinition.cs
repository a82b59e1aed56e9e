using Perception;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// What one kind of evidence is to a guest who sees it: how it shows, how certain it makes them,
    /// how long it has to be watched before it is recognised, and whether it names a suspect.
    /// </summary>
    [CreateAssetMenu(menuName = "Project S/Dwarf Inn/Evidence")]
    public sealed class EvidenceDefinition : ScriptableObject
    {
        [Tooltip("The sighting this evidence shows as; guests' sensors must accept this type.")]
        [SerializeField] PerceptionEventType eventType;

        [Tooltip("How certain a guest who recognises this becomes.")]
        [SerializeField] EvidenceSeverity severity = EvidenceSeverity.Minor;

        [Tooltip("How notable the sighting is, 0..1. Zero is never seen.")]
        [SerializeField, Range(0f, 1f)] float sightSeverity = 0.5f;

        [Tooltip("Seconds a guest must keep it in view before recognising it. Zero is at a glance.")]
        [SerializeField, Min(0f)] float recognitionSeconds;

        [Tooltip("Whether whoever the evidence is on becomes the guest's suspect.")]
        [SerializeField] bool recordsSuspect;

        public PerceptionEventType EventType => eventType;
        public EvidenceSeverity Severity => severity;
        public float SightSeverity => Mathf.Clamp01(sightSeverity);
        public float RecognitionSeconds => Mathf.Max(0f, recognitionSeconds);
        public bool RecordsSuspect => recordsSuspect;
    }
}
