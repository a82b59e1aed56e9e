/*
 * Keeps one guest's networked restraint state: a byte of hand, feet and silence flags, plus start
 * and deadline ticks for the binding and silence windows, where a zero deadline means the effect
 * lasts until cleared. Only server calls change it. Each change fires Changed, and the SyncVar
 * hook also raises it wherever the replicated flags arrive. The server Update expires windows
 * against the local tick. Then, at most five times a second, it confirms the crime for the wearer
 * and for any conscious guest whose sensor can see them. A demo component drives a BasicActor
 * through a fixed loop of server tasks.
 */
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;
using Perception;
using DwarfInn;
using Physical;

namespace Actors
{
    // The shared body of restraint. It is a registry, not a sensor: it holds the flag and its netvars, clears
    // the wearer when they die, and confirms the crime to anyone in the room who can see the wearer.
    [Preserve]
    public sealed class ActorRestraint : NetworkBehaviour
    {
        /// <summary>
        /// Holds RestraintFlags bits; all writes go through flags.value so the SyncVar replicates
        /// them.
        /// </summary>
        [SerializeField] private SyncVar<byte> flags = new SyncVar<byte>();
        /// <summary>
        /// Each pair marks when a window opened and when it ends; both zero means untimed, which
        /// RemainingFraction reads as 0.
        /// </summary>
        [SerializeField] private SyncVar<uint> bindingStartedTick = new SyncVar<uint>();
        [SerializeField] private SyncVar<uint> bindingDeadlineTick = new SyncVar<uint>();
        [SerializeField] private SyncVar<uint> silenceStartedTick = new SyncVar<uint>();
        [SerializeField] private SyncVar<uint> silenceDeadlineTick = new SyncVar<uint>();
        private Physical.NetworkHealth health;
        /// <summary>
        /// Set the first time the wearer is restrained while conscious and never reset here, so
        /// later scans keep confirming the crime even after the flags clear.
        /// </summary>
        private bool experiencedRestraint;
        /// <summary>
        /// Time.time before which the evidence scan is skipped.
        /// </summary>
        private float nextEvidenceAt;

        public bool IsDead => health && health.IsDead;

        private void Awake() => health = GetComponent<Physical.NetworkHealth>();

        public event System.Action Changed;
        public event System.Action<RestraintFlags> TimedEffectsExpired;
        public RestraintFlags Flags => (RestraintFlags)flags.value;
        public bool HandsBound => (Flags & RestraintFlags.Hands) != 0;
        public bool FeetBound => (Flags & RestraintFlags.Feet) != 0;
        public bool Silenced => (Flags & RestraintFlags.Silenced) != 0;
        /// <summary>
        /// Reads 0 when neither hands nor feet are bound, even if a window is still recorded.
        /// </summary>
        public float BindingRemaining01 => HandsBound || FeetBound ? Remaining01(bindingStartedTick.value, bindingDeadlineTick.value) : 0f;
        public float SilenceRemaining01 => Silenced ? Remaining01(silenceStartedTick.value, silenceDeadlineTick.value) : 0f;
        public float TimedEffectRemaining01 => CombinedRemaining(BindingRemaining01, SilenceRemaining01);

        protected override void OnSpawned()
        {
            // Routes replicated flag changes into Changed so listeners hear about them;
            // OnDespawned removes both hooks.
            flags.onChanged += OnChanged;
            // Death clears every restraint through ServerClear.
            if (health) health.Died += ServerClear;
        }
        protected override void OnDespawned()
        {
            flags.onChanged -= OnChanged;
            if (health) health.Died -= ServerClear;
        }
        private void OnChanged(byte _) => Changed?.Invoke();

        // A wearer who can still tell that somebody else did this has already confirmed the crime; the room's
        // evidence is checked separately from that.
        private void Update()
        {
            if (!isServer || IsDead) return;
            // Expiry runs every frame, ahead of the throttle, so an effect ends on the first frame
            // its deadline tick is reached.
            ServerExpireTimedEffects();
            if (Time.time < nextEvidenceAt) return;
            // The checks below run at most once every 0.2 seconds.
            nextEvidenceAt = Time.time + .2f;
            GuestActor wearer = GetComponent<GuestActor>();
            if (!wearer) return;
            if (Flags != RestraintFlags.None && !wearer.IsUnconscious) experiencedRestraint = true;
            // A conscious wearer re-confirms on every scan; an unconscious one waits until they
            // wake.
            if (experiencedRestraint && !wearer.IsUnconscious) GetComponent<GuestKnowledge>()?.ServerConfirmCrime(null);
            if (Flags == RestraintFlags.None) return;
            // Every GuestKnowledge in the scene is checked, skipping the wearer, witnesses who
            // already know, and anyone out cold or dead.
            foreach (GuestKnowledge witness in Object.FindObjectsByType<GuestKnowledge>(FindObjectsSortMode.None))
            {
                if (!witness || witness.gameObject == gameObject || witness.HasConfirmedCrime) continue;
                GuestActor body = witness.GetComponent<GuestActor>();
                if (!body || body.IsUnconscious || body.IsDead) continue;
                PerceptionSensor sensor = witness.GetComponent<PerceptionSensor>();
                // Sight is tested toward a point one unit above the wearer's origin.
                if (sensor && sensor.CanSeeSource(gameObject, transform.position + Vector3.up)) witness.ServerConfirmCrime(null);
            }
        }

        // Binding locks the hands first and the ankles after.
        public void ServerBindNext()
        {
            if (!isServer) return;
            // None becomes Hands, Hands becomes Hands and Feet, and a full binding comes back
            // unchanged, which the next line turns into a no-op; the silence bit is carried over.
            byte next = (byte)NextBinding(Flags);
            if (flags.value == next) return;
            GuestActor wearer = GetComponent<GuestActor>();
            // A conscious, living wearer knows who bound them, so the crime is confirmed for them
            // before the flag changes.
            if (wearer && !wearer.IsUnconscious && !wearer.IsDead) { experiencedRestraint = true; GetComponent<GuestKnowledge>()?.ServerConfirmCrime(null); }
            flags.value = next;
            // Zeroing the window makes this binding untimed, which also drops any deadline an
            // earlier ServerBindBoth set.
            bindingStartedTick.value = 0u;
            bindingDeadlineTick.value = 0u;
            Changed?.Invoke();
        }
        public bool ServerSilence(float durationSeconds = 0f)
        {
            if (!isServer) return false;
            byte next = (byte)(flags.value | (byte)RestraintFlags.Silenced);
            // When already silenced, this returns false without touching the window, so a second
            // call can neither lengthen nor shorten it.
            if (flags.value == next) return false;
            GuestActor wearer = GetComponent<GuestActor>();
            if (wearer && !wearer.IsUnconscious && !wearer.IsDead) { experiencedRestraint = true; GetComponent<GuestKnowledge>()?.ServerConfirmCrime(null); }
            flags.value = next;
            // A duration of zero or less leaves the silence in place until ServerClear.
            SetWindow(durationSeconds, silenceStartedTick, silenceDeadlineTick);
            Changed?.Invoke();
            return true;
        }
        public bool ServerBindBoth(float durationSeconds = 0f)
        {
            if (!isServer) return false;
            byte next = (byte)BindBoth(Flags);
            // This is false only when both are already bound; adding just the missing feet still
            // restarts the window for the whole binding.
            if (flags.value == next) return false;
            GuestActor wearer = GetComponent<GuestActor>();
            if (wearer && !wearer.IsUnconscious && !wearer.IsDead) { experiencedRestraint = true; GetComponent<GuestKnowledge>()?.ServerConfirmCrime(null); }
            flags.value = next;
            SetWindow(durationSeconds, bindingStartedTick, bindingDeadlineTick);
            Changed?.Invoke();
            return true;
        }
        public static RestraintFlags BindBoth(RestraintFlags current) => current | RestraintFlags.Hands | RestraintFlags.Feet;
        // Death and expiry both mean the body no longer counts as restrained.
        public void ServerClear()
        {
            if (!isServer) return;
            // Windows are zeroed even when no flag is set, so a left-over deadline cannot fire
            // later.
            bindingStartedTick.value = bindingDeadlineTick.value = 0u;
            silenceStartedTick.value = silenceDeadlineTick.value = 0u;
            if (flags.value == 0) return;
            // The events carry the flags that were set, so a death is also reported as an expiry.
            RestraintFlags expired = Flags;
            flags.value = (byte)RestraintFlags.None;
            Changed?.Invoke();
            TimedEffectsExpired?.Invoke(expired);
        }

        private void SetWindow(float durationSeconds, SyncVar<uint> started, SyncVar<uint> deadline)
        {
            // With no positive duration or no tick module, the window stays untimed.
            if (durationSeconds <= 0f || !networkManager || networkManager.tickModule == null) { started.value = deadline.value = 0u; return; }
            // One clock owns the expiry, and its resolution is the tick rate.
            started.value = networkManager.tickModule.localTick;
            // The deadline is at least one tick away. For example, 2.5 seconds at a 0.05-second
            // tick gives 50 ticks, and 0.01 seconds rounds up to 1.
            deadline.value = started.value + (uint)Mathf.Max(1, Mathf.CeilToInt(durationSeconds / networkManager.tickModule.tickDelta));
        }
        private void ServerExpireTimedEffects()
        {
            if (!networkManager || networkManager.tickModule == null) return;
            uint now = networkManager.tickModule.localTick;
            // A zero deadline marks an untimed window, which never expires here.
            bool bindingExpired = bindingDeadlineTick.value > 0u && now >= bindingDeadlineTick.value;
            bool silenceExpired = silenceDeadlineTick.value > 0u && now >= silenceDeadlineTick.value;
            if (!bindingExpired && !silenceExpired) return;
            RestraintFlags next = AfterExpiry(Flags, bindingExpired, silenceExpired);
            // Expired windows are zeroed even if their flag was already gone; the events fire only
            // when a flag actually drops.
            if (bindingExpired) bindingStartedTick.value = bindingDeadlineTick.value = 0u;
            if (silenceExpired) silenceStartedTick.value = silenceDeadlineTick.value = 0u;
            if (next == Flags) return;
            flags.value = (byte)next;
            Changed?.Invoke();
            // The reported set names whole categories: an expired binding reports Hands and Feet
            // even if only the hands were bound.
            TimedEffectsExpired?.Invoke(ExpiredTimedEffects(bindingExpired, silenceExpired));
        }
        private float Remaining01(uint started, uint deadline)
        {
            if (!networkManager || networkManager.tickModule == null) return 0f;
            // The synced precise tick is fractional, so bars move smoothly between ticks, while
            // expiry itself uses the whole local tick.
            return RemainingFraction(started, deadline, networkManager.tickModule.syncedPreciseTick);
        }
        // The fraction a status bar should draw: full at the moment a window opens and empty at its deadline.
        public static float RemainingFraction(uint started, uint deadline, double now)
        {
            // Covers the untimed 0,0 window and keeps the divisor positive.
            if (deadline <= started) return 0f;
            // now is a double, so deadline − now cannot wrap. For example, started 100, deadline
            // 160 and now 130 give 30 / 60 = 0.5; times past the deadline clamp to 0.
            return Mathf.Clamp01((float)((deadline - now) / (deadline - started)));
        }

        /// <summary>
        /// The bar follows whichever effect has more left; binding 0.3 and silence 0.8 give 0.8.
        /// </summary>
        public static float CombinedRemaining(float binding, float silence) => Mathf.Max(Mathf.Clamp01(binding), Mathf.Clamp01(silence));
        public static RestraintFlags ExpiredTimedEffects(bool bindingExpired, bool silenceExpired)
        {
            RestraintFlags expired = RestraintFlags.None;
            if (bindingExpired) expired |= RestraintFlags.Hands | RestraintFlags.Feet;
            if (silenceExpired) expired |= RestraintFlags.Silenced;
            return expired;
        }
        public static RestraintFlags AfterExpiry(RestraintFlags current, bool bindingExpired, bool silenceExpired)
        {
            if (bindingExpired) current &= ~(RestraintFlags.Hands | RestraintFlags.Feet);
            if (silenceExpired) current &= ~RestraintFlags.Silenced;
            return current;
        }

        public static RestraintFlags NextBinding(RestraintFlags current)
        {
            if ((current & RestraintFlags.Hands) != 0) return (current & RestraintFlags.Feet) != 0 ? current : current | RestraintFlags.Feet;
            // Without hands bound, hands are added whatever else is set, so a feet-only state
            // becomes fully bound.
            return current | RestraintFlags.Hands;
        }
    }

    /// <summary>
    /// Runs a BasicActor through a fixed server loop of go to, look at, flee, leave and wait. It
    /// starts the next task whenever the previous one finishes without being cancelled.
    /// </summary>
    [Preserve]
    public sealed class ActorTaskDemo : NetworkBehaviour
    {
        [SerializeField] private BasicActor actor;
        [SerializeField] private PointOfInterestType routeType, exitType;
        [SerializeField] private Transform lookTarget;
        private int step;

        protected override void OnSpawned()
        {
            // Only the server drives tasks, and only if the component is enabled at spawn.
            if (!enabled || !isServer) return;
            if (!actor) actor = GetComponent<BasicActor>();
            if (!actor) return;
            actor.TaskFinished += OnTaskFinished;
            RunNext();
        }
        protected override void OnDespawned()
        {
            if (actor) actor.TaskFinished -= OnTaskFinished;
        }
        private void OnTaskFinished(BasicActor _, ActorTaskType __, ActorTaskResult result)
        {
            // A cancelled task stops the loop, and nothing here restarts it short of another
            // spawn.
            if (enabled && result != ActorTaskResult.Cancelled) RunNext();
        }
        private void RunNext()
        {
            if (!enabled || !isServer || !actor) return;
            // The counter advances before the step runs, so steps 0 to 4 repeat in order. A branch
            // whose target is missing waits one second instead, so the step is still used up.
            switch (step++ % 5)
            {
                case 0:
                    PointOfInterest destination = PointOfInterest.FindNearestAvailable(routeType, transform.position);
                    if (!destination) actor.ServerWait(1f); else actor.ServerGoTo(destination);
                    break;
                case 1:
                    if (!lookTarget) actor.ServerWait(1f); else actor.ServerLookAt(lookTarget, 2f);
                    break;
                case 2:
                    if (!lookTarget) actor.ServerWait(1f); else actor.ServerFlee(lookTarget, 3f);
                    break;
                case 3:
                    if (!exitType) actor.ServerWait(1f); else actor.ServerLeave(exitType);
                    break;
                default:
                    actor.ServerWait(2f);
                    break;
            }
        }
    }
}
