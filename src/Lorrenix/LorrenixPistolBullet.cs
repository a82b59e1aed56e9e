/*
 * A networked pistol round that the server moves with physics and that clients smooth toward a
 * synced position. Each server physics step sweeps from the last position to the new one, clipping
 * the segment so total travel stays within MaximumTravel. A hit from the sweep or a collision
 * damages health, cargo, loot or rum components, lights fire along the path, shows an impact to
 * all clients and despawns the round. Reaching water or the travel limit also ends it, and Active
 * counts spawns minus despawns.
 */
using PurrNet;
using PurrNet.Transports;
using Physical;
using Player;
using UnityEngine;
using UnityEngine.Scripting;

namespace Lorrenix
{
  [Preserve]
  public sealed class LorrenixPistolBullet : NetworkBehaviour
  {
    public const float Speed = 160f, MaximumTravel = 80f;
    public static int Active;
    public Vector3 launchVelocity;
    public NetworkPlayer shooter;
    public float damage = 40f;
    /// <summary>
    /// Written by the server after each clear step; clients ease toward it in FixedUpdate.
    /// </summary>
    public SyncVar<Vector3> position = new(default, 0f, false);
    Rigidbody body;
    readonly RaycastHit[] hits = new RaycastHit[48];
    Vector3 previous;
    float travelled;
    bool resolved;

    void Awake() => body = GetComponent<Rigidbody>();
    protected override void OnSpawned()
    {
      // Resets per-spawn state; previous seeds the first sweep segment.
      Active++; resolved = false; travelled = 0; previous = transform.position;
      if (isServer)
      {
        body.isKinematic = false; body.linearVelocity = launchVelocity; position.value = previous;
        // Keeps the round from colliding with the shooter's own colliders.
        if (shooter) foreach (var c in shooter.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(GetComponent<Collider>(), c);
      }
      else { body.isKinematic = true; GetComponent<Collider>().enabled = false; }
    }
    void FixedUpdate()
    {
      if (!isSpawned || resolved) return;
      if (!isServer)
      {
        // Exponential smoothing: at a 0.02 s step the factor is 1 - e^-0.7 ≈ 0.50, closing about
        // half the gap each step.
        body.MovePosition(Vector3.Lerp(body.position, position.value, 1 - Mathf.Exp(-35 * Time.fixedDeltaTime)));
        return;
      }
      var state = LorrenixSessionState.Current;
      if (state is not null && state.IsTransitioning) { Despawn(); return; }
      var current = body.position;
      var distance = Vector3.Distance(previous, current);
      // Example: with 75 travelled and an 8-unit step, the segment is clipped to 5, travelled
      // becomes 80, and the check at the end despawns the round.
      if (distance > MaximumTravel - travelled)
      {
        current = previous + (current - previous).normalized * (MaximumTravel - travelled);
        distance = MaximumTravel - travelled;
      }
      travelled += distance;
      if (LorrenixBallistics.Sweep(previous, current, .015f, hits, transform, shooter ? shooter.transform : null, out var hit)) Resolve(hit.collider, hit.point, hit.normal);
      else
      {
        // The distance > 0 guard avoids dividing by zero when building the direction.
        if (distance > 0)
          LorrenixSessionState.Current?.GetComponent<LorrenixFire>()?.IgniteRay(previous, (current - previous) / distance, distance);
        var water = LorrenixWater.Current;
        if (water && current.y <= water.Height(current)) { ImpactObserversRpc(current, Vector3.up, true); resolved = true; Despawn(); return; }
        previous = current; position.value = current;
        if (travelled >= MaximumTravel) { resolved = true; Despawn(); }
      }
    }
    void OnCollisionEnter(Collision collision)
    {
      if (!isServer || !isSpawned || resolved) return;
      var contact = collision.GetContact(0);
      // A contact past the travel limit ends the round without dealing damage.
      if (travelled + Vector3.Distance(previous, contact.point) > MaximumTravel) { resolved = true; Despawn(); return; }
      Resolve(collision.collider, contact.point, contact.normal);
    }
    void Resolve(Collider target, Vector3 point, Vector3 normal)
    {
      // The flag makes sure only one hit is resolved when both the sweep and a collision report
      // one.
      if (resolved) return; resolved = true;
      var direction = body.linearVelocity.normalized;
      var health = target.GetComponentInParent<NetworkHealth>();
      // Player health is skipped on this path.
      if (health && !NetworkHealth.IsPlayerTarget(health.transform))
        health.ServerApplyDamage(new DamageHit(damage, point, direction, NetworkHealth.ResolveRegion(target.transform, target.attachedRigidbody, health)));
      var cargo = target.GetComponentInParent<LorrenixCargo>(); if (cargo) cargo.Damage(damage, false);
      var loot = target.GetComponentInParent<LorrenixLoot>(); if (loot) loot.Damage(damage);
      var rum = target.GetComponentInParent<LorrenixRum>(); if (rum) rum.Shot();
      var session = LorrenixSessionState.Current; var fire = session?.GetComponent<LorrenixFire>();
      if (fire) fire.IgniteRay(previous, (point - previous).normalized, Vector3.Distance(previous, point) + .05f);
      ImpactObserversRpc(point, normal, false);
      Despawn();
    }
    /// <summary>
    /// runLocally makes the server play the effect too.
    /// </summary>
    [ObserversRpc(bufferLast: false, runLocally: true, channel: Channel.ReliableOrdered)]
    void ImpactObserversRpc(Vector3 point, Vector3 normal, bool wet) => LorrenixProjectileEffects.Impact(point, normal, wet, 0.35f);
    protected override void OnDespawned() { Active = Mathf.Max(0, Active - 1); base.OnDespawned(); }
  }
}
