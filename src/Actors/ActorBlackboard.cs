using System.Collections.Generic;
using Perception;
using UnityEngine;

namespace Actors
{
	/// <summary>A remembered sighting of another actor: who, where, and when.</summary>
	public readonly struct ObservedActor
	{
		/// <summary>
		/// Time is whatever clock the caller passed to Record, which is compared against the `now`
		/// later given to Tick.
		/// </summary>
		public ObservedActor(GameObject subject, Vector3 position, float time)
		{
			Subject = subject;
			Position = position;
			Time = time;
		}
		public GameObject Subject { get; }
		public Vector3 Position { get; }
		public float Time { get; }
	}

	/// <summary>
	/// An actor's knowledge — kept deliberately apart from its body (`BasicActor`) and its
	/// senses (`PerceptionSensor`). Keeping those three as separate states rather than fields
	/// on one component is what lets a game split a single actor into several by authoring a
	/// different set of sensors on each one, without the brain or the body changing shape.
	/// </summary>
	public sealed class ActorBlackboard : MonoBehaviour
	{
		// Bounded, on purpose: an actor that remembers every observation forever leaks memory,
		// and nothing in the game reads that far back anyway.
		[Tooltip("How many recent observations to keep. Bounded on purpose: an actor that remembers everything for a whole run leaks, and nothing downstream reads that far back.")]
		[SerializeField, Range(1, 64)] int observationMemory = 12;

		[Tooltip("Awareness lost per second. Awareness is a generic 0..1 scalar; what it represents — suspicion, alarm, alertness — is the individual game's business.")]
		[SerializeField, Min(0f)] float awarenessDecayPerSecond = 0.15f;

		[Tooltip("Seconds before an observed actor is forgotten.")]
		[SerializeField, Min(0f)] float actorMemorySeconds = 20f;

		readonly Queue<PerceptionObservation> observations = new();
		readonly Dictionary<GameObject, ObservedActor> observedActors = new();
		readonly HashSet<ActorMemoryKey> flags = new();

		/// <summary>0..1. An overall sense of how alert/worried this actor currently is.</summary>
		public float Awareness { get; private set; }

		/// <summary>The most recent thing this actor investigated — a position, not an actor,
		/// because the thing may be gone by the time it gets there.</summary>
		public Vector3? LastInterestingPosition { get; private set; }

		public IReadOnlyCollection<PerceptionObservation> Observations => observations;
		public PerceptionObservation? MostRecent { get; private set; }

		public void Record(PerceptionObservation observation, float now)
		{
			observations.Enqueue(observation);
			while(observations.Count > Mathf.Max(1, observationMemory)) observations.Dequeue();
			MostRecent = observation;
			LastInterestingPosition = observation.Position;
			AddAwareness(observation.Severity);
			// Observations without a live source still raise awareness and interest but create no
			// remembered actor.
			if(observation.Source) observedActors[observation.Source] = new ObservedActor(observation.Source, observation.Position, now);
		}

		/// <summary>
		/// Negative amounts are ignored, so awareness only rises here and only falls through decay.
		/// </summary>
		public void AddAwareness(float amount) => Awareness = Mathf.Clamp01(Awareness + Mathf.Max(0f, amount));

		public static float DecayAwareness(float current, float perSecond, float deltaTime)
		{
			// Example: 0.5 awareness, 0.15 per second, 2 s elapsed gives 0.2; negative rates or
			// deltas count as zero.
			return Mathf.Clamp01(current - Mathf.Max(0f, perSecond) * Mathf.Max(0f, deltaTime));
		}

		/// <summary>`now` is the caller's clock — supplied rather than read from `Time`, so
		/// the blackboard can be ticked from anywhere, including tests.</summary>
		public void Tick(float deltaTime, float now)
		{
			Awareness = DecayAwareness(Awareness, awarenessDecayPerSecond, deltaTime);
			// A memory of zero or less disables forgetting, so observed actors are then kept until
			// Forget.
			if(actorMemorySeconds <= 0f) return;
			// Removal is deferred to a second pass because a dictionary cannot be modified while
			// it is enumerated.
			List<GameObject> forgotten = null;
			foreach(var entry in observedActors)
				if(!entry.Key || now - entry.Value.Time > actorMemorySeconds) (forgotten ??= new()).Add(entry.Key);
			if(forgotten == null) return;
			foreach(var subject in forgotten) observedActors.Remove(subject);
		}

		public bool TryGetObserved(GameObject subject, out ObservedActor observed) => observedActors.TryGetValue(subject, out observed);
		public IReadOnlyCollection<GameObject> ObservedSubjects => observedActors.Keys;

		public void ClearInterest() => LastInterestingPosition = null;

		/// <summary>
		/// A null key is never set, so asking for one is always false.
		/// </summary>
		public bool HasFlag(ActorMemoryKey key) => key && flags.Contains(key);
		public void SetFlag(ActorMemoryKey key, bool value)
		{
			if(!key) return;
			if(value) flags.Add(key); else flags.Remove(key);
		}

		/// <summary>Forget everything. Useful when an actor is respawned or loses its body.</summary>
		public void Forget()
		{
			observations.Clear();
			observedActors.Clear();
			flags.Clear();
			Awareness = 0f;
			LastInterestingPosition = null;
			MostRecent = null;
		}
	}
}
