// Written half of the generator's serializer: ReadDelta for DwarfInn.SleeperStabInteraction.MountedWearBudget (the checked-in part has Write, Read and WriteDelta), in the style of that part.
namespace DwarfInn.PurrNet.CodeGen.Serializers
{
	public static partial class DwarfInn_SleeperStabInteraction_MountedWearBudget_Serializer
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static void ReadDelta(global::PurrNet.Packing.BitPacker stream, global::DwarfInn.SleeperStabInteraction.MountedWearBudget oldValue, ref global::DwarfInn.SleeperStabInteraction.MountedWearBudget value)
		{
			// Mirrors WriteDelta: a clear change flag means the value equals oldValue.
			if (!stream.ReadBit())
			{
				value = global::PurrNet.Packing.Packer.Copy(ref oldValue);
				return;
			}
			bool pField0 = default;
			global::PurrNet.Packing.DeltaPacker<bool>.ReadFunc(stream, oldValue.Purrnet_Get_used(), ref pField0);
			value.Purrnet_Set_used(pField0);
		}
	}
}
