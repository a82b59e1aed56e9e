// The DwarfInn scene's data assets of part 2 in their plainest working form: what guests perceive and how much it
// means to them. Field defaults unless a job needs a value.
using System.Collections.Generic;
using DwarfInn;
using Perception;
using UnityEngine;

namespace Start
{
    static class InnDarkData
    {
        static PerceptionEventType s_Scream, s_Footstep, s_Noise, s_Sight;

        public static PerceptionEventType Scream => Type(ref s_Scream, "Scream");
        public static PerceptionEventType Footstep => Type(ref s_Footstep, "Footstep");
        public static PerceptionEventType Noise => Type(ref s_Noise, "Noise");
        static PerceptionEventType Sight => Type(ref s_Sight, "Evidence Sighting");

        static PerceptionEventType Type(ref PerceptionEventType type, string name)
        {
            if (type) return type;
            type = ScriptableObject.CreateInstance<PerceptionEventType>();
            type.name = name;
            return type;
        }

        // A scream is a crime heard; footsteps and the keeper's noises are everyday sounds.
        public static EvidenceCatalog Catalog()
        {
            var catalog = ScriptableObject.CreateInstance<EvidenceCatalog>();
            return catalog.Set("soundMeanings", new List<SoundMeaning> { new SoundMeaning { type = Scream, severity = EvidenceSeverity.Strong } })
                .Set("ordinaryNoises", new List<PerceptionEventType> { Footstep, Noise });
        }

        // A body part seen is a confirmed crime; blood is strong; a keeper where guests sleep is minor.
        public static EvidenceDefinition Body() => Evidence("Body Part", EvidenceSeverity.Confirmed);
        public static EvidenceDefinition Blood() => Evidence("Blood", EvidenceSeverity.Strong);
        public static EvidenceDefinition Trespass() => Evidence("Trespass", EvidenceSeverity.Minor);

        static EvidenceDefinition Evidence(string name, EvidenceSeverity severity)
        {
            var evidence = ScriptableObject.CreateInstance<EvidenceDefinition>().Set("eventType", Sight).Set("severity", severity);
            evidence.name = name;
            return evidence;
        }
    }
}
