/*
 * These tests drive the run flow, quotas, incidents and detached body parts inside a booted engine
 * host. Each test composes its scene in a callback and writes private serialized fields through
 * Set, which forwards to Start.Compose.Set. The tests call server methods directly and then pump
 * frames with EngineHost.RunUntil wherever a change only happens during frame updates. Every test
 * except the body-part one boots as server through Boot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Debugging;
using Gameplay;
using Physical;
using PurrNet;
using UnityEngine;
using Xunit;

namespace ProjectS.Tests
{
    public class RunTests : EngineTest
    {
        /// <summary>
        /// All tests reuse this scene name, and each registers new contents under it before
        /// booting.
        /// </summary>
        private const string Scene = "RunTestScene";

        [Fact]
        public void CounterMeetingThePhaseGroupMovesTheRunToItsNextPhase()
        {
            // These start as null and are filled by the compose callback, which runs while Boot
            // builds the scene.
            RunController run = null;
            ObjectiveCounter counter = null;
            Boot(() =>
            {
                counter = Add<ObjectiveCounter>("Counter");
                var requirement = Add<CounterRequirement>("Requirement");
                // The requirement needs 3 on the counter, so the first add of 2 leaves it unmet.
                Set(requirement, "counter", counter);
                Set(requirement, "target", 3f);
                var objective = Objective("rent", "work", requirement);
                var objectives = Add<ObjectiveController>("Objectives");
                Set(objectives, "objectives", new List<Objective> { objective });
                run = Add<RunController>("Run");
                Set(run, "objectives", objectives);
                Set(run, "definition", Definition(
                    Phase("work", "work", false, new RunTransition { trigger = RunTransitionTrigger.ObjectivesMet, targetPhase = 1 }),
                    Phase("rest", null, false)));
            });

            run.ServerStartRun(7);
            counter.ServerAdd(2f);
            // The predicate is never true, so this always pumps the full 0.4 s. That proves a
            // counter of 2 of 3 does not move the run off phase 0.
            EngineHost.RunUntil(() => false, 0.4f);
            Assert.Equal(0, run.PhaseIndex);

            counter.ServerAdd(1f);
            // The third unit brings the counter to 3, meets the work group, and fires the
            // ObjectivesMet transition to phase index 1.
            Assert.True(EngineHost.RunUntil(() => run.PhaseIndex == 1, 3f));
            Assert.Equal(RunState.Running, run.State);
        }

        /// <summary>
        /// With 150 against a target of 100, CarryExcess keeps 150 - 100 = 50 for the next period,
        /// and ResetToZero keeps 0.
        /// </summary>
        [Theory]
        [InlineData(QuotaRolloverMode.CarryExcess, 50f)]
        [InlineData(QuotaRolloverMode.ResetToZero, 0f)]
        public void QuotaPeriodRollsOverAsItsModeSays(QuotaRolloverMode mode, float carried)
        {
            RunController run = null;
            ObjectiveCounter counter = null;
            QuotaRequirement quota = null;
            Boot(() =>
            {
                counter = Add<ObjectiveCounter>("Rent");
                quota = Add<QuotaRequirement>("Quota");
                Set(quota, "counter", counter);
                Set(quota, "rollover", mode);
                Set(quota, "periods", new List<QuotaPeriod>
                {
                    new() { targetAmount = 100f, days = 1 },
                    new() { targetAmount = 200f, days = 2 },
                });
                var objectives = Add<ObjectiveController>("Objectives");
                Set(objectives, "objectives", new List<Objective> { Objective("rent", "day", quota) });
                run = Add<RunController>("Run");
                Set(run, "objectives", objectives);
                Set(run, "definition", Definition(
                    Phase("day", "day", true, new RunTransition { trigger = RunTransitionTrigger.Manual, targetPhase = 1, advanceQuotaPeriod = true }),
                    Phase("night", null, false)));
            });

            run.ServerStartRun(7);
            counter.ServerSet(150f);
            run.ServerAdvancePhase();

            // After one manual advance, the day index reads 2 and the second period is current,
            // with a target of 200 and 2 days remaining on day 2.
            Assert.Equal(2, run.DayIndex);
            Assert.Equal(200f, quota.CurrentPeriod.targetAmount);
            Assert.Equal(2, quota.DaysRemaining(run.DayIndex));
            Assert.Equal(carried, counter.Value);
        }

        [Fact]
        public void IncidentStartedByTheDirectorEndsAfterItsDurationAndLeavesLive()
        {
            IncidentDirector director = null;
            // Only the director lives in the scene; the incident prefab is composed separately and
            // handed over through the definition.
            Boot(() => director = Add<IncidentDirector>("Incidents"));
            GameObject prefab = EngineHost.ComposePrefab(() =>
            {
                var go = new GameObject("Pulse");
                go.AddComponent<PrototypePulseIncident>();
                return go;
            });
            var definition = ScriptableObject.CreateInstance<IncidentDefinition>();
            Set(definition, "prefab", prefab.GetComponent<PrototypePulseIncident>());
            // A 0.3 s duration lets the incident end well within the 3 s wait below.
            Set(definition, "duration", 0.3f);

            Assert.True(director.ServerTrigger(definition));
            // Single also proves that exactly one incident is live.
            NetworkIncident incident = NetworkIncident.Live.Single();
            Assert.True(incident.IsActive);
            Assert.Same(definition, incident.Definition);
            Assert.Equal(1, director.ActiveCount);

            // When the duration runs out, the incident must leave Live and the director's active
            // count must fall back to 0.
            Assert.True(EngineHost.RunUntil(() => !NetworkIncident.Live.Any(), 3f));
            Assert.Equal(0, director.ActiveCount);
            // Unity destroys objects at the end of a frame, so one more frame passes before the
            // component compares as destroyed through Unity's bool operator.
            EngineHost.Frame();
            Assert.True(!incident);
        }

        [Fact]
        public void DetachedPartTakesThePosesOfTheBodiesItWasGiven()
        {
            DetachedBodyPart part = null;
            Rigidbody[] sources = null, limb = null;
            // This test registers its own scene and boots with EngineHost.Boot, not the server
            // Boot helper.
            EngineHost.RegisterScene(Scene, _ =>
            {
                var upper = new GameObject("Upper Arm").AddComponent<Rigidbody>();
                var lower = new GameObject("Forearm").AddComponent<Rigidbody>();
                upper.transform.SetPositionAndRotation(new Vector3(1f, 2f, 3f), Quaternion.Euler(0f, 90f, 0f));
                lower.transform.SetPositionAndRotation(new Vector3(1.3f, 1.8f, 3.1f), Quaternion.Euler(30f, 0f, 10f));
                upper.linearVelocity = new Vector3(0f, 0f, 4f);
                // Sources and limb bodies pair by index, so lower goes with partLower and upper
                // goes with partUpper.
                sources = new[] { lower, upper };

                part = new GameObject("Loose Arm").AddComponent<DetachedBodyPart>();
                var partUpper = new GameObject("Upper").AddComponent<Rigidbody>();
                var partLower = new GameObject("Lower").AddComponent<Rigidbody>();
                partUpper.transform.SetParent(part.transform, false);
                // The child comes first, so its pose must survive its parent being moved after it.
                partLower.transform.SetParent(partUpper.transform, false);
                // The child body is listed before its parent on purpose, as the comment above
                // explains.
                limb = new[] { partLower, partUpper };
                Set(part, "bodies", limb);
            });
            EngineHost.Boot(Array.Empty<string>(), Scene);

            // The limb starts with both bodies at the origin of their parent, so matching poses
            // can only come from this call copying each source pose.
            part.ServerInitialize(sources, new Vector3(0f, 2f, 0f), Color.red, DismembermentRegion.None);

            // Positions are checked to within 1e-4 m and rotations to within 0.01 degrees. Each
            // body must also be left non-kinematic. The upper body's final velocity is its copied
            // (0,0,4) plus 1 m/s upward from its share of the impulse.
            for (int i = 0; i < limb.Length; i++)
            {
                Assert.True(Vector3.Distance(sources[i].transform.position, limb[i].transform.position) < 1e-4f);
                Assert.True(Quaternion.Angle(sources[i].transform.rotation, limb[i].transform.rotation) < 0.01f);
                Assert.False(limb[i].isKinematic);
            }
            // Each of the two 1 kg bodies gets half of the 2 N·s separation impulse.
            Assert.Equal(new Vector3(0f, 1f, 4f), limb[1].linearVelocity);
        }

        // ---- composition helpers: what the scene and its serialized fields would hold ----

        private static void Boot(Action compose) => BootServer(Scene, _ => compose());

        /// <summary>
        /// Each call creates a new GameObject in whatever scene is active while composing.
        /// </summary>
        private static T Add<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

        /// <summary>
        /// Builds an objective as a component with the given id, group and requirement, for
        /// ObjectiveController to list.
        /// </summary>
        private static Objective Objective(string id, string group, ObjectiveRequirement requirement)
        {
            var objective = Add<Objective>("Objective " + id);
            Set(objective, "id", id);
            Set(objective, "group", group);
            Set(objective, "requirement", requirement);
            return objective;
        }

        /// <summary>
        /// The display name reuses the id. The transitions array is copied into the list the phase
        /// definition holds.
        /// </summary>
        private static RunPhaseDefinition Phase(string id, string group, bool advancesDay, params RunTransition[] transitions) => new()
        {
            id = id,
            displayName = id,
            objectiveGroup = group,
            advancesDayOnExit = advancesDay,
            transitions = transitions.ToList(),
        };

        /// <summary>
        /// Wraps the phases in a new RunDefinition instance by writing its private phases list.
        /// </summary>
        private static RunDefinition Definition(params RunPhaseDefinition[] phases)
        {
            var definition = ScriptableObject.CreateInstance<RunDefinition>();
            Set(definition, "phases", phases.ToList());
            return definition;
        }

        /// <summary>
        /// All field writes go through Start.Compose.Set, the same helper the startup code uses.
        /// </summary>
        private static void Set(object target, string field, object value) => Start.Compose.Set(target, field, value);
    }
}
