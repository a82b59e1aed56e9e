using System.Collections.Generic;
using Actors;
using Perception;
using PurrNet;
using UnityEngine;

namespace DwarfInn
{
    public sealed partial class GuestAttention : MonoBehaviour
    {
        /// <summary>
        /// Per-kind patience window: when it opened and how many responses it has allowed since.
        /// </summary>
        private struct Window
        {
            public float OpenedAt;
            public int Count;
        }

        // Every live guest, for the console and the proximity query.
        private static readonly List<GuestAttention> Live = new();

        [SerializeField]
        private BasicActor actor;

        [SerializeField]
        private PerceptionSensor sensor;

        [SerializeField]
        private GuestKnowledge knowledge;

        [SerializeField]
        private PerceptionEventType jumpType;

        [SerializeField]
        private PerceptionEventType bumpType;

        [SerializeField]
        private PerceptionEventType emoteType;

        [Tooltip("How long the guest looks over.")]
        [SerializeField]
        [Min(0f)]
        private float lookSeconds = 2.5f;

        [Tooltip("Responses allowed before the guest stops caring.")]
        [SerializeField]
        [Min(1)]
        private int maximumResponses = 3;

        [Tooltip("How long that patience takes to come back, measured from the first response.")]
        [SerializeField]
        [Min(0.1f)]
        private float windowSeconds = 10f;

        /// <summary>
        /// Jumps and emotes share this window, so an emote spends the same patience as a jump.
        /// </summary>
        private Window jumps;

        private Window bumps;

        // A single object reused for every glance; the actor owns follow tasks
        // and needs a live transform to track.
        private Transform lookTarget;

        // Missing on the projectile guest, so optional.
        private GuestActor guest;

        // Distraction only matters while investigating; these are looked up on
        // the first response rather than every startup.
        private GuestInvestigateState investigate;

        private ActorBrain brain;

        /// <summary>
        /// Starts well in the past so the first notice is never treated as recent.
        /// </summary>
        private float lastNoticeAt = -10f;

        public static IReadOnlyList<GuestAttention> Active => Live;

        // For the in-Play check, which has no way to read another object back.
        public int JumpResponses => jumps.Count;

        public int BumpResponses => bumps.Count;

        private void Awake()
        {
            if (!actor)
            {
                actor = GetComponent<BasicActor>();
            }

            if (!sensor)
            {
                sensor = GetComponent<PerceptionSensor>();
            }

            if (!knowledge)
            {
                knowledge = GetComponent<GuestKnowledge>();
            }

            guest = GetComponent<GuestActor>();
        }

        private void OnEnable()
        {
            if (sensor)
            {
                sensor.Observed += OnObserved;
            }

            // Guarded so a re-enable never lists the same guest twice.
            if (!Live.Contains(this))
            {
                Live.Add(this);
            }
        }

        private void OnDisable()
        {
            if (sensor)
            {
                sensor.Observed -= OnObserved;
            }

            // Removed on disable, so Active holds only enabled guests.
            Live.Remove(this);
        }

        private void OnObserved(PerceptionObservation observation)
        {
            // Observations of any other type, or with no type, are ignored.
            AttentionKind? kind = KindOf(observation.Type);
            if (kind.HasValue)
            {
                ServerNotice(kind.Value, observation.Position);
            }
        }

        /// <summary>
        /// Server: somebody jumped, waved or barged into the guest at this position. Each kind spends
        /// its own patience window; while it lasts, an investigating guest is held up looking
        /// longer, and any other guest glances over.
        /// </summary>
        public void ServerNotice(AttentionKind kind, Vector3 position)
        {
            if (guest && (guest.IsDead || guest.IsUnconscious)) return;
            float now = Time.time;
            bool respond = kind == AttentionKind.Bump
                ? ShouldRespond(ref bumps, now, maximumResponses, windowSeconds)
                : ShouldRespond(ref jumps, now, maximumResponses, windowSeconds);
            if (!respond) return;
            lastNoticeAt = now;
            // A distracted investigation re-issues its own look, at what it is investigating.
            if (ServerDistractInvestigation()) return;
            Look(position);
        }

        private AttentionKind? KindOf(PerceptionEventType type)
        {
            if (!type)
            {
                return null;
            }

            // An emote is answered as a jump and counts against the jump window.
            if (type == jumpType || type == emoteType)
            {
                return AttentionKind.Jump;
            }

            if (type == bumpType)
            {
                return AttentionKind.Bump;
            }

            return null;
        }

        private bool ServerDistractInvestigation()
        {
            // Only an investigating guest can be distracted; any other state returns false without
            // touching the components.
            if (!knowledge || knowledge.State != KnowledgeState.Investigating)
            {
                return false;
            }

            if (!investigate)
            {
                investigate = GetComponent<GuestInvestigateState>();
            }

            if (!brain)
            {
                brain = GetComponent<ActorBrain>();
            }

            // Returns false when the guest has no GuestInvestigateState component.
            return investigate && investigate.ServerDistract(brain);
        }

        private void Look(Vector3 position)
        {
            // A guest doing anything that matters stays on task.
            if (!actor || !CanGlance(actor.CurrentTask) || (guest && guest.IsDrowsy))
            {
                return;
            }

            // Created once and moved on every glance, so repeated glances add no new objects.
            if (!lookTarget)
            {
                lookTarget = new GameObject(name + " attention").transform;
            }

            lookTarget.position = position;
            actor.ServerLookAt(lookTarget, lookSeconds);
        }

        private void OnDestroy()
        {
            if (lookTarget)
            {
                // Spawned locally with `new GameObject`, so it is registered with
                // the PurrNet UnityProxy intercept. A raw Object.Destroy on it
                // cannot unregister the instance and floods the log with
                // "Tried to destroy Object but it is not spawned".
                UnityProxy.Destroy(lookTarget.gameObject);
            }
        }

        // Exposed for the seams that need to hold a guest still longer than a
        // look: sleep above all, which rides on BeginPose and then repeats one
        // clip forever rather than ever asking whether anyone is looking.
        public static bool CanGlance(ActorTaskType task)
        {
            // Relies on the enum order: every task at or below Wait may be interrupted, plus
            // LookAt itself, so a new glance can replace a running one. Reordering ActorTaskType
            // changes which tasks a glance may break.
            return task <= ActorTaskType.Wait
                || task == ActorTaskType.LookAt;
        }

        private static bool ShouldRespond(ref Window window, float now, int maximum, float duration)
        {
            return Evaluate(ref window.OpenedAt, ref window.Count, now, maximum, duration);
        }

        private static bool Evaluate(ref float openedAt, ref int count, float now, int maximum, float duration)
        {
            // A window expires once duration has passed since it opened, not since the last
            // response; the 0.01 floor keeps a zero duration from expiring every call.
            if (count <= 0 || now - openedAt >= Mathf.Max(0.01f, duration))
            {
                // A fresh window. This response is response one.
                openedAt = now;
                count = 1;
                return true;
            }

            // With maximum 3 and duration 10, responses at 0, 1 and 2 pass, one at 5 is refused,
            // and one at 10 opens a new window.
            if (count >= Mathf.Max(1, maximum))
            {
                return false;
            }

            count++;
            return true;
        }

        // The same rule stepped over arbitrary times, for the console's own
        // verification: playing the guest deliberately enough times to count
        // is slower and needs ten seconds of real patience.
        public static int ResponsesTo(float[] times, int maximum, float duration)
        {
            // Count starts at zero, so the first time always opens a window regardless of its
            // value.
            float openedAt = 0f;
            int count = 0;
            int responded = 0;
            for (int i = 0; i < times.Length; i++)
            {
                // Times are taken in array order; unsorted times give a negative elapsed, which
                // keeps the current window open.
                if (Evaluate(ref openedAt, ref count, times[i], maximum, duration))
                {
                    responded++;
                }
            }

            return responded;
        }
    }
}
