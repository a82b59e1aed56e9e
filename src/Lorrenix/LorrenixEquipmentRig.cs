/*
 * Keeps track of which purchased items are mounted on a ship. Each entry in `sockets` pairs an
 * `ItemSocket` with the item kind it accepts. On spawn, the server waits one frame and places each
 * starter item in the first free socket of its kind. Every physics step, the server then
 * reconciles each purchased live item in this scene: items seated in a matching socket are marked
 * installed, items that left their socket are cleared, and free items within 0.7 of an empty
 * matching socket snap into it. Sail and anchor stats come from the tier of the installed item.
 */
using System; using System.Collections.Generic; using System.Linq; using Cysharp.Threading.Tasks; using Physical; using PurrNet; using UnityEngine; using UnityEngine.SceneManagement; using UnityEngine.Scripting;
namespace Lorrenix { [Serializable] public sealed class LorrenixEquipmentSocket { public ItemSocket socket; public LorrenixItemKind kind; public int cargoMount = -1; }
[Preserve] public sealed class LorrenixEquipmentRig : NetworkBehaviour
{
    public LorrenixEquipmentSocket[] sockets; public GameObject[] starterItems;
    public bool HasSail=>Installed(LorrenixItemKind.Sail)!=null;
    public bool HasAnchor=>Installed(LorrenixItemKind.Anchor)!=null;
    /// <summary>
    /// Tiers 1–3 index the table, and the clamp keeps other tiers in range: tier 2 gives 6, and
    /// tier 7 gives 7. With no sail, speed is 0.
    /// </summary>
    public float SailSpeed=>!HasSail?0:new[]{5,6,7}[Mathf.Clamp(Installed(LorrenixItemKind.Sail).definition.tier-1,0,2)];
    public float SailAcceleration=>!HasSail?1.2f:new[]{1.2f,1.5f,1.8f}[Mathf.Clamp(Installed(LorrenixItemKind.Sail).definition.tier-1,0,2)];
    public float AnchorDeceleration=>!HasAnchor?1.2f:new[]{4,6,8}[Mathf.Clamp(Installed(LorrenixItemKind.Anchor).definition.tier-1,0,2)];
    public LorrenixItem Installed(LorrenixItemKind kind)
    { if(kind==LorrenixItemKind.Anchor){var rope=GetComponentInChildren<LorrenixAnchorRope>();if(rope&&rope.load.value)return rope.load.value.GetComponent<LorrenixItem>();} return sockets?.Where(s=>s.kind==kind&&s.socket&&s.socket.Occupant).Select(s=>s.socket.Occupant.GetComponent<LorrenixItem>()).FirstOrDefault(i=>i&&i.IsInstalled); }
    /// <summary>
    /// Mounts 0–3 are always active; a higher index needs an occupied `CargoExpansion` socket with
    /// that `cargoMount`.
    /// </summary>
    public bool MountActive(int index)=>index<4||(sockets!=null&&sockets.Any(s=>s.kind==LorrenixItemKind.CargoExpansion&&s.cargoMount==index&&s.socket&&s.socket.Occupant));
    protected override void OnSpawned() { if (isServer) StartEquipment().Forget(); }
    private async UniTaskVoid StartEquipment()
    {
        await UniTask.Yield();
        // After the yield, it rechecks that the rig still exists and is spawned on the server.
        if (!this || !isSpawned || !isServer || starterItems == null) return;
        foreach (var prefab in starterItems)
        {
            // Any failure stops the loop, so later starters are not placed.
            if (!prefab) { Debug.LogError("Starter Lorrenix equipment prefab missing", this); return; }
            var item = prefab.GetComponent<LorrenixItem>(); if (!item || !item.definition) { Debug.LogError("Starter equipment definition missing", this); return; }
            // A second starter of the same kind gets the next socket, because the first is now
            // occupied.
            int index = Array.FindIndex(sockets, s => s.kind == item.definition.kind && s.socket && !s.socket.Occupant);
            if (index < 0) { Debug.LogError("No starter equipment socket for " + item.definition.kind, this); return; }
            var copy = Instantiate(prefab, sockets[index].socket.transform.position, sockets[index].socket.transform.rotation); SceneManager.MoveGameObjectToScene(copy, gameObject.scene);
            // It is marked purchased before installing, because `Install` and `FixedUpdate` skip
            // unpurchased items.
            var installed = copy.GetComponent<LorrenixItem>(); installed.purchased.value = true; networkManager.Spawn(copy); installed.Physical.ServerMarkShopPurchased();
            if (!Install(installed, index)) { Debug.LogError("Starter equipment could not install", this); return; }
        }
    }
    private bool Install(LorrenixItem item, int index)
    {
        // Rejects items that are held, unpaid or of the wrong kind, and out-of-range indexes.
        if (!isServer || !item || !item.purchased.value || !item.Physical || item.Physical.HolderCount > 0 || index < 0 || index >= sockets.Length || item.definition.kind != sockets[index].kind) return false;
        if (!sockets[index].socket.ServerPlace(item.Physical)) return false;
        // The stored index is what `LorrenixEnemyShip` uses to pick the cannon side.
        item.installed.value = true; item.socket.value = index; item.installedRig.value = this; return true;
    }
    private void FixedUpdate()
    {
        var session = LorrenixSessionState.Current; if (!isServer || !isSpawned || !session || session.IsTransitioning) return;
        foreach (var item in LorrenixItem.Live.ToArray())
        {
            if (!item || !item.definition || !item.Physical || !item.purchased.value || item.gameObject.scene != gameObject.scene) continue;
            var anchorLoad = item.GetComponent<LorrenixAnchorLoad>();
            // A bound anchor load counts as installed here only if its rope belongs to this ship;
            // it skips the socket logic.
            if (anchorLoad != null && anchorLoad.Bound) { if (anchorLoad.Rope.ship == GetComponent<LorrenixShip>()) { item.installed.value = true; item.installedRig.value = this; } continue; }
            var socketRig = item.Physical.Socket ? item.Physical.Socket.GetComponentInParent<LorrenixEquipmentRig>() : null;
            if (socketRig && socketRig != this) continue;
            // Items socketed on, or recorded by, another rig are left to that rig.
            if (!socketRig && item.installedRig.value && item.installedRig.value != this) continue;
            int index = Array.FindIndex(sockets, s => s.socket && s.socket == item.Physical.Socket && s.kind == item.definition.kind);
            if (index >= 0 && item.Physical.State == PhysicalItemState.Socketed) { item.installed.value = true; item.socket.value = index; item.installedRig.value = this; continue; }
            if (item.installed.value)
            {
                // An item still in its recorded socket stays installed; otherwise its install
                // state is cleared.
                if (item.socket.value >= 0 && item.socket.value < sockets.Length && item.Physical.Socket == sockets[item.socket.value].socket) continue;
                item.installed.value = false; item.socket.value = -1; item.installedRig.value = null;
            }
            if (item.Physical.HolderCount > 0 || item.Physical.State != PhysicalItemState.Free) continue;
            // Only free, unheld items snap, and only to an empty socket of their kind.
            int snap = Array.FindIndex(sockets, s => s.kind == item.definition.kind && s.socket && !s.socket.Occupant && Vector3.Distance(item.transform.position, s.socket.transform.position) < .7f);
            if (snap >= 0) Install(item, snap);
        }
    }
} }
