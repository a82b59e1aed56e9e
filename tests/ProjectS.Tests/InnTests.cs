/*
 * Tests the inn's gameplay pieces inside a single in-process scene: guest offers timed on the
 * server tick, evidence classified from perception observations, and the cooldown on each hand in
 * unarmed combat. The network tests boot a host through BootHost. The evidence tests boot an empty
 * scene and build their ScriptableObjects by writing non-public fields through Set. Each test sets
 * up its own objects; none depends on another test's state.
 */
using System;
using System.Collections.Generic;
using DwarfInn;
using Interaction;
using Perception;
using Player;
using PurrNet;
using UnityEngine;
using Xunit;

namespace ProjectS.Tests
{
    public class InnTests : EngineTest
    {
        const string SceneName = "InnTests";

        // Boots a scene holding a started host: the server, plus its own client and a spawner of the
        // composed player when one is given. Prefabs are composed after boot, which clears all objects.
        static NetworkManager BootHost(Func<GameObject> composePlayer = null)
        {
            NetworkManager manager = BootServer(SceneName, network =>
            {
                if (composePlayer != null) network.AddComponent<PlayerSpawner>().playerPrefab = EngineHost.ComposePrefab(composePlayer);
            });
            // Only tests that compose a player start the host's own client; the offer tests run on
            // the server alone.
            if (composePlayer != null) manager.StartClient();
            return manager;
        }

        /// <summary>
        /// Returns the same target, so a freshly created instance can be configured and kept in one
        /// expression.
        /// </summary>
        static T Set<T>(T target, string field, object value) where T : class => Start.Compose.Set(target, field, value);

        [Fact]
        public void AnOpenOfferExpiresOnItsTickAndRaisesExpired()
        {
            var manager = BootHost();
            var guest = new GameObject("Guest");
            var offer = guest.AddComponent<GuestOffer>();
            manager.Spawn(guest);
            int expired = 0;
            offer.Expired += () => expired++;

            // The tick is read before opening, so the deadline counts from the open. With a tick
            // of 0.03 s, 0.2 s becomes ceil(6.67) = 7 ticks past `opened`.
            uint opened = manager.tickModule.localTick;
            offer.ServerOpen(12, 0.2f);
            uint deadline = opened + (uint)Mathf.CeilToInt(0.2f / manager.tickModule.tickDelta);
            Assert.True(offer.IsWaiting);
            // RunUntil steps the engine for up to 5 s. Expiry happens during those ticks, not
            // inside ServerOpen, which is why IsWaiting still holds just above.
            Assert.True(EngineHost.RunUntil(() => expired > 0, 5f));

            Assert.Equal(1, expired);
            Assert.Equal(OfferState.Expired, offer.State);
            // Fails if the offer expired before its computed deadline tick.
            Assert.True(manager.tickModule.localTick >= deadline);
            Assert.Equal(1, offer.OffersMade);
            Assert.Equal(12, offer.Price);
        }

        [Fact]
        public void AnAcceptedOfferDoesNotExpire()
        {
            var manager = BootHost();
            var guest = new GameObject("Guest");
            var offer = guest.AddComponent<GuestOffer>();
            manager.Spawn(guest);
            int expired = 0;
            offer.Expired += () => expired++;

            // Two ticks beyond the tick where the offer would have expired, so the run passes that
            // point with some margin.
            uint past = manager.tickModule.localTick + (uint)Mathf.CeilToInt(0.2f / manager.tickModule.tickDelta) + 2;
            offer.ServerOpen(12, 0.2f);
            // Accepted before any tick runs, so the expiry tick can only meet an offer that is
            // already accepted.
            offer.ServerAccept();
            Assert.True(EngineHost.RunUntil(() => manager.tickModule.localTick > past, 5f));

            Assert.Equal(0, expired);
            Assert.Equal(OfferState.Accepted, offer.State);
            Assert.False(offer.IsWaiting);
        }

        [Fact]
        public void ASightingOfActiveEvidenceGivesItsSeverityAndTheVerdict()
        {
            // A scene with no network setup; classification works on plain scene objects and
            // assets.
            EngineHost.RegisterScene(SceneName, _ => { });
            EngineHost.Boot(Array.Empty<string>(), SceneName);
            var stainType = ScriptableObject.CreateInstance<PerceptionEventType>();
            var heavyBlood = Set(ScriptableObject.CreateInstance<EvidenceDefinition>(), "eventType", stainType);
            Set(heavyBlood, "severity", EvidenceSeverity.Confirmed);
            var catalog = ScriptableObject.CreateInstance<EvidenceCatalog>();
            var stain = new GameObject("Stain");
            var evidence = Set(stain.AddComponent<Evidence>(), "definition", heavyBlood);

            // The stain object is the observation's source. The assertions below show that
            // TryClassify returns that object's Evidence component and the severity of its
            // definition.
            var sighting = new PerceptionObservation(stainType, stain, stain.transform.position, 3f, 0.5f, PerceptionSense.Sight);
            Assert.True(EvidenceClassifier.TryClassify(sighting, catalog, out EvidenceSeverity severity, out Evidence source));
            Assert.Same(evidence, source);
            Assert.Equal(EvidenceSeverity.Confirmed, severity);
            // Confirmed severity seen by a calm guest yields the Confirm verdict.
            Assert.Equal(EvidenceVerdict.Confirm, EvidenceClassifier.Verdict(severity, KnowledgeState.Calm));
            // Less certain evidence only sends a calm guest to look.
            Assert.Equal(EvidenceVerdict.Investigate, EvidenceClassifier.Verdict(EvidenceSeverity.Minor, KnowledgeState.Calm));
        }

        [Fact]
        public void OrdinaryNoiseIsNotEvidence()
        {
            EngineHost.RegisterScene(SceneName, _ => { });
            EngineHost.Boot(Array.Empty<string>(), SceneName);
            var footsteps = ScriptableObject.CreateInstance<PerceptionEventType>();
            var catalog = ScriptableObject.CreateInstance<EvidenceCatalog>();
            // Footsteps are listed both as an ordinary noise and as a Strong sound meaning. The
            // test shows that the ordinary listing wins: classification fails and `source` is left
            // null.
            Set(catalog, "ordinaryNoises", new List<PerceptionEventType> { footsteps });
            Set(catalog, "soundMeanings", new List<SoundMeaning> { new SoundMeaning { type = footsteps, severity = EvidenceSeverity.Strong } });
            var walker = new GameObject("Walker");

            var heard = new PerceptionObservation(footsteps, walker, Vector3.zero, 4f, 0.5f, PerceptionSense.Hearing, 2f);
            Assert.True(catalog.IsOrdinaryNoise(footsteps));
            Assert.False(EvidenceClassifier.TryClassify(heard, catalog, out _, out Evidence source));
            Assert.Null(source);
        }

        [Fact]
        public void APunchIsRefusedWhileTheHandIsNotReady()
        {
            BootHost(() =>
            {
                var go = new GameObject("Player");
                go.AddComponent<CharacterController>();
                var motor = go.AddComponent<PlayerMotor>();
                go.AddComponent<InteractionController>();
                Set(go.AddComponent<NetworkPlayer>(), "motor", motor);
                go.AddComponent<InnUnarmedCombat>();
                return go;
            });
            InnUnarmedCombat combat = null;
            // Waits up to 5 s for the spawned player's combat component to exist and be owned
            // here, because TryPunch is called on the local side.
            Assert.True(EngineHost.RunUntil(() =>
            {
                combat = UnityEngine.Object.FindFirstObjectByType<InnUnarmedCombat>();
                return combat && combat.isOwner;
            }, 5f));

            // The parameterless punch spends the hand selected by `false`, which is why that hand
            // is the one reported not ready next.
            Assert.True(combat.TryPunch());
            // Same instant: the left hand is still cooling down, the right one is free.
            Assert.False(combat.LocalHandReady(false));
            Assert.False(combat.TryPunch(false));
            Assert.True(combat.TryPunch(true));
            // Under 2 s of engine time that hand becomes ready again, and a second punch with it
            // succeeds.
            Assert.True(EngineHost.RunUntil(() => combat.LocalHandReady(false), 2f));
            Assert.True(combat.TryPunch(false));
        }
    }
}
