/*
 * Server-simulated saleable loot with synced value and integrity. Water contact makes the item
 * float and wears it down. Hard impacts cost integrity in proportion to their speed. Integrity
 * reaching zero destroys the item. Damage is ignored while the session transitions.
 */
using UnityEngine;using PurrNet;
namespace Lorrenix{
[UnityEngine.Scripting.Preserve]
[RequireComponent(typeof(LorrenixItem))]
public sealed class LorrenixLoot:NetworkBehaviour{
 public SyncVar<int> value=new SyncVar<int>(20);
 public SyncVar<float> integrity=new SyncVar<float>(100f);
 public SyncVar<bool> enemyMerchandise=new SyncVar<bool>(false);
 Rigidbody body;LorrenixItem item;float ignoreImpactsUntil;Vector3 preSimulationVelocity;
 /// <summary>
 /// Negative durations count as zero.
 /// </summary>
 public void SuppressImpacts(float seconds){if(isServer)ignoreImpactsUntil=Time.time+Mathf.Max(0f,seconds);}
 void Awake(){body=GetComponent<Rigidbody>();item=GetComponent<LorrenixItem>();}
 /// <summary>
 /// Impacts are ignored for 0.75 s after spawning.
 /// </summary>
 protected override void OnSpawned(){if(isServer)SuppressImpacts(.75f);}
 /// <summary>
 /// Damage must be finite and positive. Integrity floors at 0, and the item is destroyed on that
 /// step.
 /// </summary>
 public void Damage(float amount){var state=LorrenixSessionState.Current;if(!isServer||!isSpawned||!state||state.IsTransitioning||!float.IsFinite(amount)||amount<=0f)return;integrity.value=Mathf.Max(0f,integrity.value-amount);if(integrity.value<=0f)item.DestroyItem();}
 /// <summary>
 /// Velocity is captured before the physics step, so collision callbacks can see the approach speed
 /// instead of the speed after the bounce.
 /// </summary>
 void FixedUpdate(){if(body)preSimulationVelocity=body.linearVelocity;var state=LorrenixSessionState.Current;var water=LorrenixWater.Current;if(!isServer||!isSpawned||!state||state.IsTransitioning||!body||!water)return;
  // Only unheld, non-kinematic bodies float. Depth is clamped to 0–1.5, for example 0.5 below the
  // surface gives 0.75×22 = 16.5 of upward acceleration, damped by vertical speed and horizontal
  // drift. Water damage applies even while held.
  if(body.position.y<water.Height(body.position)+.1f){if(!body.isKinematic&&item.Physical.HolderCount==0){float submerged=Mathf.Clamp(water.Height(body.position)-body.worldCenterOfMass.y+.25f,0f,1.5f);body.AddForce(Vector3.up*(submerged*22f-body.linearVelocity.y*4f)-Vector3.ProjectOnPlane(body.linearVelocity,Vector3.up)*.7f,ForceMode.Acceleration);}Damage(Time.fixedDeltaTime*state.config.waterDamagePerSecond);}
 }
 /// <summary>
 /// Speeds up to 4 are free. A normal speed of 6 deals (6−4)×10 = 20 damage, then impacts are muted
 /// for 0.15 s.
 /// </summary>
 void OnCollisionEnter(Collision c){if(!isServer||Time.time<ignoreImpactsUntil||!item)return;float normal;if(!LorrenixImpactContact.TryNormalSpeed(c,item.Physical,preSimulationVelocity,out normal))return;Damage(Mathf.Max(0f,normal-4f)*10f);ignoreImpactsUntil=Time.time+.15f;}
}
}
