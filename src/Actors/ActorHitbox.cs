using System.Collections.Generic;
using Physical;
using UnityEngine;

namespace Actors
{
	/// <summary>
	/// One hittable region of an actor, as a collider child of it — which is what lets one
	/// actor have several, named for what they are: a head is not a torso, and a game settles
	/// a shot to the head differently by saying so.
	///
	/// This is a marker, not a health rule: the collider says where, the region says what is
	/// there, and the existing damage path handles the consequence.
	///
	/// Server-side only in the sense that hits are decided there; the marker itself is
	/// local geometry and was never the network's business.
	/// </summary>
	public sealed class ActorHitbox : MonoBehaviour
	{
		/// <summary>
		/// Every enabled hitbox, so a rewind can move all of them together.
		/// </summary>
		static readonly HashSet<ActorHitbox> Live = new();
		static readonly List<ActorHitbox> Rewound = new();

		[SerializeField] DismembermentRegion region = DismembermentRegion.Torso;
		[SerializeField] NetworkHealth health;

		// A short history of poses, ticked. Small on purpose: a hit resolves within the tick
		// after it was thrown, so there is no reason to keep any longer.
		const int HistoryLength = 48;
		readonly double[] ticks = new double[HistoryLength];
		readonly Vector3[] positions = new Vector3[HistoryLength];
		readonly Quaternion[] rotations = new Quaternion[HistoryLength];
		int count;
		int newest = -1;

		Vector3 heldPosition;
		Quaternion heldRotation;

		public DismembermentRegion Region => region;

		public NetworkHealth Health
		{
			get
			{
				if(!health) health = GetComponentInParent<NetworkHealth>();
				return health;
			}
		}

		void OnEnable() => Live.Add(this);

		void OnDisable()
		{
			Live.Remove(this);
			// Disabling clears history, so a re-enabled hitbox cannot be rewound into a pose from
			// before the gap.
			count = 0;
			newest = -1;
		}

		/// <summary>
		/// Rewind every hitbox to where it was `tick` and hold it there. Pair with
		/// RestoreRewind in a `finally` — leaving actors in the past would simulate the next
		/// tick from a pose nobody occupies.
		///
		/// A hitbox with no history at `tick` is left alone: it did not exist then.
		/// </summary>
		public static bool RewindTo(double tick)
		{
			Rewound.Clear();
			foreach(var hitbox in Live)
			{
				if(!hitbox || !hitbox.TrySample(tick, out var position, out var rotation)) continue;
				// The present pose is saved so RestoreRewind can put it back exactly.
				hitbox.heldPosition = hitbox.transform.position;
				hitbox.heldRotation = hitbox.transform.rotation;
				// The collider reads the transform at simulation time, so the pose has to be
				// on the transform — recorded history alone does not move a shape.
				hitbox.transform.SetPositionAndRotation(position, rotation);
				Rewound.Add(hitbox);
			}
			if(Rewound.Count == 0) return false;
			// Pushes the moved transforms into physics now, so queries made during the rewind hit
			// the past poses.
			Physics.SyncTransforms();
			return true;
		}

		public static void RestoreRewind()
		{
			foreach(var hitbox in Rewound)
				if(hitbox) hitbox.transform.SetPositionAndRotation(hitbox.heldPosition, hitbox.heldRotation);
			Rewound.Clear();
			// Sync again so queries after restoring see the present poses.
			Physics.SyncTransforms();
		}

		bool TrySample(double tick, out Vector3 position, out Quaternion rotation)
		{
			position = default;
			rotation = default;
			if(count == 0) return false;
			// Find the pair of samples surrounding `tick`, newest walking backwards. If the
			// tick predates everything, hold the oldest pose rather than extrapolating into
			// nothing — a shot can legitimately land on a body that has since crossed that
			// far, and a clamp is the defensible answer there, not a miss.
			for(var walk = 0; walk < count - 1; walk++)
			{
				// Walks the ring from newest backwards; the modulo wraps index 0 back to 47.
				var later = (newest - walk + HistoryLength) % HistoryLength;
				var earlier = (later - 1 + HistoryLength) % HistoryLength;
				// Still newer than the requested tick; step one pair further back.
				if(ticks[earlier] > tick) continue;
				var fraction = SampleFraction(ticks[earlier], ticks[later], tick);
				position = Vector3.Lerp(positions[earlier], positions[later], fraction);
				rotation = Quaternion.Slerp(rotations[earlier], rotations[later], fraction);
				return true;
			}
			var oldest = (newest - (count - 1) + HistoryLength) % HistoryLength;
			position = positions[oldest];
			rotation = rotations[oldest];
			return true;
		}

		public static float SampleFraction(double earlierTick, double laterTick, double tick)
		{
			// Example: earlier 10, later 12, tick 11.5 gives 0.75. A tick past the newest clamps
			// to 1, and equal or reversed ticks give the later pose.
			return laterTick <= earlierTick
				? 1f
				: Mathf.Clamp01((float)((tick - earlierTick) / (laterTick - earlierTick)));
		}

		void LateUpdate()
		{
			using var measure = InnProfiling.HitboxHistory.Auto();
			// Server-side only, in two senses: it needs the network's tick, and only the server
			// does hit resolution. A client having history would never be consulted.
			var manager = global::PurrNet.NetworkManager.main;
			if(!manager || !manager.isServer || manager.tickModule == null) return;
			// One sample per frame on the server; 48 frames of history, the newest overwriting the
			// oldest once full.
			newest = (newest + 1) % HistoryLength;
			ticks[newest] = manager.tickModule.syncedPreciseTick;
			positions[newest] = transform.position;
			rotations[newest] = transform.rotation;
			count = Mathf.Min(count + 1, HistoryLength);
		}
	}
}
