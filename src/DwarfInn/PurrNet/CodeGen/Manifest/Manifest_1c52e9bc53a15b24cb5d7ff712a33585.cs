/*
 * Declares the RPC signatures of seven DwarfInn networked types to PurrNet's Manifest, with one
 * static class per type. Each Register method calls Manifest.RegisterRPC once per RPC, passing the
 * owning type, an index that restarts at 0 for every type, and a signature from RPCSignature.Make.
 * Make takes the RPC kind, the channel, five boolean flags, the method name and further settings.
 * The classes share no state. Every signature in the file uses Channel.ReliableOrdered, 5.00f,
 * CompressionLevel.None and MTUBehaviour.Kick, so only the RPC kind, the five flags and the name
 * tell the RPCs apart.
 */
namespace DwarfInn.PurrNet.CodeGen.Manifest
{
    using Channel = global::PurrNet.Transports.Channel;
    using RPCSignature = global::PurrNet.RPCSignature;
    using Manifest = global::PurrNet.Manifest;
    using RPCType = global::PurrNet.RPCType;
    using GeneratedByILAttribute = global::PurrNet.Packing.GeneratedByILAttribute;

    /// <summary>
    /// Generated RPC manifest for DwarfInn.InnUnarmedCombat.
    /// Registers all RPC method signatures for this type.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class DwarfInn_InnUnarmedCombat_RPCManifest
    {
        /// <summary>
        /// InnUnarmedCombat has four RPCs at indices 0 to 3: two observer RPCs, one server RPC and
        /// one target RPC. Both observer RPCs pass the flags true, false, false, true, false;
        /// StrikeServerRpc passes false, true, false, false, false; ComboTargetRpc passes false,
        /// false, false, true, false. The index is a literal in each call rather than being taken
        /// from call order, so a new RPC for this type needs the next unused number, 4 here,
        /// written by hand.
        /// </summary>
        [global::PurrNet.Packing.RegisterPackersAttribute(-1)]
        public static void Register()
        {
            // StrikePoseObserversRpc
            Manifest.RegisterRPC(
                typeof(InnUnarmedCombat),
                0,
                RPCSignature.Make(RPCType.ObserversRPC, Channel.ReliableOrdered, true, false, false, true, false, "StrikePoseObserversRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
            // StrikeServerRpc
            Manifest.RegisterRPC(
                typeof(InnUnarmedCombat),
                1,
                RPCSignature.Make(RPCType.ServerRPC, Channel.ReliableOrdered, false, true, false, false, false, "StrikeServerRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
            // ComboTargetRpc
            Manifest.RegisterRPC(
                typeof(InnUnarmedCombat),
                2,
                RPCSignature.Make(RPCType.TargetRPC, Channel.ReliableOrdered, false, false, false, true, false, "ComboTargetRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
            // HitObserversRpc
            Manifest.RegisterRPC(
                typeof(InnUnarmedCombat),
                3,
                RPCSignature.Make(RPCType.ObserversRPC, Channel.ReliableOrdered, true, false, false, true, false, "HitObserversRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
        }
    }

    /// <summary>
    /// Generated RPC manifest for DwarfInn.PlayerAttentionSource.
    /// Registers all RPC method signatures for this type.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class DwarfInn_PlayerAttentionSource_RPCManifest
    {
        /// <summary>
        /// PlayerAttentionSource pairs a server RPC at index 0, JumpedServerRpc, with an observer
        /// RPC at index 1, JumpedObserversRpc. Their flag patterns match the server and observer
        /// patterns used by InnUnarmedCombat.
        /// </summary>
        [global::PurrNet.Packing.RegisterPackersAttribute(-1)]
        public static void Register()
        {
            // JumpedServerRpc
            Manifest.RegisterRPC(
                typeof(PlayerAttentionSource),
                0,
                RPCSignature.Make(RPCType.ServerRPC, Channel.ReliableOrdered, false, true, false, false, false, "JumpedServerRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
            // JumpedObserversRpc
            Manifest.RegisterRPC(
                typeof(PlayerAttentionSource),
                1,
                RPCSignature.Make(RPCType.ObserversRPC, Channel.ReliableOrdered, true, false, false, true, false, "JumpedObserversRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
        }
    }

    /// <summary>
    /// Generated RPC manifest for DwarfInn.RotatingShopWall.
    /// Registers all RPC method signatures for this type.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class DwarfInn_RotatingShopWall_RPCManifest
    {
        /// <summary>
        /// RotatingShopWall registers a single observer RPC, BeginCarryObserversRpc, at index 0. It
        /// uses the same signature arguments as the other observer RPCs in this file; only the name
        /// differs.
        /// </summary>
        [global::PurrNet.Packing.RegisterPackersAttribute(-1)]
        public static void Register()
        {
            // BeginCarryObserversRpc
            Manifest.RegisterRPC(
                typeof(RotatingShopWall),
                0,
                RPCSignature.Make(RPCType.ObserversRPC, Channel.ReliableOrdered, true, false, false, true, false, "BeginCarryObserversRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
        }
    }
    /// <summary>
    /// Generated RPC manifest for DwarfInn.ShopDepartureArea.
    /// Registers all RPC method signatures for this type.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class DwarfInn_ShopDepartureArea_RPCManifest
    {
        /// <summary>
        /// ShopDepartureArea likewise has one observer RPC at index 0, BankedObserversRpc. It is
        /// built with the shared observer flag pattern true, false, false, true, false.
        /// </summary>
        [global::PurrNet.Packing.RegisterPackersAttribute(-1)]
        public static void Register()
        {
            // BankedObserversRpc
            Manifest.RegisterRPC(
                typeof(ShopDepartureArea),
                0,
                RPCSignature.Make(RPCType.ObserversRPC, Channel.ReliableOrdered, true, false, false, true, false, "BankedObserversRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
        }
    }

    /// <summary>
    /// Generated RPC manifest for DwarfInn.SleeperStabInteraction.
    /// Registers all RPC method signatures for this type.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class DwarfInn_SleeperStabInteraction_RPCManifest
    {
        /// <summary>
        /// SleeperStabInteraction registers five RPCs at indices 0 to 4. The two server RPCs come
        /// first and the three observer RPCs after, so the numbering does not follow name pairs:
        /// ThrustServerRpc is 0 but ThrustObserversRpc is 4. ThrustServerRpc and AxeChopServerRpc
        /// pass all five flags as false, whereas the server RPCs of InnUnarmedCombat and
        /// PlayerAttentionSource pass true in the second flag. The observer RPCs here keep the
        /// shared observer pattern.
        /// </summary>
        [global::PurrNet.Packing.RegisterPackersAttribute(-1)]
        public static void Register()
        {
            // ThrustServerRpc
            Manifest.RegisterRPC(
                typeof(SleeperStabInteraction),
                0,
                RPCSignature.Make(RPCType.ServerRPC, Channel.ReliableOrdered, false, false, false, false, false, "ThrustServerRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
            // AxeChopServerRpc
            Manifest.RegisterRPC(
                typeof(SleeperStabInteraction),
                1,
                RPCSignature.Make(RPCType.ServerRPC, Channel.ReliableOrdered, false, false, false, false, false, "AxeChopServerRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
            // AxeChopObserversRpc
            Manifest.RegisterRPC(
                typeof(SleeperStabInteraction),
                2,
                RPCSignature.Make(RPCType.ObserversRPC, Channel.ReliableOrdered, true, false, false, true, false, "AxeChopObserversRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
            // AxeImpactObserversRpc
            Manifest.RegisterRPC(
                typeof(SleeperStabInteraction),
                3,
                RPCSignature.Make(RPCType.ObserversRPC, Channel.ReliableOrdered, true, false, false, true, false, "AxeImpactObserversRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
            // ThrustObserversRpc
            Manifest.RegisterRPC(
                typeof(SleeperStabInteraction),
                4,
                RPCSignature.Make(RPCType.ObserversRPC, Channel.ReliableOrdered, true, false, false, true, false, "ThrustObserversRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
        }
    }
    /// <summary>
    /// Generated RPC manifest for DwarfInn.ThrownPotion.
    /// Registers all RPC method signatures for this type.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class DwarfInn_ThrownPotion_RPCManifest
    {
        /// <summary>
        /// ThrownPotion has one observer RPC, BreakObserversRpc, at index 0. It uses the same
        /// signature arguments as the other single-RPC classes here, apart from its name.
        /// </summary>
        [global::PurrNet.Packing.RegisterPackersAttribute(-1)]
        public static void Register()
        {
            // BreakObserversRpc
            Manifest.RegisterRPC(
                typeof(ThrownPotion),
                0,
                RPCSignature.Make(RPCType.ObserversRPC, Channel.ReliableOrdered, true, false, false, true, false, "BreakObserversRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
        }
    }
    /// <summary>
    /// Generated RPC manifest for DwarfInn.TutorialNoteTrigger.
    /// Registers all RPC method signatures for this type.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class DwarfInn_TutorialNoteTrigger_RPCManifest
    {
        /// <summary>
        /// TutorialNoteTrigger registers ShowObserversRpc at index 0 and HideObserversRpc at index
        /// 1. Both are observer RPCs with identical arguments except for the name, so only the
        /// index and the name tell them apart.
        /// </summary>
        [global::PurrNet.Packing.RegisterPackersAttribute(-1)]
        public static void Register()
        {
            // ShowObserversRpc
            Manifest.RegisterRPC(
                typeof(TutorialNoteTrigger),
                0,
                RPCSignature.Make(RPCType.ObserversRPC, Channel.ReliableOrdered, true, false, false, true, false, "ShowObserversRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
            // HideObserversRpc
            Manifest.RegisterRPC(
                typeof(TutorialNoteTrigger),
                1,
                RPCSignature.Make(RPCType.ObserversRPC, Channel.ReliableOrdered, true, false, false, true, false, "HideObserversRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
        }
    }
}
