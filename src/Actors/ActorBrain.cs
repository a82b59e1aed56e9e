using System;
using Perception;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Actors
{
	/// <summary>
	/// Decision-making as data, rather than as one class per behaviour.
	///
	/// The brain owns a set of `ActorState`s. It re-evaluates them a few times a second and at
	/// every meaningful event, then hands control to the state that wants it most. Deliberately
	/// *utility*-based rather than a hand-built machine: there is no transition table to author
	/// and keep consistent — each state answers only for itself, and the winner is whoever
	/// answered hardest. Adding a behaviour means adding a state, not editing a diagram.
	///
	/// Contains no behaviour of its own; with no states assigned it does nothing forever.
	/// </summary>
	[RequireComponent(typeof(BasicActor))]
	[Preserve]
	public sealed class ActorBrain : NetworkBehaviour
	{
		[Tooltip("Decisions per second. Deliberately far below the simulation rate — thinking is the expensive part, and events preempt the schedule so slow does not mean unresponsive."), SerializeField, Range(1, 30)] float decisionsPerSecond = 8f;

		[SerializeField] BasicActor actor;
		[SerializeField] ActorBlackboard blackboard;
		[SerializeField] PerceptionSensor sensor;
		[SerializeField] NetworkHealth health;
		[SerializeField] ActorState[] states;

		// The index travels too: telling a state apart by value is ambiguous (a null and an
		// index of 0 would collide) and by reference needs a reference-typed channel.
		[Tooltip("Replicated so clients can present what an actor is doing without re-deriving it.")]
		[SerializeField] SyncVar<byte> activeStateIndex = new(byte.MaxValue);
		/// <summary>
		/// Local, server-side selection; -1 means no state. The replicated copy uses byte.MaxValue
		/// for the same, which caps usable states at 255.
		/// </summary>
		int currentIndex = -1;
		float nextDecisionAt;
		float lastDecisionAt;
		int[] priorities;
		bool[] wants;
		bool evaluating;

		public BasicActor Actor => actor;
		public ActorBlackboard Blackboard => blackboard;
		public NetworkHealth Health => health;
		public ActorState CurrentState => currentIndex >= 0 && currentIndex < states.Length ? states[currentIndex] : null;
		public int ActiveStateIndex => activeStateIndex.value != byte.MaxValue ? activeStateIndex.value : -1;
		public ActorState ReplicatedState => states != null && ActiveStateIndex >= 0 && ActiveStateIndex < states.Length ? states[ActiveStateIndex] : null;

		void Awake()
		{
			if(!actor) actor = GetComponent<BasicActor>();
			if(!blackboard) blackboard = GetComponent<ActorBlackboard>();
			if(!sensor) sensor = GetComponent<PerceptionSensor>();
			if(!health) health = GetComponent<NetworkHealth>();
			if(states == null || states.Length == 0) states = GetComponents<ActorState>();
			// Sized once here, so states added after Awake are never evaluated.
			priorities = new int[states.Length];
			wants = new bool[states.Length];
		}

		protected override void OnSpawned()
		{
			// Only the server decides; clients read the replicated index instead.
			if(!isServer) return;
			if(sensor) sensor.Observed += OnObserved;
			if(actor) actor.TaskFinished += OnTaskFinished;
			if(health) health.Died += RequestImmediateEvaluation;
			// Stagger the first decision so a wave of actors spawned together does not all
			// think on the same frame.
			nextDecisionAt = Time.time + UnityEngine.Random.Range(0f, DecisionInterval);
			lastDecisionAt = Time.time;
		}

		protected override void OnDespawned()
		{
			if(sensor) sensor.Observed -= OnObserved;
			if(actor) actor.TaskFinished -= OnTaskFinished;
			if(health) health.Died -= RequestImmediateEvaluation;
		}

		/// <summary>
		/// Example: 8 decisions per second gives 0.125 s; the floor of 1 keeps the interval at most
		/// one second.
		/// </summary>
		float DecisionInterval => 1f / Mathf.Max(1f, decisionsPerSecond);

		void Update()
		{
			if(!isServer) return;
			float now = Time.time;
			if(blackboard) blackboard.Tick(Time.deltaTime, now);
			if(now < nextDecisionAt) return;
			Evaluate(now);
		}

		/// <summary>Which state should run. Kept static and free of scene state so the
		/// selection rule — the part worth reasoning about — is testable on its own.</summary>
		public static int ChooseState(int currentIndex, int[] priorities, bool[] wantsControl)
		{
			if(priorities == null || wantsControl == null) return -1;
			var winner = -1;
			var winnerPriority = int.MinValue;
			for(var i = 0; i < priorities.Length && i < wantsControl.Length; i++)
			{
				// A state below the current best can never win, however it ranks in the array.
				if(!wantsControl[i] || priorities[i] < winnerPriority) continue;
				// On a tie the incumbent keeps control, so two equally-willing states do not
				// trade places every decision just because of array order.
				if(priorities[i] == winnerPriority && winner == currentIndex) continue;
				winner = i;
				winnerPriority = priorities[i];
			}
			return winner;
		}

		/// <summary>Something happened to the actor. Re-evaluate now rather than waiting out
		/// the schedule — reaction latency is part of what makes an actor feel responsive.</summary>
		public void RequestImmediateEvaluation()
		{
			if(isServer) Evaluate(Time.time);
		}

		void Evaluate(float now)
		{
			using var measure = InnProfiling.GuestDecision.Auto();
			if(evaluating)
			{
				// Re-entrancy means a state called back into us from a transition hook. Do not
				// recurse; evaluate again shortly, once the current transition has finished.
				nextDecisionAt = 0f;
				return;
			}
			evaluating = true;
			try
			{
				float delta = now - lastDecisionAt;
				lastDecisionAt = now;
				nextDecisionAt = now + DecisionInterval;
				if(states == null || states.Length == 0) return;

				for(var i = 0; i < states.Length; i++)
				{
					// Cleared before the null check, so a destroyed state slot can never be chosen
					// with a stale wish.
					wants[i] = false;
					if(!states[i]) continue;
					priorities[i] = states[i].Priority;
					wants[i] = states[i].WantsControl(this);
				}
				var chosen = ChooseState(currentIndex, priorities, wants);
				// Exit runs on the old state before the index changes and enter runs after, so
				// each hook sees the matching CurrentState.
				if(chosen != currentIndex)
				{
					CurrentState?.OnExit(this);
					currentIndex = chosen;
					activeStateIndex.value = (byte)(chosen < 0 ? byte.MaxValue : chosen);
					CurrentState?.OnEnter(this);
				}
				// The active state ticks on every evaluation, with delta being the time since the
				// previous one, scheduled or forced.
				CurrentState?.OnTick(this, delta);
			}
			finally { evaluating = false; }
		}

		void OnObserved(PerceptionObservation observation)
		{
			// A dead actor records nothing and does not re-evaluate on sightings.
			if(!isServer || health && health.IsDead) return;
			blackboard?.Record(observation, Time.time);
			CurrentState?.OnObserved(this, observation);
			RequestImmediateEvaluation();
		}

		void OnTaskFinished(BasicActor _, ActorTaskType task, ActorTaskResult result)
		{
			// Cancelled tasks do not notify the state or trigger a decision.
			if(!isServer || result == ActorTaskResult.Cancelled) return;
			CurrentState?.OnTaskFinished(this, task, result);
			RequestImmediateEvaluation();
		}
	}
}
