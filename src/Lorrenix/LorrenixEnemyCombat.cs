/*
 * Runs a server-driven enemy guard and its client-side look. On the server, LorrenixEnemyActor
 * picks the nearest eligible player every quarter second. It walks by NavMeshAgent on land, or by
 * stepping its local position across a ship deck. It starts melee or shot wind-ups that later
 * resolve into damage and a recovery state. The attack byte and its start time are SyncVars, so
 * every peer derives arm poses from them against LorrenixWater.Seconds. LorrenixEnemyPresentation
 * reads the same byte each LateUpdate to swap weapon models and show a warning label.
 */
using Actors;
using Mosaic.Audios.Runtime;
using Physical;
using Player;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting;
using Object = UnityEngine.Object;

namespace Lorrenix
{
    [Preserve] public sealed class LorrenixEnemyActor : NetworkBehaviour, IActorLocomotionPresentation, IActorActionPresentation
    {
        /// <summary>Named codes of the replicated attack byte: a wind-up warns, then resolves into its recovery (wind-up + 2).</summary>
        public enum AttackKind : byte { None = 0, Melee = 1, Shot = 2, MeleeRecovery = 3, ShotRecovery = 4 }
        /// <summary>
        /// When set at spawn, the actor parents itself to this ship and moves in its local space
        /// instead of using the NavMeshAgent.
        /// </summary>
        public LorrenixShip SpawnVessel;
        /// <summary>
        /// Replicated copy of SpawnVessel; Update uses it to choose deck movement, and Attacked
        /// uses it to provoke the ship.
        /// </summary>
        public SyncVar<NetworkIdentity> vessel = new();
        /// <summary>
        /// Movement speed in units per second, written by the server and exposed as
        /// PresentationSpeed.
        /// </summary>
        public SyncVar<float> gait = new();
        public SyncVar<byte> attack = new();
        /// <summary>
        /// LorrenixWater.Seconds when the current wind-up or recovery began; it is reset at resolve
        /// so recovery blends count from that moment.
        /// </summary>
        public SyncVar<double> attackStarted = new();
        /// <summary>
        /// Target locked at wind-up; unlike target, it is not re-picked by the quarter-second
        /// search.
        /// </summary>
        private NetworkPlayer attackTarget;
        /// <summary>
        /// Chest point of the target captured at wind-up; a shot only hurts if the target is still
        /// within 1.1 units of it when it resolves.
        /// </summary>
        private Vector3 aimedPoint;
        public AudioClip[] shotClips;
        private NetworkHealth health;
        private NetworkRagdoll ragdoll;
        private UnityEngine.AI.NavMeshAgent agent;
        private Vector3 home;
        /// <summary>
        /// Server-side timestamps in LorrenixWater.Seconds that gate retargeting, melee and shots.
        /// </summary>
        private double nextDecision, nextAttack, nextShot;
        private NetworkPlayer target;
        private bool initialized;
        private bool CanPresentAttack => health && !health.IsDead && (!ragdoll || (!ragdoll.IsRagdolled && !ragdoll.IsRecovering));
        /// <summary>
        /// Pitches the left arm up to 75 degrees during a shot wind-up, then lowers it back over
        /// the recovery.
        /// </summary>
        public Vector3 LeftArmEuler => !CanPresentAttack ? Vector3.zero : attack.value == (byte)AttackKind.Shot ? Vector3.left * 75 * AttackBlend : attack.value == (byte)AttackKind.ShotRecovery ? Vector3.left * 75 * (1 - RecoveryBlend) : Vector3.zero;
        public Vector3 RightArmEuler {
            get {
                if (!CanPresentAttack) return Vector3.zero;
                if (attack.value == (byte)AttackKind.Melee) return new Vector3(-70, 0, 20) * AttackBlend;
                if (attack.value != (byte)AttackKind.MeleeRecovery) return Vector3.zero;
                // Over the recovery's first half the arm swings to (40,0,-15), then returns to
                // rest; at progress .75 the second lerp uses t=.5, giving (20,0,-7.5).
                float progress = RecoveryBlend;
                return progress < .5f ? Vector3.Lerp(new Vector3(-70, 0, 20), new Vector3(40, 0, -15), progress * 2) : Vector3.Lerp(new Vector3(40, 0, -15), Vector3.zero, (progress - .5f) * 2);
            }
        }
        /// <summary>
        /// Smoothed 0..1 ramp over .3 s; 0.15 s after the start, the clamp gives .5 and SmoothStep
        /// also gives .5.
        /// </summary>
        private float AttackBlend => Mathf.SmoothStep(0, 1, Mathf.Clamp01((float)(LorrenixWater.Seconds - attackStarted.value) / .3f));
        /// <summary>
        /// Linear 0..1 over .25 s; the server also uses it to decide when a recovery is over.
        /// </summary>
        private float RecoveryBlend => Mathf.Clamp01((float)(LorrenixWater.Seconds - attackStarted.value) / .25f);
        public int ResolvedAttackCount { get; private set; }
        public NetworkPlayer WarnedTarget => attackTarget;
        public float PresentationSpeed => gait.value;
        private void Awake() { health = GetComponent<NetworkHealth>(); ragdoll = GetComponent<NetworkRagdoll>(); agent = GetComponent<UnityEngine.AI.NavMeshAgent>(); }
        protected override void OnSpawned()
        {
            // Only the server drives this actor; clients just read the SyncVars.
            if (!isServer) return;
            attack.value = (byte)AttackKind.None; attackTarget = null; gait.value = 0; ResolvedAttackCount = 0;
            // New spawns wait half a second before their first melee or shot.
            nextAttack = nextShot = LorrenixWater.Seconds + .5;
            vessel.value = SpawnVessel; home = transform.position;
            // Unsubscribed in OnDespawned.
            health.Damaged += Attacked;
            if (SpawnVessel)
            {
                // Deck guards keep their world pose when parented, and the agent stays off so it
                // cannot fight the local-space movement.
                agent.enabled = false;
                transform.SetParent(SpawnVessel.transform, true);
            }
            else if (UnityEngine.AI.NavMesh.SamplePosition(home, out UnityEngine.AI.NavMeshHit hit, 3, UnityEngine.AI.NavMesh.AllAreas))
            {
                transform.position = hit.position;
                agent.enabled = true;
                home = hit.position;
            }
            else
            {
                // Update retries a 2-unit navmesh sample each frame while the agent is off on
                // land.
                agent.enabled = false;
                Debug.LogError($"Lorrenix guard has no authored navigation surface at {home}", this);
            }
            initialized = true;
        }
        /// <summary>
        /// Pushes the next melee at least half a second out, so a hit interrupts and briefly delays
        /// the guard.
        /// </summary>
        private void Attacked(float amount, DamageHit hit) { if (isServer) { attack.value = (byte)AttackKind.None; attackTarget = null; nextAttack = System.Math.Max(nextAttack, LorrenixWater.Seconds + .5); } if (vessel.value && vessel.value.TryGetComponent(out LorrenixEnemyShip ship)) ship.Provoke(); }
        private void Update()
        {
            LorrenixSessionState state = LorrenixSessionState.Current;
            if (!isServer || !isSpawned || !initialized || !state) return;
            // Death, ragdoll, scene transitions and any phase other than Sailing or Delivering
            // freeze the guard and clear its attack.
            bool inactive = health.IsDead || (ragdoll && (ragdoll.IsRagdolled || ragdoll.IsRecovering)) || state.IsTransitioning;
            inactive |= state.phase.value != LorrenixPhase.Sailing && state.phase.value != LorrenixPhase.Delivering;
            LorrenixShip ship = vessel.value && vessel.value.TryGetComponent(out LorrenixShip parent) ? parent : null;
            if (inactive) { attack.value = (byte)AttackKind.None; attackTarget = null; gait.value = 0; if (agent.enabled) agent.enabled = false; return; }
            // While an attack is in progress the guard stands still and does nothing else this
            // frame.
            if (attack.value != (byte)AttackKind.None)
            {
                gait.value = 0;
                if (agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
                // Codes 3 and up are recoveries; they return to None once the .25 s blend
                // completes.
                if (attack.value >= (byte)AttackKind.MeleeRecovery) { if (RecoveryBlend >= 1) attack.value = (byte)AttackKind.None; return; }
                ResolveWindup(); return;
            }
            // Re-enables navigation on land after the agent was turned off, for example by an
            // inactive period.
            if (!ship && !agent.enabled && UnityEngine.AI.NavMesh.SamplePosition(transform.position, out UnityEngine.AI.NavMeshHit resumeHit, 2, UnityEngine.AI.NavMesh.AllAreas)) { transform.position = resumeHit.position; agent.enabled = true; }
            
            if (LorrenixWater.Seconds >= nextDecision)
            {
                nextDecision = LorrenixWater.Seconds + .25;
                target = null;
                // Search radius: 45 units on a ship, 35 on land; the nearest qualifying player
                // wins.
                float best = ship ? 45 : 35;
                // On a ship, players are only considered when a LorrenixEnemyShip on it reports
                // hostile true; otherwise target stays null and the guard idles.
                if (!ship || ship.GetComponent<LorrenixEnemyShip>() is { hostile: { value: true } }) foreach (NetworkPlayer candidate in NetworkPlayer.LivePlayers) if (candidate && !candidate.IsDead && !(candidate.GetComponent<LorrenixSwimmer>() is {Incapacitated: true})) { float distance = Vector3.Distance(transform.position, candidate.transform.position); if (distance < best) { target = candidate; best = distance; } }
                // Land guards chase the target, or walk back home when none was found.
                if (!ship && agent.enabled && agent.isOnNavMesh) { agent.isStopped = false; agent.SetDestination(target ? target.transform.position : home); }
            }
            
            // Sampled in the same space the guard moves in, so gait can be derived from the
            // frame's displacement.
            Vector3 previous = ship ? transform.localPosition : transform.position;
            if (ship)
            {
                // Deck guards only chase targets standing inside the ship's bounds.
                if (target && ship.Contains(target.transform.position))
                {
                    // Desired spot in ship space at the fixed deck height of .9.
                    Vector3 desired = ship.transform.InverseTransformPoint(target.transform.position); desired.y = .9f;
                    Vector3 next = transform.localPosition;
                    // The guard stops once within 1.3 units horizontally of the target.
                    if (Vector2.Distance(new Vector2(next.x,next.z), new Vector2(desired.x,desired.z)) > 1.3f)
                    {
                        // Moves at most 2 units per second.
                        Vector3 step = Vector3.ClampMagnitude(desired - next, Time.deltaTime * 2);
                        // When blocked, it tries a perpendicular sidestep one way, then the other;
                        // if both are blocked it stays put this frame.
                        if (DeckBlocked(ship, next, step)) { Vector3 side = new(-step.z, 0, step.x); if (!DeckBlocked(ship, next, side)) next += side; else if (!DeckBlocked(ship, next, -side)) next -= side; }
                        else next += step;
                    }
                    // Keeps the guard on the deck area: x within ±1.45 and z within ±3.5.
                    next.x = Mathf.Clamp(next.x, -1.45f, 1.45f); next.z = Mathf.Clamp(next.z, -3.5f, 3.5f); next.y = .9f;
                    transform.localPosition = next;
                }
                // The Max guard avoids dividing by a zero frame time.
                gait.value = Vector3.Distance(previous, transform.localPosition) / Mathf.Max(.001f, Time.deltaTime);
            }
            else gait.value = agent.enabled && agent.isOnNavMesh ? agent.velocity.magnitude : 0;
            if (!target) return;
            Vector3 facing = target.transform.position - transform.position; facing.y = 0;
            // Turns only around the vertical axis (ship up on deck), easing in at 10×deltaTime per
            // frame.
            if (facing.sqrMagnitude > .01f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(facing, ship ? ship.transform.up : Vector3.up), Time.deltaTime * 10);
            float distanceToTarget = Vector3.Distance(transform.position, target.transform.position);
            // Within 1.8 units only melee is considered, on a 1.5 s cooldown; farther targets up
            // to 30 units get a shot every 5 s.
            if (distanceToTarget < 1.8f) { if (LorrenixWater.Seconds >= nextAttack && Visible(target, 2.2f)) { nextAttack = LorrenixWater.Seconds + 1.5; BeginWindup((byte)AttackKind.Melee); } }
            else if (distanceToTarget < 30 && LorrenixWater.Seconds >= nextShot && Visible(target, 32)) { nextShot = LorrenixWater.Seconds + 5; BeginWindup((byte)AttackKind.Shot); }
        }
        /// <summary>
        /// Captures the target and aim point now; Update only calls this after checking target is
        /// non-null.
        /// </summary>
        private void BeginWindup(byte kind) { attackTarget = target; aimedPoint = target.transform.position + Vector3.up * .8f; attackStarted.value = LorrenixWater.Seconds; attack.value = kind; Debug.Log($"LORRENIX AI windup={kind} target={target.Username} seconds={attackStarted.value:0.000}"); }
        private void ResolveWindup()
        {
            NetworkPlayer target = attackTarget;
            // Cancels the wind-up with no recovery if the locked target died, vanished or is
            // incapacitated.
            if (!target || target.IsDead || (target.GetComponent<LorrenixSwimmer>() is {Incapacitated: true})) { attack.value = (byte)AttackKind.None; attackTarget = null; return; }
            byte kind = attack.value;
            // Melee lands after .65 s of wind-up, a shot after 1.1 s.
            if (LorrenixWater.Seconds - attackStarted.value < (kind == (byte)AttackKind.Melee ? .65 : 1.1)) return;
            Debug.Log($"LORRENIX AI resolve={kind} elapsed={LorrenixWater.Seconds - attackStarted.value:0.000} target={target.Username}");
            // Adding 2 turns a wind-up code into its recovery code; the clock restarts so the
            // recovery blend counts from here, and the recovery plays even if the attack misses.
            attack.value = (byte)(kind + 2); attackStarted.value = LorrenixWater.Seconds; attackTarget = null;
            float range = kind == (byte)AttackKind.Melee ? 2.2f : 32f;
            // Range and line of sight are checked again at resolve, so stepping away or behind
            // cover avoids the hit.
            if (Vector3.Distance(transform.position, target.transform.position) > range || !Visible(target, range)) return;
            Vector3 aimed = target.transform.position + Vector3.up * .8f;
            // The tracer always goes to the point aimed at wind-up. If the target moved more than
            // 1.1 units from it, the shot misses; a 2-unit sidestep shows the tracer but does no
            // damage.
            if (kind == (byte)AttackKind.Shot) { LorrenixOstrich.FrightenNearby(transform.position + Vector3.up * 1.2f, 25, .35f); ShotObserversRpc(transform.position + Vector3.up * 1.2f, aimedPoint); if (Vector3.Distance(aimed, aimedPoint) > 1.1f) return; }
            NetworkHealth targetHealth = target.GetComponent<NetworkHealth>(); if (!targetHealth) return;
            // Melee deals 8, a shot 12, pushed away from the guard.
            targetHealth.ServerApplyDamage(new DamageHit(kind == (byte)AttackKind.Melee ? 8 : 12, target.transform.position, (target.transform.position - transform.position).normalized, DismembermentRegion.None));
            ResolvedAttackCount++;
        }
        /// <summary>
        /// Shared by DeckBlocked and Visible; casts report at most 32 hits.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[32];
        /// <summary>
        /// Capsule-casts a body-sized shape (radius .26, from .35 to 1.45 above the feet) along the
        /// step. Own colliders and floor-like surfaces, whose normal has a dot of .65 or more with
        /// ship up, do not block.
        /// </summary>
        private bool DeckBlocked(LorrenixShip ship, Vector3 local, Vector3 step)
        {
            Vector3 body = ship.transform.TransformPoint(local), move = ship.transform.TransformVector(step);
            // A near-zero move cannot be blocked.
            if (move.sqrMagnitude < 1e-6f) return false;
            int count = Physics.CapsuleCastNonAlloc(body + ship.transform.up * .35f, body + ship.transform.up * 1.45f, .26f, move.normalized, hits, move.magnitude + .03f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++) if (hits[i].collider && !hits[i].transform.IsChildOf(transform) && Vector3.Dot(hits[i].normal, ship.transform.up) < .65f) return true;
            return false;
        }
        /// <summary>
        /// Casts from 1.2 above the guard toward the victim's chest, stopping at range or just past
        /// the victim; the nearest hit that is not the guard must belong to the victim.
        /// </summary>
        private bool Visible(NetworkPlayer victim, float range)
        {
            Vector3 origin = transform.position + transform.up * 1.2f, direction = victim.transform.position + Vector3.up * .8f - origin;
            int count = Physics.RaycastNonAlloc(origin, direction.normalized, hits, Mathf.Min(range, direction.magnitude + .2f), ~0, QueryTriggerInteraction.Ignore);
            float nearest = float.PositiveInfinity; Collider nearestCollider = null;
            for (int i = 0; i < count; i++) { RaycastHit hit = hits[i]; if (hit.collider && !hit.transform.IsChildOf(transform) && hit.distance < nearest) { nearest = hit.distance; nearestCollider = hit.collider; } }
            return nearestCollider && nearestCollider.GetComponentInParent<NetworkPlayer>() == victim;
        }
        /// <summary>
        /// runLocally also draws the tracer on the calling server or host, and it lasts a tenth of
        /// a second.
        /// </summary>
        [ObserversRpc(runLocally: true)] private void ShotObserversRpc(Vector3 origin, Vector3 endpoint)
        {
            GameObject trace = new("Enemy pistol tracer");
            LineRenderer line = trace.AddComponent<LineRenderer>(); line.sharedMaterial = LorrenixPresentation.RopeMaterial; line.positionCount = 2; line.SetPosition(0, origin); line.SetPosition(1, endpoint); line.widthMultiplier = .025f; Color tracer = new(1, .7f, .3f); line.endColor = tracer; line.startColor = tracer;
            Destroy(trace, .1f);
            // Plays a random clip at the muzzle only when clips are assigned and an audio service
            // exists.
            if (shotClips is { Length: > 0 } && AudioSystem.Service != null) AudioSystem.Service.Play(new Mosaic.Audios.Runtime.Core.Requests.Abstractions.AudioRequest { Key = "Lorrenix/EnemyPistol", ChannelKey = "SFX", Clip = shotClips[UnityEngine.Random.Range(0, shotClips.Length)], SourceData = new Mosaic.Audios.Runtime.Core.Requests.Abstractions.AudioSourceData { Position = origin, SpatialBlend = 1, BaseVolume = .35f, MinDistance = 3, MaxDistance = 100 } });
        }
        /// <summary>
        /// Clears targets and the damage subscription so a respawn starts from OnSpawned's state.
        /// </summary>
        protected override void OnDespawned() { initialized = false; attackTarget = null; target = null; if (health) health.Damaged -= Attacked; base.OnDespawned(); }
    }
    public sealed class LorrenixEnemyPresentation : MonoBehaviour
    {
        public GameObject pistol, cutlass;
        public TMP_Text warning;
        private LorrenixEnemyActor actor;
        private Physical.NetworkHealth health;
        private Physical.NetworkRagdoll ragdoll;
        private void Awake() { actor = GetComponent<LorrenixEnemyActor>(); health = GetComponent<Physical.NetworkHealth>(); ragdoll = GetComponent<Physical.NetworkRagdoll>(); }
        private void LateUpdate()
        {
            if (!actor || !health) return;
            bool sensible = !health.IsDead && (!ragdoll || (!ragdoll.IsRagdolled && !ragdoll.IsRecovering));
            // The pistol shows only during shot wind-up and recovery; the cutlass shows at every
            // other time, idle included.
            if (pistol) pistol.SetActive(sensible && (actor.attack.value == (byte)LorrenixEnemyActor.AttackKind.Shot || actor.attack.value == (byte)LorrenixEnemyActor.AttackKind.ShotRecovery));
            if (cutlass) cutlass.SetActive(sensible && actor.attack.value != (byte)LorrenixEnemyActor.AttackKind.Shot && actor.attack.value != (byte)LorrenixEnemyActor.AttackKind.ShotRecovery);
            if (!warning) return;
            Camera camera = NetworkPlayer.LocalViewCamera;
            // The warning appears only during wind-ups, not recoveries, and only within 35 units
            // of the local view camera.
            bool show = sensible && (actor.attack.value == (byte)LorrenixEnemyActor.AttackKind.Melee || actor.attack.value == (byte)LorrenixEnemyActor.AttackKind.Shot) && camera && Vector3.Distance(camera.transform.position, warning.transform.position) < 35;
            warning.enabled = show; if (!show) return;
            // Billboards toward the camera; orange means melee, light blue means a shot.
            warning.transform.rotation = camera.transform.rotation; warning.color = actor.attack.value == (byte)LorrenixEnemyActor.AttackKind.Melee ? new Color(1,.65f,.2f) : new Color(.5f,.85f,1);
        }
    }
}
