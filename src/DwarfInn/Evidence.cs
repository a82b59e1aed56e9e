using Perception;
using PurrNet;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// Something a guest can notice: a stain, a corpse, a trespasser. While active, the server shows
    /// it to every guest's sight as a silent stimulus of its definition's type, a few times a
    /// second, so a guest who keeps looking keeps seeing it.
    /// </summary>
    public sealed class Evidence : NetworkBehaviour
    {
        /// <summary>Seconds between two showings of active evidence.</summary>
        const float ShowInterval = 0.25f;

        [SerializeField] EvidenceDefinition definition;

        [Tooltip("Evidence sharing a group is remembered as one source. Empty: this object is its own group.")]
        [SerializeField] string groupId;

        [Tooltip("Where a guest's eye goes. Empty: this object's position.")]
        [SerializeField] Transform visiblePoint;

        [Tooltip("Whether the evidence can be seen from the start. Evidence armed later (a corpse, a trespass) starts off.")]
        [SerializeField] SyncVar<bool> active = new(true);

        float nextShowAt;

        public EvidenceDefinition Definition => definition;
        public string GroupId => string.IsNullOrEmpty(groupId) ? "evidence:" + GetEntityId() : groupId;
        public bool IsActive => active.value;
        public Vector3 VisiblePosition => visiblePoint ? visiblePoint.position : transform.position;

        public void ServerSetActive(bool value)
        {
            if (!isServer) return;
            active.value = value;
            // Shown on the next frame once armed, not a whole interval later.
            if (value) nextShowAt = 0f;
        }

        /// <summary>Server: set what this is and which source it belongs to, e.g. a stain to the body it came from.</summary>
        public void ServerConfigure(EvidenceDefinition value, string group)
        {
            if (!isServer) return;
            definition = value;
            groupId = group;
        }

        protected override void OnSpawned()
        {
            // Spread over the interval, so a room full of stains is not shown in one frame.
            nextShowAt = Time.time + Random.value * ShowInterval;
        }

        void Update()
        {
            if (!isServer || !IsActive || !definition || !definition.EventType || Time.time < nextShowAt) return;
            nextShowAt = Time.time + ShowInterval;
            // Zero loudness: evidence is seen, never heard.
            PerceptionStimulus.Broadcast(new StimulusEmission(
                definition.EventType, gameObject, VisiblePosition, definition.SightSeverity, 0f));
        }
    }
}
