using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace DwarfInn
{
    /// <summary>
    /// Picks navigable spots for guests so they do not all stand on one
    /// another. A guest remembers where it went and the choice avoids that
    /// spot plus anyone standing near it.
    /// </summary>
    public static class GuestSpots
    {
        /// <summary>
        /// The default distance kept between guests, measured across the floor only.
        /// </summary>
        public const float DefaultSpacing = 1.4f;
        const int Attempts = 12;

        static readonly Dictionary<GuestActor, Vector3> Claims = new();
        static readonly List<GuestActor> Stale = new();
        static readonly List<Vector3> Others = new();

        public static void Release(GuestActor guest)
        {
            if (guest)
                Claims.Remove(guest);
        }

        public static bool TryPickIn(Bounds area, GuestActor guest, out Vector3 point, float spacing = DefaultSpacing)
        {
            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                var candidate = new Vector3(Random.Range(area.min.x, area.max.x),
                    area.min.y, Random.Range(area.min.z, area.max.z));

                // The vertical search reach is at least one unit, so a flat area with zero height
                // can still find the navmesh.
                if (TryClaim(candidate, Mathf.Max(1f, area.size.y), guest, spacing, out point, allowedArea: area))
                    return true;
            }

            point = default;
            return false;
        }

        public static bool TryPickNear(Vector3 source, GuestActor guest, float radius, out Vector3 point, float spacing = DefaultSpacing)
        {
            // Walk the radius outward from the guest.
            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                // The first attempt tries the guest's own position, so a guest already well spaced
                // keeps its spot.
                var direction = attempt == 0 ? Vector2.zero : Random.insideUnitCircle.normalized;
                var distance = attempt == 0 ? 0f
                    : Mathf.Lerp(spacing, Mathf.Max(spacing, radius), attempt / (float)Attempts);
                var candidate = source + new Vector3(direction.x, 0f, direction.y) * distance;

                if (TryClaim(candidate, 1.5f, guest, spacing, out point))
                    return true;
            }

            // On failure the source is handed back so callers still get a usable point, but no
            // claim is made.
            point = source;
            return false;
        }

        static bool TryClaim(Vector3 candidate, float sampleDistance, GuestActor guest,
            float spacing, out Vector3 point, Bounds? allowedArea = null)
        {
            point = default;

            if (!NavMesh.SamplePosition(candidate, out var hit, sampleDistance, NavMesh.AllAreas))
                return false;

            // The sampled point can snap outside the area, so the hit is checked again; a flat area
            // has no height to hold it, so only its x and z are checked.
            if (allowedArea is { } area && !area.Contains(area.size.y > 0f ? hit.position
                    : new Vector3(hit.position.x, area.center.y, hit.position.z)))
                return false;

            // Rebuilt on every attempt, because a claim made between attempts would otherwise be
            // missed.
            GatherOthers(guest);
            if (!IsFarEnough(hit.position, Others, spacing))
                return false;

            point = hit.position;
            // A null guest can still get a point but leaves no claim behind.
            if (guest)
                Claims[guest] = point;

            return true;
        }

        static void GatherOthers(GuestActor guest)
        {
            Others.Clear();
            Stale.Clear();

            // Destroyed guests compare false against Unity's null check but stay as keys, so they
            // are collected here and removed after the loop; removing while iterating would throw.
            foreach (var (claimant, spot) in Claims)
            {
                if (!claimant)
                    Stale.Add(claimant);
                else if (claimant != guest)
                    Others.Add(spot);
            }

            for (int i = 0; i < Stale.Count; i++)
                Claims.Remove(Stale[i]);

            // Guests with nothing chosen yet still count as occupied space.
            foreach (var other in GuestActor.Live)
            {
                if (other && other != guest && !other.IsDead)
                    Others.Add(other.transform.position);
            }
        }

        /// <summary>Plane distance only: a sloped or layered bar must not be
        /// "closer" just because the floor under one spot is higher.</summary>
        public static bool IsFarEnough(Vector3 point, IReadOnlyList<Vector3> others, float spacing)
        {
            // A negative spacing is treated as zero, which lets any point pass.
            var radius = Mathf.Max(0f, spacing);

            for (int i = 0; others != null && i < others.Count; i++)
            {
                // The squared distance is compared with the squared radius, so a spot exactly one
                // spacing away passes.
                if (Vector3.ProjectOnPlane(others[i] - point, Vector3.up).sqrMagnitude < radius * radius)
                    return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Keeps an unconscious guest, or one whose sleep dialogue is suspended,
    /// in the unable state.
    /// </summary>
    public sealed class GuestUnableState : Actors.UnableState
    {
        [SerializeField] GuestActor guest;

        void Awake()
        {
            if (!guest)
                guest = GetComponent<GuestActor>();
        }

        public override bool WantsControl(Actors.ActorBrain brain)
        {
            // The base rules still apply; the guest's own conditions only add cases where the
            // unable state takes over.
            return base.WantsControl(brain)
                || (guest && (guest.IsUnconscious || guest.HasSuspendedSleepDialogue));
        }

        public override void OnEnter(Actors.ActorBrain brain)
        {
            base.OnEnter(brain);
        }
    }

    /// <summary>
    /// The one path guest voices go through.
    ///
    /// A silencing restraint or a death stops new voices and cuts those
    /// already playing.
    /// </summary>
    public sealed class GuestVocalAudio : MonoBehaviour
    {
        readonly List<Mosaic.Audios.Runtime.Core.Handles.Abstractions.IAudioHandle> voices = new();
        Actors.ActorRestraint restraint;
        Physical.NetworkHealth health;

        /// <summary>
        /// A missing restraint or health component counts as not silenced and not dead.
        /// </summary>
        public bool CanSpeak => AllowsVoice(restraint && restraint.Silenced, health && health.IsDead);

        public static bool AllowsVoice(bool silenced, bool dead) => !silenced && !dead;

        void Awake()
        {
            restraint = GetComponent<Actors.ActorRestraint>();
            health = GetComponent<Physical.NetworkHealth>();
        }

        public void Play(string id, Vector3 mouth, float volumeMultiplier, float jitter,
            float pitchMultiplier = 1f)
        {
            if (!CanSpeak)
                return;

            var handle = InnSounds.PlayAt(id, mouth, volumeMultiplier, jitter, pitchMultiplier);
            if (handle != null)
                voices.Add(handle);
        }

        void Update()
        {
            // Gagging, or dying, must cut a voice that is already mid-clip.
            if (!CanSpeak)
            {
                StopVoices();
                return;
            }

            // Finished handles are dropped each frame so the list does not grow over a long
            // session.
            voices.RemoveAll(voice => !voice.IsActive);
        }

        void StopVoices()
        {
            foreach (var voice in voices)
            {
                if (voice.IsActive)
                    voice.Stop();
            }

            // Stopped handles are dropped as well, so a guest who can speak again starts with an
            // empty list.
            voices.Clear();
        }

        void OnDisable()
        {
            StopVoices();
        }
    }

    /// <summary>
    /// What a guest calls out, aloud.
    ///
    /// Following and leaving mumble, waiting rings the bell, and knowledge
    /// states worth reporting each have their own sound.
    /// </summary>
    [RequireComponent(typeof(GuestVocalAudio))]
    public sealed class GuestVoice : MonoBehaviour
    {
        const int Mumbles = 6;

        [SerializeField] GuestActor guest;
        [SerializeField] GuestKnowledge knowledge;
        [SerializeField, Range(0f, 1f)] float volume = 0.55f;
        GuestStage stage;
        KnowledgeState state;
        float pitch;
        GuestVocalAudio vocals;

        void Awake()
        {
            vocals = GetComponent<GuestVocalAudio>();

            if (!guest)
                guest = GetComponent<GuestActor>();
            if (!knowledge)
                knowledge = GetComponent<GuestKnowledge>();

            // Each guest has their own voice, not the same clip at the same pitch.
            pitch = Mathf.Lerp(0.85f, 1.15f, Random.value);
        }

        void OnEnable()
        {
            if (guest)
            {
                stage = guest.Stage;
                guest.StageChanged += OnStageChanged;
            }

            if (knowledge)
            {
                state = knowledge.State;
                knowledge.StateChanged += OnKnowledgeChanged;
            }
        }

        void OnDisable()
        {
            if (guest)
                guest.StageChanged -= OnStageChanged;
            if (knowledge)
                knowledge.StateChanged -= OnKnowledgeChanged;
        }

        void OnStageChanged()
        {
            var next = guest.Stage;
            if (next == stage)
                return;

            stage = next;

            // Waiting is a guest wanting service, so it rings the bell
            // rather than speaking.
            if (next == GuestStage.Waiting)
            {
                RingBell();
                return;
            }

            if (next == GuestStage.Following)
                Say(Mumble, pitchScale: 1.08f);
            else if (next == GuestStage.Leaving)
                Say(Mumble, pitchScale: 0.9f);
        }

        void OnKnowledgeChanged()
        {
            var next = knowledge.State;
            if (next == state)
                return;

            // The previous state is kept because "Huh" is only for a change from Calm straight
            // to Investigating.
            var previous = state;
            state = next;

            if (next == KnowledgeState.Investigating && previous == KnowledgeState.Calm)
                Say("Huh");
            else if (next == KnowledgeState.ConfirmedCrime)
                Say("Gasp");
        }

        static string Mumble => InnSounds.Variant("Mumble", Mumbles);

        void RingBell()
        {
            // Stage and state changes during the first two seconds of a level come from setup, so
            // they stay silent.
            if (Time.timeSinceLevelLoad < 2f)
                return;
            if (!guest || guest.IsDead || guest.IsUnconscious)
                return;

            ReceptionBell.RingNearest(transform.position);
        }

        void Say(string id, float loudness = 1f, float pitchScale = 1f)
        {
            if (Time.timeSinceLevelLoad < 2f)
                return;

            if (!guest || guest.IsDead || guest.IsUnconscious)
                return;

            // The voice comes from about head height, using this guest's pitch scaled by the
            // stage.
            vocals.Play(id, transform.position + Vector3.up * 1.6f, volume * loudness, 0.04f, pitch * pitchScale);
        }
    }

    /// <summary>
    /// Waking up, and crying out once awake.
    ///
    /// A natural sleeper wakes once the noise they hear adds up past their
    /// threshold. A natural sleeper struck by a blow they survive wakes
    /// screaming: the cry is emitted as a perception stimulus and played aloud
    /// everywhere through an observer RPC. Deep sleepers are left alone.
    /// </summary>
    [RequireComponent(typeof(GuestVocalAudio))]
    public sealed class GuestWaking : global::PurrNet.NetworkBehaviour
    {
        [SerializeField] GuestActor guest;
        [SerializeField] GuestKnowledge knowledge;
        [SerializeField] Perception.PerceptionSensor sensor;
        [SerializeField] Physical.NetworkHealth health;

        [Tooltip("The guest's own cry, repeated while they scream for help.")]
        [SerializeField] Perception.PerceptionStimulus scream;

        // Fallbacks for a guest without a GuestBehaviorConfig.
        [Tooltip("Heard loudness, added up, that wakes a natural sleeper.")]
        [SerializeField, HideInInspector, Min(0.1f)] float wakeNoise = 12f;

        [Tooltip("How much of that fades per second of quiet.")]
        [SerializeField, HideInInspector, Min(0f)] float quietPerSecond = 4f;

        [Tooltip("Seconds between cries. Long enough that each is heard at full strength rather than habituated.")]
        [SerializeField, Min(0.1f)] float screamInterval = 3f;

        [SerializeField, Min(0f)] float screamSeconds = 20f;

        float noise;
        float lastHeardAt;
        float screamUntil;
        float nextScreamAt;
        GuestVocalAudio vocals;

        bool IsNaturallyAsleep =>
            guest && guest.IsAsleep && !guest.IsDeepAsleep && (!health || !health.IsDead);
        public bool IsScreaming => screamUntil > 0f && Time.time < screamUntil;

        void Awake()
        {
            vocals = GetComponent<GuestVocalAudio>();

            if (!guest)
                guest = GetComponent<GuestActor>();
            if (!knowledge)
                knowledge = GetComponent<GuestKnowledge>();
            if (!sensor)
                sensor = GetComponent<Perception.PerceptionSensor>();
            if (!health)
                health = GetComponent<Physical.NetworkHealth>();
            if (!scream)
                scream = GetComponent<Perception.PerceptionStimulus>();
        }

        protected override void OnSpawned()
        {
            // Only the server listens; clients hear screams through the observer RPC.
            if (!isServer)
                return;

            if (sensor)
                sensor.Observed += OnObserved;
            if (health)
                health.Damaged += OnDamaged;
        }

        /// <summary>
        /// Unsubscribing is harmless on a client that never subscribed.
        /// </summary>
        protected override void OnDespawned()
        {
            if (sensor)
                sensor.Observed -= OnObserved;
            if (health)
                health.Damaged -= OnDamaged;

            base.OnDespawned();
        }

        void OnObserved(Perception.PerceptionObservation observation)
        {
            if (!isServer || observation.Sense != Perception.PerceptionSense.Hearing)
                return;
            if (!IsNaturallyAsleep || guest.IsUnderBlade)
                return;

            // The guest's own thresholds when it has a config.
            var config = guest ? guest.BehaviorConfig : null;
            var quiet = config ? config.QuietPerSecond : quietPerSecond;

            // Decay runs from the last sound heard, not per frame, so the fade is settled lazily
            // here. Example: 10 noise, 4 per second, 2 seconds quiet leaves 2, and a loudness of
            // 11 then reaches 13, which wakes at a threshold of 12.
            noise = Decay(noise, quiet, Time.time - lastHeardAt);
            noise = AddNoise(noise, observation.EffectiveLoudness);
            lastHeardAt = Time.time;

            if (!Wakes(noise, config ? config.WakeNoise : wakeNoise))
                return;

            // Cleared on waking so a later sleep starts counting from nothing.
            noise = 0f;
            guest.ServerWakeUp();

            if (knowledge)
                knowledge.ServerAlert(observation.Position);
        }

        void OnDamaged(float amount, Physical.DamageHit hit)
        {
            // Only a natural sleeper who survives the hit wakes screaming;
            // fist damage and guests under the blade are left alone.
            if (!isServer || InnUnarmedCombat.ApplyingFistDamage)
                return;
            if (!IsNaturallyAsleep || guest.IsUnderBlade)
                return;
            if (!SurvivesHit(health.Health))
                return;

            ServerWakeScreaming();
        }

        /// <summary>
        /// Wakes the guest, has them confirm a crime and starts the screaming.
        /// </summary>
        public void ServerWakeScreaming()
        {
            if (!isServer || !guest || health && health.IsDead)
                return;

            noise = 0f;
            // Both wake calls are made; the second one marks the wake as forced.
            guest.ServerWake();
            guest.ServerWakeUp(true);

            if (knowledge)
                knowledge.ServerConfirmCrime(null);

            screamUntil = Time.time + screamSeconds;
            // Zero makes the first cry happen on the next server frame.
            nextScreamAt = 0f;
        }

        void Update()
        {
            if (!isServer || screamUntil <= 0f)
                return;

            // A missing stimulus, a finished time window or a death ends the screaming, and
            // screamUntil is reset so later frames leave early.
            if (!scream || Time.time >= screamUntil || (health && health.IsDead))
            {
                screamUntil = 0f;
                return;
            }

            if (Time.time < nextScreamAt)
                return;

            // The timer moves forward even while silenced, so a gag delays the next cry rather
            // than letting them pile up.
            nextScreamAt = Time.time + screamInterval;
            if (vocals && vocals.CanSpeak)
            {
                scream.Emit();
                ScreamObserversRpc();
            }
        }

        [global::PurrNet.ObserversRpc(bufferLast: false)]
        void ScreamObserversRpc()
        {
            // Random.Range with integers excludes the top value, so takes 1 to 3 are picked. Each
            // client picks its own take.
            vocals.Play("Scream/Scream " + Random.Range(1, 4), transform.position + Vector3.up * 1.5f, 1f, 0.08f);
        }

        /// <summary>Noise fades toward zero at a fixed rate over quiet time.</summary>
        public static float Decay(float noise, float perSecond, float elapsedSeconds)
        {
            return Mathf.Max(0f, noise - Mathf.Max(0f, perSecond) * Mathf.Max(0f, elapsedSeconds));
        }

        /// <summary>Heard sound adds its loudness to what is already there.</summary>
        public static float AddNoise(float noise, float heard)
        {
            return Mathf.Max(0f, noise) + Mathf.Max(0f, heard);
        }

        /// <summary>True once the added-up noise reaches the wake threshold.</summary>
        public static bool Wakes(float noise, float threshold) => noise >= Mathf.Max(0.1f, threshold);

        /// <summary>
        /// Zero health counts as not surviving.
        /// </summary>
        public static bool SurvivesHit(float healthLeft) => healthLeft > 0f;
    }
    /// <summary>
    /// Makes being hurt read physically.
    ///
    /// Every drop in health raises a mist where the body is; a heavy blow
    /// that does not finish the guest also draws a cry. A newly severed limb
    /// splashes and sprays from its stump.
    /// </summary>
    public sealed class HitEffects : MonoBehaviour
    {
        [Tooltip("Damage in one blow that also draws a cry.")]
        [SerializeField, Min(0f)] float cryDamage = 25f;

        [SerializeField] Physical.NetworkHealth health;
        [SerializeField] Physical.NetworkDismemberment dismemberment;
        [SerializeField] Physical.NetworkRagdoll ragdoll;

        Physical.DismembermentRegion severed;
        GuestActor sleeper;
        GuestVocalAudio vocals;
        Physical.DismembermentPart[] parts;

        /// <summary>How long a freshly severed stump keeps spraying blood.</summary>
        public const float StumpFountainSeconds = 4f;

        Vector3 Body => ragdoll && ragdoll.Pelvis
            ? ragdoll.Pelvis.position
            : transform.position + Vector3.up * 1.1f;

        void Awake()
        {
            if (!health)
                health = GetComponent<Physical.NetworkHealth>();
            if (!dismemberment)
                dismemberment = GetComponent<Physical.NetworkDismemberment>();
            if (!ragdoll)
                ragdoll = GetComponent<Physical.NetworkRagdoll>();

            sleeper = GetComponent<GuestActor>();
            vocals = GetComponent<GuestVocalAudio>();
            // Limbs already severed at start are taken as known, so they do not splash on the
            // first frame.
            severed = dismemberment ? dismemberment.SeveredRegions : Physical.DismembermentRegion.None;
        }

        void OnEnable()
        {
            if (health)
                health.HealthDropped += OnHurt;
        }

        void OnDisable()
        {
            if (health)
                health.HealthDropped -= OnHurt;
        }

        void OnHurt(float amount, bool fatal)
        {
            var body = Body;
            InnEffects.Play("BloodMist", body);

            if (Cries(amount, cryDamage, fatal))
            {
                // Not under the blade: those guests are unconscious.
                if (!sleeper || !sleeper.IsUnderBlade)
                {
                    string cry = InnSounds.Variant("Scream/Scream ", 3, 1);
                    if (vocals) vocals.Play(cry, body + Vector3.up * 0.4f, 0.8f, 0.1f);
                    else InnSounds.PlayAt(cry, body + Vector3.up * 0.4f, 0.8f, 0.1f);
                }
            }
        }

        /// <summary>
        /// The cry is for a blow heavy enough to read as pain, and never for
        /// the fatal one.
        /// </summary>
        public static bool Cries(float amount, float cryDamage, bool fatal) =>
            !fatal && amount >= cryDamage;

        void LateUpdate()
        {
            if (!dismemberment)
                return;

            var now = dismemberment.SeveredRegions;
            if (now == severed)
                return;

            // Only regions that were intact last frame and are severed now count as new; a region
            // already severed that stays severed fires nothing again. Example: 0b0011 before and
            // 0b0111 now gives 0b0100.
            var added = (Physical.DismembermentRegion)((byte)now & ~(byte)severed);
            severed = now;

            if (added == Physical.DismembermentRegion.None)
                return;

            // Played at the body rather than at the limb, which may already
            // be a separate physical object.
            var body = Body;
            InnEffects.Play("BloodSplash", body);
            InnSounds.PlayAt("Sever", body, 1f, 0.06f);

            // Parts are looked up lazily on the first severing and then reused; inactive children
            // are included.
            if (parts == null)
                parts = GetComponentsInChildren<Physical.DismembermentPart>(true);

            foreach (var part in parts)
            {
                if (part && (added & part.Region) != 0 && part.TryGetStump(out var stump, out var position, out var normal))
                    BloodFountain.Spawn(stump, position, normal, StumpFountainSeconds, 1f);
            }
        }
    }

    /// <summary>
    /// Short lines on the local HUD, each shown for a few seconds.
    ///
    /// Client-local and not networked. Other systems report through
    /// HudMessageLog.Post.
    /// </summary>
    public sealed class HudMessageLog : MonoBehaviour
    {
        readonly struct Entry
        {
            public Entry(string text, float expiresAt)
            {
                Text = text;
                ExpiresAt = expiresAt;
            }

            public string Text { get; }
            public float ExpiresAt { get; }
        }

        [SerializeField] TMPro.TMP_Text label;
        [SerializeField, Min(0.5f)] float messageSeconds = 2f;

        [Tooltip("Beyond this the oldest is dropped immediately, without waiting for it to expire.")]
        [SerializeField, Min(1)] int maximumVisible = 5;

        /// <summary>
        /// Static so that posting works before any log exists; each log drains the shared list in
        /// Update. With two logs, only the first to update shows the lines.
        /// </summary>
        static readonly List<string> Pending = new();
        readonly List<Entry> entries = new();

        bool dirty = true;

        /// <summary>Post a local HUD line, shown until it expires.</summary>
        public static void Post(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
                Pending.Add(message);
        }

        public static void Clear() => Pending.Clear();

        void Awake()
        {
            if (!label)
                label = GetComponentInChildren<TMPro.TMP_Text>(true);
        }

        void Update()
        {
            for (int i = 0; i < Pending.Count; i++)
                Add(Pending[i]);

            if (Pending.Count > 0)
                Pending.Clear();

            // Unscaled time keeps messages expiring while the game is paused or slowed.
            var now = Time.unscaledTime;
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                if (entries[i].ExpiresAt <= now)
                {
                    entries.RemoveAt(i);
                    dirty = true;
                }
            }

            if (!dirty)
                return;

            dirty = false;
            Render();
        }

        void Add(string message)
        {
            entries.Add(new Entry(message, Time.unscaledTime + messageSeconds));

            // A maximum below one still keeps one line. The oldest entries sit at the front.
            while (entries.Count > Mathf.Max(1, maximumVisible))
                entries.RemoveAt(0);

            dirty = true;
        }

        void Render()
        {
            if (!label)
                return;

            if (entries.Count == 0)
            {
                label.text = string.Empty;
                return;
            }

            var text = new System.Text.StringBuilder();
            for (int i = 0; i < entries.Count; i++)
            {
                if (i > 0)
                    text.Append('\n');

                text.Append(entries[i].Text);
            }

            label.text = text.ToString();
        }

        /// <summary>How many lines are shown after adding one to this many.</summary>
        public static int VisibleAfterAdd(int current, int maximum)
        {
            // This mirrors the cap in Add. Example: 5 shown with a maximum of 5 stays at 5, and 2
            // becomes 3.
            return Mathf.Min(Mathf.Max(1, maximum), Mathf.Max(0, current) + 1);
        }
    }
    /// <summary>
    /// A sound where an object lands or strikes, heard by everyone around.
    ///
    /// Placed on the object, so a coin, a ladle and a mug all make their own
    /// sound. Server collisions drive it and an observer RPC plays it.
    /// </summary>
    public sealed class ImpactSounds : global::PurrNet.NetworkBehaviour
    {
        [Tooltip("Sound id prefix in Resources/Sounds; a take number is appended.")]
        [SerializeField] string clip = "CoinClink";
        [SerializeField, Min(1)] int variants = 4;

        [Tooltip("Impact impulse below which nothing is heard, so resting contacts stay silent.")]
        [SerializeField, Min(0f)] float minimumImpulse = 0.3f;

        [Tooltip("Impulse at which the sound is at full volume.")]
        [SerializeField, Min(0.01f)] float loudImpulse = 4f;

        [Tooltip("Seconds between sounds, so a skittering coin is a few clinks and not a buzz.")]
        [SerializeField, Min(0f)] float cooldown = 0.08f;

        float nextAt;
        Physical.PhysicalItem item;

        void Awake()
        {
            item = GetComponent<Physical.PhysicalItem>();
        }

        void OnCollisionEnter(Collision collision)
        {
            HandleCollision(collision, true);
        }

        void OnCollisionStay(Collision collision)
        {
            HandleCollision(collision, false);
        }

        // A staying contact is only heard when it carries a pending dropped
        // sound; otherwise only a new contact sounds, throttled by the cooldown.
        void HandleCollision(Collision collision, bool newContact)
        {
            if (!isServer || collision == null)
                return;
            if (!Perception.CollisionStimulusEmitter.AllowsPhysicalImpact(item))
                return;

            if (item && item.SuppressEmbeddingImpact(collision))
                return;

            if (GetComponent<CleaningToolInteraction>())
                return;

            bool droppedContact = false;
            // A pending drop sound can come from a staying contact as well; when one is pending
            // but this contact is not its contact, nothing plays.
            bool dropped = item && item.ServerTryConsumeDroppedSound(collision, out droppedContact);
            if (dropped && !droppedContact)
                return;
            if (!dropped)
            {
                // Ordinary impacts only sound on a new contact and respect the cooldown; a dropped
                // sound skips both.
                if (!newContact || Time.time < nextAt)
                    return;
            }

            var strength = dropped
                ? DroppedImpactStrength(collision.impulse.magnitude, minimumImpulse, loudImpulse)
                : Perception.CollisionStimulusEmitter.ImpactStrength(
                    collision.impulse.magnitude, minimumImpulse, loudImpulse);
            if (strength <= 0f)
                return;

            // Dropped sounds also start the cooldown, so a drop is followed by a quiet spell.
            nextAt = Time.time + cooldown;
            ImpactObserversRpc(strength);
        }

        // A dropped item is always heard, however soft the landing.
        internal static float DroppedImpactStrength(float impulse, float minimum, float loud) =>
            Mathf.Max(0.01f, Perception.CollisionStimulusEmitter.ImpactStrength(impulse, minimum, loud));

        [global::PurrNet.ObserversRpc(bufferLast: false)]
        void ImpactObserversRpc(float strength)
        {
            InnSounds.PlayAt(variants > 1 ? InnSounds.Variant(clip, variants) : clip,
                transform.position, Mathf.Lerp(0.25f, 1f, strength), 0.08f);
        }
    }
}
