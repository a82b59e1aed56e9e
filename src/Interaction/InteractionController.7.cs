using System;
using System.Runtime.CompilerServices;

#if UNITY_5_3_OR_NEWER
using UnityEngine;
using Object = UnityEngine.Object;
#endif


using PurrNet;
using PurrNet.Packing;

namespace Interaction
{
    public sealed partial class InteractionController : NetworkBehaviour
    {
        public override void OnReceivedRpc(System.Int32 id, global::PurrNet.RPCPacket packet, global::PurrNet.RPCInfo info, System.Boolean asServer)
        {
            if (id == 0) { HandleRPCGenerated_0(packet, info, asServer); return; }
            if (id == 1) { HandleRPCGenerated_1(packet, info, asServer); return; }
            if (id == 2) { HandleRPCGenerated_2(packet, info, asServer); return; }
            if (id == 3) { HandleRPCGenerated_3(packet, info, asServer); return; }
            if (id == 4) { HandleRPCGenerated_4(packet, info, asServer); return; }
            if (id == 5) { HandleRPCGenerated_5(packet, info, asServer); return; }
            if (id == 6) { HandleRPCGenerated_6(packet, info, asServer); return; }
            if (id == 7) { HandleRPCGenerated_7(packet, info, asServer); return; }
            if (id == 8) { HandleRPCGenerated_8(packet, info, asServer); return; }
            if (id == 9) { HandleRPCGenerated_9(packet, info, asServer); return; }
            if (id == 10) { HandleRPCGenerated_10(packet, info, asServer); return; }
            if (id == 11) { HandleRPCGenerated_11(packet, info, asServer); return; }
            if (id == 12) { HandleRPCGenerated_12(packet, info, asServer); return; }
            if (id == 13) { HandleRPCGenerated_13(packet, info, asServer); return; }
            if (id == 14) { HandleRPCGenerated_14(packet, info, asServer); return; }
            if (id == 15) { HandleRPCGenerated_15(packet, info, asServer); return; }
            if (id == 16) { HandleRPCGenerated_16(packet, info, asServer); return; }
            if (id == 17) { HandleRPCGenerated_17(packet, info, asServer); return; }
            if (id == 18) { HandleRPCGenerated_18(packet, info, asServer); return; }
            if (id == 19) { HandleRPCGenerated_19(packet, info, asServer); return; }
            if (id == 20) { HandleRPCGenerated_20(packet, info, asServer); return; }
            if (id == 21) { HandleRPCGenerated_21(packet, info, asServer); return; }
            if (id == 22) { HandleRPCGenerated_22(packet, info, asServer); return; }

            base.OnReceivedRpc(id, packet, info, asServer);
        }
        /// <summary>How a held item presents on the rig. InHand sits it in the right hand, which
        /// closes around it; Classic floats it at the carry anchor with the authored carry offset
        /// and tilt.</summary>
        public enum HeldItemStyle
        {
            [Tooltip("One-handed items sit in the rig's right hand, which closes around them.")]
            InHand,
            [Tooltip("The original hold: items float at the carry anchor with their authored carry offset and tilt.")]
            Classic
        }

        public enum SlotAction : byte
        {
            None,
            Draw,
            Stow,
            Exchange
        }

        /// <summary>Outcome of a slot press. Cursor falls back to DrawFrom when no cursor is
        /// given, and to -2 when neither is set.</summary>
        public readonly struct SlotPressResult
        {
            public SlotPressResult(SlotAction action, int stowInto, int drawFrom, int cursor = -2)
            {
                Action = action;
                StowInto = stowInto;
                DrawFrom = drawFrom;
                Cursor = cursor >= 0 ? cursor : drawFrom >= 0 ? drawFrom : -2;
            }

            public SlotAction Action { get; }
            public int StowInto { get; }
            public int DrawFrom { get; }
            public int Cursor { get; }
            public static SlotPressResult None => new SlotPressResult(SlotAction.None, -1, -1);
        }
    }
}
