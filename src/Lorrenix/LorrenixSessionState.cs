/*
 * Runs a server-authoritative cargo-run loop through the phases at Nassau, loading, sailing and
 * delivering, settling and returning. AcceptJob moves from AtNassau to Loading, and Depart calls
 * TransitionAsync to load the voyage scene. Update auto-delivers boxes that reach the receiving
 * area, and FinishDelivery or FailVoyage then calls Settle to pay out. Return or ReturnAsync
 * travels back to Nassau and regenerates the offers. Replicated SyncVars carry phase, money and
 * notices to every peer, while server-only collections track cargo, credited ids, deaths and which
 * peers have loaded the current environment. Each transition waits for every live player's peer to
 * echo the current transitionId before the crew is moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Gameplay;
using Interaction;
using PurrNet;
using Physical;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;
using Creator;
using Player;

namespace Lorrenix {
/// <summary>
/// Serves as both the HUD policy and the restart policy, and exposes itself through the static
/// Current. Almost every mutating method returns early unless it runs on the server.
/// </summary>
[Preserve] public sealed class LorrenixSessionState : NetworkBehaviour, IGameHudPolicy, IRunRestartPolicy {
    public LorrenixConfig config;
    public LorrenixShip ship;
    public GameObject winePrefab;
    public GameObject sugarPrefab;
    public bool physicsTest;
    /// <summary>
    /// Set by RequestRestart and never cleared in this class, so once a reload has started,
    /// CanRestart stays false for this instance.
    /// </summary>
    private bool restarting;
    public static LorrenixSessionState Current { get; private set; }
    public bool SuppressSharedRunHud => true;
    public bool CanRestart => isServer && isSpawned && !IsTransitioning && !restarting;
    /// <summary>
    /// Sets restarting before launching the fire-and-forget reload, so any further request made
    /// while the reload is in flight fails CanRestart. It returns false when restarting is not
    /// allowed or no SceneFlow exists in the loaded scenes.
    /// </summary>
    public bool RequestRestart() {
        SceneFlow flow = FindFirstObjectByType<SceneFlow>();
        if (!CanRestart || !flow) return false;
        restarting = true;
        flow.ReloadGameplayAsync(gameObject.scene.name).Forget();
        return true;
    }

    public SyncVar<LorrenixPhase> phase = new(LorrenixPhase.AtNassau);
    public SyncVar<int> wallet = new();
    /// <summary>
    /// The initial 6 is replaced on the server by config.startingRopes in OnSpawned.
    /// </summary>
    public SyncVar<int> ropes = new(6);
    public SyncVar<int> delivered = new();
    public SyncVar<int> destroyed = new();
    public SyncVar<int> deaths = new();
    public SyncVar<int> payment = new();
    public SyncVar<string> notice = new("Accept the shipment at the dock.");
    /// <summary>
    /// An empty name means no environment scene has been requested yet, and Update skips the
    /// readiness handshake while it is empty.
    /// </summary>
    public SyncVar<string> environment = new("");
    /// <summary>
    /// Incremented by the server once per transition. Peers echo it back in ReadyServerRpc, so
    /// acknowledgements of an earlier transition are ignored.
    /// </summary>
    public SyncVar<int> transitionId = new();
    public SyncVar<int> manifestCount = new(6);
    /// <summary>
    /// The sum of delivered box values. The payment field holds the net amount after death
    /// penalties.
    /// </summary>
    public SyncVar<int> cargoPayment = new();
    private readonly List<LorrenixCargo> cargo = new();
    /// <summary>
    /// Holds the cargo ids already counted as delivered or destroyed, so each box can be credited
    /// at most once, one way or the other.
    /// </summary>
    private readonly HashSet<string> credited = new();
    private readonly HashSet<PlayerID> deadPlayers = new();
    private readonly HashSet<PlayerID> readyPlayers = new();
    /// <summary>
    /// Per-peer record of the last transitionId reported as loaded. Starting at -1 keeps it
    /// different from any id the server produces.
    /// </summary>
    private int acknowledgedTransition = -1;
    /// <summary>
    /// voyage builds the "voyage:N" settlement keys. shipment makes the fallback cargo ids unique
    /// across shipments.
    /// </summary>
    private int voyage, shipment;
    /// <summary>
    /// starting stops InitializeAsync from running twice. settled makes Settle run once per voyage
    /// and is cleared again by AcceptJob and by the Nassau arrival.
    /// </summary>
    private bool starting, settled;

    /// <summary>
    /// These components are looked up on every access, and callers test them for null before use.
    /// </summary>
    public LorrenixRunProgress Run => GetComponent<LorrenixRunProgress>();
    public LorrenixMissionBoard Board => GetComponent<LorrenixMissionBoard>();
    public LorrenixShop Shop => GetComponent<LorrenixShop>();
    public bool IsTransitioning => phase.value is LorrenixPhase.Transitioning or LorrenixPhase.Returning;
    public IReadOnlyList<LorrenixCargo> Cargo => cargo;

    /// <summary>
    /// Current is cleared in OnDespawned and OnDestroy only if it still refers to this instance.
    /// </summary>
    private void Awake() { Current = this; }

    protected override void OnSpawned() {
        if (isServer) {
            networkManager.onPlayerLeft += OnCrewLeft;
            ropes.value = config.startingRopes;
            InitializeAsync().Forget();
        }
    }

    /// <summary>
    /// Cleans up a departing player's avatar: it cancels the active interaction, drops carried
    /// slots, leaves any station, releases a held harpoon and clears any peer's rescuer that points
    /// at this player's interaction, then despawns it. It iterates a snapshot so the loop is
    /// unaffected if despawning changes LivePlayers.
    /// </summary>
    private void OnCrewLeft(PlayerID id, bool asServer) {
        if (!asServer) return;
        readyPlayers.Remove(id);
        foreach (NetworkPlayer player in NetworkPlayer.LivePlayers.ToArray())
            if (player && player.owner == id) {
                InteractionController interaction = player.GetComponent<InteractionController>();
                interaction.ServerCancelActiveInteraction(); interaction.ServerDropAllSlots(); interaction.CurrentStation?.ServerExit(interaction);
                LorrenixSwimmer swimmer = player.GetComponent<LorrenixSwimmer>();
                if (swimmer && swimmer.harpoon.value is LorrenixHarpoon harpoon) harpoon.Release();
                foreach (NetworkPlayer peer in NetworkPlayer.LivePlayers)
                    if (peer) {
                        LorrenixSwimmer peerSwimmer = peer.GetComponent<LorrenixSwimmer>();
                        if (peerSwimmer && peerSwimmer.rescuer.value == interaction) peerSwimmer.rescuer.value = null;
                    }
                player.Despawn();
            }
    }

    /// <summary>
    /// The first transition passes initial = true, which skips the treasury loot capture. In
    /// physics-test mode the first offer is accepted automatically once Nassau is ready.
    /// </summary>
    private async UniTaskVoid InitializeAsync() {
        if (starting) return;
        starting = true;
        await TransitionAsync("LorrenixNassau", false, true);
        if (isServer && physicsTest) {
            AcceptJob();
            await UniTask.Delay(300, false, PlayerLoopTiming.Update);
        }
    }

    /// <summary>
    /// The first block runs on every peer. Once the scene named by environment has loaded locally
    /// and a local player exists, the peer reports the current transitionId once. The rest runs
    /// only on the server and stops during travel, after settlement or when the run has failed.
    /// </summary>
    private void Update() {
        if (!isSpawned) return;
        if (environment.value.Length > 0 && transitionId.value != acknowledgedTransition) {
            Scene loadedScene = SceneManager.GetSceneByName(environment.value);
            if (loadedScene.isLoaded && NetworkPlayer.Local) {
                acknowledgedTransition = transitionId.value;
                ReadyServerRpc(transitionId.value, default);
            }
        }
        if (!isServer || IsTransitioning || settled || (Run && Run.failed.value)) return;

        if (phase.value is LorrenixPhase.Sailing or LorrenixPhase.Delivering) {
            // One-way switch to Delivering when the ship passes 14 units short of the destination
            // along z. For example, a distance of 200 flips the phase once z exceeds 186.
            if (ship.transform.position.z > config.destinationDistance - 14f)
                phase.value = LorrenixPhase.Delivering;
            // A box is delivered only when it is free, unheld, untied (cleat below 0), off the
            // ship, still intact and inside the receiving area.
            foreach (LorrenixCargo box in cargo.ToArray())
                if (box && !box.Delivered && box.GetComponent<PhysicalItem>().State == PhysicalItemState.Free
                    && box.GetComponent<PhysicalItem>().HolderCount == 0 && box.cleat.value < 0
                    && !ship.Contains(box.transform.position) && box.integrity.value > 0 && InDeliveryArea(box.transform.position))
                    Deliver(box);
        }

        NetworkPlayer[] players = NetworkPlayer.LivePlayers.Where(p => p && p.IsPlayableRole).ToArray();
        // If the rules report the crew needs recovery, the server zeroes the ropes, loses loose
        // ship items, forgets deaths and sends everyone to Nassau, where TransitionAsync revives
        // them. It returns at once so this frame records no deaths.
        if (LorrenixRules.NeedsHubCrewRecovery(phase.value, players.Length, players.Count(p => !p.IsDead))) {
            ropes.value = 0;
            LorrenixItemLifecycle.LoseLooseShipItems(this);
            deadPlayers.Clear(); deaths.value = 0;
            TransitionAsync("LorrenixNassau", false).Forget();
            return;
        }
        // This runs every frame, but RecordDeath deduplicates per player, so each death counts
        // once per voyage.
        foreach (NetworkPlayer player in players)
            if (player.IsDead) RecordDeath(player.owner);
        // When every playable crew member is dead at sea, the voyage settles as a wipe with no
        // pay. The return then waits 4 seconds, and settled stops this branch from firing again.
        if (phase.value is LorrenixPhase.Sailing or LorrenixPhase.Delivering && players.Length > 0 && players.All(p => p.IsDead))
            { Settle(true); ReturnAsync(true).Forget(); }
    }

    /// <summary>
    /// Any peer may call this. The server counts the sender only when the id matches the current
    /// transition and the sender owns a live player.
    /// </summary>
    [ServerRpc(requireOwnership: false)]
    private void ReadyServerRpc(int id, RPCInfo info = default) {
        if (id == transitionId.value && NetworkPlayer.LivePlayers.Any(p => p && p.owner == info.sender))
            readyPlayers.Add(info.sender);
    }

    /// <summary>
    /// Blocked while a treasury cashout is pending. When a board exists, its activated selection
    /// replaces the cargo list, and an empty selection aborts with nothing changed. Per-voyage
    /// counters and credit records are then reset, and the accepted boxes are released from
    /// kinematic so they can be carried.
    /// </summary>
    public void AcceptJob(int offerIndex = 0) {
        if (!isServer || phase.value != LorrenixPhase.AtNassau || IsTransitioning || (Run && Run.failed.value)) return;
        LorrenixTreasury treasury = GetComponent<LorrenixTreasury>();
        if (treasury != null && treasury.pending.value) {
            notice.value = "Unload recovered treasure at Nassau, or finish cashout with the treasury clerk.";
            return;
        }
        // A crew with no ropes that cannot afford one gets one free. For example, with 0 ropes, a
        // price of 2 and a wallet of 1, the rope count becomes 1. With a wallet of 3 the check on
        // the next line refuses the job.
        if (ropes.value <= 0 && wallet.value < config.ropePrice) { ropes.value = 1; notice.value = "One emergency rope supplied."; }
        if (ropes.value <= 0) { notice.value = "Buy at least one rope before taking a job."; return; }
        if (Board) {
            IReadOnlyList<LorrenixCargo> selected = Board.Activate(offerIndex);
            if (selected.Count == 0) return;
            cargo.Clear(); cargo.AddRange(selected);
        }
        manifestCount.value = cargo.Count; voyage++;
        credited.Clear(); deadPlayers.Clear(); delivered.value = destroyed.value = deaths.value = payment.value = cargoPayment.value = 0; settled = false;
        foreach (LorrenixCargo box in cargo) if (box) {
            box.accepted.value = true;
            box.GetComponent<NetworkRigidbody>().isKinematic = false;
        }
        phase.value = LorrenixPhase.Loading;
        notice.value = $"Load all {manifestCount.value} loads. Tie-downs are optional. Gather aboard to depart.";
    }

    /// <summary>
    /// Despawns the previous cargo first. With a board, the board produces the offers. Otherwise
    /// six kinematic boxes are spawned in a row at x 7, with z running from -3 to 3 in 1.2 steps:
    /// wine for indices 0 to 2 and sugar for 3 to 5. Their ids, "shipment:N:i", feed the credited
    /// set.
    /// </summary>
    private void CreateShipment() {
        DiscardMissionCargo();
        if (Run && Run.failed.value) return;
        if (Board) { Board.CreateOffers(this); return; }
        shipment++;
        for (int i = 0; i < 6; i++) {
            GameObject item = Instantiate(i < 3 ? winePrefab : sugarPrefab, new Vector3(7, 1.1f, -3 + i * 1.2f), Quaternion.identity);
            // The box is moved into this session's scene before it is network-spawned.
            SceneManager.MoveGameObjectToScene(item, gameObject.scene);
            item.GetComponent<Rigidbody>().isKinematic = true; networkManager.Spawn(item);
            LorrenixCargo box = item.GetComponent<LorrenixCargo>(); box.cargoId.value = "shipment:" + shipment + ":" + i; cargo.Add(box);
        }
    }

    private void DiscardMissionCargo() {
        foreach (LorrenixCargo box in cargo)
            if (box) { box.GetComponent<PhysicalItem>().ServerPrepareForDespawn(); box.Despawn(); }
        cargo.Clear();
    }

    public void RefreshOffers() { if (isServer && phase.value == LorrenixPhase.AtNassau) CreateShipment(); }

    public bool CanDepart(bool returning, out string reason) {
        reason = "";
        if (Run && Run.failed.value && !returning) { reason = "Blackbeard's Tribute was missed. Restart the run."; return false; }
        if (IsTransitioning) { reason = "The crew is already travelling."; return false; }
        if (!returning && phase.value != LorrenixPhase.Loading || returning && phase.value != LorrenixPhase.Settled) { reason = "No departure available."; return false; }
        if (!NetworkPlayer.LivePlayers.Any(p => p && p.IsPlayableRole && !p.IsDead)) { reason = "A living crew is required to depart."; return false; }
        LorrenixAnchorRope anchor = ship.GetComponentInChildren<LorrenixAnchorRope>();
        // An anchor, if present, must be stowed. Every harpoon on this ship must have no bolt out
        // and an unoccupied reel.
        if (anchor is not null && !anchor.Ready) { reason = "Recover and stow the anchor before travelling."; return false; }
        foreach (LorrenixHarpoon gun in LorrenixHarpoon.Live) if (gun && gun.Vessel == ship) {
            LorrenixHarpoonReel reel = gun.GetComponentInChildren<LorrenixHarpoonReel>();
            if (gun.activeBolt.value || reel is not null && reel.IsOccupied) { reason = "Recover or release the harpoon line before travelling."; return false; }
        }
        // Each living crew member must stand on the ship or its lookout and must not be at a
        // station.
        foreach (NetworkPlayer p in NetworkPlayer.LivePlayers)
            if (p && p.IsPlayableRole && !p.IsDead && (!ship.Contains(p.transform.position) && !ship.OnLookout(p.transform.position)
                || p.GetComponent<InteractionController>().CurrentStation)) {
                reason = "All living crew must be aboard and leave their stations."; return false;
            }
        // Only intact boxes must be aboard, so destroyed cargo never blocks departure. The shop
        // check comes last and may supply its own reason.
        if (!returning && cargo.Any(b => b && b.integrity.value > 0 && !ship.Contains(b.transform.position))) { reason = "Load every surviving box aboard."; return false; }
        if (!returning && Shop && !Shop.CanCheckout(this, out reason)) return false;
        return true;
    }

    public void Depart() {
        if (!isServer) return;
        // Short-circuiting means Shop.Prepare runs only after CanDepart passes. TransitionAsync
        // later commits or rolls back what it prepared.
        if (!CanDepart(false, out string reason) || Shop && !Shop.Prepare(this, out reason)) { notice.value = reason; return; }
        TransitionAsync("LorrenixVoyage", true).Forget();
    }

    public void FinishDelivery() { if (isServer && phase.value == LorrenixPhase.Delivering && !settled) Settle(false); }
    /// <summary>
    /// Settle writes its summary notice first. A sinking without a crew wipe then overwrites that
    /// notice and returns without the 4-second delay.
    /// </summary>
    public void FailVoyage(bool crewWipe) {
        if (!isServer || settled || IsTransitioning || phase.value is not (LorrenixPhase.Sailing or LorrenixPhase.Delivering)) return;
        Settle(true, crewWipe);
        if (!crewWipe) notice.value = "The ship sank. Loose supplies and cargo were lost. Installed equipment will be restored at Nassau.";
        ReturnAsync(crewWipe).Forget();
    }
    /// <summary>
    /// A false return from credited.Add means this id was already counted, so the box is never paid
    /// twice. A tied box gives its rope back to the pool.
    /// </summary>
    private void Deliver(LorrenixCargo box) {
        if (!credited.Add(box.cargoId.value)) return;
        box.MarkDelivered(); delivered.value++; cargoPayment.value += box.value.value;
        if (box.cleat.value >= 0) { box.cleat.value = -1; ropes.value++; }
        box.GetComponent<PhysicalItem>().ServerPrepareForDespawn();
        box.Despawn();
        notice.value = $"Delivered {delivered.value}/{manifestCount.value}. Finish delivery with the dockmaster.";
    }
    /// <summary>
    /// Ignores boxes that were already delivered or credited, so a box cannot count as both
    /// delivered and destroyed.
    /// </summary>
    public void DestroyCargo(LorrenixCargo box) {
        if (!isServer || !box || box.Delivered || credited.Contains(box.cargoId.value)) return;
        credited.Add(box.cargoId.value); destroyed.value++; box.GetComponent<PhysicalItem>().ServerPrepareForDespawn(); box.Despawn();
    }
    public void RecordDeath(PlayerID? id) { if (isServer && id.HasValue && deadPlayers.Add(id.Value)) deaths.value++; }

    /// <summary>
    /// Net pay is max(0, cargo value minus deaths times penalty). For example, 30 coins with 2
    /// deaths at a penalty of 10 pays 10. 20 coins with 3 deaths pays 0 and hands the treasury a
    /// shortfall of 10. A wipe pays nothing, zeroes the ropes and destroys the remaining cargo.
    /// </summary>
    private void Settle(bool wipe, bool crewWipe = true) {
        if (settled) return; settled = true;
        payment.value = wipe ? 0 : Mathf.Max(0, cargoPayment.value - deaths.value * config.deathPenalty);
        wallet.value += payment.value;
        phase.value = LorrenixPhase.Settled;
        if (wipe) {
            ropes.value = 0;
            LorrenixItemLifecycle.LoseLooseShipItems(this, crewWipe);
            foreach (LorrenixCargo box in cargo.ToArray()) if (box) DestroyCargo(box);
        }
        LorrenixTreasury treasury = GetComponent<LorrenixTreasury>();
        if (!wipe && treasury)
            treasury.Begin("voyage:" + voyage, payment.value, Mathf.Max(0, deaths.value * config.deathPenalty - cargoPayment.value));
        else if (!physicsTest && Run) Run.CompleteVoyage("voyage:" + voyage, payment.value);
        // If the run failed by this point, a normal settlement heads home at once.
        if (Run && Run.failed.value && !wipe) ReturnAsync(false).Forget();
        notice.value = (wipe ? "Crew lost" : "Shipment settled") +
            $": {delivered.value} delivered, {destroyed.value} destroyed, {manifestCount.value - delivered.value - destroyed.value} missing. Deaths {deaths.value}. Paid {payment.value} coins.";
    }

    /// <summary>
    /// Allowed only at Nassau or while loading. When the rules refuse the purchase, wallet and
    /// ropes stay unchanged.
    /// </summary>
    public void BuyRope() {
        if (!isServer || phase.value is not (LorrenixPhase.AtNassau or LorrenixPhase.Loading)) return;
        if (!LorrenixRules.BuyRope(wallet.value, ropes.value, config.ropePrice, out int walletValue, out int ropeValue)) { notice.value = "A rope costs 2 coins."; return; }
        wallet.value = walletValue; ropes.value = ropeValue;
    }
    public void Return() { if (isServer && CanDepart(true, out _)) ReturnAsync(false).Forget(); }

    /// <summary>
    /// A wipe waits 4 seconds first. The object is then checked again because it may have been
    /// destroyed or despawned during the wait.
    /// </summary>
    private async UniTaskVoid ReturnAsync(bool wipe) {
        if (wipe) await UniTask.Delay(4000, false, PlayerLoopTiming.Update);
        if (this && isSpawned) await TransitionAsync("LorrenixNassau", false, false);
    }

    /// <summary>
    /// Server-only travel sequence: it snapshots crew and cargo relative to the ship, freezes
    /// everything, loads the target, waits for peers, unloads the old scene, places the ship at the
    /// origin and restores poses. On failure it rolls back, and it always unfreezes afterwards.
    /// </summary>
    private async UniTask TransitionAsync(string target, bool voyageTarget, bool initial = false) {
        if (!isServer) return;
        // The previous environment is kept so it can be unloaded on success or restored on
        // failure.
        string old = environment.value;
        phase.value = voyageTarget ? LorrenixPhase.Transitioning : LorrenixPhase.Returning;
        // Clearing readyPlayers together with the id bump means only acknowledgements of this
        // transition count.
        transitionId.value++; readyPlayers.Clear(); environment.value = target; ship.Frozen = true;
        Dictionary<LorrenixCargo, (Vector3 position, Quaternion rotation, bool kinematic)> positions = new();
        Dictionary<LorrenixItem, (Vector3 position, Quaternion rotation, bool kinematic)> itemPositions = new();
        Dictionary<NetworkPlayer, (Vector3 position, Quaternion rotation)> crewPoses = new();
        // Poses are stored in ship-local space so they stay valid after ship.Place moves the ship
        // to the origin.
        foreach (NetworkPlayer p in NetworkPlayer.LivePlayers)
            if (p && p.IsPlayableRole) crewPoses[p] = (ship.transform.InverseTransformPoint(p.transform.position),
                Quaternion.Inverse(ship.transform.rotation) * p.transform.rotation);
        foreach (NetworkPlayer p in NetworkPlayer.LivePlayers)
            if (p && p.IsPlayableRole) {
                InteractionController interaction = p.GetComponent<InteractionController>();
                interaction.HeldItem?.ServerDrop(interaction);
                interaction.DraggedItem?.ServerDrop(interaction);
            }
        // Loot is captured only on real returns, not on departures or the initial load.
        if (!voyageTarget && !initial) GetComponent<LorrenixTreasury>()?.CaptureReturningLoot(this);
        foreach (LorrenixCargo box in cargo) if (box) {
            // Each box's pose and its previous kinematic flag are saved, and the box is held
            // kinematic while the scenes change.
            Rigidbody body = box.GetComponent<Rigidbody>(); positions[box] = (ship.transform.InverseTransformPoint(box.transform.position), Quaternion.Inverse(ship.transform.rotation) * box.transform.rotation, body.isKinematic);
            SetNetworkKinematic(body, true);
        }
        // Purchased, unheld items aboard the ship travel the same way as the cargo.
        foreach (LorrenixItem item in LorrenixItem.Live)
            if (item && item.purchased.value && item.Physical && item.Physical.HolderCount == 0 && ship.Contains(item.transform.position)) {
                Rigidbody body = item.GetComponent<Rigidbody>();
                if (body) {
                    itemPositions[item] = (ship.transform.InverseTransformPoint(item.transform.position), Quaternion.Inverse(ship.transform.rotation) * item.transform.rotation, body.isKinematic);
                    SetNetworkKinematic(body, true);
                }
            }
        foreach (NetworkPlayer p in NetworkPlayer.LivePlayers) if (p && p.IsPlayableRole) {
            p.ServerSetGameplayLocked(true);
        }
        FreezeObserversRpc(true);
        try {
            await UniTask.Delay(700, false, PlayerLoopTiming.Update, destroyCancellationToken);
            Scene loadedScene = SceneManager.GetSceneByName(target);
            // A null load operation throws, which sends control to the catch block.
            if (!loadedScene.isLoaded) await (networkManager.sceneModule.LoadSceneAsync(target, UnityEngine.SceneManagement.LoadSceneMode.Additive) ?? throw new InvalidOperationException("Environment could not load.")).ToUniTask(cancellationToken: destroyCancellationToken);
            // Waits up to 30 real seconds for every live player that has an owner to report ready.
            // A timeout throws and triggers the rollback.
            float deadline = Time.realtimeSinceStartup + 30f;
            while (NetworkPlayer.LivePlayers.Any(p => p && p.owner.HasValue && !readyPlayers.Contains(p.owner.Value))) {
                if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("A peer did not finish loading the environment.");
                await UniTask.Delay(100, false, PlayerLoopTiming.Update, destroyCancellationToken);
            }
            if (voyageTarget && Shop) Shop.Commit(this);
            if (old.Length > 0 && old != target) {
                loadedScene = SceneManager.GetSceneByName(old);
                if (loadedScene.isLoaded) { AsyncOperation unload = networkManager.sceneModule.UnloadSceneAsync(old); if (unload is not null) await unload.ToUniTask(cancellationToken: destroyCancellationToken); }
            }
            ship.Place(Vector3.zero, Quaternion.identity);
            // Without hand control, the ship arrives with the anchor down, the sail furled and the
            // steering centred.
            if (!ship.GetComponentInChildren<LorrenixHandControl>()) { ship.anchor.value = true; ship.sail.value = 0; ship.Steering = 0; }
            // Restores each saved pose against the ship's new transform, zeroes the velocities of
            // bodies that are not kinematic and mutes impacts for one second.
            foreach (KeyValuePair<LorrenixCargo, (Vector3, Quaternion, bool)> pose in positions) if (pose.Key) {
                Rigidbody body = pose.Key.GetComponent<Rigidbody>();
                body.position = ship.transform.TransformPoint(pose.Value.Item1); body.rotation = ship.transform.rotation * pose.Value.Item2;
                SetNetworkKinematic(body, pose.Value.Item3);
                if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                pose.Key.SuppressImpacts(1f);
            }
            foreach (KeyValuePair<LorrenixItem, (Vector3, Quaternion, bool)> pose in itemPositions)
                if (pose.Key) {
                    Rigidbody body = pose.Key.GetComponent<Rigidbody>();
                    body.position = ship.transform.TransformPoint(pose.Value.Item1);
                    body.rotation = ship.transform.rotation * pose.Value.Item2;
                    SetNetworkKinematic(body, pose.Value.Item3);
                    if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                    pose.Key.GetComponent<LorrenixLoot>()?.SuppressImpacts(1f);
                }
            foreach (NetworkPlayer p in NetworkPlayer.LivePlayers) if (p && p.IsPlayableRole) {
                if (!voyageTarget) { p.ServerRevive(); p.GetComponent<LorrenixSwimmer>().ServerReset(); }
                // Fallback placement uses two columns at x ±0.75 and rows two units apart from z
                // -1, with integer division. Index 0 goes to (-0.75, 1.1, -1), index 1 to (0.75,
                // 1.1, -1) and index 2 to (-0.75, 1.1, 1). Voyages reuse the saved pose instead
                // when one exists.
                int index = NetworkPlayer.LivePlayers.ToList().IndexOf(p);
                (Vector3 position, Quaternion rotation) pose = voyageTarget && crewPoses.TryGetValue(p, out (Vector3, Quaternion) saved)
                    ? saved : (new(index % 2 == 0 ? -0.75f : 0.75f, 1.1f, -1f + index / 2 * 2f), Quaternion.identity);
                Quaternion worldRot = ship.transform.rotation * pose.rotation;
                // Only the yaw of the rotation is kept, so the player stands upright.
                p.GetComponent<InteractionController>().ServerPlaceAt(ship.transform.TransformPoint(pose.position), Quaternion.Euler(0, worldRot.eulerAngles.y, 0));
            }
            // Arriving at Nassau resets fire, hazards, hull and rigging. A pending treasury
            // cashout discards the cargo instead of creating new offers, and a failed run skips
            // the shop restock.
            if (!voyageTarget) {
                GetComponent<LorrenixFire>()?.Clear(); GetComponent<LorrenixHazards>()?.Clear();
                ship.GetComponent<LorrenixHull>()?.Restore(); ship.GetComponentInChildren<LorrenixAnchorRope>()?.RestoreToBerth();
                ship.GetComponentInChildren<LorrenixSailRope>()?.TieForHub(); ship.sail.value = 0;
                ship.GetComponentInChildren<LorrenixWheel>()?.ResetForHub();
                LorrenixTreasury treasury = GetComponent<LorrenixTreasury>();
                treasury?.Arrive();
                bool deliverRecovery = treasury && treasury.pending.value;
                if (deliverRecovery) DiscardMissionCargo(); else CreateShipment();
                if (Shop) { if (!Run || !Run.failed.value) Shop.Restock(this); }
                phase.value = LorrenixPhase.AtNassau; settled = false;
                notice.value = deliverRecovery
                    ? "Nassau: unload recovered treasure in the marked treasury receiving area. Finish cashout there before taking a new job."
                    : "Nassau: choose a contract and stage supplies at the dock.";
            } else {
                if (Shop) Shop.FinishDeparture();
                phase.value = LorrenixPhase.Sailing;
                notice.value = "Untie the sail rope to deploy canvas. Grip the wheel and sail north to delivery.";
            }
        } catch (Exception e) {
            if (voyageTarget && Shop) Shop.Rollback(this);
            foreach (KeyValuePair<LorrenixCargo, (Vector3, Quaternion, bool)> pose in positions)
                if (pose.Key) SetNetworkKinematic(pose.Key.GetComponent<Rigidbody>(), pose.Value.Item3);
            foreach (KeyValuePair<LorrenixItem, (Vector3, Quaternion, bool)> pose in itemPositions)
                if (pose.Key) SetNetworkKinematic(pose.Key.GetComponent<Rigidbody>(), pose.Value.Item3);
            if (old.Length > 0 && old != target) {
                Scene loadedScene = SceneManager.GetSceneByName(old);
                if (loadedScene.isLoaded) {
                    loadedScene = SceneManager.GetSceneByName(target);
                    if (loadedScene.isLoaded) { AsyncOperation unload = networkManager.sceneModule.UnloadSceneAsync(target); if (unload is not null) await unload.ToUniTask(); }
                    environment.value = old;
                }
            }
            notice.value = "Travel failed: " + e.Message; phase.value = voyageTarget ? LorrenixPhase.Loading : LorrenixPhase.Settled;
            Debug.LogException(e, this);
        } finally {
            if (this) {
                // After travel, the ship and players stay frozen and locked only when the run has
                // failed.
                ship.Frozen = Run && Run.failed.value; FreezeObserversRpc(false);
                foreach (NetworkPlayer p in NetworkPlayer.LivePlayers) if (p) p.ServerSetGameplayLocked(Run && Run.failed.value);
            }
        }
    }

    /// <summary>
    /// A NetworkRigidbody is set instead of the raw Rigidbody when one is present.
    /// </summary>
    private static void SetNetworkKinematic(Rigidbody body, bool value) {
        if (!body) return;
        NetworkRigidbody network = body.GetComponent<NetworkRigidbody>();
        if (network) network.isKinematic = value; else body.isKinematic = value;
    }
    /// <summary>
    /// Also runs on the server. Unfreezing makes this session's scene the active scene, so objects
    /// created afterwards are placed in it.
    /// </summary>
    [ObserversRpc(runLocally: true)]
    private void FreezeObserversRpc(bool frozen) {
        ship.Frozen = frozen || Run && Run.failed.value;
        if (!frozen) SceneManager.SetActiveScene(gameObject.scene);
    }
    private bool InDeliveryArea(Vector3 p) => LorrenixNavigationRules.InReceivingArea(p, config.destinationDistance);

    /// <summary>
    /// Unsubscribes the leave handler and clears Current only if it still points at this instance.
    /// </summary>
    protected override void OnDespawned() {
        if (networkManager) networkManager.onPlayerLeft -= OnCrewLeft;
        if (Current == this) Current = null;
        base.OnDespawned();
    }

    /// <summary>
    /// The finally block clears Current even if the base OnDestroy throws.
    /// </summary>
    protected override void OnDestroy() {
        try { base.OnDestroy(); }
        finally { if (Current == this) Current = null; }
    }
}
}
