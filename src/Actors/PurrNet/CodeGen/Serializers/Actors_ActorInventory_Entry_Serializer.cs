/*
 * Registers PurrNet packers for ActorInventory.Entry, so the type can be written and read in full
 * or as a delta against a previous value.
 */
namespace Actors.PurrNet.CodeGen.Serializers
{
	using UnityEngine.Scripting;
	using global::PurrNet.Packing;
	
	[GeneratedByIL]
	[Preserve]
	public static partial class Actors_ActorInventory_Entry_Serializer
	{
		[RegisterPackers(-1)]
		internal static void Register_Type_Generated_PurrNet()
		{
			global::PurrNet.Packing.Packer<global::Actors.ActorInventory.Entry>.RegisterWriter(Write);

			// One delta writer delegate is shared by the managed and native delta packers, so both
			// encode changes the same way.
			var deltaWriter = new global::PurrNet.Packing.DeltaWriteFunc<global::Actors.ActorInventory.Entry>(WriteDelta);
			global::PurrNet.Packing.DeltaPacker<global::Actors.ActorInventory.Entry>.RegisterWriter(deltaWriter);
			global::PurrNet.Packing.NativeDeltaPacker<global::Actors.ActorInventory.Entry>.RegisterWriter(deltaWriter);
			global::PurrNet.Packing.Packer<global::Actors.ActorInventory.Entry>.RegisterReader(Read);

			// Readers mirror the writers: full reads go through Packer, and delta reads go through
			// both delta packers.
			var deltaReader = new global::PurrNet.Packing.DeltaReadFunc<global::Actors.ActorInventory.Entry>(ReadDelta);
			global::PurrNet.Packing.DeltaPacker<global::Actors.ActorInventory.Entry>.RegisterReader(deltaReader);
			global::PurrNet.Packing.NativeDeltaPacker<global::Actors.ActorInventory.Entry>.RegisterReader(deltaReader);
			// Replaces PurrNet's default copy and equality handling for Entry with overrides for
			// this type.
			global::PurrNet.Packing.PurrCopy.Override<global::Actors.ActorInventory.Entry>();
			global::PurrNet.Packing.PurrEquality.Override<global::Actors.ActorInventory.Entry>();
		}
	}
}
