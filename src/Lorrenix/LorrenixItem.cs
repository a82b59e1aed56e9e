/*
 * Networks a purchasable, stackable item: its stable id, paid and installed flags, remaining units
 * and socket index. IsInstalled counts an item as fitted when it is a bound anchor load, a loaded
 * harpoon bolt, or a paid item socketed in a rig socket of its own kind. CanPickup blocks removal
 * while lines, stations, reels or tied cargo depend on the item. A static set tracks every spawned
 * instance, and a ScriptableObject definition supplies its price, kind and starting units.
 */
using PurrNet;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Scripting;

namespace Lorrenix
{
    [Preserve] public sealed class LorrenixItem : NetworkBehaviour, Player.IPhysicalItemPolicy
    {
        /// <summary>
        /// Instances join on spawn, on server and clients alike, and leave on despawn or destroy.
        /// </summary>
        public static readonly HashSet<LorrenixItem> Live = new();
        public LorrenixItemDefinition definition;
        public SyncVar<string> itemId = new("");
        public SyncVar<bool> purchased = new(), installed = new();
        /// <summary>
        /// A socket value of −1 means no rig socket index.
        /// </summary>
        public SyncVar<int> units = new(), socket = new(-1);
        public SyncVar<NetworkIdentity> installedRig = new();
        public Physical.PhysicalItem Physical => GetComponent<Physical.PhysicalItem>();
        /// <summary>
        /// Free items, with price 0, and items without a definition are never unpaid.
        /// </summary>
        public bool Unpaid => !purchased.value && definition && definition.price > 0;
        public bool IsInstalled
        {
            get
            {
                var anchorLoad = GetComponent<LorrenixAnchorLoad>(); if (anchorLoad is not null && anchorLoad.Bound) return true;
                var bolt = GetComponent<LorrenixHarpoonBolt>(); if (bolt is not null && bolt.ProtectedLoaded) return true;
                if (Unpaid || !definition || !Physical || Physical.State != global::Physical.PhysicalItemState.Socketed || !Physical.Socket) return false;
                var rig = Physical.Socket.GetComponentInParent<LorrenixEquipmentRig>();
                // The socket must belong to a rig entry whose kind equals the definition's kind,
                // so an item in a socket of another kind is not installed.
                return rig && rig.sockets != null && System.Array.Exists(rig.sockets, s => s.socket == Physical.Socket && s.kind == definition.kind);
            }
        }
        public bool RecoverSupport => false;
        /// <summary>
        /// Released items inherit the ship's velocity at the release point, or zero away from any
        /// ship.
        /// </summary>
        public Vector3 ReleaseVelocity(Vector3 point) { var ship = LorrenixShip.SurfaceAt(point); return ship ? ship.PointVelocity(point) : Vector3.zero; }
        public bool CanPickup(out string reason)
        {
            reason = "";
            var bolt = GetComponent<LorrenixHarpoonBolt>();
            // This check returns at once. The checks below overwrite the reason, so when several
            // apply, the last one is reported.
            if (bolt is not null && (bolt.flying.value || (bolt.gun.value && (bolt.gun.value.loaded.value == bolt || bolt.gun.value.lineFitted.value)))) { reason = "Recover or release the harpoon line first."; return false; }
            if (IsInstalled && GetComponent<Interaction.OccupiedStation>() is { IsOccupied: true }) reason = "Leave the station before removing equipment.";
            if (GetComponent<LorrenixHarpoon>() is { } gun && (gun.activeBolt.value || gun.lineFitted.value || GetComponentInChildren<LorrenixHarpoonReel>() is { IsOccupied: true }))
                reason = "Recover/release the line and leave the reel before removing the gun.";
            var session = LorrenixSessionState.Current;
            var rig = session && session.ship ? session.ship.GetComponent<LorrenixEquipmentRig>() : null;
            // A cargo expansion blocks pickup while any session cargo is tied to the cargo mount
            // of the rig socket at this item's socket index. Indices out of range skip the check.
            if (installed.value && definition && definition.kind == LorrenixItemKind.CargoExpansion && rig && rig.sockets != null
                && socket.value >= 0 && socket.value < rig.sockets.Length && session.Cargo.Any(c => c && c.cleat.value == rig.sockets[socket.value].cargoMount))
                reason = "Untie cargo from this mounting position first.";
            return reason.Length == 0;
        }
        protected override void OnSpawned()
        {
            Live.Add(this);
            if (!isServer) return;
            // The 32-hex-digit GUID is assigned only when the id is empty, so an id already set
            // survives respawn.
            if (string.IsNullOrEmpty(itemId.value)) itemId.value = System.Guid.NewGuid().ToString("N");
            // Units are filled from the definition only while zero.
            if (definition && units.value == 0) units.value = definition.units;
        }
        public bool Consume(int count)
        {
            // Fails for clients, unpaid or installed items, counts below 1, or too few units. With
            // 3 units, Consume(2) leaves 1 and Consume(4) fails.
            if (!isServer || Unpaid || installed.value || count < 1 || units.value < count) return false;
            units.value -= count; return true;
        }
        public void DestroyItem()
        {
            if (!isServer || !isSpawned) return;
            // The physical item is prepared before the network despawn.
            if (Physical) Physical.ServerPrepareForDespawn();
            Despawn();
        }
        protected override void OnDespawned() { Live.Remove(this); base.OnDespawned(); }
        /// <summary>
        /// Both paths remove from Live, and removing an absent entry does nothing.
        /// </summary>
        protected override void OnDestroy() { Live.Remove(this); base.OnDestroy(); }
    }

    [CreateAssetMenu(menuName = "Project S/Lorrenix/Item")]
    public sealed class LorrenixItemDefinition : ScriptableObject
    {
        public string itemKey, displayName;
        public LorrenixItemKind kind;
        /// <summary>
        /// Price and unlock period cannot go below 0, and units and tier cannot go below 1.
        /// </summary>
        [Min(0)] public int price, unlockPeriod;
        public GameObject prefab;
        [Min(1)] public int units = 1, tier = 1;
        public bool stowable = true;
    }
}
