/*
 * Serializes SleeperStabInteraction.MountedWearBudget over PurrNet as its single used bool. Write
 * and Read move the full value through the struct's bool accessors. WriteDelta encodes only
 * whether that bool changed. The registration method wires these into PurrNet's full and delta
 * packers.
 */
namespace DwarfInn.PurrNet.CodeGen.Serializers
{
	using UnityEngine.Scripting;
	using global::PurrNet.Packing;
	
	[GeneratedByIL]
	[Preserve]
	public static partial class DwarfInn_SleeperStabInteraction_MountedWearBudget_Serializer
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static void Write(global::PurrNet.Packing.BitPacker stream, global::DwarfInn.SleeperStabInteraction.MountedWearBudget value)
		{
			global::PurrNet.Packing.Packer<bool>.Write(stream, value.Purrnet_Get_used());
		}
	
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static void Read(global::PurrNet.Packing.BitPacker stream, ref global::DwarfInn.SleeperStabInteraction.MountedWearBudget value)
		{
			// A ref argument needs an initialised local, so the bool starts as false before the
			// packed value is read into it.
			bool pField0 = default;
			global::PurrNet.Packing.Packer<bool>.Read(stream, ref pField0);
			value.Purrnet_Set_used(pField0);
		}
	
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static bool WriteDelta(global::PurrNet.Packing.BitPacker stream, global::DwarfInn.SleeperStabInteraction.MountedWearBudget oldValue, global::DwarfInn.SleeperStabInteraction.MountedWearBudget value)
		{
			// Reserves one change-flag bit, set to 1, and keeps its position so the bit can be
			// cleared if nothing changed.
			var changeFlagPosition = stream.AdvanceOneBitAndSet();
			var delta0 = global::PurrNet.Packing.DeltaPacker<bool>.WriteFunc(stream, oldValue.Purrnet_Get_used(), value.Purrnet_Get_used());
			// Unchanged bool, for example used true before and after: the flag is cleared, the
			// stream moves back to it, and false reports that there was no change.
			if (!delta0){
				stream.ResetFlagAtAndMovePosition(changeFlagPosition);
				return false;
			}
			// With a single field, a changed used bool is enough to report the whole value as
			// changed.
			return true;
		}
	
		/// <summary>
		/// Registers the full writer and reader, plus one shared delta writer and delta reader for
		/// both the managed and native delta packers.
		/// </summary>
		[RegisterPackers(-1)]
		internal static void Register_Type_Generated_PurrNet()
		{
			global::PurrNet.Packing.Packer<global::DwarfInn.SleeperStabInteraction.MountedWearBudget>.RegisterWriter(Write);

			var deltaWriter = new global::PurrNet.Packing.DeltaWriteFunc<global::DwarfInn.SleeperStabInteraction.MountedWearBudget>(WriteDelta);
			global::PurrNet.Packing.DeltaPacker<global::DwarfInn.SleeperStabInteraction.MountedWearBudget>.RegisterWriter(deltaWriter);
			global::PurrNet.Packing.NativeDeltaPacker<global::DwarfInn.SleeperStabInteraction.MountedWearBudget>.RegisterWriter(deltaWriter);
			global::PurrNet.Packing.Packer<global::DwarfInn.SleeperStabInteraction.MountedWearBudget>.RegisterReader(Read);

			var deltaReader = new global::PurrNet.Packing.DeltaReadFunc<global::DwarfInn.SleeperStabInteraction.MountedWearBudget>(ReadDelta);
			global::PurrNet.Packing.DeltaPacker<global::DwarfInn.SleeperStabInteraction.MountedWearBudget>.RegisterReader(deltaReader);
			global::PurrNet.Packing.NativeDeltaPacker<global::DwarfInn.SleeperStabInteraction.MountedWearBudget>.RegisterReader(deltaReader);
			// Overrides PurrNet's equality handling for MountedWearBudget.
			global::PurrNet.Packing.PurrEquality.Override<global::DwarfInn.SleeperStabInteraction.MountedWearBudget>();
		}
	}
}
