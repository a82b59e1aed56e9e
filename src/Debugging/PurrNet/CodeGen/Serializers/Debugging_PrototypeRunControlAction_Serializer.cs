/*
 * Registers PurrNet full and delta packers for the PrototypeRunControlAction byte enum, so
 * run-control actions can be written to and read from the network stream.
 */
namespace Debugging.PurrNet.CodeGen.Serializers
{
	using UnityEngine.Scripting;
	using global::PurrNet.Packing;
	
	[GeneratedByIL]
	[Preserve]
	public static partial class Debugging_PrototypeRunControlAction_Serializer
	{
		[RegisterPackers(-1)]
		internal static void Register_Type_Generated_PurrNet()
		{
			global::PurrNet.Packing.Packer<global::Debugging.PrototypeRunControlAction>.RegisterWriter(Write);

			// The same delta writer delegate serves both the managed and native delta packers.
			var deltaWriter = new global::PurrNet.Packing.DeltaWriteFunc<global::Debugging.PrototypeRunControlAction>(WriteDelta);
			global::PurrNet.Packing.DeltaPacker<global::Debugging.PrototypeRunControlAction>.RegisterWriter(deltaWriter);
			global::PurrNet.Packing.NativeDeltaPacker<global::Debugging.PrototypeRunControlAction>.RegisterWriter(deltaWriter);
			global::PurrNet.Packing.Packer<global::Debugging.PrototypeRunControlAction>.RegisterReader(Read);

			// Delta readers are registered on both packers to match the writers above.
			var deltaReader = new global::PurrNet.Packing.DeltaReadFunc<global::Debugging.PrototypeRunControlAction>(ReadDelta);
			global::PurrNet.Packing.DeltaPacker<global::Debugging.PrototypeRunControlAction>.RegisterReader(deltaReader);
			global::PurrNet.Packing.NativeDeltaPacker<global::Debugging.PrototypeRunControlAction>.RegisterReader(deltaReader);
		}
	}
}
