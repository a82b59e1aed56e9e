using System;
using System.Collections.Generic;
using Actors;
using Gameplay;
using Interaction;
using Physical;
using PurrNet;
using PurrNet.Modules;
using PurrNet.Packing;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>
    /// The inn-specific brain on a guest body. Owns recruitment, paying, the room key and staying.
    /// </summary>
    [Preserve]
    public sealed class GuestActor : NetworkBehaviour, Perception.IPainSilencer, Actors.IActorBehaviorTuning
    {
        /// <summary>Every guest this client has spawned.</summary>
        static readonly List<GuestActor> LiveGuests = new();

        [SerializeField] SyncVar<int> definitionIndex = new(-1);
        [SerializeField] SyncVar<byte> stage = new((byte)GuestStage.Arriving);
        [SerializeField] SyncVar<int> agreedPrice = new(0);
        [SerializeField] SyncVar<bool> paid = new(false);
        [SerializeField] SyncVar<NetworkIdentity> room = new(null);
        [SerializeField] SyncVar<NetworkIdentity> follows = new(null);
        [SerializeField] SyncVar<byte> review = new((byte)GuestReview.None);
        [SerializeField] SyncVar<bool> holdsRoomKey = new(false);
        [SerializeField] SyncVar<NetworkIdentity> roomKey = new(null);
        [SerializeField] SyncVar<bool> generous = new(false);
        [SerializeField] SyncVar<DeepSleepTimer> deepSleepTimer = new(default);
        [SerializeField] SyncVar<bool> deeplyAsleep = new(false);
        [SerializeField] SyncVar<bool> sleepDialogueHidden = new(false);
        [SerializeField] SyncVar<bool> drugged = new(false);
        [SerializeField] SyncVar<bool> underBlade = new(false);
        /// <summary>First tick of the visible blood swelling.</summary>
        [SerializeField] SyncVar<uint> swellStartTick = new(0u);

        /// <summary>
        /// Tick the swelling ends.
        /// </summary>
        [SerializeField] SyncVar<uint> swellBurstTick = new(0u);
        [Header("Designer Config")]
        [Tooltip("The single shared asset containing guest behaviour and timing values.")]
        [SerializeField] GuestBehaviorConfig behaviorConfig;
        [Tooltip("Game minutes a guest woken in the night lies awake before they can drop off again.")]
        [SerializeField, HideInInspector, Min(0f)] float resleepMinutes = 30f;
        [Tooltip("Game minutes a drugged guest with no bed to go to stays on their feet before dropping where they stand.")]
        [SerializeField, HideInInspector, Min(0f)] float passOutMinutes = 60f;
        [SerializeField] GuestDefinition definition;
        [SerializeField] GuestScheduleDefinition definitionCatalog;
        [SerializeField] BasicActor actor;
        [SerializeField] GuestOffer offer;

        /// <summary>A small socket on the guest used while carrying the issued room key.</summary>
        [Tooltip("A small socket on the guest used while carrying the issued room key.")]
        [SerializeField] ItemSocket keyCarrySocket;

        /// <summary>Physical purse dropped at checkout. Its CurrencyItem value is set to the agreed price.</summary>
        [Tooltip("Physical purse dropped at checkout. Its CurrencyItem value is set to the agreed price.")]
        [SerializeField] PhysicalItem paymentPursePrefab;

        RunController run;
        InnDayCycle dayCycle;
        NetworkHealth health;
        int roomDay;
        float leaveAt;
        bool atBed;
        bool pendingBedWake;
        bool checkoutAfterBedWake;
        bool lockHabitDecided;
        float publishedDeepSleepEnd;
        GuestIntentKind dialogueAfterSleep;
        float paymentWaitAfterSleep;
        /// <summary>Game minute this day's sleep starts, or -1 for a guest with no sleep window on the plan.</summary>
        float scheduledSleepMinute = -1f;

        /// <summary>Game minute this stay's checkout falls due, or -1 for a guest with no plan clock.</summary>
        float scheduledCheckoutMinute = -1f;

        /// <summary>Game minute a guest may drop off again after a night wake-up; -1 once the day ends.</summary>
        float resleepAllowedMinute = -1f;

        /// <summary>Server-only time a timed deep sleep lasts until.</summary>
        float deepSleepUntil;

        /// <summary>Server-only time a knock-out deep sleep lasts until.</summary>
        float forcedDeepSleepUntil;

        /// <summary>Server-only potion soak: dose still to make the pose take.</summary>
        bool drowsy;
        float drowsyDoseSeconds;

        /// <summary>Game minute and real second the drowsiness began, for the pass-out wait.</summary>
        float drowsySinceMinute;
        float drowsySinceTime;

        /// <summary>Server-only potion pose to return from when the dose wears off.</summary>
        bool potionPose;

        /// <summary>Blood used when the burst soaks the room.</summary>
        Cleanable burstFloorBlood;
        Cleanable burstWallBlood;
        float burstImpulse;

        /// <summary>New stains this body's burst sprays across the inn.</summary>
        public const int DefaultBurstSprayStains = 60;
        /// <summary>New stains this body's burst sprays across the inn.</summary>
        public const int BurstSprayStains = DefaultBurstSprayStains;

        /// <summary>Fired on every peer when the replicated stage changes.</summary>
        public event Action StageChanged;

        /// <summary>
        /// The replicated index wins when it is in range of the catalog, so clients resolve the
        /// same definition. Otherwise the local field is used.
        /// </summary>
        public GuestDefinition Definition => definitionCatalog && definitionIndex.value >= 0 && definitionIndex.value < definitionCatalog.Pool.Count
            ? definitionCatalog.Pool[definitionIndex.value]
            : definition;
        public BasicActor Actor => actor;
        public GuestBehaviorConfig BehaviorConfig => behaviorConfig;
        public GuestOffer Offer => offer;
        public GuestStage Stage => (GuestStage)stage.value;
        public int AgreedPrice => agreedPrice.value;
        public bool HasPaid => paid.value;
        public InnRoom Room => room.value ? room.value.GetComponent<InnRoom>() : null;
        public InteractionController Following => follows.value ? follows.value.GetComponent<InteractionController>() : null;
        public GuestReview Review => (GuestReview)review.value;
        public bool HasRoomKey => holdsRoomKey.value;

        /// <summary>True only while the issued key is physically carried, never on an optimistic hold flag.</summary>
        public bool HasPhysicalRoomKey => RoomKey && keyCarrySocket
            && ReferenceEquals(RoomKey.Socket, keyCarrySocket);

        /// <summary>Server-only: recover the issued key if it dropped, and if that succeeds the guest is happy.</summary>
        public bool ServerRetrieveRoomKey()
        {
            // The key can only be returned to the guest's own socket, and only while a room and a
            // key are both recorded.
            return isServer && Room && RoomKey && Room.ServerGiveKeyToGuest(RoomKey, keyCarrySocket);
        }

        /// <summary>The issued room key while it is held or being handed over.</summary>
        public PhysicalItem RoomKey => roomKey.value as PhysicalItem;

        /// <summary>True while a timed or knock-out deep sleep holds, unless checkout is due.</summary>
        public bool IsDeepAsleep => ShouldRemainAsleep(
            false,
            Time.time < forcedDeepSleepUntil || Time.time < deepSleepUntil,
            IsCheckoutTime);

        /// <summary>True while the guest is in the Sleeping stage.</summary>
        public bool IsAsleep => Stage == GuestStage.Sleeping;

        /// <summary>True while scheduled sleep, a knock-out or a timed deep dose keeps the guest out.</summary>
        public bool IsUnconscious => ShouldRemainAsleep(IsAsleep && IsSleepTime,
            Time.time < forcedDeepSleepUntil || Time.time < deepSleepUntil, IsCheckoutTime);

        /// <summary>
        /// The local deep-sleep state the sleeper-perception detector reads: a guest in this state is
        /// past sound and pain.
        /// </summary>
        public bool SilencesPain => IsDeepAsleep;
        /// <summary>True while the current schedule phase is the night, so guests lie in bed as they fall asleep.</summary>
        public bool IsNight => run && run.CurrentPhase != null && run.CurrentPhase.id == "night";

        /// <summary>True from this guest's scheduled sleep time until wake-up; false forever for one with no bed.</summary>
        public bool IsSleepTime => scheduledSleepMinute >= 0f && dayCycle && dayCycle.Plan && DwarfInnDayPlan.IsInHalfOpenWindow(
            dayCycle.MinutesFromDayStart,
            scheduledSleepMinute,
            dayCycle.Plan.SleepEndMinute) && (resleepAllowedMinute < 0f || dayCycle.MinutesFromDayStart >= resleepAllowedMinute);

        /// <summary>True once this stay's checkout is due: any time on a later day, from the scheduled minute today.</summary>
        public bool IsCheckoutTime => run && dayCycle && IsCheckoutDue(
            scheduledCheckoutMinute, run.DayIndex, roomDay, dayCycle.MinutesFromDayStart);

        /// <summary>True while this guest is lying on their room bed.</summary>
        public bool AtBed => atBed;

        /// <summary>This stay's scheduled sleep minute, or -1.</summary>
        public float ScheduledSleepMinute => scheduledSleepMinute;

        /// <summary>This stay's scheduled checkout minute, or -1.</summary>
        public float ScheduledCheckoutMinute => scheduledCheckoutMinute;

        /// <summary>The day's shared plan.</summary>
        public InnDayCycle DayCycle => dayCycle;

        public bool TryGetFleeTuning(out float awarenessThreshold, out float fleeDistance)
        {
            if (!behaviorConfig) { awarenessThreshold = 0f; fleeDistance = 0f; return false; }
            awarenessThreshold = behaviorConfig.FleeAwarenessThreshold;
            fleeDistance = behaviorConfig.FleeDistance;
            return true;
        }

        /// <summary>Server: the plan's bed task arrived. Hangs the carried key and, once per guest, rolls
        /// whether they lock their door, so the habit holds across nights.</summary>
        public void ServerReachedBed()
        {
            if (!isServer) return;
            atBed = true;
            if (Room && HasPhysicalRoomKey) Room.ServerHangGuestKey(RoomKey);
            if (!lockHabitDecided)
            {
                lockHabitDecided = true;
                // The roll happens once per guest. Later nights reuse it, so a guest who locks
                // keeps locking.
                LocksRoom = UnityEngine.Random.value < 0.5f;
            }
            if (LocksRoom && Room && Room.Door) Room.Door.ServerSetLocked(true);
        }

        /// <summary>Whether this guest locks their room door when they turn in. Rolled once at first bedtime.</summary>
        public bool LocksRoom { get; private set; }
        /// <summary>Server: the bed task ended.</summary>
        public void ServerLeftBed()
        {
            if (isServer) atBed = false;
        }

        /// <summary>
        /// Peers with a tick module share the synced precise tick time. Without one, local time is
        /// used and peers can drift apart.
        /// </summary>
        double SleepClock => !networkManager || networkManager.tickModule == null
            ? Time.timeAsDouble
            : networkManager.tickModule.syncedPreciseTick * networkManager.tickModule.tickDelta;

        /// <summary>Replicated remaining fraction of a knock-out deep sleep, stable across machines.</summary>
        public float GloveSleepRemaining01 => SleepRemaining01(deepSleepTimer.value.Start, deepSleepTimer.value.End, SleepClock);

        /// <summary>
        /// A timer whose end is not after its start reads 0. Otherwise the value is clamped, so a
        /// late clock gives 0 and an early one gives 1.
        /// </summary>
        public static float SleepRemaining01(double start, double end, double now) => end <= start
            ? 0f
            : Mathf.Clamp01((float)((end - now) / (end - start)));

        /// <summary>True while deep sleep or a suspended dialogue hides the guest's prompt.</summary>
        public bool IsSleepDialogueHidden => IsDeeplyAsleep || sleepDialogueHidden.value;

        /// <summary>True while a dialogue interrupted by deep sleep waits to resume.</summary>
        public bool HasSuspendedSleepDialogue => dialogueAfterSleep != GuestIntentKind.None;

        /// <summary>
        /// Only the stages with a live prompt map to an intent. Any other stage, or no open
        /// dialogue, suspends nothing.
        /// </summary>
        public static GuestIntentKind SleepDismissedIntent(GuestStage stage, bool hasDialogue) =>
            !hasDialogue ? GuestIntentKind.None
            : stage switch
            {
                GuestStage.AwaitingPayment => GuestIntentKind.Payment,
                GuestStage.Following => GuestIntentKind.RoomKey,
                GuestStage.Waiting => GuestIntentKind.RoomRequest,
                _ => GuestIntentKind.None
            };

        /// <summary>Server: keep a sleeping guest under for at least this long, or make an awake one drowsy with this dose.</summary>
        public void ServerBeginDeepSleep(float seconds)
        {
            if (!isServer) return;
            seconds = Mathf.Max(0f, seconds);
            // Someone already asleep has the deep sleep extended and never shortened. An awake
            // guest only turns drowsy, and the largest dose is kept until they go under.
            if (IsAsleep || IsDeepAsleep) deepSleepUntil = Mathf.Max(deepSleepUntil, Time.time + seconds);
            else
            {
                // The drowsiness start time is set only on the first dose, so further doses do not
                // reset the pass-out wait.
                if (!drowsy)
                {
                    // A value of -1 marks a start with no running clock. PassOutDue then falls
                    // back to real time.
                    drowsySinceMinute = dayCycle && dayCycle.HasClock ? dayCycle.MinutesFromDayStart : -1f;
                    drowsySinceTime = Time.time;
                }
                drowsy = true;
                drowsyDoseSeconds = Mathf.Max(drowsyDoseSeconds, seconds);
            }
            ServerSyncSleepFlags();
        }

        /// <summary>Server: knock the guest into deep sleep at once for the given seconds.</summary>
        public bool ServerBeginImmediateDeepSleep(float seconds)
        {
            // This refuses to stack onto an existing deep sleep and returns false so the caller
            // knows it had no effect.
            if (!isServer || IsDead || IsDeepAsleep) return false;
            // A knock-out supersedes any pending drowsiness.
            drowsy = false;
            drowsyDoseSeconds = 0f;
            // The end only ever moves later. A current end of 50 with now 40 and 5 seconds stays
            // at 50.
            forcedDeepSleepUntil = ImmediateDeepSleepEnd(forcedDeepSleepUntil, Time.time, seconds);
            // The knock-down is sent from the server, so every peer sees the body fall.
            GetComponent<NetworkRagdoll>()?.ServerKnockDown(Vector3.zero, true);
            ServerSyncSleepFlags();
            return true;
        }

        public static float ImmediateDeepSleepEnd(float currentEnd, float now, float seconds) =>
            Mathf.Max(currentEnd, now + Mathf.Max(0f, seconds));

        /// <summary>Server: a dose has been taken but the guest has not gone under yet.</summary>
        public bool IsDrowsy => drowsy;

        bool IsDrugged => drowsy || IsDeepAsleep;

        /// <summary>Server: a drowsy guest has waited half the pass-out time; the wait is game time where
        /// the clock runs.</summary>
        public bool ShouldPassOut
        {
            get
            {
                if (!drowsy)
                {
                    return false;
                }

                // The guest passes out after half the configured minutes. With the default 60,
                // that is 30 game minutes, or 30 × 0.1 = 3 real seconds when there is no plan
                // clock.
                return GuestActor.PassOutDue(
                    drowsySinceMinute,
                    dayCycle && dayCycle.HasClock ? dayCycle.MinutesFromDayStart : -1f,
                    drowsySinceTime,
                    Time.time,
                    (behaviorConfig ? behaviorConfig.PassOutMinutes : passOutMinutes) * 0.5f,
                    dayCycle && dayCycle.Plan ? dayCycle.Plan.RealSecondsPerGameMinute : 0.1f);
            }
        }

        /// <summary>Server: convert the dose into a sleep pose at this spot, unless the guest already
        /// holds one.</summary>
        public bool ServerGoUnder(Vector3 position, Quaternion rotation, float collapseSeconds = 0f)
        {
            if (!isServer || !drowsy || !actor)
            {
                return false;
            }

            // An existing sleep pose is reused. Only a failed new pose stops the dose from taking.
            if (!actor.IsInSleepPose && !actor.ServerEnterSleepPose(position, rotation, collapseSeconds))
            {
                return false;
            }

            return BeginPotionSleep();
        }

        public bool ServerGoUnder(Transform bed, Transform sitPose = null)
        {
            if (!isServer || !drowsy || !actor || !bed)
            {
                return false;
            }

            if (!actor.IsInSleepPose && !actor.ServerEnterSleepPose(bed, sitPose))
            {
                return false;
            }

            return BeginPotionSleep();
        }

        bool BeginPotionSleep()
        {
            drowsy = false;
            potionPose = true;
            // The potion sleep lasts as long as the largest dose taken while drowsy, counted from
            // the moment the pose takes.
            deepSleepUntil = Time.time + drowsyDoseSeconds;
            drowsyDoseSeconds = 0f;
            ServerSyncSleepFlags();
            return true;
        }

        public void ServerWake()
        {
            if (!isServer)
            {
                return;
            }

            deepSleepUntil = 0f;
            forcedDeepSleepUntil = 0f;
            drowsy = false;
            drowsyDoseSeconds = 0f;
            ServerLeavePotionPose();
            ServerSyncSleepFlags();
        }

        void ServerSyncSleepFlags()
        {
            // The dialogue is suspended once per deep sleep. The guard keeps a later sync from
            // overwriting the saved intent and the remaining payment seconds.
            if (IsDeepAsleep && !HasSuspendedSleepDialogue)
            {
                dialogueAfterSleep = SleepDismissedIntent(Stage, offer && offer.IsWaiting);
                if (HasSuspendedSleepDialogue)
                {
                    // The remaining wait is read before ServerClose so it can be restored on
                    // waking.
                    paymentWaitAfterSleep = offer.SecondsRemaining;
                    sleepDialogueHidden.value = true;
                    offer.ServerClose();
                }
            }
            // Only a knock-out end is published; a potion or timed deep sleep stays server-side.
            // The end drops to zero once the guest is dead or checkout is due, which clears the
            // replicated timer.
            float end = !IsDead && !IsCheckoutTime && Time.time < forcedDeepSleepUntil ? forcedDeepSleepUntil : 0f;
            // The timer is only written when the end changes, so the SyncVar is not re-sent on
            // every frame.
            if (end != publishedDeepSleepEnd)
            {
                publishedDeepSleepEnd = end;
                double now = SleepClock;
                // The timer is re-based onto the shared sleep clock. A knock-out with 12 s left at
                // sleep clock 100.0 publishes Start 100.0 and End 112.0, so every peer measures
                // the same fraction against its own synced tick.
                deepSleepTimer.value = end <= Time.time
                    ? default
                    : new DeepSleepTimer { Start = now, End = now + end - Time.time };
            }
            if (deeplyAsleep.value != IsDeepAsleep) deeplyAsleep.value = IsDeepAsleep;
            if (drugged.value != IsDrugged) drugged.value = IsDrugged;
        }

        void ServerResumeSleepDialogue()
        {
            // Resuming waits until the guest is conscious, alive and off the ragdoll. Otherwise a
            // payment prompt could reopen on a body that cannot answer.
            if (!HasSuspendedSleepDialogue || IsDead || IsUnconscious) return;
            var body = GetComponent<NetworkRagdoll>();
            if (body && (body.IsRagdolled || body.IsRecovering)) return;
            var intent = dialogueAfterSleep;
            dialogueAfterSleep = GuestIntentKind.None;
            sleepDialogueHidden.value = false;
            // Only a payment wait resumes, and for at least one second. An interrupted room
            // request or key hand-over makes the guest leave instead.
            if (intent == GuestIntentKind.Payment && Stage == GuestStage.AwaitingPayment)
                offer?.ServerBeginWait(Mathf.Max(1f, paymentWaitAfterSleep), false);
            else if (intent == GuestIntentKind.RoomRequest && Stage == GuestStage.Waiting
                || intent == GuestIntentKind.RoomKey && Stage == GuestStage.Following)
                ServerAbandon();
            paymentWaitAfterSleep = 0f;
        }

        /// <summary>Replicated: true while the guest is drowsy or deep asleep.</summary>
        public bool IsDruggedReplicated => drugged.value;

        void ServerLeavePotionPose()
        {
            if (!potionPose)
            {
                return;
            }

            potionPose = false;
            // A guest in the Sleeping stage keeps their bed pose; only a potion-only pose is
            // exited.
            if (Stage != GuestStage.Sleeping && actor)
            {
                actor.ServerExitSleepPose();
            }
        }

        /// <summary>True once this much game time has passed since the drowsiness began. A guest whose
        /// drowsiness began with no running clock falls back to real time scaled by the seconds per
        /// game minute.</summary>
        public static bool PassOutDue(float sinceMinute, float nowMinute, float sinceTime, float nowTime,
            float waitMinutes, float realSecondsPerGameMinute)
        {
            // Game minutes are used only if both timestamps came from a running clock. Seconds per
            // minute are floored at 0.01 so the real-time wait never collapses to zero.
            return sinceMinute >= 0f && nowMinute >= 0f
                ? nowMinute - sinceMinute >= waitMinutes
                : nowTime - sinceTime >= waitMinutes * Mathf.Max(0.01f, realSecondsPerGameMinute);
        }

        /// <summary>The rotation of a guest lying flat, with the given yaw kept.</summary>
        public static Quaternion LyingRotation(float yawDegrees)
        {
            return Quaternion.Euler(90f, yawDegrees, 0f);
        }

        /// <summary>True when the day reached midnight while this guest was anywhere short of a room. Roomed
        /// guests check out in the morning instead.</summary>
        public static bool LeavesAtMidnight(bool hasRoom, GuestStage stage, float minutesFromDayStart, float midnightMinute)
        {
            // Only roomless guests before the Staying stage leave at midnight. A negative midnight
            // minute disables this.
            return !hasRoom
                && midnightMinute >= 0f && minutesFromDayStart >= midnightMinute
                && stage < GuestStage.Staying;
        }

        /// <summary>Server: make the guest generous, doubling what they pay. No-op once paid or already
        /// generous.</summary>
        public void ServerMakeGenerous()
        {
            if (!isServer || !CanBecomeGenerous(HasPaid, generous.value)) return;
            generous.value = true;
            // A standing offer is doubled at once.
            if (Stage == GuestStage.Waiting && offer && offer.IsWaiting) offer.ServerSetWaitingPrice(PaidAmount(offer.Price, true));
        }

        /// <summary>True once the guest has been made generous.</summary>
        public bool IsGenerous => generous.value;

        /// <summary>What the guest quotes before any bargaining: doubled when they are generous. The
        /// negotiation opens from this number, so generosity is visible the moment the guest speaks.</summary>
        public int OpeningOfferPrice => PaidAmount(Definition ? Definition.OpeningPrice : 0, generous.value);

        /// <summary>Replicated: true while the guest is under the blade.</summary>
        public bool IsUnderBlade => underBlade.value;
        public void ServerSetUnderBlade(bool value) { if (isServer && underBlade.value != value) underBlade.value = value; }

        /// <summary>
        /// Server: start the swell toward a burst after this many seconds. The start and burst ticks are
        /// replicated, so every peer shows the same swell.
        /// </summary>
        public void ServerBeginExplode(float seconds, Cleanable floorBlood, Cleanable wallBlood, float impulse)
        {
            if (!isServer || IsBursting || IsDead || !networkManager || networkManager.tickModule == null)
                return;
            burstFloorBlood = floorBlood;
            burstWallBlood = wallBlood;
            burstImpulse = impulse;
            swellStartTick.value = networkManager.tickModule.localTick;
            // The burst tick is at least one tick after the start, even for zero or negative
            // seconds, so IsBursting turns true. Seconds are floored at 0.1. For example, 2 s at a
            // 0.05 s tick gives start + 40.
            swellBurstTick.value = swellStartTick.value
                + (uint)Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(0.1f, seconds) / networkManager.tickModule.tickDelta));
        }

        /// <summary>True while this guest is swelling toward their burst.</summary>
        public bool IsBursting => swellBurstTick.value > swellStartTick.value;

        /// <summary>
        /// Every peer: how far through the swelling this guest is, computed from the synced ticks and the
        /// local precise tick. Zero when not bloated.
        /// </summary>
        public float SwellProgress => !IsBursting || !networkManager || networkManager.tickModule == null
            ? 0f
            : GuestOffer.ElapsedFraction(swellStartTick.value, swellBurstTick.value, networkManager.tickModule.syncedPreciseTick);

        /// <summary>The limbs and head a burst tears off; the torso stays.</summary>
        public static DismembermentRegion[] BurstRegions() => new[]
        {
            DismembermentRegion.LeftArm, DismembermentRegion.RightArm,
            DismembermentRegion.LeftLeg, DismembermentRegion.RightLeg, DismembermentRegion.Head
        };

        [ObserversRpc(runLocally: true), Preserve]
        void BurstSplashObserversRpc(Vector3 centre)
        {
            // Six splashes are scattered within 0.6 m. Each one snaps to a hit surface and is
            // lifted 2 cm off it, so the decal does not clip.
            for (int i = 0; i < 6; i++)
            {
                Vector3 offset = UnityEngine.Random.insideUnitSphere * 0.6f;
                Vector3 at = centre + offset;
                if (StainSurface.TryFind(centre, offset.normalized, offset.magnitude, transform, out var hit))
                    at = hit.point + hit.normal * 0.02f;
                InnEffects.Play("BloodSplash", at);
            }
            InnEffects.Play("BloodMist", centre);
        }

        void ServerBurst()
        {
            // Clear first: the dismembered torso keeps this synced component and must not burst again.
            swellStartTick.value = 0u;
            swellBurstTick.value = 0u;

            var source = GetComponent<BloodSource>();
            if (source)
            {
                source.ServerSpillBurst(source.BurstSprayStains,
                    burstWallBlood ? burstWallBlood.gameObject : null);
            }

            // Sever every burst region with an outward impulse.
            var dismemberment = GetComponentInChildren<NetworkDismemberment>(true);
            if (dismemberment)
                foreach (var region in BurstRegions())
                    dismemberment.ServerSeverRegion(region,
                        UnityEngine.Random.onUnitSphere * burstImpulse + Vector3.up * burstImpulse);

            ServerSoakRoom();
            BurstSplashObserversRpc(transform.position + Vector3.up);
            offer?.ServerClose();
            GetComponent<SleeperStabInteraction>()?.ServerEndForDeath();
            if (actor) actor.ServerCancelTask();
            ServerStopFollowing();
            ServerDropDeathPurse();
            ServerAbandon();
            // The burst ends in despawn, so all cleanup (offer, stab, task, follow, purse, room)
            // has to run before it.
            Despawn();
        }

        /// <summary>Server: spawn blood at the spots of the blood mess areas in the room this guest burst in.</summary>
        void ServerSoakRoom()
        {
            if (!burstFloorBlood && !burstWallBlood) return;

            var source = GetComponent<BloodSource>();
            int remaining = source ? source.BurstRoomStains : 1000;

            int spawned = 0;
            var room = InnRoom.FindContaining(transform.position);
            foreach (var area in MessArea.Active)
            {
                if (!area || area.Kind != MessAreaKind.Room || area.Room != room) continue;
                // The loop body is empty on purpose: the condition spawns the stain. It stops on
                // the first failed spawn or when the shared budget is spent. The budget counts
                // across all areas in the room, and is 1000 when there is no BloodSource.
                for (int i = 0; i < area.Spots.Count && spawned < remaining
                    && area.ServerTrySpawnDirt(burstFloorBlood, burstWallBlood, this); i++, spawned++)
                {
                }
            }
        }

        /// <summary>Replicated: true while the guest is deep asleep.</summary>
        public bool IsDeeplyAsleep => deeplyAsleep.value;

        /// <summary>
        /// Negative prices clamp to zero before doubling, so 7 generous gives 14 and -3 gives 0.
        /// </summary>
        public static int PaidAmount(int agreedPrice, bool generous) =>
            generous ? Mathf.Max(0, agreedPrice) * 2 : Mathf.Max(0, agreedPrice);

        public static bool CanBecomeGenerous(bool alreadyPaid, bool alreadyGenerous) => !alreadyPaid && !alreadyGenerous;

        /// <summary>Server: wake a sleeping guest and end their deep sleep. No-op outside Sleeping.</summary>
        public void ServerWakeUp() => ServerWakeUp(false);

        /// <summary>Server: end sleep, optionally leaving the sleep pose at once.</summary>
        public void ServerWakeUp(bool immediate)
        {
            // A second non-immediate wake is ignored while a bed wake is already pending. An
            // immediate wake may still cut the pose short.
            if (!isServer || Stage != GuestStage.Sleeping || pendingBedWake && !immediate) return;
            actor?.ServerExitSleepPose(immediate);
            // If the exit animation is still running, the wake is finished later in Update via
            // CompleteBedWake.
            pendingBedWake = actor && actor.IsSleepPoseActive;
            if (!pendingBedWake) CompleteBedWake();
        }

        void CompleteBedWake()
        {
            pendingBedWake = false;
            atBed = false;
            // A checkout that arrived while the guest was in bed runs now, instead of returning
            // them to Staying.
            if (checkoutAfterBedWake)
            {
                checkoutAfterBedWake = false;
                ServerCheckout();
                return;
            }
            ServerSetStage(GuestStage.Staying);
            // A guest woken in bed lies awake for the configured minutes before sleep time counts again.
            float delay = behaviorConfig ? behaviorConfig.ResleepMinutes : resleepMinutes;
            // A value of -1 when there is no clock means IsSleepTime ignores the resleep delay.
            resleepAllowedMinute = dayCycle && dayCycle.HasClock ? dayCycle.MinutesFromDayStart + delay : -1f;
        }
        public static IReadOnlyList<GuestActor> Live => LiveGuests;
        public ActorBrain Brain => brain;
        ActorBrain brain;
        bool droppedDeathPurse;
        float nextDeclineAt;
        public bool IsDead => health && health.IsDead;

        void Awake()
        {
            if (!actor)
            {
                actor = GetComponent<BasicActor>();
            }

            if (!offer)
            {
                offer = GetComponent<GuestOffer>();
            }
            run = FindFirstObjectByType<RunController>();
            dayCycle = FindFirstObjectByType<InnDayCycle>();
            health = GetComponent<NetworkHealth>();
            brain = GetComponent<ActorBrain>();
        }

        protected override void OnSpawned()
        {
            stage.onChanged += OnStageChanged;
            if (health) health.Died += OnDied;
            // The guard stops a re-spawn from adding the same guest twice.
            if (!LiveGuests.Contains(this)) LiveGuests.Add(this);
        }

        protected override void OnDespawned()
        {
            stage.onChanged -= OnStageChanged;
            if (health) health.Died -= OnDied;
            LiveGuests.Remove(this);
            GuestSpots.Release(this);
            base.OnDespawned();
        }

        /// <summary>
        /// The byte value is ignored; listeners read Stage themselves.
        /// </summary>
        void OnStageChanged(byte _) => StageChanged?.Invoke();
        void OnDied()
        {
            if (!isServer) return;
            offer?.ServerClose();
            GetComponent<SleeperStabInteraction>()?.ServerEndForDeath();
            if (actor) actor.ServerCancelTask();
            ServerStopFollowing();
            ServerDropDeathPurse();
            ServerReleaseDeadRoom();
        }
        void ServerReleaseDeadRoom()
        {
            var occupiedRoom = Room;
            if (occupiedRoom) occupiedRoom.ServerRelease();
            room.value = null;
            ServerRelinquishRoomKey();
            // Clearing these stops a pending wake from later running checkout or stage changes on
            // a dead guest.
            pendingBedWake = checkoutAfterBedWake = false;
        }
        void ServerDropDeathPurse()
        {
            var data = Definition;
            // The purse drops only once, even though both death and a burst call this.
            if (droppedDeathPurse || !data || data.DeathCoinsMax <= 0) return;
            droppedDeathPurse = true;
            int coins = data.RollDeathCoins();
            if (ServerSpawnPurse(coins, DeathDropPosition()))
                HudMessageLog.Post($"{data.DisplayName} dropped {coins} coins");
        }
        Vector3 DeathDropPosition()
        {
            // The downward ray starts 1.2 m up so the purse lands on the floor below. When nothing
            // is hit it drops at the feet.
            if (!Physics.Raycast(transform.position + Vector3.up * 1.2f, Vector3.down, out var hit, 3f,
                Physics.AllLayers, QueryTriggerInteraction.Ignore))
                return transform.position + Vector3.up * 0.2f;
            return hit.point + Vector3.up * 0.2f;
        }

        /// <summary>Server: set by the spawner before spawning. Switches nomination to the real definition.</summary>
        public void ServerConfigure(GuestDefinition value)
        {
            if (!isServer || !value) return;
            definition = value;
            if (definitionCatalog)
                for (int i = 0; i < definitionCatalog.Pool.Count; i++)
                    if (definitionCatalog.Pool[i] == value)
                    {
                        definitionIndex.value = i;
                        break;
                    }
        }

        /// <summary>Server: move between lifecycle stages.</summary>
        public void ServerSetStage(GuestStage value)
        {
            if (!isServer) return;
            stage.value = (byte)value;
            // Gone guests have no further brain to run; clearing them keeps the inn from filling up with
            // ghosts.
            if (value == GuestStage.Gone && isSpawned) Despawn();
        }

        /// <summary>Server: the player paid the asked price. The guest must still be the one waiting.</summary>
        public void ServerAcceptOffer(InteractionController player)
        {
            if (!isServer || !player || !offer || !offer.IsWaiting || Stage != GuestStage.Waiting || (health && health.IsDead)) return;
            agreedPrice.value = offer.Price;
            // Accepting resets generosity. A generous flag set during haggling therefore never
            // doubles the agreed price twice.
            generous.value = false;
            offer.ServerAccept();
            // The same offer object then runs the key hand-over wait. When it expires,
            // ServerOfferExpired sends the guest away.
            follows.value = player ? player.GetComponent<NetworkIdentity>() : null;
            ServerSetStage(GuestStage.Following);
            // The guest now waits for the room key.
            var data = Definition;
            if (data) offer.ServerBeginWait(data.OfferSeconds, true);
        }

        /// <summary>Server: the player declined. The guest may raise the offer, or lets some time run before leaving.</summary>
        public void ServerRefuseOffer()
        {
            if (!isServer || !offer || !offer.IsWaiting || Stage != GuestStage.Waiting) return;
            var data = Definition;
            // Declines inside the cooldown are dropped completely, so rapid refusals cannot skip
            // the raise rolls.
            if (!TryConsumeDecline(Time.time, data ? data.DeclineCooldownSeconds : 0f, ref nextDeclineAt)) return;
            if (ServerTryRaiseOffer(false)) return;
            offer.ServerRefuse();
            leaveAt = Time.time + (data ? data.LingerSeconds : 0f);
        }

        public static bool TryConsumeDecline(float now, float cooldown, ref float nextAllowed)
        {
            // The next allowed time is pushed forward only when a decline is accepted. A negative
            // cooldown counts as zero.
            if (now < nextAllowed) return false;
            nextAllowed = now + Mathf.Max(0f, cooldown);
            return true;
        }

        /// <summary>Server: the guest may come back with a raised offer.</summary>
        bool ServerTryRaiseOffer(bool timedOut)
        {
            var data = Definition;
            if (!data || !offer || Stage != GuestStage.Waiting || !data.TryRaisedOffer(offer.Price, offer.OffersMade, timedOut,
                UnityEngine.Random.value, out int raised)) return false;
            offer.ServerOpen(raised, data.OfferSeconds);
            return true;
        }

        /// <summary>Server: the waiting clock ran out while the offer was still standing.</summary>
        public void ServerOfferExpired()
        {
            if (!isServer || !offer || offer.State != OfferState.Expired) return;
            // The offer may be raised only while haggling. An expired key or payment wait always
            // abandons.
            if (Stage == GuestStage.Waiting && ServerTryRaiseOffer(true)) return;
            ServerAbandon();
        }

        void Update()
        {
            if (!isServer) return;
            var key = RoomKey;
            // A key that has left both the carry socket and this room's hook is dropped from the
            // guest's record. This runs before the death check, so dead guests are cleared too.
            if (key && key.Socket != keyCarrySocket && !(Room && key.Socket == Room.KeyHook))
            {
                roomKey.value = null;
                holdsRoomKey.value = false;
            }
            if (health && health.IsDead)
            {
                // A dead guest still holding a room releases it here, in case OnDied ran before
                // the room was set or did not reach this.
                if (Room) ServerReleaseDeadRoom();
                return;
            }
            // At checkout time any deep sleep or drowsiness ends.
            if (IsCheckoutTime && (forcedDeepSleepUntil > 0f || deepSleepUntil > 0f || drowsy))
            {
                ServerWake();
            }
            if (pendingBedWake && (!actor || !actor.IsSleepPoseActive)) CompleteBedWake();
            // A guest who refused and gave up heads for the door once their linger time is up.
            if (offer && offer.State == OfferState.Refused && Stage == GuestStage.Waiting && Time.time >= leaveAt)
            {
                ServerAbandon();
            }
            // Midnight is the night's reset: anyone without a room still standing awake takes their leave.
            // No plan, no clock, no ending.
            if (dayCycle && dayCycle.HasClock && dayCycle.Plan
                && LeavesAtMidnight(Room, Stage, dayCycle.MinutesFromDayStart, dayCycle.Plan.MidnightMinute))
            {
                // Close any prompt first so nobody can accept what the night has just taken away.
                if (offer && offer.IsWaiting) offer.ServerClose();
                ServerAbandon();
            }
            // A potion pose ends once the deep sleep does.
            if (potionPose && !IsDeepAsleep) ServerLeavePotionPose();
            // The flags are synced before the dialogue resumes, so the resume sees this frame's
            // sleep state.
            ServerSyncSleepFlags();
            ServerResumeSleepDialogue();
            // Burst once the swell completes.
            if (IsBursting && SwellProgress >= 1f) ServerBurst();
        }
        public void ServerStopFollowing()
        {
            if (isServer) follows.value = null;
        }


        /// <summary>Server: carry the room key the player hands over.</summary>
        public bool ServerReceiveRoomKey(PhysicalItem key)
        {
            if (!isServer || !key || !keyCarrySocket || !keyCarrySocket.Accepts(key)) return false;
            // The socket is unlocked both before and after placing, so the carried key stays loose
            // enough for the room hook or the player to take it back.
            keyCarrySocket.SetLocked(false);
            if (!keyCarrySocket.ServerPlace(key)) return false;
            keyCarrySocket.SetLocked(false);
            roomKey.value = key;
            holdsRoomKey.value = true;
            return true;
        }

        /// <summary>Server: walk in to the room and stay. Needs the key, so the player decides when.</summary>
        public bool ServerTakeRoom(InnRoom target)
        {
            // Taking a room needs the Following stage, no room yet, a held key and a successful
            // assignment. Any failure returns false with no state changed.
            if (!isServer || Stage != GuestStage.Following || Room || !HasRoomKey || !target || !target.ServerTryAssign(this)) return false;
            roomDay = run ? run.DayIndex : 1;
            atBed = false;
            resleepAllowedMinute = -1f;
            // Sleep and checkout are scheduled before the room is published.
            // ScheduleCheckoutMinute skips guests whose Room is unset, so this guest never counts
            // itself.
            scheduledSleepMinute = ScheduleSleepMinute(Definition, dayCycle, UnityEngine.Random.value);
            scheduledCheckoutMinute = ScheduleCheckoutMinute();
            room.value = target.GetComponent<NetworkIdentity>();
            ServerStopFollowing();
            ServerSetStage(GuestStage.Staying);
            var data = Definition;
            // A pay-in-advance guest drops the purse the moment they stay, because OwesPayment now
            // sees Staying.
            if (data && OwesPayment(data.Payment, Stage, HasPaid)) ServerDropPurse();
            return true;
        }

        /// <summary>Server: the guest checks out. A guest in bed is woken first and checks out once up; the
        /// review is settled from the room's state, and the room is released.</summary>
        public void ServerCheckout()
        {
            if (!isServer || IsDead ||
                Stage is GuestStage.CheckingOut or GuestStage.AwaitingPayment or GuestStage.Leaving or GuestStage.Gone) return;
            var body = GetComponent<NetworkRagdoll>();
            if (body && (body.IsRagdolled || body.IsRecovering)) return;
            // A collapse pose is ended at once.
            if (actor && actor.IsInSleepPose && actor.SleepPose == SleepPoseKind.Collapse)
                actor.ServerExitSleepPose(true);
            // Bed sleepers are woken first and re-enter through CompleteBedWake with
            // checkoutAfterBedWake set.
            if (Stage == GuestStage.Sleeping && actor && actor.IsSleepPoseActive)
            {
                checkoutAfterBedWake = true;
                ServerWakeUp();
                return;
            }
            ServerSetStage(GuestStage.CheckingOut);
            var room = Room;
            // The key is pulled off the hook so it can be handed back at payment. The hold flag
            // then reflects only a key actually carried.
            if (room && RoomKey) room.ServerGiveKeyToGuest(RoomKey, keyCarrySocket);
            holdsRoomKey.value = HasPhysicalRoomKey;
            // The review is graded on how the room looks at checkout time, so it is decided here.
            var knowledge = GetComponent<GuestKnowledge>();
            review.value = (byte)ResolveReview(
                room && room.IsCleanForReviewBy(this),
                knowledge && knowledge.Traumatized);
            // The message uses the local definition field, not the catalog-resolved Definition.
            HudMessageLog.Post((definition ? definition.DisplayName : "Guest") + ": "
                + (Review == GuestReview.Positive ? "positive review" : "negative review"));
            if (room && room.Door) room.Door.ServerSetLocked(false);
            if (room) room.ServerRelease();
            this.room.value = null;
        }

        public void ServerBeginPaymentWait()
        {
            if (!isServer || Stage != GuestStage.CheckingOut) return;
            var data = Definition;
            if (!offer || !data) { ServerAbandon(); return; }
            ServerSetStage(GuestStage.AwaitingPayment);
            offer.ServerBeginWait(data.OfferSeconds, false);
        }

        public bool ServerCollectPayment(InteractionController player)
        {
            if (!isServer || !player || Stage != GuestStage.AwaitingPayment || IsUnconscious || HasSuspendedSleepDialogue) return false;
            var data = Definition;
            // If the purse fails to spawn, the whole collection is refused and the stage is left
            // unchanged, so it can be retried.
            if (data && OwesPayment(data.Payment, Stage, HasPaid) && !ServerDropPurse()) return false;
            // The key goes back to the player too.
            if (HasRoomKey && !ServerReturnRoomKey(player)) return false;
            offer?.ServerClose();
            ServerSetStage(GuestStage.Leaving);
            return true;
        }

        bool ServerDropPurse()
        {
            // A zero or negative agreed price never spawns a purse and never marks the guest as
            // paid.
            if (agreedPrice.value <= 0) return false;
            int amount = PaidAmount(agreedPrice.value, generous.value);
            if (!ServerSpawnPurse(amount, PaymentDropPosition())) return false;
            paid.value = true;
            // Generosity is used up by the payment it doubled.
            generous.value = false;
            HudMessageLog.Post((definition ? definition.DisplayName : "Guest") + " dropped a " + $"{amount}-coin purse");
            return true;
        }

        bool ServerSpawnPurse(int coins, Vector3 position)
        {
            if (!paymentPursePrefab || coins <= 0 || !NetworkManager.main) return false;
            var purse = UnityProxy.Instantiate(paymentPursePrefab, position, transform.rotation);
            CurrencyItem currency = purse ? purse.GetComponent<CurrencyItem>() : null;
            // A purse with no CurrencyItem is destroyed before spawning, so no worthless purse
            // appears.
            if (!purse || !currency) { if (purse) UnityProxy.Destroy(purse.gameObject); return false; }
            currency.ServerSetValue(coins);
            NetworkManager.main.Spawn(purse.gameObject);
            return true;
        }

        Vector3 PaymentDropPosition()
        {
            // The purse drops 0.75 m in front and is raycast from 1.5 m above, so it lands on the
            // floor or steps ahead.
            Vector3 nominal = transform.position + transform.forward * 0.75f;
            if (!Physics.Raycast(nominal + Vector3.up * 1.5f, Vector3.down, out var hit, 3f,
                Physics.AllLayers, QueryTriggerInteraction.Ignore)) return nominal + Vector3.up * 0.2f;
            return hit.point + Vector3.up * 0.2f;
        }

        bool ServerReturnRoomKey(InteractionController player)
        {
            var key = RoomKey;
            if (!key) return false;
            var socket = key.Socket;
            // The socket is unlocked again on failure, so a refused pickup does not leave the key
            // stuck.
            if (socket) socket.SetLocked(false);
            if (!key.ServerPickup(player))
            {
                if (socket) socket.SetLocked(false);
                return false;
            }
            roomKey.value = null;
            holdsRoomKey.value = false;
            return true;
        }

        public void ServerCancelRoomKeyHandoff(InteractionController player)
        {
            // The key goes back only before a room is taken. After that it belongs to the stay.
            if (isServer && !Room) ServerReturnRoomKey(player);
        }

        /// <summary>Server: the guest turned away without using the room. The payment wait can time out here too.</summary>
        public void ServerAbandon()
        {
            if (!isServer) return;
            // The dead path only frees the room and key. It skips the Leaving stage, which would
            // despawn the body.
            if (IsDead)
            {
                ServerReleaseDeadRoom();
                return;
            }
            var occupiedRoom = Room;
            if (occupiedRoom) occupiedRoom.ServerRelease();
            room.value = null;
            ServerRelinquishRoomKey();
            ServerStopFollowing();
            ServerSetStage(GuestStage.Leaving);
        }

        void ServerRelinquishRoomKey()
        {
            var key = RoomKey;
            if (key && key.Socket)
            {
                var socket = key.Socket;
                socket.SetLocked(false);
                // Only a key in the guest's own socket is released and unsocketed. A key on the
                // room hook is just unlocked and stays there.
                if (ReferenceEquals(socket, keyCarrySocket))
                {
                    socket.ServerRelease(key);
                    key.ServerUnsocket();
                }
            }
            roomKey.value = null;
            holdsRoomKey.value = false;
        }

        /// <summary>In-advance guests owe from the moment they stay, others from checkout.</summary>
        public static bool OwesPayment(PaymentMode payment, GuestStage stage, bool alreadyPaid) =>
            !alreadyPaid && stage >= (payment == PaymentMode.PayNow ? GuestStage.Staying : GuestStage.CheckingOut);

        /// <summary>Server: lie down for the night. Needs their own bed, night time, and a free lying spot.</summary>
        public bool ServerSleep()
        {
            // Sleep needs the Staying stage, arrival at the bed, an open sleep window and a bed
            // anchor. The pose is entered last, so any failed precondition leaves the guest
            // standing.
            if (!isServer || Stage != GuestStage.Staying || !atBed || !IsSleepTime || !Room || !Room.SleepAnchor || !actor || !actor.ServerEnterSleepPose(Room.SleepAnchor, Room.SittingAnchor)) return false;
            ServerSetStage(GuestStage.Sleeping);
            return true;
        }

        /// <summary>Where in a guest's window one sleep falls, from their roll on [0,1). A window whose
        /// latest time comes before its earliest wraps into the next day.</summary>
        public static float SleepMinuteInWindow(float earliest, float latest, float random01)
        {
            // A window that wraps past midnight is extended by a day. Earliest 1320 and latest 120
            // become 1320 to 1560, so a roll of 0.5 gives 1440. The result can therefore exceed
            // one day's minutes.
            if (latest < earliest) latest += DwarfInnDayPlan.MinutesPerDay;
            return Mathf.Lerp(earliest, latest, Mathf.Clamp01(random01));
        }

        /// <summary>One body's answer to every competing sleep driver: checkout ends every sleep; otherwise
        /// the sleeping stage or a timed sleep keeps the guest under.</summary>
        public static bool ShouldRemainAsleep(bool sleepingStage, bool temporarySleepActive, bool checkoutTime)
            => !checkoutTime && (sleepingStage || temporarySleepActive);

        /// <summary>Where this guest's sleep falls for this stay: a random minute inside the data's
        /// wall-clock window. -1 for data or a cycle with no plan.</summary>
        static float ScheduleSleepMinute(GuestDefinition data, InnDayCycle cycle, float random01)
        {
            if (!data || !cycle || !cycle.Plan) return -1f;
            int earliest = cycle.Plan.MinutesFromDayStart(data.EarliestSleepTime);
            int latest = cycle.Plan.MinutesFromDayStart(data.LatestSleepTime);
            return SleepMinuteInWindow(earliest, latest, random01);
        }

        /// <summary>The first checkout minute not taken by another guest roomed the same day, spaced so the
        /// checkouts form an ordered line. -1 for a guest with no plan clock.</summary>
        float ScheduleCheckoutMinute()
        {
            if (!dayCycle || !dayCycle.Plan) return -1f;
            var plan = dayCycle.Plan;
            var taken = new List<float>();
            // Every roomed guest of the same day who already has a checkout minute claims that
            // slot.
            foreach (var other in FindObjectsByType<GuestActor>(FindObjectsSortMode.None))
            {
                if (other == this || !other.Room || other.roomDay != roomDay || other.scheduledCheckoutMinute < 0f) continue;
                taken.Add(other.scheduledCheckoutMinute);
            }
            return FirstFreeCheckoutMinute(plan.MinutesFromDayStart(plan.CheckoutStartTime), plan.CheckoutSpacingMinutes, taken);
        }

        /// <summary>
        /// Picks the lowest slot start + n*spacing that sits at least half a minute from every
        /// taken minute. Spacing is floored at one minute. With start 480, spacing 10 and taken
        /// {480, 500}, slot 480 is taken and 490 is clear, so it returns 490. Only as many slots as
        /// there are taken minutes are tried, and if all of them clash the slot just past them is
        /// used. With no taken minutes (null or empty) it returns start.
        /// </summary>
        public static float FirstFreeCheckoutMinute(float start, float spacing, IReadOnlyList<float> taken)
        {
            spacing = Mathf.Max(1f, spacing);
            int occupied = taken?.Count ?? 0;
            // Among occupied+1 slots at least one must be clear, because each taken minute can
            // block at most one slot when the slots are at least a minute apart.
            for (int attempt = 0; attempt < occupied; attempt++)
            {
                float candidate = start + attempt * spacing;
                bool clear = true;
                for (int i = 0; i < occupied && clear; i++) clear = Mathf.Abs(taken[i] - candidate) >= 0.5f;
                if (clear) return candidate;
            }
            // Every earlier slot was blocked, so this slot is free by the count above.
            return start + occupied * spacing;
        }

        /// <summary>Checkout is due at any time on a later day and from the scheduled minute on the day the
        /// room was taken; never without a scheduled minute.</summary>
        public static bool IsCheckoutDue(float scheduledMinute, int dayIndex, int roomDay, float minutesFromDayStart)
        {
            // When the room was taken on an earlier day, checkout is due at any minute. With no
            // schedule (-1) it is never due.
            return scheduledMinute >= 0f && (dayIndex > roomDay || minutesFromDayStart >= scheduledMinute);
        }

        public static GuestReview ResolveReview(bool roomClean, bool traumatized) =>
            RoomCleanlinessZone.ReviewIsPositive(roomClean, traumatized) ? GuestReview.Positive : GuestReview.Negative;

        /// <summary>Replicated start and end of a knock-out deep sleep on the shared sleep clock.</summary>
        [Serializable]
        public struct DeepSleepTimer : IPurrEquatable<DeepSleepTimer>
        {
            public double Start;
            public double End;

            /// <summary>
            /// Exact equality is used, so any change to start or end triggers replication.
            /// </summary>
            public bool PurrEquals(DeepSleepTimer other) => other.Start == Start && other.End == End;
        }
    }
}
