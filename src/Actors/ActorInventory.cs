using System;
using System.Collections.Generic;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Actors
{
	/// <summary>
	/// What an actor is carrying — prefabs and quantities, not live world objects, because an
	/// actor is rarely carrying an item *in* the world; it has recorded what it took.
	///
	/// What becomes of the contents. On death they drop on the ground as real items rather
	/// than vanishing with the body, which is what rewards searching one.
	/// </summary>
	[Preserve]
	public sealed class ActorInventory : NetworkBehaviour
	{
		[Serializable]
		public struct Entry
		{
			[Tooltip("Prefab rather than a definition, because dropping means spawning one.")]
			public PhysicalItem prefab;
			/// <summary>
			/// A count below one is still dropped as one item.
			/// </summary>
			[Min(1)] public int count;
		}

		[SerializeField] List<Entry> contents = new();

		[Tooltip("Whether other systems may read the contents before death. Off keeps it a surprise; the shared layer does not care either way.")]
		[SerializeField] bool exposeWhileAlive;

		[Tooltip("Radius the dropped items scatter over, so a stack does not spawn inside itself."), SerializeField, Min(0f)] float scatterRadius = 0.35f;
		[SerializeField, Min(0f)] float dropHeight = 0.4f;
		[SerializeField] NetworkHealth health;
		bool dropped;

		/// <summary>Current contents. Empty for the whole life unless the component is told
		/// otherwise — nothing outside the body is supposed to know it is there.</summary>
		public IReadOnlyList<Entry> Contents => exposeWhileAlive || health && health.IsDead
			? contents
			: Array.Empty<Entry>();

		public bool HasDropped => dropped;

		void Awake()
		{
			if(!health) health = GetComponent<NetworkHealth>();
		}

		protected override void OnSpawned()
		{
			// Loot is created only by the server; clients never subscribe.
			if(!isServer || !health) return;
			health.Died += ServerDropAll;
			// Late-spawned or just-revived actors may already be dead.
			if(health.IsDead) ServerDropAll();
		}

		protected override void OnDespawned()
		{
			if(health) health.Died -= ServerDropAll;
		}

		/// <summary>Drops everything as physical items. Server-only and idempotent — a death
		/// event repeated, or firing on both sides, does not duplicate loot.</summary>
		public void ServerDropAll()
		{
			if(!isServer || dropped) return;
			// Set before any early return, so even an empty or failed drop is never attempted
			// again.
			dropped = true;
			if(contents == null || !NetworkManager.main) return;
			foreach(var entry in contents)
			{
				if(!entry.prefab) continue;
				for(var i = 0; i < Mathf.Max(1, entry.count); i++)
				{
					// A scatter, height included, so two drops at one spot are two items rather
					// than one item that cannot be picked up twice.
					var around = UnityEngine.Random.insideUnitCircle * scatterRadius;
					var point = transform.position + new Vector3(around.x, dropHeight, around.y);
					// Each item is spawned over the network individually, so a count of 5 makes 5
					// networked objects.
					var item = UnityProxy.Instantiate(entry.prefab, point, UnityEngine.Random.rotation);
					NetworkManager.main.Spawn(item.gameObject);
				}
			}
			// Emptied after spawning so the contents no longer list items that now lie in the
			// world.
			contents.Clear();
		}
	}
}
