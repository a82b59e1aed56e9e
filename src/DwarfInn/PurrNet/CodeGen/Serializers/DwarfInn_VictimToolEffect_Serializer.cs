/*
 * Registers PurrNet full and delta packers for the VictimToolEffect byte enum (Bind, Silence,
 * DeepSleep), so it can be written to and read from the network stream.
 */
namespace DwarfInn.PurrNet.CodeGen.Serializers
{
	using UnityEngine.Scripting;
	using global::PurrNet.Packing;
	
	[GeneratedByIL]
	[Preserve]
	public static partial class DwarfInn_VictimToolEffect_Serializer
	{
		[RegisterPackers(-1)]
		internal static void Register_Type_Generated_PurrNet()
		{
			global::PurrNet.Packing.Packer<global::DwarfInn.VictimToolEffect>.RegisterWriter(Write);

			// One delta writer delegate serves both the managed and native delta packers.
			var deltaWriter = new global::PurrNet.Packing.DeltaWriteFunc<global::DwarfInn.VictimToolEffect>(WriteDelta);
			global::PurrNet.Packing.DeltaPacker<global::DwarfInn.VictimToolEffect>.RegisterWriter(deltaWriter);
			global::PurrNet.Packing.NativeDeltaPacker<global::DwarfInn.VictimToolEffect>.RegisterWriter(deltaWriter);
			global::PurrNet.Packing.Packer<global::DwarfInn.VictimToolEffect>.RegisterReader(Read);

			// A matching delta reader is registered on both packers, mirroring the writers.
			var deltaReader = new global::PurrNet.Packing.DeltaReadFunc<global::DwarfInn.VictimToolEffect>(ReadDelta);
			global::PurrNet.Packing.DeltaPacker<global::DwarfInn.VictimToolEffect>.RegisterReader(deltaReader);
			global::PurrNet.Packing.NativeDeltaPacker<global::DwarfInn.VictimToolEffect>.RegisterReader(deltaReader);
		}
	}
}
