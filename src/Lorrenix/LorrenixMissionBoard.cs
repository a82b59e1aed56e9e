/*
 * Generates three contracts of physical cargo per day on the server and lets players commit to one
 * of them. CreateOffers derives a seed from a run-wide seed and the day. It spawns each offer's
 * loads as frozen networked crates in the session scene and records them in offers. Activate then
 * unfreezes the chosen offer's crates and despawns the rest. The synced selected and seed values
 * carry the outcome, and Description recounts live cargo straight from the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PurrNet;
using Physical;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrenix
{
    public sealed class LorrenixMissionBoard : NetworkBehaviour
    {
        public LorrenixContractDefinition[] definitions;
        public GameObject heavyWine;
        public GameObject heavySugar;
        public SyncVar<int> runSeed = new SyncVar<int>();
        public SyncVar<int> selected = new SyncVar<int>(-1);
        public SyncVar<int> seed = new SyncVar<int>();
        private readonly List<LorrenixCargo> offers = new();
        private int generation;

        /// <summary>
        /// Multiplication binds tighter than ^, so this is (run*397) XOR (day*7919), wrapping on
        /// int overflow; run 1, day 1 gives 397 ^ 7919 = 8034.
        /// </summary>
        public static int DaySeed(int run, int day) => run * 397 ^ day * 7919;

        public Color OfferColor(int index) =>
            definitions == null || index < 0 || index >= definitions.Length ? Color.cyan : definitions[index].color;

        /// <summary>
        /// Counts and sums every undelivered LorrenixCargo in the scene tagged with this index, not
        /// only the board's own list, and has no server check.
        /// </summary>
        public string Description(int index)
        {
            if (definitions == null || index < 0 || index >= definitions.Length) return "Offer unavailable";
            var cargo = UnityEngine.Object.FindObjectsByType<LorrenixCargo>().Where(c => c.offerIndex.value == index && !c.Delivered).ToArray();
            return $"{definitions[index].displayName} · {cargo.Length} loads · {cargo.Sum(b => b.value.value)} coins";
        }

        public void CreateOffers(LorrenixSessionState session)
        {
            if (!isServer) return;
            // Exactly three definitions with at least one load each are required, because offers
            // are indexed 0 to 2 and the extra-load step reads loads[0] of a neighbour.
            if (definitions == null || definitions.Length != 3 || definitions.Any(d => !d || d.loads == null || d.loads.Length == 0))
                throw new InvalidOperationException("Three authored Lorrenix contract definitions are required.");

            // Crates from an earlier call are despawned before new ones spawn; after Activate this
            // list holds only the accepted crates.
            foreach (var old in offers)
                if (old && old.isSpawned)
                {
                    old.GetComponent<PhysicalItem>().ServerPrepareForDespawn();
                    old.Despawn();
                }
            offers.Clear(); selected.value = -1;
            // The run seed is drawn once and then kept, so from one day to the next only the day
            // changes the seed.
            if (runSeed.value == 0) runSeed.value = Guid.NewGuid().GetHashCode();
            seed.value = DaySeed(runSeed.value, session.Run ? session.Run.day.value : 1);
            // generation goes into every cargoId, keeping IDs distinct when offers are rebuilt on
            // the same day.
            generation++;
            var period = session.Run ? session.Run.period.value : 0;
            for (var offer = 0; offer < 3; offer++)
            {
                // Each offer gets its own generator, seeded with seed plus 101 per offer. Draws
                // come in a fixed order: the heavy roll, then the extra roll, then one count roll
                // per load. The heavy roll is only taken when its earlier conditions hold, so
                // period and player count shift every draw after it.
                var random = new System.Random(seed.value + offer * 101);
                var cargo = new List<LorrenixContractLoad>(definitions[offer].loads);
                // Only offer 0 can turn heavy: from period 1, with at least two live playable
                // players, on a 50% roll; its authored loads are then replaced by one wine and one
                // sugar load worth 45 each.
                var heavyLoads = offer == 0 && period >= 1 && Player.NetworkPlayer.LivePlayers.Count(p => p && p.IsPlayableRole) >= 2 && random.Next(2) == 0;
                if (heavyLoads)
                {
                    if (!heavyWine || !heavySugar) throw new InvalidOperationException("Heavy cargo prefabs are missing.");
                    cargo.Clear();
                    cargo.Add(new LorrenixContractLoad { prefab = heavyWine, count = 1, value = 45 });
                    cargo.Add(new LorrenixContractLoad { prefab = heavySugar, count = 1, value = 45 });
                }
                if (period >= 2 && random.NextDouble() < .35)
                {
                    // LorrenixContractLoad is copied here, so setting count to 1 leaves the
                    // neighbour's definition untouched; offer 2 borrows from offer 0.
                    var extra = definitions[(offer + 1) % 3].loads[0];
                    extra.count = 1;
                    cargo.Add(extra);
                }
                var item = 0;
                foreach (var load in cargo)
                {
                    if (!load.prefab) throw new InvalidOperationException($"Contract cargo prefab missing: {definitions[offer].name}");
                    // Offer 1 after period 0 may gain one crate per load, and the total is clamped
                    // to 1..8: count 3 with a roll of 1 gives 4, count 0 gives 1, count 10 gives
                    // 8.
                    for (int i = 0, count = Mathf.Clamp(load.count + (period > 0 && !heavyLoads && offer == 1 ? random.Next(2) : 0), 1, 8);
                        i < count; i++)
                    {
                        // Offers sit in rows at x 7, 15 and 23; item counts crates across all
                        // loads of one offer, so the third crate lands at z = -3 + 2 × 1.2 = -0.6.
                        var go = UnityProxy.Instantiate(load.prefab, new Vector3(7 + offer * 8, 1.1f, -3 + item * 1.2f), Quaternion.identity);
                        SceneManager.MoveGameObjectToScene(go, session.gameObject.scene);
                        var spawned = go.GetComponent<LorrenixCargo>();
                        Rigidbody rigidbody = go.GetComponent<Rigidbody>();
                        if (!spawned || !rigidbody) throw new InvalidOperationException($"Cargo requires LorrenixCargo and Rigidbody: {load.prefab.name}");
                        // item++ runs after the position was computed, so crate n gets both
                        // position n and ID suffix n.
                        spawned.cargoId.value =
                            $"{runSeed.value}:{session.Run?.day.value ?? 1}:{generation}:{offer}:{item++}";
                        spawned.offerIndex.value = offer;
                        spawned.value.value = LorrenixTributeRules.ContractValue(load.value, period);
                        // Crates stay kinematic until Activate accepts their offer.
                        rigidbody.isKinematic = true;
                        networkManager.Spawn(go);
                        offers.Add(spawned);
                    }
                }
            }
        }

        public IReadOnlyList<LorrenixCargo> Activate(int index)
        {
            // Only one offer can be taken per CreateOffers round, since selected is reset to -1
            // only there.
            if (!isServer || selected.value >= 0 || index < 0 || index > 2) return Array.Empty<LorrenixCargo>();
            var chosen = offers.Where(c => c && c.offerIndex.value == index).ToArray();
            // An index with no surviving crates returns empty without setting selected, so another
            // pick is still allowed.
            if (chosen.Length == 0) return chosen;
            selected.value = index;
            // Destroyed crates are skipped; the accepted ones get physics back and
            // SuppressImpacts(1f), the others are despawned, and the list shrinks to the chosen
            // crates.
            foreach (var cargo in offers.ToArray())
                if (!cargo) continue;
                else if (cargo.offerIndex.value == index)
                {
                    cargo.accepted.value = true;
                    cargo.GetComponent<NetworkRigidbody>().isKinematic = false;
                    cargo.SuppressImpacts(1f);
                }
                else if (cargo.isSpawned)
                {
                    cargo.GetComponent<PhysicalItem>().ServerPrepareForDespawn();
                    cargo.Despawn();
                }
            offers.Clear();
            offers.AddRange(chosen);
            return chosen;
        }
    }
}
