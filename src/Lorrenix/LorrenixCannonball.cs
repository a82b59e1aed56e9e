/*
 * Simulates a cannonball over the network, with the server running real rigidbody physics and the
 * clients only following. Each fixed step the server publishes the ball's position through a
 * synced value. The shot ends on whichever comes first: a sweep hit, a physics collision, a water
 * crossing or an eight-second timeout. On clients the body is kinematic with its collider off, and
 * it eases toward the synced position. Hits damage the health, hull, cargo and loot components
 * found above the struck collider, then an observer RPC plays effects and the ball despawns.
 */
using Physical;
using PurrNet;
using UnityEngine;

namespace Lorrenix
{
    [UnityEngine.Scripting.Preserve]
    public sealed class LorrenixCannonball : NetworkBehaviour
    {
        /// <summary>
        /// Server position from the previous fixed step; the sweep starts here so a fast ball
        /// cannot pass through thin colliders between steps.
        /// </summary>
        public SyncVar<Vector3> position = new();
        public bool crewFired;
        public Vector3 launchVelocity;
        public LorrenixShip sourceVessel;
        Rigidbody body;
        /// <summary>
        /// Server deadline on the LorrenixWater.Seconds clock, set at spawn.
        /// </summary>
        double expires;
        bool resolved, initialized;
        /// <summary>
        /// Reused buffer for sweep results, so no array is allocated each step.
        /// </summary>
        readonly RaycastHit[] sweepHits = new RaycastHit[48];

        void Awake() => body = GetComponent<Rigidbody>();

        protected override void OnSpawned()
        {
            resolved = false;
            if (isServer)
            {
                body.isKinematic = false; body.linearVelocity = launchVelocity;
                // Seeds the synced position so the first sweep starts at the spawn point rather
                // than at the default vector.
                position.value = transform.position;
                expires = LorrenixWater.Seconds + 8;
                Debug.Log($"LORRENIX BALL spawn={body.position} velocity={body.linearVelocity}");
                // Ignores collisions with every collider on the firing ship and on occupants of
                // its rig sockets, so the ball does not hit its own vessel at the muzzle.
                if (sourceVessel)
                {
                    var ball = GetComponent<Collider>();
                    foreach (var c in sourceVessel.GetComponentsInChildren<Collider>())
                        if (c) Physics.IgnoreCollision(ball, c);
                    var rig = sourceVessel.GetComponent<LorrenixEquipmentRig>();
                    if (rig && rig.sockets != null)
                        foreach (var p in rig.sockets)
                            if (p.socket && p.socket.Occupant)
                                foreach (var c in p.socket.Occupant.GetComponentsInChildren<Collider>())
                                    if (c) Physics.IgnoreCollision(ball, c);
                }
            }
            else { body.isKinematic = true; GetComponent<Collider>().enabled = false; }
            // Set last so FixedUpdate and OnCollisionEnter do nothing until spawn setup has run.
            initialized = true;
        }

        protected override void OnDespawned() { initialized = false; base.OnDespawned(); }

        void FixedUpdate()
        {
            if (!isSpawned || !initialized) return;
            if (isServer)
            {
                var session = LorrenixSessionState.Current;
                // During a session transition the ball is removed without dealing damage.
                if (session is { IsTransitioning: true }) { resolved = true; Despawn(); return; }
                var water = LorrenixWater.Current;
                if (!resolved && LorrenixBallistics.Sweep(position.value, body.position, .08f,
                    sweepHits, transform, sourceVessel ? sourceVessel.transform : null, out var hit))
                { Resolve(hit.collider, hit.point); return; }
                if (!resolved && water && body.position.y <= water.Height(body.position))
                {
                    resolved = true;
                    Debug.Log($"LORRENIX BALL water={body.position}");
                    Vector3 a = position.value, b = body.position;
                    // Bisects the step's segment while keeping a above the water and b at or below
                    // it; five halvings leave 1/32 of the step, so a 1 m step places the splash
                    // within about 3 cm.
                    for (int i = 0; i < 5; i++)
                    {
                        var mid = (a + b) * .5f;
                        if (mid.y > water.Height(mid)) a = mid; else b = mid;
                    }
                    WaterImpactObserversRpc(b);
                    Despawn(); return;
                }
                // Updated only after the checks, so the next sweep covers exactly this step's
                // travel.
                position.value = body.position;
                if (LorrenixWater.Seconds >= expires)
                { Debug.Log($"LORRENIX BALL expired={body.position} seconds={LorrenixWater.Seconds:0.000} deadline={expires:0.000}"); Despawn(); }
            }
            else body.MovePosition(Vector3.Lerp(body.position, position.value,
                1 - Mathf.Exp(-25 * Time.fixedDeltaTime)));
        }

        /// <summary>
        /// runLocally makes the server or host play the splash as well.
        /// </summary>
        [ObserversRpc(runLocally: true)]
        void WaterImpactObserversRpc(Vector3 point)
        {
            var water = LorrenixWater.Current;
            var effects = water ? water.GetComponent<LorrenixSeaEffects>() : null;
            if (effects) effects.Splash(point, 1.8f, true);
        }

        void OnCollisionEnter(Collision collision)
        {
            if (!isServer || !isSpawned || !initialized || resolved) return;
            Resolve(collision.collider, collision.GetContact(0).point);
        }


        void Resolve(Collider target, Vector3 point)
        {
            if (resolved) return;
            resolved = true;
            var damageTarget = target.GetComponentInParent<NetworkHealth>();
            Debug.Log($"LORRENIX BALL collision={target.name} point={transform.position}");
            // Crew-fired balls skip player targets; 90 damage is applied along the ball's
            // direction of travel.
            if (damageTarget && (!crewFired || !NetworkHealth.IsPlayerTarget(damageTarget.transform)))
                damageTarget.ServerApplyDamage(new DamageHit(90, point, body.linearVelocity.normalized,
                    DismembermentRegion.Torso));
            // Each component is looked up separately, so one hit can damage a hull, cargo and loot
            // in the same hierarchy.
            var hull = target.GetComponentInParent<LorrenixHull>();
            if (hull) hull.Damage(point, 60);
            var cargo = target.GetComponentInParent<LorrenixCargo>();
            if (cargo) cargo.Damage(90);
            var loot = target.GetComponentInParent<LorrenixLoot>();
            if (loot) loot.Damage(90);
            ImpactObserversRpc(point);
            Despawn();
        }

        [ObserversRpc(runLocally: true)]
        void ImpactObserversRpc(Vector3 point) =>
            LorrenixProjectileEffects.Impact(point, Vector3.up, false, 1f);
    }
}
