/*
 * Lays down a body's blood stains, and does this only on the server. Death and severing events
 * spill a heavy pool with light splashes around it. Update drops light stains along the path of a
 * dead body that is dragged or carried fast enough, and along and under a detached part for a
 * limited stretch of game time. Each stain is found by a StainSurface cast and spawned over the
 * network. If the stain has a BloodStainPlacement, that component is fitted to the hit. If it has
 * Evidence, that is tagged with this body's group. A pool count and one trail-distance budget
 * shared by both trail paths stop a body from bleeding without end.
 */
using PurrNet;
using Physical;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// Spills a body's blood as evidence.
    ///
    /// A death or a severed part leaves a heavy pool with lighter splashes around it. A dead body that is
    /// dragged, or carried at a run, leaves a trail of light stains on the floor beneath it. A detached part
    /// keeps bleeding for a while, both along the way it moves and in drips where it lies.
    /// </summary>
    public sealed class BloodSource : NetworkBehaviour
    {
        // How often the horizontal speed of the body is measured, in seconds of Time.time.
        const float SpeedSampleSeconds = 0.25f;

        // How far below a carried body, or a detached part, a stain is still placed.
        const float DripDepth = 4f;

        /// <summary>
        /// The serialized tuning values below are read only when no InnCleaningConfig is assigned.
        /// The matching properties clamp each one to its Min floor.
        /// </summary>
        [SerializeField, Tooltip("Pools one body may leave, so repeated severing does not carpet the room.")]
        [HideInInspector]
        [Min(1)]
        int maximumStains = 20;

        [SerializeField]
        [HideInInspector]
        [Min(0f)]
        float scatterRadius = 0.9f;

        /// <summary>
        /// The default is 0.25 × 2.4, or 0.6 m between trail stains.
        /// </summary>
        [SerializeField, Tooltip("Metres the remains travel between trail stains.")]
        [HideInInspector]
        [Min(0.1f)]
        float trailSpacing = SpeedSampleSeconds * 2.4f;

        [SerializeField, Tooltip("Metres of trail one body leaves before it has bled out. Only movement that bleeds counts.")]
        [HideInInspector]
        [Min(0f)]
        float maximumTrailDistance = 10f;

        [SerializeField, Tooltip("How close a dragged body must be to the floor to smear it. A body lifted clear of it leaves no trail.")]
        [HideInInspector]
        [Min(0.05f)]
        float floorContactHeight = 0.6f;

        [SerializeField, Tooltip("Horizontal speed, in m/s, at which a carried part drips: between a laden walk (3.8) and a laden sprint (5.7).")]
        [HideInInspector]
        [Min(0.1f)]
        float runningSpeed = 5f;

        [SerializeField, Tooltip("Smaller splashes thrown out around the pool when a body dies, and when a part is cut off.")]
        [HideInInspector]
        [Range(0, 12)]
        int deathSplats = 7;

        [SerializeField, Range(0, 12)]
        [HideInInspector]
        int severSplats = 3;

        [SerializeField]
        InnCleaningConfig config;

        [SerializeField]
        NetworkHealth health;

        [SerializeField]
        NetworkDismemberment dismemberment;

        [SerializeField]
        NetworkRagdoll ragdoll;

        [SerializeField]
        RagdollHandle dragHandle;

        [SerializeField, Tooltip("Set on a carried part. It bleeds while dragged, or while carried at a run.")]
        PhysicalItem item;

        [SerializeField, Tooltip("Left along the floor while the remains are moved. Minor evidence.")]
        GameObject lightStainPrefab;

        [SerializeField, Tooltip("Spawned on a death or a severed limb. Confirms a crime on sight.")]
        GameObject heavyStainPrefab;

        [SerializeField, Tooltip("This body's own evidence, switched on when it becomes a corpse. Left off while alive, or every guest in the room would read as a murder victim.")]
        Evidence corpseEvidence;

        DetachedBodyPart detachedPart;
        /// <summary>
        /// Counts only the wound pools that actually landed. A death or sever whose pool found no
        /// surface does not use up MaximumWoundPools.
        /// </summary>
        int stains;
        /// <summary>
        /// Horizontal metres of trail already laid. The dragged-body path and the detached-part
        /// path share this value, and MaximumTrailDistance caps it.
        /// </summary>
        float trailedDistance;

        /// <summary>
        /// The next trail step is measured from this point. It is reset to the body whenever no
        /// trail is laid, so movement off the floor is never stamped later as one long step.
        /// </summary>
        Vector3 lastTrailPoint;
        /// <summary>
        /// speedSamplePoint, speedSampleTime and speed form a coarse horizontal speedometer that
        /// SampleSpeed refreshes about every SpeedSampleSeconds.
        /// </summary>
        Vector3 speedSamplePoint;
        float speedSampleTime;
        float speed;
        /// <summary>
        /// Built on spawn from the entity id and handed to each stain's Evidence, so every stain is
        /// grouped with this body.
        /// </summary>
        string groupId;
        InnDayCycle clock;
        /// <summary>
        /// Game-clock seconds at which a detached part began bleeding. It stays zero until an
        /// InnDayCycle with a clock is found.
        /// </summary>
        double detachedBleedStartedAt;
        double nextStationaryDripAt;

        public InnCleaningConfig Config => config;
        public int BurstSprayStains => config ? config.BurstSprayStains : GuestActor.DefaultBurstSprayStains;
        public int BurstRoomStains => config ? config.BurstRoomStains : 1000;

        const float SpillReach = 3f;
        const float PoolDrift = 0.35f;
        const float BurstReach = 10f;

        int MaximumWoundPools => config ? config.MaximumWoundPools : Mathf.Max(1, maximumStains);
        int DeathSplashes => config ? config.DeathSplashes : Mathf.Max(0, deathSplats);
        int SeverSplashes => config ? config.SeverSplashes : Mathf.Max(0, severSplats);
        float SplashScatterRadius => config ? config.SplashScatterRadius : Mathf.Max(0f, scatterRadius);
        float TrailSpacing => config ? config.TrailSpacing : Mathf.Max(0.1f, trailSpacing);
        float MaximumTrailDistance => config ? config.MaximumTrailDistance : Mathf.Max(0f, maximumTrailDistance);
        float FloorContactHeight => config ? config.FloorContactHeight : Mathf.Max(0.05f, floorContactHeight);
        float CarriedDripSpeed => config ? config.CarriedDripSpeed : Mathf.Max(0.1f, runningSpeed);
        float DetachedPartBleedHours => config ? config.DetachedPartBleedHours : 6f;
        float StationaryDripGameMinutes => config ? config.StationaryDripGameMinutes : 30f;
        float NearbyBloodRadius => config ? config.NearbyBloodRadius : 0.25f;

        /// <summary>
        /// Fills any unassigned references from this GameObject. detachedPart is always looked up,
        /// and its presence sends Update down the detached-part path.
        /// </summary>
        void Awake()
        {
            if (!health) health = GetComponent<NetworkHealth>();
            if (!dismemberment) dismemberment = GetComponent<NetworkDismemberment>();
            if (!ragdoll) ragdoll = GetComponent<NetworkRagdoll>();
            if (!dragHandle) dragHandle = GetComponent<RagdollHandle>();
            if (!item) item = GetComponent<PhysicalItem>();
            detachedPart = GetComponent<DetachedBodyPart>();
        }

        protected override void OnSpawned()
        {
            // Only the server subscribes to events and tracks the trail, so on clients groupId and
            // the trail state stay unset.
            if (!isServer) return;

            groupId = $"blood:{GetEntityId()}";
            // Starting both reference points at the body keeps the first trail step and the first
            // speed sample from being measured from the origin.
            lastTrailPoint = speedSamplePoint = BodyPosition;
            speedSampleTime = Time.time;
            if (detachedPart) BeginDetachedBleeding();
            if (health) health.Died += OnDied;
            if (dismemberment) dismemberment.PartSevered += OnSevered;
        }

        protected override void OnDespawned()
        {
            if (health) health.Died -= OnDied;
            if (dismemberment) dismemberment.PartSevered -= OnSevered;
            base.OnDespawned();
        }

        void OnDied()
        {
            if (isServer && corpseEvidence) corpseEvidence.ServerSetActive(true);

            // The trail starts where the body fell.
            lastTrailPoint = BodyPosition;
            // Once the pool cap is reached, a death still resets the trail start but spills
            // nothing more.
            if (stains >= MaximumWoundPools) return;
            if (SpillFromWound(DeathSplashes)) stains++;
        }

        void OnSevered(DismembermentRegion region, DismembermentCause cause)
        {
            if (stains >= MaximumWoundPools) return;
            if (SpillFromWound(SeverSplashes)) stains++;
        }

        void Update()
        {
            if (!isServer) return;
            // A living body does nothing here, while a detached part bleeds regardless of health.
            if (!detachedPart && (!health || !health.IsDead)) return;

            var body = BodyPosition;
            // Speed is sampled before branching, so the carried check below always reads a recent
            // value.
            SampleSpeed(body);

            if (detachedPart)
            {
                UpdateDetachedBleeding(body);
                return;
            }

            // A RagdollHandle counts as dragged while anyone holds it. Without a handle, the
            // PhysicalItem's Dragged state decides.
            bool dragged = dragHandle ? dragHandle.ActiveUsers > 0
                                      : item && item.State == PhysicalItemState.Dragged;
            // Carrying bleeds only in the active hand at CarriedDripSpeed or faster. At the
            // default 5 m/s, a laden walk at 3.8 leaves nothing and a sprint at 5.7 drips.
            bool carried = item && item.IsInActiveHand && speed >= CarriedDripSpeed;
            // A dragged body must be within FloorContactHeight of a surface and a carried one
            // within DripDepth. Otherwise the trail point just follows the body.
            if (!(dragged || carried) || !TryFindFloor(body, carried ? DripDepth : FloorContactHeight, out _))
            {
                lastTrailPoint = body;
                return;
            }
            // Only horizontal distance counts, so lifting or lowering the body adds nothing. A
            // step shorter than TrailSpacing keeps lastTrailPoint, letting movement accumulate.
            if (!ShouldLeaveTrail((Vector3.ProjectOnPlane(body - lastTrailPoint, Vector3.up)).magnitude,
                                  TrailSpacing, trailedDistance, MaximumTrailDistance, true))
                return;

            // The last step is trimmed to the budget left. For example, with 9.8 of 10 m used and
            // a 0.6 m step, 0.2 m is counted and the stain lands a third of the way along.
            float consumedStep = ConsumeTrailStep(lastTrailPoint, body, trailedDistance,
                MaximumTrailDistance, out var stampPoint);
            lastTrailPoint = body;
            trailedDistance += consumedStep;
            body = stampPoint;
            // The cast reaches 0.2 m past the floor-check depth, so it still hits the floor that
            // was found above.
            Place(lightStainPrefab, body, Vector3.down, (carried ? DripDepth : FloorContactHeight) + 0.2f);
        }

        /// <summary>
        /// Waits for an InnDayCycle with a running clock. Once that exists, the first stationary
        /// drip is due immediately.
        /// </summary>
        void BeginDetachedBleeding()
        {
            if (!clock) clock = FindFirstObjectByType<InnDayCycle>();
            if (!clock || !clock.HasClock) return;
            detachedBleedStartedAt = clock.MonotonicGameSeconds;
            nextStationaryDripAt = detachedBleedStartedAt;
        }

        void UpdateDetachedBleeding(Vector3 body)
        {
            if (!clock) clock = FindFirstObjectByType<InnDayCycle>();
            if (!clock || !clock.HasClock) return;
            // A zero next-drip time is read as bleeding not yet started, for instance when the
            // clock was missing at spawn.
            if (nextStationaryDripAt <= 0d) BeginDetachedBleeding();
            // The game-hour window (6 hours by default) and the shared trail budget both end all
            // bleeding, stationary drips included.
            if (!CanDetachedPartBleed(clock.MonotonicGameSeconds - detachedBleedStartedAt,
                                      DetachedPartBleedHours, trailedDistance, MaximumTrailDistance))
                return;

            if (ShouldLeaveTrail((Vector3.ProjectOnPlane(body - lastTrailPoint, Vector3.up)).magnitude,
                                 TrailSpacing, trailedDistance, MaximumTrailDistance, true))
            {
                float consumedStep = ConsumeTrailStep(lastTrailPoint, body, trailedDistance,
                    MaximumTrailDistance, out var stampPoint);
                lastTrailPoint = body;
                trailedDistance += consumedStep;
                // The skip flag stops a part from stacking stains within NearbyBloodRadius of
                // blood that is already dirty.
                Place(lightStainPrefab, stampPoint, Vector3.down, DripDepth, true);
            }
            if (clock.MonotonicGameSeconds < nextStationaryDripAt) return;

            // At the default 30 game minutes, a resting part drips once per 1800 game seconds.
            nextStationaryDripAt = clock.MonotonicGameSeconds + StationaryDripGameMinutes * 60d;
            // Drips scatter within 1.5 × NearbyBloodRadius, which is 0.375 m by default and never
            // less than 0.05 m.
            float radius = Mathf.Max(0.05f, NearbyBloodRadius * 1.5f);
            var offset = Random.insideUnitCircle * radius;
            var puddle = body + new Vector3(offset.x, 0f, offset.y);
            Place(lightStainPrefab, puddle, Vector3.down, DripDepth, true);
        }

        /// <summary>
        /// Averages speed over windows of at least SpeedSampleSeconds, and keeps the old value
        /// between windows. For example, 1.3 m covered in 0.26 s gives 5 m/s.
        /// </summary>
        void SampleSpeed(Vector3 body)
        {
            float elapsed = Time.time - speedSampleTime;
            if (elapsed < SpeedSampleSeconds) return;
            speed = Vector3.ProjectOnPlane(body - speedSamplePoint, Vector3.up).magnitude / elapsed;
            speedSamplePoint = body;
            speedSampleTime = Time.time;
        }

        /// <summary>
        /// The cast starts 0.1 m above the point and is 0.1 m longer, so a body resting right on
        /// the floor still hits it.
        /// </summary>
        bool TryFindFloor(Vector3 from, float depth, out Vector3 point)
        {
            point = default;
            if (!StainSurface.TryFind(from + Vector3.up * 0.1f, Vector3.down, depth + 0.1f, transform,
                                      out var surface))
                return false;

            point = surface.point;
            return true;
        }

        /// <summary>
        /// Prefers the ragdoll pelvis, then the first of a detached part's bodies, then this
        /// transform.
        /// </summary>
        Vector3 BodyPosition
        {
            get
            {
                if (ragdoll && ragdoll.Pelvis)
                    return ragdoll.Pelvis.position;

                var bodies = detachedPart ? detachedPart.Bodies : null;
                if (bodies is { Length: > 0 } && bodies[0]) return bodies[0].position;
                return transform.position;
            }
        }

        /// <summary>
        /// Returns whether the heavy pool landed. Splashes are placed too, but they do not decide
        /// the result.
        /// </summary>
        bool SpillFromWound(int splats)
        {
            var body = BodyPosition;

            // Mostly under the body.
            var offset = Random.insideUnitCircle * PoolDrift;
            var center = body + new Vector3(offset.x, 0f, offset.y);

            // If something lies between the body and the drifted pool centre, the pool starts there instead.
            var toCenter = center - body;
            // Casts from the body toward the drifted centre, so a pool never starts on the far
            // side of a wall or object.
            if (StainSurface.TryFind(body, toCenter, toCenter.magnitude, transform, out var between))
                center = between.point + between.normal * 0.01f;

            bool pooled = Place(heavyStainPrefab, center, Vector3.down, SpillReach);

            // The splashes go on their own heading, wider than the pool, each placed by what it lands on.
            for (int i = 0; i < splats; i++)
            {
                // Offsets reach 1.6 × SplashScatterRadius, with a floor of 0.1. A radius of 0.9
                // gives 1.44, which tilts a splash up to about 55° from straight down.
                var spread = Random.insideUnitCircle * Mathf.Max(0.1f, SplashScatterRadius * 1.6f);
                Place(lightStainPrefab, body, SplashDirection(spread), SpillReach);
            }

            return pooled;
        }

        /// <summary>
        /// Returns false if this is not the server, the prefab or network manager is missing, no
        /// surface is in reach, or blood is already near when asked to skip.
        /// </summary>
        bool Place(GameObject prefab, Vector3 from, Vector3 direction, float reach,
            bool skipIfAlreadyBloody = false)
        {
            if (!isServer || !prefab || !NetworkManager.main) return false;

            if (!StainSurface.TryFind(from, direction, reach, transform, out var surface)) return false;
            if (skipIfAlreadyBloody && HasBloodNear(surface.point, NearbyBloodRadius)) return false;

            Spawn(prefab, surface);
            return true;
        }

        /// <summary>
        /// Compares squared distances against dirty blood Cleanables only. A negative radius
        /// becomes zero, so only a stain at the exact point matches.
        /// </summary>
        static bool HasBloodNear(Vector3 point, float radius)
        {
            float squared = Mathf.Max(0f, radius) * Mathf.Max(0f, radius);
            foreach (var cleanable in Cleanable.Active)
            {
                if (!cleanable || !cleanable.IsDirty || cleanable.Kind != CleanableKind.Blood) continue;
                if ((cleanable.transform.position - point).sqrMagnitude <= squared) return true;
            }
            return false;
        }

        /// <summary>
        /// Sprays blood in random directions from the body. Each stain is chosen by the surface it lands on:
        /// walls get the wall stain (or a smear when there is none), floors and ceilings a pool or a smear.
        /// </summary>
        public void ServerSpillBurst(int count, GameObject wallStainPrefab)
        {
            if (!isServer) return;

            // Rays start 0.3 m above the body and reach 10 m. A miss or a null prefab is skipped,
            // so fewer than count stains can appear.
            var origin = BodyPosition + Vector3.up * 0.3f;
            for (int i = 0; i < count; i++)
            {
                var direction = Random.onUnitSphere;
                if (!StainSurface.TryFind(origin, direction, BurstReach, transform, out var surface))
                    continue;

                var prefab = BurstStainFor(surface.normal, heavyStainPrefab, lightStainPrefab, wallStainPrefab,
                    Random.value);
                if (!prefab) continue;

                Spawn(prefab, surface);
            }
        }

        /// <summary>
        /// Any normal whose y is under 0.6, ceilings included, gets the wall stain, or the smear
        /// when there is none. Other surfaces get the pool when random01 &lt; 0.45 and the smear
        /// otherwise.
        /// </summary>
        public static GameObject BurstStainFor(Vector3 normal, GameObject pool, GameObject smear,
            GameObject wall, float random01)
        {
            if (normal.y < 0.6f)
                return wall ? wall : smear;

            return random01 < 0.45f ? pool : smear;
        }

        /// <summary>
        /// Each stain gets a random spin about the surface normal. Its placement is initialised
        /// after the network spawn, using the same hit.
        /// </summary>
        void Spawn(GameObject prefab, RaycastHit surface)
        {
            if (!NetworkManager.main) return;

            var instance = Instantiate(prefab, surface.point,
                StainSurface.Rotation(surface.normal, Random.Range(0f, 360f)));

            var placement = instance.GetComponent<BloodStainPlacement>();
            NetworkManager.main.Spawn(instance);
            if (placement) placement.Initialize(surface);

            // Links the stain's evidence to this body.
            if (instance.TryGetComponent<Evidence>(out var evidence))
                evidence.ServerConfigure(evidence.Definition, groupId);
        }

        /// <summary>
        /// Direction for a splash: straight down, plus a side offset.
        /// </summary>
        public static Vector3 SplashDirection(Vector2 spread) => new Vector3(spread.x, -1f, spread.y).normalized;

        /// <summary>
        /// Returns the horizontal metres counted toward the cap, and through endpoint the point
        /// where that counted part ends. Height is interpolated too. Zero travel returns previous.
        /// </summary>
        public static float ConsumeTrailStep(Vector3 previous, Vector3 current, float consumed,
            float maximum, out Vector3 endpoint)
        {
            float travelled = Vector3.ProjectOnPlane(current - previous, Vector3.up).magnitude;
            float remaining = Mathf.Max(0f, maximum - consumed);
            float used = Mathf.Min(travelled, remaining);
            endpoint = Vector3.Lerp(previous, current, travelled > 0f ? used / travelled : 0f);
            return used;
        }

        /// <summary>
        /// Spacing is raised to at least 0.1 m, and a negative maximum is treated as zero, which
        /// means no trail.
        /// </summary>
        public static bool ShouldLeaveTrail(float travelled, float spacing, float trailedDistance,
            float maximumDistance, bool bleeding)
            => bleeding && trailedDistance < Mathf.Max(0f, maximumDistance)
               && travelled >= Mathf.Max(0.1f, spacing);

        /// <summary>
        /// Negative elapsed time is refused. 6 hours gives a window of 21,600 game seconds.
        /// </summary>
        public static bool CanDetachedPartBleed(double elapsedGameSeconds, float maximumHours,
            float trailedDistance, float maximumDistance)
            => elapsedGameSeconds >= 0d
               && elapsedGameSeconds < Mathf.Max(0f, maximumHours) * 3600d
               && trailedDistance < Mathf.Max(0f, maximumDistance);
    }
}
