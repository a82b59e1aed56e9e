using PurrNet;
using Physical;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Scripting;

namespace Actors
{
	/// <summary>
	/// Stops an actor acting once its `NetworkHealth` reports death, and removes it from the
	/// network when the corpse is done being a corpse.
	///
	/// Kept separate from the brain deliberately: death must stop behaviour even on an actor
	/// that has no states assigned. Despawning is decided by the server only.
	///
	/// Decides whether the actor can act. What happens to the body afterwards — ragdoll,
	/// animation, persistence — is presentation and belongs elsewhere.
	/// </summary>
	[RequireComponent(typeof(NetworkHealth))]
	[Preserve]
	public sealed class ActorDeath : NetworkBehaviour
	{
		[Tooltip("Seconds the corpse remains before despawning. Zero leaves it in the world.")]
		[SerializeField, Min(0f)] float despawnSeconds = 20f;

		[SerializeField] NetworkHealth health;
		[SerializeField] NavMeshAgent agent;

		/// <summary>
		/// Negative means no despawn is scheduled.
		/// </summary>
		float despawnAt = -1f;

		void Awake()
		{
			if(!health) health = GetComponent<NetworkHealth>();
			if(!agent) agent = GetComponent<NavMeshAgent>();
		}

		protected override void OnSpawned()
		{
			// The handler is on every peer, so movement and behaviour stop locally on clients as
			// well; only the despawn timer is server-side.
			health.Died += OnDied;
			// Late-spawned or just-revived actors may already be dead.
			if(health.IsDead) OnDied();
		}

		protected override void OnDespawned() => health.Died -= OnDied;

		void OnDied()
		{
			// Stop movement before disabling control, or the agent finishes its path from a
			// component that no longer commands it.
			if(agent && agent.enabled && agent.isOnNavMesh) agent.ResetPath();
			if(agent) agent.enabled = false;

			// Every actor-behaviour component goes quiet.
			foreach(var behaviour in GetComponents<MonoBehaviour>())
				if(behaviour && behaviour != this && behaviour is BasicActor or Wanderer or ActorTaskDemo)
					behaviour.enabled = false;

			// With despawnSeconds of zero the corpse stays until something else removes it.
			if(isServer && despawnSeconds > 0f) despawnAt = Time.time + despawnSeconds;
		}

		void Update()
		{
			if(!isServer || despawnAt < 0f || Time.time < despawnAt) return;
			// Reset before despawning so this fires once even if Despawn does not end updates this
			// frame.
			despawnAt = -1f;
			if(isSpawned) Despawn();
		}
	}
}
