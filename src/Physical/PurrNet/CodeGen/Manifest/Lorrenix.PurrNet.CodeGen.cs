/*
 * Registers remote-call descriptions with PurrNet's Manifest, one static class per networked
 * component type across the Physical, Lorrenix, Interaction and DwarfInn namespaces. Each Register
 * method calls Manifest.RegisterRPC once per call, keying it by the component's Type plus a small
 * integer index and pairing it with an RPCSignature built from the call's kind, channel, flags and
 * method name. The classes share no state and none calls another, so each Register touches only
 * its own type's entries and does not depend on the others having run. Every ObserversRPC here
 * passes requireServer and requireOwner true on ReliableOrdered, every ServerRPC passes both
 * false, and every TargetRPC passes requireServer false and requireOwner true. The excludeOwner,
 * asyncFunction, runLocally, 5f, CompressionLevel.None, containsCustomData, isStatic,
 * MTUBehaviour.Fragment and containsSavedState arguments are identical in every call.
 */
using PurrNet.Packing;
using UnityEngine.Scripting;

namespace Physical.PurrNet.CodeGen.Manifest
{
    /// <summary>
    /// Holds the single entry for Physical.EmbeddedWeapon. Preserve, from UnityEngine.Scripting,
    /// marks the class so Unity's managed code stripping keeps it in stripped player builds.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Physical_EmbeddedWeapon_RPCManifest
    {
        /// <summary>
        /// Takes no arguments and returns nothing; its only effect is the RegisterRPC call below.
        /// Every Register method in this file carries the same RegisterPackers(-1) argument.
        /// </summary>
        [RegisterPackers(-1)]
        public static void Register()
        {
            // WoodImpactObserversRpc sits at index 0. Its flag set is the one every ObserversRPC
            // in this file uses, so this line is the pattern to copy when adding an ObserversRPC
            // to another type.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Physical.EmbeddedWeapon), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "WoodImpactObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers one ObserversRPC at index 0 for Physical.MeleeInteraction. Index 0 here and index
    /// 0 on EmbeddedWeapon do not clash, since the Type passed to RegisterRPC keeps the two entries
    /// apart.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Physical_MeleeInteraction_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // BlowLandedObserversRpc keeps the same channel and flags as WoodImpactObserversRpc;
            // only the type and the name differ.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Physical.MeleeInteraction), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "BlowLandedObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers two calls of different kinds for Physical.NetworkRagdoll, so the entries of one
    /// type need not share an RPC kind.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Physical_NetworkRagdoll_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // SetRagdolledServerRpc at index 0 is a ServerRPC with bufferLast true. Outside
            // InteractionController only this entry and LorrenixSwimmer's ReportServerRpc pass
            // bufferLast true; the reel, ladder, rope, session, station and wheel ServerRPCs pass
            // false.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Physical.NetworkRagdoll), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "SetRagdolledServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // PlayLandingObserversRpc follows at index 1. A lookup of (NetworkRagdoll, 1) yields
            // this signature and (NetworkRagdoll, 0) the ServerRPC above; swapping the two numbers
            // would swap which name each index resolves to.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Physical.NetworkRagdoll), 1, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "PlayLandingObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers four calls for Physical.PhysicalItem at indices 0 to 3: two TargetRPCs on the
    /// Unreliable channel followed by two ObserversRPCs on ReliableOrdered.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Physical_PhysicalItem_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // ThrowSnapshotTargetRpc uses Channel.Unreliable, which no ObserversRPC in this file
            // uses. Like every TargetRPC here it passes requireServer false, bufferLast false and
            // requireOwner true.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Physical.PhysicalItem), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.TargetRPC, global::PurrNet.Transports.Channel.Unreliable, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "ThrowSnapshotTargetRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // DragSnapshotTargetRpc is registered again for RagdollHandle with the same arguments
            // but at index 0 there; editing this line leaves that entry unchanged.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Physical.PhysicalItem), 1, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.TargetRPC, global::PurrNet.Transports.Channel.Unreliable, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "DragSnapshotTargetRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // HandlingObserversRpc at index 2 returns to ReliableOrdered with the standard
            // ObserversRPC flags, so the channel changes with the kind inside this one method.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Physical.PhysicalItem), 2, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "HandlingObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // PlaySwingObserversRpc is the highest index for PhysicalItem; a lookup of
            // (PhysicalItem, 3) resolves to it.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Physical.PhysicalItem), 3, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "PlaySwingObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers two TargetRPCs for Physical.RagdollHandle at indices 0 and 1, both on the
    /// Unreliable channel.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Physical_RagdollHandle_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // DragSnapshotTargetRpc matches PhysicalItem's index 1 entry in every argument but
            // sits at index 0, so the same name maps to a different index on each type.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Physical.RagdollHandle), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.TargetRPC, global::PurrNet.Transports.Channel.Unreliable, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "DragSnapshotTargetRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // DragTensionTargetRpc at index 1 matches the entry above in every argument except the
            // index and the name.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Physical.RagdollHandle), 1, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.TargetRPC, global::PurrNet.Transports.Channel.Unreliable, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "DragTensionTargetRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
}

namespace Lorrenix.PurrNet.CodeGen.Manifest
{
    /// <summary>
    /// Registers two ObserversRPCs for Lorrenix.LorrenixHarpoonBolt with identical flags, so only
    /// the index and the name separate SplashObserversRpc from ImpactObserversRpc.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Lorrenix_LorrenixHarpoonBolt_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // SplashObserversRpc takes index 0, and a lookup of (LorrenixHarpoonBolt, 0) resolves
            // to it.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixHarpoonBolt), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "SplashObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // ImpactObserversRpc is index 1 on this type, while LorrenixPistolBullet and
            // DwarfInn.ImpactSounds register their ImpactObserversRpc at index 0.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixHarpoonBolt), 1, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "ImpactObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers two ServerRPCs for Lorrenix.LorrenixHarpoonReel, PulseServerRpc at index 1 and
    /// StopServerRpc at index 2.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Lorrenix_LorrenixHarpoonReel_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // Numbering for LorrenixHarpoonReel begins at 1, and index 0 is not registered in
            // this method. An incoming call with index 0 on this type would find no entry here.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixHarpoonReel), 1, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: false, asyncFunction: false, "PulseServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // StopServerRpc shares PulseServerRpc's signature: requireServer, requireOwner and
            // bufferLast all false on ReliableOrdered.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixHarpoonReel), 2, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: false, asyncFunction: false, "StopServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers a single ObserversRPC for Lorrenix.LorrenixHazards.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Lorrenix_LorrenixHazards_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // ExplosionObserversRpc takes index 0 with the standard ObserversRPC flags.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixHazards), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "ExplosionObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers ClimbServerRpc and DetachServerRpc for Lorrenix.LorrenixLookoutLadder, both
    /// ServerRPCs with bufferLast false.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Lorrenix_LorrenixLookoutLadder_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // As with the reel, indices for LorrenixLookoutLadder start at 1. Climb and detach
            // are open to non-owners because requireOwner is false.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixLookoutLadder), 1, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: false, asyncFunction: false, "ClimbServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // DetachServerRpc at index 2 differs from ClimbServerRpc only in index and name.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixLookoutLadder), 2, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: false, asyncFunction: false, "DetachServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers one ObserversRPC for Lorrenix.LorrenixPistol; the bullet's impact call is
    /// registered separately, under LorrenixPistolBullet.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Lorrenix_LorrenixPistol_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // ShotObserversRpc takes index 0 with the standard ObserversRPC flags on
            // ReliableOrdered.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixPistol), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "ShotObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers one ObserversRPC for Lorrenix.LorrenixPistolBullet at index 0.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Lorrenix_LorrenixPistolBullet_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // ImpactObserversRpc appears on several types, including LorrenixHarpoonBolt and
            // DwarfInn.ImpactSounds. The names need not be unique because each is registered under
            // its own type.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixPistolBullet), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "ImpactObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers three calls for Lorrenix.LorrenixRopeControl: a ServerRPC at index 1 followed by
    /// two ObserversRPCs at indices 2 and 3.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Lorrenix_LorrenixRopeControl_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // WorkServerRpc is at index 1. Index 0 is not registered for LorrenixRopeControl in
            // this method.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixRopeControl), 1, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: false, asyncFunction: false, "WorkServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // PullObserversRpc at index 2 switches to the ObserversRPC flags, requireServer and
            // requireOwner true, where the ServerRPC above passes both false; kind and flags
            // change together on each line.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixRopeControl), 2, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "PullObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // KnotObserversRpc is the highest index for this type; a lookup of
            // (LorrenixRopeControl, 3) resolves to it.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixRopeControl), 3, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "KnotObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers a ServerRPC at index 0 and an ObserversRPC at index 1 for
    /// Lorrenix.LorrenixSessionState.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Lorrenix_LorrenixSessionState_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // ReadyServerRpc passes bufferLast false, whereas every ServerRPC on
            // InteractionController passes true.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixSessionState), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: false, asyncFunction: false, "ReadyServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // FreezeObserversRpc at index 1 uses the standard ObserversRPC flags on
            // ReliableOrdered.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixSessionState), 1, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "FreezeObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers one ObserversRPC at index 0 for Lorrenix.LorrenixShip.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Lorrenix_LorrenixShip_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // PlaceObserversRpc is the only call registered for LorrenixShip.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixShip), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "PlaceObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers one ServerRPC for Lorrenix.LorrenixStation.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Lorrenix_LorrenixStation_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // InputServerRpc takes index 0 on ReliableOrdered with bufferLast false, like the
            // other Lorrenix ServerRPCs except the swimmer's.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixStation), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: false, asyncFunction: false, "InputServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers one ServerRPC for Lorrenix.LorrenixSwimmer.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Lorrenix_LorrenixSwimmer_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // ReportServerRpc passes bufferLast true, matching NetworkRagdoll's
            // SetRagdolledServerRpc rather than the other Lorrenix ServerRPCs, which pass false.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixSwimmer), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "ReportServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers two ServerRPCs and one ObserversRPC for Lorrenix.LorrenixWheel.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Lorrenix_LorrenixWheel_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // Indices for LorrenixWheel are 1 to 3, and the ServerRPCs and the ObserversRPC are
            // interleaved. The index, not the RPC kind, identifies each call.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixWheel), 1, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: false, asyncFunction: false, "TurnServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // CreakObserversRpc at index 2 is the wheel's only ObserversRPC, so it alone among the
            // wheel's entries passes requireServer and requireOwner true.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixWheel), 2, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "CreakObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // ExitServerRpc at index 3 repeats TurnServerRpc's flags; (LorrenixWheel, 1) and
            // (LorrenixWheel, 3) resolve to the two ServerRPCs.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Lorrenix.LorrenixWheel), 3, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: false, asyncFunction: false, "ExitServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
}

namespace Interaction.PurrNet.CodeGen.Manifest
{
    /// <summary>
    /// Registers twenty-three calls for Interaction.InteractionController at contiguous indices 0
    /// to 22, the largest set in this file: eighteen ServerRPCs and five TargetRPCs, with no
    /// ObserversRPC.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class Interaction_InteractionController_RPCManifest
    {
        /// <summary>
        /// Each ServerRPC in this method passes bufferLast true and each TargetRPC passes
        /// bufferLast false, so within this type the flag follows the kind.
        /// </summary>
        [RegisterPackers(-1)]
        public static void Register()
        {
            // RequestDragAnchorServerRpc at index 0 uses Channel.Unreliable. The Unreliable
            // entries of this type are indices 0, 4, 5, 6 and 10, all ServerRPCs; every other
            // entry uses ReliableOrdered.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.Unreliable, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "RequestDragAnchorServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // RequestActionViewServerRpc at index 1 differs from index 0 only in channel, index
            // and name.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 1, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "RequestActionViewServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // BeginCarriedReleaseServerRpc at index 2 and ReleaseCarriedPlayerServerRpc at index 3
            // are consecutive ReliableOrdered ServerRPCs with identical flags.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 2, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "BeginCarriedReleaseServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 3, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "ReleaseCarriedPlayerServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // UpdateContinuousAimServerRpc at index 4 begins a run of three Unreliable ServerRPCs
            // that ends at index 6.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 4, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.Unreliable, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "UpdateContinuousAimServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // UpdateMeleeAimServerRpc at index 5 shares index 4's signature apart from the name.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 5, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.Unreliable, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "UpdateMeleeAimServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // RequestClockSampleServerRpc closes the Unreliable run at index 6; index 7 returns to
            // ReliableOrdered.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 6, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.Unreliable, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "RequestClockSampleServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 7, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "RequestReloadServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // RequestBeginServerRpc at index 8 sits directly before a TargetRPC, as do indices 11,
            // 15, 17 and 21; each of the five TargetRPCs follows a ServerRPC.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 8, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "RequestBeginServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // BeginResultTargetRpc at index 9 is the first TargetRPC for this type. All five of
            // them go over ReliableOrdered, unlike the Unreliable TargetRPCs on PhysicalItem and
            // RagdollHandle.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 9, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.TargetRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "BeginResultTargetRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // RequestPushServerRpc at index 10 is the only Unreliable entry past index 6.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 10, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.Unreliable, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "RequestPushServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 11, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "RequestCancelServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // CancelResultTargetRpc at index 12 has the same signature as BeginResultTargetRpc
            // apart from the index and name.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 12, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.TargetRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "CancelResultTargetRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // Indices 13 to 15 are three consecutive ReliableOrdered ServerRPCs with bufferLast
            // true.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 13, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "RequestDropItemServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 14, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "RequestBeginReleaseChargeServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 15, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "RequestReleaseItemServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // ReleaseResultTargetRpc at index 16; for example a lookup of (InteractionController,
            // 16) resolves here, while 15 resolves to RequestReleaseItemServerRpc.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 16, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.TargetRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "ReleaseResultTargetRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 17, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "RequestExitStationServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // InteractionEndedTargetRpc at index 18 is the fourth of the five TargetRPCs.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 18, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.TargetRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "InteractionEndedTargetRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // Indices 19 to 21 are again consecutive ReliableOrdered ServerRPCs with bufferLast
            // true.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 19, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "RequestSlotPressServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 20, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "RequestQuickStowServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 21, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ServerRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: true, excludeOwner: false, requireOwner: false, asyncFunction: false, "RequestCycleServerRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
            // PlaceAtTargetRpc takes index 22, the highest index in the file. Adding a call at
            // index 23 leaves 0 to 22 as they are, whereas inserting one earlier and renumbering
            // changes which name each later index resolves to.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::Interaction.InteractionController), 22, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.TargetRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: false, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "PlaceAtTargetRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
}

namespace DwarfInn.PurrNet.CodeGen.Manifest
{
    /// <summary>
    /// Registers one ObserversRPC for DwarfInn.CleaningToolInteraction. Each of the five DwarfInn
    /// manifests registers exactly one ObserversRPC, at index 0, with the standard ObserversRPC
    /// flags.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class DwarfInn_CleaningToolInteraction_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // SectionCleanedObserversRpc takes index 0 on ReliableOrdered.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::DwarfInn.CleaningToolInteraction), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "SectionCleanedObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers BurstSplashObserversRpc, the only entry for DwarfInn.GuestActor.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class DwarfInn_GuestActor_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            global::PurrNet.Manifest.RegisterRPC(typeof(global::DwarfInn.GuestActor), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "BurstSplashObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers VoiceObserversRpc, the only entry for DwarfInn.GuestPainVoice.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class DwarfInn_GuestPainVoice_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            global::PurrNet.Manifest.RegisterRPC(typeof(global::DwarfInn.GuestPainVoice), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "VoiceObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers ScreamObserversRpc, the only entry for DwarfInn.GuestWaking.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class DwarfInn_GuestWaking_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            global::PurrNet.Manifest.RegisterRPC(typeof(global::DwarfInn.GuestWaking), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "ScreamObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
    /// <summary>
    /// Registers one ObserversRPC for DwarfInn.ImpactSounds.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class DwarfInn_ImpactSounds_RPCManifest
    {
        [RegisterPackers(-1)]
        public static void Register()
        {
            // ImpactObserversRpc takes index 0 here, the same index as on LorrenixPistolBullet and
            // index 1 lower than on LorrenixHarpoonBolt; the Type argument keeps the three entries
            // apart.
            global::PurrNet.Manifest.RegisterRPC(typeof(global::DwarfInn.ImpactSounds), 0, global::PurrNet.RPCSignature.Make(global::PurrNet.RPCType.ObserversRPC, global::PurrNet.Transports.Channel.ReliableOrdered, requireServer: true, bufferLast: false, excludeOwner: false, requireOwner: true, asyncFunction: false, "ImpactObserversRpc", runLocally: false, 5f, global::PurrNet.CompressionLevel.None, containsCustomData: false, isStatic: false, global::PurrNet.Transports.MTUBehaviour.Fragment, containsSavedState: false));
        }
    }
}
