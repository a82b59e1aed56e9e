using System.Collections.Generic;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Actors
{
    /// <summary>
    /// Walks an actor around to random <see cref="PointOfInterest"/>s of the given types, chosen
    /// among what currently exists and is <see cref="PointOfInterest.IsAvailable"/>.
    ///
    /// Drives <see cref="BasicActor"/> directly (<c>ServerGoTo</c>/<c>ServerSit</c>/<c>ServerWait</c>)
    /// rather than going through <see cref="ActorState"/>/<see cref="ActorBrain"/>.
    /// </summary>
    [Preserve]
    public sealed class Wanderer : NetworkBehaviour
    {
        [SerializeField] BasicActor actor;
        [SerializeField] PointOfInterestType[] acceptedTypes;
        [SerializeField] Vector2 waitRange = new(1f, 3f);

        readonly List<PointOfInterest> available = new();
        bool waiting;

        protected override void OnSpawned()
        {
            // Wandering is driven only on the server. A component disabled at spawn never
            // subscribes.
            if (!enabled || !isServer) return;
            if (!actor) actor = GetComponent<BasicActor>();
            if (!actor) return;
            actor.TaskFinished += OnTaskFinished;
            ChooseNext();
        }

        protected override void OnDespawned()
        {
            if (actor) actor.TaskFinished -= OnTaskFinished;
        }

        void OnTaskFinished(BasicActor _, ActorTaskType task, ActorTaskResult result)
        {
            // Cancellation is ignored so that whoever cancelled the task keeps control of the
            // actor.
            if (!enabled || !isServer || result == ActorTaskResult.Cancelled) return;
            // A failed task picks a new destination immediately, with no wait.
            if (result != ActorTaskResult.Succeeded) { ChooseNext(); return; }

            if (!waiting && task == ActorTaskType.GoTo)
            {
                // Arrived at a destination that isn't a seat: pause before choosing a new one,
                // rather than re-triggering immediately.
                waiting = true;
                actor.ServerWait(Random.Range(waitRange.x, waitRange.y));
                return;
            }

            // This is reached after a wait or a sit ends, and then moves on.
            waiting = false;
            ChooseNext();
        }

        void ChooseNext()
        {
            if (!enabled || !isServer || !actor) return;
            PointOfInterest.GetAvailable(acceptedTypes, available);
            if (available.Count == 0)
            {
                // If nothing is available, the actor retries after one second. That wait's
                // completion calls ChooseNext again.
                actor.ServerWait(1f);
                return;
            }

            var picked = available[Random.Range(0, available.Count)];
            // Seats combine walking and sitting for a random duration within waitRange. Other
            // places use a plain GoTo followed by a wait.
            if (picked.Pose == PointOfInterestPose.Sit)
                actor.ServerSit(picked, Random.Range(waitRange.x, waitRange.y));
            else
                actor.ServerGoTo(picked);
        }
    }
}
