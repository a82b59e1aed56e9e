/*
 * Serializes CursorController.Lease for PurrNet in two forms. The full form writes Owner, Pointer
 * and the IsDisposed backing field in that order. The delta form writes each field against the
 * matching field of an older Lease. Fields are reached through Purrnet_Get_ and Purrnet_Set_
 * accessor methods. Register_Type_Generated_PurrNet hooks all four methods into Packer,
 * DeltaPacker and NativeDeltaPacker.
 */
using System;
using System.Runtime.CompilerServices;
using PurrNet.Modules;
using PurrNet.Categories;
using PurrNet.Packing;
using PurrNet;
using PurrNet.Logging;
using PurrNet.Pooling;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.Playables;
using Object = UnityEngine.Object;

namespace Creator.PurrNet.CodeGen.Serializers {
/// <summary>
/// Preserve keeps Unity's code stripping from removing this class, whose methods can be reached
/// through registered delegates rather than direct calls.
/// </summary>
[GeneratedByIL]
[global::UnityEngine.Scripting.Preserve]
public static class Creator_CursorController_Lease_Serializer {
[MethodImpl(MethodImplOptions.AggressiveInlining)]
public static void Write(BitPacker stream, CursorController.Lease value) {
// When WriteIsNull returns false, the three fields are skipped and the stream holds only what
// WriteIsNull put there; Read depends on ReadIsNull taking the same branch.
if(!stream.WriteIsNull<global::Creator.CursorController.Lease>(value))
return;

// Field order is the wire format: Read and ReadDelta consume Owner, Pointer, then the disposed
// flag, so reordering one side misaligns every later bit.
Packer<global::UnityEngine.Object>.Write(stream, value.Purrnet_Get_Owner());
Packer<global::System.Boolean>.Write(stream, value.Purrnet_Get_Pointer());
Packer<global::System.Boolean>.Write(stream, value.Purrnet_Get__IsDisposed_k__BackingField());
}
[MethodImpl(MethodImplOptions.AggressiveInlining)]
public static void Read(BitPacker stream, ref CursorController.Lease value) {
if(!stream.ReadIsNull<global::Creator.CursorController.Lease>(ref value))
return;

// Each field is read into a local first because a setter method cannot be passed by ref; the local
// then goes to the matching Purrnet_Set_ call.
global::UnityEngine.Object @Owner_Temp = default;
Packer<global::UnityEngine.Object>.Read(stream, ref @Owner_Temp);
value.Purrnet_Set_Owner(@Owner_Temp);
global::System.Boolean @Pointer_Temp = default;
Packer<global::System.Boolean>.Read(stream, ref @Pointer_Temp);
value.Purrnet_Set_Pointer(@Pointer_Temp);
global::System.Boolean @_IsDisposed_k__BackingField_Temp = default;
Packer<global::System.Boolean>.Read(stream, ref @_IsDisposed_k__BackingField_Temp);
value.Purrnet_Set__IsDisposed_k__BackingField(@_IsDisposed_k__BackingField_Temp);
}
[MethodImpl(MethodImplOptions.AggressiveInlining)]
public static bool WriteDelta(BitPacker stream, CursorController.Lease oldValue, CursorController.Lease value) {
// Reserves one flag bit and keeps its index, so the bit can be cleared if no field turns out to
// differ.
var handleIndex = stream.AdvanceOneBitAndSet();
bool hasChanges = false;
// When HandleNullScenarios returns false, the method reports a change and writes no field deltas.
if (!stream.HandleNullScenarios(oldValue, value, ref hasChanges))
return true;
hasChanges = global::PurrNet.Packing.DeltaPacker<UnityEngine.Object>.WriteFunc(stream, oldValue.Purrnet_Get_Owner(), value.Purrnet_Get_Owner());
// The |= operator evaluates every WriteFunc, so each field delta is still written after an earlier
// one has reported a change.
hasChanges |= global::PurrNet.Packing.DeltaPacker<System.Boolean>.WriteFunc(stream, oldValue.Purrnet_Get_Pointer(), value.Purrnet_Get_Pointer());
hasChanges |= global::PurrNet.Packing.DeltaPacker<System.Boolean>.WriteFunc(stream, oldValue.Purrnet_Get__IsDisposed_k__BackingField(), value.Purrnet_Get__IsDisposed_k__BackingField());
// Example: both leases share Owner and both flags, so all three WriteFunc calls return false. The
// flag at handleIndex is reset, and false tells the caller the Lease is unchanged.
if (!hasChanges) {
stream.ResetFlagAtAndMovePosition(handleIndex);
return false;
}
return true;
}
[MethodImpl(MethodImplOptions.AggressiveInlining)]
public static void ReadDelta(BitPacker stream, CursorController.Lease oldValue, ref CursorController.Lease value) {
var hasChanges = stream.ReadBit();
if (!hasChanges) {
// An unset bit means no field deltas follow, and the result comes from Packer.Copy rather than
// pointing at oldValue itself.
value = Packer.Copy(ref oldValue);
return;
};
if(!stream.ReadIsNull<global::Creator.CursorController.Lease>(ref value))
return;
global::UnityEngine.Object @Owner_Temp = default;
global::PurrNet.Packing.DeltaPacker<UnityEngine.Object>.ReadFunc(stream, oldValue.Purrnet_Get_Owner(), ref @Owner_Temp);
value.Purrnet_Set_Owner(@Owner_Temp);
global::System.Boolean @Pointer_Temp = default;
global::PurrNet.Packing.DeltaPacker<System.Boolean>.ReadFunc(stream, oldValue.Purrnet_Get_Pointer(), ref @Pointer_Temp);
value.Purrnet_Set_Pointer(@Pointer_Temp);
global::System.Boolean @_IsDisposed_k__BackingField_Temp = default;
global::PurrNet.Packing.DeltaPacker<System.Boolean>.ReadFunc(stream, oldValue.Purrnet_Get__IsDisposed_k__BackingField(), ref @_IsDisposed_k__BackingField_Temp);
value.Purrnet_Set__IsDisposed_k__BackingField(@_IsDisposed_k__BackingField_Temp);
}
[RegisterPackers(-1)]
internal static void Register_Type_Generated_PurrNet()
{
Packer<global::Creator.CursorController.Lease>.RegisterWriter(Write);
// The method group becomes a delegate once, and that one instance is registered with both delta
// packers.
DeltaWriteFunc<global::Creator.CursorController.Lease> Write_wrapper = WriteDelta;
DeltaPacker<global::Creator.CursorController.Lease>.RegisterWriter(Write_wrapper);
NativeDeltaPacker<global::Creator.CursorController.Lease>.RegisterWriter(Write_wrapper);
Packer<global::Creator.CursorController.Lease>.RegisterReader(Read);
DeltaReadFunc<global::Creator.CursorController.Lease> Read_wrapper = ReadDelta;
DeltaPacker<global::Creator.CursorController.Lease>.RegisterReader(Read_wrapper);
NativeDeltaPacker<global::Creator.CursorController.Lease>.RegisterReader(Read_wrapper);
PurrEquality.Override<global::Creator.CursorController.Lease>();
}
}
}
