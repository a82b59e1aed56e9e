using Perception;

namespace DwarfInn
{
    /// <summary>
    /// Pure reading of an observation: what evidence, if any, a guest has just perceived, and what
    /// that evidence makes them do in their current state.
    /// </summary>
    public static class EvidenceClassifier
    {
        /// <summary>
        /// A sighting of active evidence gives that evidence's severity and the evidence itself.
        /// Otherwise an event type the catalog gives a meaning gives that severity with no source;
        /// ordinary noise and anything unlisted is nothing.
        /// </summary>
        public static bool TryClassify(PerceptionObservation observation, EvidenceCatalog catalog,
            out EvidenceSeverity severity, out Evidence source)
        {
            severity = EvidenceSeverity.Minor;
            source = null;
            if (observation.Sense == PerceptionSense.Sight && observation.Source)
            {
                // A body can carry more than one piece (a corpse that was trespassing): the most
                // certain active one is what the guest takes in.
                foreach (var evidence in observation.Source.GetComponentsInParent<Evidence>())
                {
                    if (!evidence || !evidence.IsActive || !evidence.Definition) continue;
                    if (source && evidence.Definition.Severity <= severity) continue;
                    source = evidence;
                    severity = evidence.Definition.Severity;
                }
                if (source) return true;
            }
            if (!catalog || !observation.Type || catalog.IsOrdinaryNoise(observation.Type)) return false;
            return catalog.TryGetMeaning(observation.Type, out severity);
        }

        /// <summary>
        /// Confirmed evidence confirms the crime in any state. Strong evidence confirms it for a guest
        /// who is already investigating and sends a calm one to look. Minor evidence only ever makes a
        /// guest look. Once the crime is confirmed, anything less certain changes nothing.
        /// </summary>
        public static EvidenceVerdict Verdict(EvidenceSeverity severity, KnowledgeState state)
        {
            if (severity >= EvidenceSeverity.Confirmed) return EvidenceVerdict.Confirm;
            if (state == KnowledgeState.ConfirmedCrime) return EvidenceVerdict.Ignore;
            if (severity == EvidenceSeverity.Strong && state == KnowledgeState.Investigating) return EvidenceVerdict.Confirm;
            return EvidenceVerdict.Investigate;
        }
    }
}
