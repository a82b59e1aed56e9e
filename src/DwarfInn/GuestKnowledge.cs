/*
 * Keeps a guest's server-side alarm state (Calm, Investigating or ConfirmedCrime) in a synced
 * byte, with the evidence and position behind it. Sensor observations arrive through OnObserved.
 * Sightings of evidence with a recognition time are held in pendingSight and re-checked every 0.1
 * s in Update until watched long enough. Everything else goes straight to ProcessObservation and
 * ServerObserve, which classify it, remember the strongest severity per source group, record
 * position and suspect, and raise the state. A confirmed crime is sticky: ServerSetState,
 * ServerAlert and ServerCalmDown refuse to change it. Assaults confirm on a second hit within 10
 * s, and a throw taken while unconscious is applied once the guest comes round.
 */
using PurrNet;
using PurrNet.Packing;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// The strongest evidence a guest has had from one source, and when they
    /// first had it.
    /// </summary>
    public readonly struct EvidenceMemory : IPurrEquatable<EvidenceMemory>
    {
        public EvidenceMemory(EvidenceSeverity strongest, float firstSeenAt)
        {
            Strongest = strongest;
            FirstSeenAt = firstSeenAt;
        }

        public EvidenceSeverity Strongest { get; }
        public float FirstSeenAt { get; }

        /// <summary>
        /// Exact float comparison on FirstSeenAt, together with severity.
        /// </summary>
        public bool PurrEquals(EvidenceMemory other) =>
            PurrEquality<EvidenceSeverity>.Equals(other.Strongest, Strongest) &&
            other.FirstSeenAt == FirstSeenAt;
    }

    public sealed class GuestKnowledge : NetworkBehaviour
    {
        /// <summary>
        /// A sighting being watched until it has held long enough to be recognised.
        /// </summary>
        public struct PendingSight : IPurrEquatable<PendingSight>, IDuplicate<PendingSight>
        {
            /// <summary>
            /// The catalog evidence this sighting is of; Update drops the entry once it is
            /// destroyed or inactive.
            /// </summary>
            public Evidence evidence;
            /// <summary>
            /// Latest observation of it, replaced on every new sighting.
            /// </summary>
            public Perception.PerceptionObservation observation;
            /// <summary>
            /// Time of the first sighting, kept across re-sightings and used for the recognition
            /// timer.
            /// </summary>
            public float beganAt;

            public bool PurrEquals(PendingSight other) =>
                PurrEquality<Evidence>.Equals(other.evidence, evidence) &&
                PurrEquality<Perception.PerceptionObservation>.Equals(other.observation, observation) &&
                other.beganAt == beganAt;

            /// <summary>
            /// The struct is copied, then evidence and observation are duplicated through PurrCopy
            /// so the copy does not share them.
            /// </summary>
            public PendingSight Duplicate()
            {
                PendingSight copy = this;
                copy.evidence = PurrCopy<Evidence>.Duplicate(ref evidence);
                copy.observation = PurrCopy<Perception.PerceptionObservation>.Duplicate(ref observation);
                return copy;
            }
        }

        /// <summary>How often the server re-checks whether someone is still in view.</summary>
        private const float SightCheckInterval = 0.1f;

        [Tooltip("How long a guest stays wound up after investigating and finding nothing.")]
        [SerializeField, HideInInspector, Min(0)] private float calmDownSeconds = 5f;
        /// <summary>
        /// Used both to classify evidence and to decide whether a sound is ordinary.
        /// </summary>
        [SerializeField] private EvidenceCatalog catalog;
        [SerializeField] private Perception.PerceptionSensor sensor;
        [SerializeField] private Actors.ActorBrain brain;

        private GuestActor guest;
        /// <summary>
        /// Found lazily in IsAfterBedtime and cached.
        /// </summary>
        private InnDayCycle dayCycle;

        [Tooltip("How close an awake guest must be to a noise in the corridor after bedtime to go and look.")]
        [SerializeField, HideInInspector, Min(0)] private float corridorHearingDistance = 8f;

        /// <summary>
        /// Holds a KnowledgeState as a byte. It is written only on the server by the methods below.
        /// </summary>
        [SerializeField] private SyncVar<byte> state = new(default);

        /// <summary>
        /// Keyed by evidence group id, or by "sound:" plus the type name for non-catalog noise. No
        /// method here removes entries, so memory survives calming down.
        /// </summary>
        private readonly Dictionary<string, EvidenceMemory> evidence = new();
        /// <summary>
        /// Keyed by the evidence's entity id, so several sightings of one piece share one timer.
        /// </summary>
        private readonly Dictionary<EntityId, PendingSight> pendingSight = new();

        // Reused, separate collection: removing while iterating would throw, and
        // allocating a fresh one every tenth of a second would be the bad bit of
        // an already-small cost.
        private readonly List<EntityId> finishedSight = new();
        /// <summary>
        /// First hit time per attacker; removed when a second hit confirms.
        /// </summary>
        private readonly Dictionary<EntityId, float> firstAssaultByPlayer = new();

        /// <summary>
        /// Highest stimulus id accepted so far. It starts at 0, so id 0 is never accepted.
        /// </summary>
        private ulong lastStimulusId;

        private float nextSightCheckAt;
        /// <summary>
        /// Set when a throw lands while the guest is unconscious; Update applies it later.
        /// </summary>
        private bool pendingAssault;
        private GameObject pendingAssailant;

        public event Action StateChanged;

        public EvidenceCatalog Catalog => catalog;
        public KnowledgeState State => (KnowledgeState)state.value;
        public bool HasConfirmedCrime => State == KnowledgeState.ConfirmedCrime;
        public float CalmDownSeconds => guest && guest.BehaviorConfig
            ? guest.BehaviorConfig.CalmDownSeconds
            : Mathf.Max(0, calmDownSeconds);
        public Vector3? LastSuspiciousPosition { get; private set; }
        public GameObject KnownSuspect { get; private set; }
        public bool Traumatized { get; private set; }

        public IReadOnlyDictionary<string, EvidenceMemory> Evidence => evidence;

        void Awake()
        {
            if (!sensor) sensor = GetComponent<Perception.PerceptionSensor>();
            if (!brain) brain = GetComponent<Actors.ActorBrain>();
            guest = GetComponent<GuestActor>();
        }

        protected override void OnSpawned()
        {
            state.onChanged += OnStateChanged;
            // Subscribes only on the server; unsubscribing in OnDespawned is harmless where
            // nothing was added.
            if (isServer && sensor) sensor.Observed += OnObserved;
        }

        protected override void OnDespawned()
        {
            state.onChanged -= OnStateChanged;
            if (sensor) sensor.Observed -= OnObserved;
            base.OnDespawned();
        }

        private void OnObserved(Perception.PerceptionObservation observation)
        {
            if (!isServer) return;
            // A sighting that needs watching over time is parked here instead of being judged at
            // once.
            if (TryRequireContinuousSight(observation)) return;
            ProcessObservation(observation);
        }

        void Update()
        {
            // A guest who dies while a throw is deferred drops it.
            if (pendingAssault && guest && guest.IsDead)
            {
                pendingAssault = false;
                pendingAssailant = null;
            }

            // Applies the deferred throw as soon as the guest is conscious; the assailant is
            // cleared after the call that needs it.
            if (isServer && pendingAssault && guest && !guest.IsUnconscious)
            {
                pendingAssault = false;
                ServerThrownAssault(pendingAssailant);
                pendingAssailant = null;
            }

            // Throttled to SightCheckInterval and skipped when nothing is pending.
            if (!isServer || pendingSight.Count == 0 || Time.time < nextSightCheckAt) return;

            nextSightCheckAt = Time.time + SightCheckInterval;
            finishedSight.Clear();

            foreach (KeyValuePair<EntityId, PendingSight> entry in pendingSight)
            {
                PendingSight pending = entry.Value;

                // Once the evidence is gone or no longer active there is nothing
                // left to watch.
                if (!pending.evidence || !pending.evidence.IsActive || !pending.evidence.Definition || !sensor)
                {
                    finishedSight.Add(entry.Key);
                    continue;
                }

                // Rebuilt from the stored type, source and severity, but at the evidence's current
                // visible position.
                Perception.StimulusEmission emission = new(
                    pending.observation.Type,
                    pending.observation.Source,
                    pending.evidence.VisiblePosition,
                    pending.observation.Severity,
                    0f);

                // Through the ordinary sensor rather than testing a line of sight
                // by hand, so the same rules decide whether this still counts as sight.
                if (!sensor.TryObserve(emission, out Perception.PerceptionObservation fresh) ||
                    fresh.Sense != Perception.PerceptionSense.Sight ||
                    !EvidenceClassifier.TryClassify(fresh, catalog, out _, out Evidence same) ||
                    same != pending.evidence)
                {
                    // Turned away, stepped behind something, or the situation has
                    // been replaced entirely. That is not recognising it.
                    finishedSight.Add(entry.Key);
                    continue;
                }

                // Not yet long enough, so the entry stays. Example: a 1.5 s recognition begun at
                // 10.0 is kept at a check at 11.4 and processed at 11.5.
                if (!HasObservedLongEnough(pending.beganAt, Time.time,
                        pending.evidence.Definition.RecognitionSeconds))
                    continue;

                finishedSight.Add(entry.Key);
                // Goes straight to processing, not back through TryRequireContinuousSight, so it
                // cannot be parked again.
                ProcessObservation(fresh);
            }

            // Removed only after the loop, since the dictionary cannot change while it is
            // enumerated.
            for (int i = 0; i < finishedSight.Count; i++)
                pendingSight.Remove(finishedSight[i]);
        }

        /// <summary>
        /// Returns true when sight of this evidence source is now being made
        /// continuous rather than decided on in the same instant.
        /// </summary>
        private bool TryRequireContinuousSight(Perception.PerceptionObservation observation)
        {
            // Hearing, unclassified sightings, or evidence with no recognition time return false
            // and are processed at once.
            if (observation.Sense != Perception.PerceptionSense.Sight) return false;
            if (!EvidenceClassifier.TryClassify(observation, catalog, out _, out Evidence evidence))
                return false;
            if (!evidence || !evidence.Definition || evidence.Definition.RecognitionSeconds <= 0f)
                return false;

            EntityId identity = evidence.GetEntityId();

            // The first sighting starts the timer. Later ones keep beganAt and refresh the
            // observation, and a lapsed sighting was removed, so it starts again.
            if (!pendingSight.TryGetValue(identity, out PendingSight pending))
            {
                pending = new PendingSight
                {
                    evidence = evidence,
                    beganAt = Time.time
                };
            }

            pending.observation = observation;
            pendingSight[identity] = pending;
            return true;
        }

        private void ProcessObservation(Perception.PerceptionObservation observation)
        {
            KnowledgeState before = State;
            EvidenceVerdict verdict = ServerObserve(observation, Time.time);
            // The brain is asked to re-evaluate only when the observation mattered and the state
            // actually moved.
            if (verdict == EvidenceVerdict.Ignore || State == before) return;
            if (brain) brain.RequestImmediateEvaluation();
        }

        private void OnStateChanged(byte _) => StateChanged?.Invoke();

        /// <summary>
        /// Public so the catalog classification and mutation can be regression
        /// tested without constructing a complete networked perception scene.
        /// </summary>
        public EvidenceVerdict ServerObserve(Perception.PerceptionObservation observation, float now)
        {
            // Server only; a dead or unconscious guest takes nothing in.
            if (!isServer || brain && brain.Health && brain.Health.IsDead ||
                guest && guest.IsUnconscious)
                return EvidenceVerdict.Ignore;

            if (!EvidenceClassifier.TryClassify(observation, catalog, out EvidenceSeverity severity,
                    out Evidence source))
            {
                // Non-catalog input counts only as out-of-place hearing, at Minor severity; source
                // stays null.
                if (!IsOutOfPlaceNoise(observation, out severity)) return EvidenceVerdict.Ignore;
            }

            string key = source
                ? source.GroupId
                : "sound:" + (observation.Type ? observation.Type.name : "?");

            // While calm, catalog evidence no stronger than what is already remembered for its
            // group is ignored, so old evidence cannot restart an investigation after calming
            // down. Sounds without a source skip this check.
            if (source && State == KnowledgeState.Calm &&
                evidence.TryGetValue(key, out EvidenceMemory existingMemory) &&
                existingMemory.Strongest >= severity)
                return EvidenceVerdict.Ignore;

            EvidenceVerdict verdict = EvidenceClassifier.Verdict(severity, State);

            // Hearing something never confirms a crime on its own; at most it
            // makes a guest go and look.
            if (observation.Sense == Perception.PerceptionSense.Hearing &&
                verdict == EvidenceVerdict.Confirm)
                verdict = EvidenceVerdict.Investigate;

            if (verdict == EvidenceVerdict.Ignore) return verdict;

            // Keeps the first time and raises the severity. Example: a remembered severity a from
            // t=3 met by b ≥ a at t=9 becomes (b, 3).
            evidence[key] = evidence.TryGetValue(key, out EvidenceMemory oldMemory)
                ? new EvidenceMemory(Strongest(oldMemory.Strongest, severity), oldMemory.FirstSeenAt)
                : new EvidenceMemory(severity, now);

            // During an investigation the first position is kept, not moved to each new
            // observation.
            if (State == KnowledgeState.Calm || LastSuspiciousPosition == null)
                LastSuspiciousPosition = observation.Position;

            if (source && source.Definition && source.Definition.RecordsSuspect &&
                observation.Source) KnownSuspect = observation.Source;

            // Confirms against KnownSuspect, which may come from an earlier observation.
            if (verdict == EvidenceVerdict.Confirm) ServerConfirmCrime(KnownSuspect);
            else if (State == KnowledgeState.Calm)
                ServerSetState(KnowledgeState.Investigating);

            return verdict;
        }

        /// <summary>
        /// Whether a heard sound that is not catalog evidence is still odd enough
        /// to go and look at. Noise made by a living guest never is.
        /// </summary>
        private bool IsOutOfPlaceNoise(Perception.PerceptionObservation observation, out EvidenceSeverity severity)
        {
            severity = EvidenceSeverity.Minor;
            if (observation.Sense != Perception.PerceptionSense.Hearing || !catalog) return false;

            GuestActor noisyGuest = observation.Source
                ? observation.Source.GetComponentInParent<GuestActor>()
                : null;
            // Noise made by a living guest never counts; a dead guest's noise can.
            if (noisyGuest && !noisyGuest.IsDead) return false;

            float corridorRange = guest && guest.BehaviorConfig
                ? guest.BehaviorConfig.CorridorHearingDistance
                : corridorHearingDistance;

            // Passes whether the type is ordinary, whether it came from inside a room or the
            // corridor, whether it is after bedtime, and the distance against the corridor range.
            return GuestHearing.ShouldInvestigate(
                catalog.IsOrdinaryNoise(observation.Type),
                InnRoom.FindContaining(observation.Position) != null,
                InnArea.Contains(InnAreaKind.Corridor, observation.Position),
                IsAfterBedtime(),
                observation.Distance,
                corridorRange);
        }

        private bool IsAfterBedtime()
        {
            if (!dayCycle) dayCycle = FindFirstObjectByType<InnDayCycle>();
            // False without a day cycle, plan or running clock, so bedtime never applies then.
            return dayCycle && dayCycle.Plan && dayCycle.HasClock &&
                   DwarfInnDayPlan.IsInHalfOpenWindow(
                       dayCycle.MinutesFromDayStart,
                       dayCycle.Plan.VoluntarySleepStartMinute,
                       dayCycle.Plan.SleepEndMinute);
        }

        public void ServerAlert(Vector3 position)
        {
            if (!isServer || HasConfirmedCrime) return;
            // Unlike ServerObserve, this overwrites the position even mid-investigation, and it
            // sets the state directly.
            LastSuspiciousPosition = position;
            state.value = (byte)KnowledgeState.Investigating;
            if (brain) brain.RequestImmediateEvaluation();
        }

        /// <summary>
        /// A first hit from an attacker puts the guest on alert; a second from
        /// the same attacker within ten seconds confirms the crime.
        /// </summary>
        public void ServerAssaultContact(Player.NetworkPlayer attacker)
        {
            if (!isServer || !attacker || HasConfirmedCrime || guest && guest.IsDead) return;

            EntityId attackerId = attacker.GetEntityId();
            // Example: a first hit at 4 and a second at 12 (8 ≤ 10) confirms. A second at 16
            // instead becomes the new first hit and only alerts.
            if (firstAssaultByPlayer.TryGetValue(attackerId, out float firstAt) &&
                IsRepeatedAssault(firstAt, Time.time))
            {
                firstAssaultByPlayer.Remove(attackerId);
                ServerConfirmCrime(attacker.gameObject);
                return;
            }

            firstAssaultByPlayer[attackerId] = Time.time;
            ServerAlert(attacker.transform.position);
        }

        public static bool IsRepeatedAssault(float firstAt, float now)
        {
            // An earlier now than firstAt, such as after a clock reset, never counts as repeated.
            return now >= firstAt && now - firstAt <= 10f;
        }

        public void ServerSetState(KnowledgeState value)
        {
            if (!isServer || HasConfirmedCrime) return;
            state.value = (byte)value;
        }

        public void ServerCalmDown()
        {
            // Evidence memory is kept; only the state and the position reset.
            if (!isServer || HasConfirmedCrime) return;
            state.value = (byte)KnowledgeState.Calm;
            LastSuspiciousPosition = null;
        }

        public void ServerConfirmCrime(GameObject suspect)
        {
            if (!isServer) return;
            // A null suspect keeps any earlier KnownSuspect; confirmation overrides every state.
            if (suspect) KnownSuspect = suspect;
            Traumatized = true;
            state.value = (byte)KnowledgeState.ConfirmedCrime;
            if (brain) brain.RequestImmediateEvaluation();
        }

        /// <summary>
        /// Being thrown confirms the crime against the thrower. A guest who is
        /// unconscious takes it in once they come round.
        /// </summary>
        public void ServerThrownAssault(GameObject suspect)
        {
            if (!isServer || !guest || guest.IsDead) return;

            if (guest.IsUnconscious)
            {
                pendingAssault = true;
                // A later throw with no suspect keeps the assailant already recorded.
                if (suspect) pendingAssailant = suspect;
                return;
            }

            ServerConfirmCrime(suspect);
            guest.ServerStopFollowing();

            GuestOffer offer = GetComponent<GuestOffer>();
            if (offer != null)
                offer.ServerClose();
        }

        public void ServerClearSuspiciousPosition()
        {
            if (isServer) LastSuspiciousPosition = null;
        }

        public bool ServerAcceptStimulus(ulong id)
        {
            if (!isServer) return false;
            // Ids must rise strictly. With 7 last accepted, 7 is rejected and 8 accepted.
            if (!AcceptsStimulus(id, lastStimulusId)) return false;
            lastStimulusId = id;
            return true;
        }

        public static bool AcceptsStimulus(ulong id, ulong lastAccepted)
        {
            return id > lastAccepted;
        }

        public static bool HasObservedLongEnough(float beganAt, float now, float requiredSeconds)
        {
            // A negative requirement counts as 0, so it is met at once.
            return now - beganAt >= Mathf.Max(0f, requiredSeconds);
        }

        public static EvidenceSeverity Strongest(EvidenceSeverity a, EvidenceSeverity b)
        {
            return a >= b ? a : b;
        }

        public static KnowledgeState Resolve(EvidenceVerdict verdict, KnowledgeState current)
        {
            // Confirmed stays confirmed; Ignore and any other verdict keep the current state.
            if (current == KnowledgeState.ConfirmedCrime) return current;
            return verdict switch
            {
                EvidenceVerdict.Confirm => KnowledgeState.ConfirmedCrime,
                EvidenceVerdict.Investigate => KnowledgeState.Investigating,
                _ => current
            };
        }
    }
}
