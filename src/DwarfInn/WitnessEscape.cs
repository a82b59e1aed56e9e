/*
 * Ends the run, or hands over to a royal guard siege, when a guest who has confirmed a crime
 * reaches the escape point on foot. On the server, Update samples the live guests every
 * checkInterval seconds. It acts on the first one who qualifies as an escaping witness and stands
 * within 1.5 units of the destination horizontally. The escaped sync var latches the outcome: it
 * is set once on the server, stops further checks, and its change raises Escaped.
 */
using System;
using Gameplay;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>
    /// The clock behind the failure that can happen without killing anyone: a
    /// guest who has seen a crime walks out on foot.
    /// </summary>
    [Preserve]
    public sealed class WitnessEscape : NetworkBehaviour
    {
        [SerializeField] private RunController run;
        [SerializeField] private InnBoundary boundary;

        [SerializeField] private Transform escapeZone;

        [SerializeField] private GuestDirector director;

        [Tooltip("How often to check who has got out. This is a handful of distance tests against a box, not a scene scan, so it does not need to be fast.")]
        [SerializeField, Min(0.05f)] private float checkInterval = 0.25f;

        [SerializeField] private SyncVar<bool> escaped = new(false);

        [SerializeField] private RoyalGuardSiege siege;

        private float nextCheckAt;

        /// <summary>
        /// Server and everyone. Fires once, for the escape.
        /// </summary>
        public event Action Escaped;

        public Vector3 EscapeDestination
        {
            get
            {
                // Falls back first to this object, then to a point 8 units along world X from the
                // boundary with its height dropped to zero; a boundary at (2, 3, 5) gives (10, 0,
                // 5).
                if (escapeZone) return escapeZone.position;
                if (!boundary) return transform.position;
                return boundary.transform.position + Vector3.right * 8f -
                    Vector3.up * boundary.transform.position.y;
            }
        }

        public bool HasEscaped => escaped.value;

        private void Awake()
        {
            // Unassigned references are looked up in the scene. A missing boundary or director
            // disables the check, while a missing run or siege only skips that step.
            if (!run) run = FindFirstObjectByType<RunController>();
            if (!boundary) boundary = FindFirstObjectByType<InnBoundary>();
            if (!director) director = FindFirstObjectByType<GuestDirector>();
            if (!siege) siege = FindFirstObjectByType<RoyalGuardSiege>();
        }

        protected override void OnSpawned()
        {
            escaped.onChanged += OnEscapedChanged;
        }

        protected override void OnDespawned()
        {
            escaped.onChanged -= OnEscapedChanged;
            base.OnDespawned();
        }

        private void OnEscapedChanged(bool value)
        {
            if (value) Escaped?.Invoke();
        }

        private void Update()
        {
            // Only the server decides, and only until the first escape.
            if (!isServer || escaped.value || !boundary || !director) return;
            if (Time.time < nextCheckAt) return;
            nextCheckAt = Time.time + checkInterval;

            foreach (var guest in director.Live)
            {
                if (!IsEscapingWitness(guest)) continue;
                // Height is ignored: the offset is flattened onto the ground plane before it is
                // compared with 1.5 squared, so a guest 1 unit away horizontally counts on any
                // floor.
                if (Vector3.ProjectOnPlane(guest.transform.position - EscapeDestination, Vector3.up).sqrMagnitude
                    > 1.5f * 1.5f) continue;
                ServerLoseTheRun(guest);
                // One escape is enough, so the rest of the list is not checked.
                return;
            }
        }

        public static bool CanEscape(bool hasConfirmedCrime, bool alive, bool alreadyEscaped)
        {
            return hasConfirmedCrime && alive && !alreadyEscaped;
        }

        private bool IsEscapingWitness(GuestActor guest)
        {
            // Unconscious, ragdolled or foot-bound guests cannot walk out. A guest without
            // knowledge counts as having no confirmed crime, and one without health counts as
            // alive.
            if (!guest || guest.IsUnconscious) return false;
            var ragdoll = guest.GetComponent<NetworkRagdoll>();
            if (ragdoll && ragdoll.IsRagdolled) return false;
            var restraint = guest.GetComponent<Actors.ActorRestraint>();
            if (restraint && restraint.FeetBound) return false;
            var knowledge = guest.GetComponent<GuestKnowledge>();
            var health = guest.GetComponent<NetworkHealth>();
            return CanEscape(knowledge && knowledge.HasConfirmedCrime, !health || !health.IsDead, escaped.value);
        }

        private void ServerLoseTheRun(GuestActor witness)
        {
            if (!isServer || escaped.value) return;
            // Set first, so a repeated call returns early and clients see the escape.
            escaped.value = true;
            string witnessName = witness && witness.Definition ? witness.Definition.DisplayName : "A guest";

            if (siege)
            {
                // With a siege present, the message and the run failure below are left out.
                siege.ServerBegin(witness);
                return;
            }

            HudMessageLog.Post($"{witnessName} got out. The inn is finished.");
            if (run)
                run.ServerFail(witnessName + " escaped after witnessing a crime.",
                    RunFailureCategory.GuestEscape);
        }
    }
}
