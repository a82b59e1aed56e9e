/*
 * Registers PurrNet packing for a List of ActorInventory.Entry through the library's generic list
 * helper, which builds on the Entry packers.
 */
namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
	using UnityEngine.Scripting;
	using global::PurrNet.Packing;
	
	[GeneratedByIL]
	[Preserve]
	public static class System_Collections_Generic_List_1_Actors_ActorInventory_Entry__Serializer
	{
		[RegisterPackers(-1)]
		internal static void Register()
		{
			global::PurrNet.Packing.PackCollections.RegisterList<global::Actors.ActorInventory.Entry>();
		}
	}
}
