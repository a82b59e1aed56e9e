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
