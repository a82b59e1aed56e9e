using PurrNet.Packing;
using UnityEngine.Scripting;
#pragma warning disable

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_List_1_Lorrenix_LorrenixEnemyActor__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterList<global::Lorrenix.LorrenixEnemyActor>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_List_1_Lorrenix_LorrenixItem__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterList<global::Lorrenix.LorrenixItem>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_List_1_System_Single__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterList<global::System.Single>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_List_1_PurrNet_SyncArrayChange_1_System_Single___Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterList<global::PurrNet.SyncArrayChange<global::System.Single>>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_Queue_1_System_ValueTuple_3_UnityEngine_Vector3_System_Single_System_Single___Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterQueue<global::System.ValueTuple<global::UnityEngine.Vector3, global::System.Single, global::System.Single>>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_HashSet_1_Physical_NetworkHealth__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterHashSet<global::Physical.NetworkHealth>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_HashSet_1_Lorrenix_LorrenixCargo__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterHashSet<global::Lorrenix.LorrenixCargo>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_HashSet_1_Lorrenix_LorrenixItem__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterHashSet<global::Lorrenix.LorrenixItem>();
    }
  }
}

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static partial class Lorrenix_LorrenixItemKind_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      DeltaWriteFunc<global::Lorrenix.LorrenixItemKind> deltaWriter_a0;
      DeltaReadFunc<global::Lorrenix.LorrenixItemKind> deltaReader_a0;
      Packer<global::Lorrenix.LorrenixItemKind>.RegisterWriter(Write);
      deltaWriter_a0 = WriteDelta;
      DeltaPacker<global::Lorrenix.LorrenixItemKind>.RegisterWriter(deltaWriter_a0);
      NativeDeltaPacker<global::Lorrenix.LorrenixItemKind>.RegisterWriter(deltaWriter_a0);
      Packer<global::Lorrenix.LorrenixItemKind>.RegisterReader(Read);
      deltaReader_a0 = ReadDelta;
      DeltaPacker<global::Lorrenix.LorrenixItemKind>.RegisterReader(deltaReader_a0);
      NativeDeltaPacker<global::Lorrenix.LorrenixItemKind>.RegisterReader(deltaReader_a0);
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_HashSet_1_Lorrenix_LorrenixLoot__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterHashSet<global::Lorrenix.LorrenixLoot>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_HashSet_1_Lorrenix_LorrenixShip__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterHashSet<global::Lorrenix.LorrenixShip>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_HashSet_1_UnityEngine_Rigidbody__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterHashSet<global::UnityEngine.Rigidbody>();
    }
  }
}

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static partial class Lorrenix_LorrenixCargoKind_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      DeltaWriteFunc<global::Lorrenix.LorrenixCargoKind> deltaWriter_a0;
      DeltaReadFunc<global::Lorrenix.LorrenixCargoKind> deltaReader_a0;
      Packer<global::Lorrenix.LorrenixCargoKind>.RegisterWriter(Write);
      deltaWriter_a0 = WriteDelta;
      DeltaPacker<global::Lorrenix.LorrenixCargoKind>.RegisterWriter(deltaWriter_a0);
      NativeDeltaPacker<global::Lorrenix.LorrenixCargoKind>.RegisterWriter(deltaWriter_a0);
      Packer<global::Lorrenix.LorrenixCargoKind>.RegisterReader(Read);
      deltaReader_a0 = ReadDelta;
      DeltaPacker<global::Lorrenix.LorrenixCargoKind>.RegisterReader(deltaReader_a0);
      NativeDeltaPacker<global::Lorrenix.LorrenixCargoKind>.RegisterReader(deltaReader_a0);
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_HashSet_1_Lorrenix_LorrenixHarpoon__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterHashSet<global::Lorrenix.LorrenixHarpoon>();
    }
  }
}

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static partial class Lorrenix_LorrenixHarpoonLineActionKind_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      DeltaWriteFunc<global::Lorrenix.LorrenixHarpoonLineActionKind> deltaWriter_a0;
      DeltaReadFunc<global::Lorrenix.LorrenixHarpoonLineActionKind> deltaReader_a0;
      Packer<global::Lorrenix.LorrenixHarpoonLineActionKind>.RegisterWriter(Write);
      deltaWriter_a0 = WriteDelta;
      DeltaPacker<global::Lorrenix.LorrenixHarpoonLineActionKind>.RegisterWriter(deltaWriter_a0);
      NativeDeltaPacker<global::Lorrenix.LorrenixHarpoonLineActionKind>.RegisterWriter(deltaWriter_a0);
      Packer<global::Lorrenix.LorrenixHarpoonLineActionKind>.RegisterReader(Read);
      deltaReader_a0 = ReadDelta;
      DeltaPacker<global::Lorrenix.LorrenixHarpoonLineActionKind>.RegisterReader(deltaReader_a0);
      NativeDeltaPacker<global::Lorrenix.LorrenixHarpoonLineActionKind>.RegisterReader(deltaReader_a0);
    }
  }
}

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class Lorrenix_LorrenixContractLoad_I__I__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterArray<global::Lorrenix.LorrenixContractLoad>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_List_1_Lorrenix_LorrenixCargo__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterList<global::Lorrenix.LorrenixCargo>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_HashSet_1_System_String__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterHashSet<global::System.String>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_List_1_Lorrenix_LorrenixShop_Purchase__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterList<global::Lorrenix.LorrenixShop.Purchase>();
    }
  }
}

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static partial class Lorrenix_LorrenixShop_Purchase_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      DeltaWriteFunc<global::Lorrenix.LorrenixShop.Purchase> deltaWriter_a0;
      DeltaReadFunc<global::Lorrenix.LorrenixShop.Purchase> deltaReader_a0;
      Packer<global::Lorrenix.LorrenixShop.Purchase>.RegisterWriter(Write);
      deltaWriter_a0 = WriteDelta;
      DeltaPacker<global::Lorrenix.LorrenixShop.Purchase>.RegisterWriter(deltaWriter_a0);
      NativeDeltaPacker<global::Lorrenix.LorrenixShop.Purchase>.RegisterWriter(deltaWriter_a0);
      Packer<global::Lorrenix.LorrenixShop.Purchase>.RegisterReader(Read);
      deltaReader_a0 = ReadDelta;
      DeltaPacker<global::Lorrenix.LorrenixShop.Purchase>.RegisterReader(deltaReader_a0);
      NativeDeltaPacker<global::Lorrenix.LorrenixShop.Purchase>.RegisterReader(deltaReader_a0);
      global::PurrNet.Packing.PurrEquality.Override<global::Lorrenix.LorrenixShop.Purchase>();
    }
  }
}

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static partial class Lorrenix_LorrenixLootLedger_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      DeltaWriteFunc<global::Lorrenix.LorrenixLootLedger> deltaWriter_a0;
      DeltaReadFunc<global::Lorrenix.LorrenixLootLedger> deltaReader_a0;
      Packer<global::Lorrenix.LorrenixLootLedger>.RegisterWriter(Write);
      deltaWriter_a0 = WriteDelta;
      DeltaPacker<global::Lorrenix.LorrenixLootLedger>.RegisterWriter(deltaWriter_a0);
      NativeDeltaPacker<global::Lorrenix.LorrenixLootLedger>.RegisterWriter(deltaWriter_a0);
      Packer<global::Lorrenix.LorrenixLootLedger>.RegisterReader(Read);
      deltaReader_a0 = ReadDelta;
      DeltaPacker<global::Lorrenix.LorrenixLootLedger>.RegisterReader(deltaReader_a0);
      NativeDeltaPacker<global::Lorrenix.LorrenixLootLedger>.RegisterReader(deltaReader_a0);
      global::PurrNet.Packing.PurrEquality.Override<global::Lorrenix.LorrenixLootLedger>();
    }
  }
}

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static partial class Lorrenix_ShipControl_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      DeltaWriteFunc<global::Lorrenix.ShipControl> deltaWriter_a0;
      DeltaReadFunc<global::Lorrenix.ShipControl> deltaReader_a0;
      Packer<global::Lorrenix.ShipControl>.RegisterWriter(Write);
      deltaWriter_a0 = WriteDelta;
      DeltaPacker<global::Lorrenix.ShipControl>.RegisterWriter(deltaWriter_a0);
      NativeDeltaPacker<global::Lorrenix.ShipControl>.RegisterWriter(deltaWriter_a0);
      Packer<global::Lorrenix.ShipControl>.RegisterReader(Read);
      deltaReader_a0 = ReadDelta;
      DeltaPacker<global::Lorrenix.ShipControl>.RegisterReader(deltaReader_a0);
      NativeDeltaPacker<global::Lorrenix.ShipControl>.RegisterReader(deltaReader_a0);
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_List_1_Lorrenix_LorrenixEnemyShip__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterList<global::Lorrenix.LorrenixEnemyShip>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_HashSet_1_Physical_EmbeddedWeapon__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterHashSet<global::Physical.EmbeddedWeapon>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_List_1_PurrNet_SyncListChange_1_Lorrenix_LorrenixFireArea___Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterList<global::PurrNet.SyncListChange<global::Lorrenix.LorrenixFireArea>>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_Dictionary_2_System_Int32_UnityEngine_GameObject__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterDictionary<global::System.Int32, global::UnityEngine.GameObject>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_List_1_System_Int32__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterList<global::System.Int32>();
    }
  }
}

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class Lorrenix_LorrenixStation_I__I__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterArray<global::Lorrenix.LorrenixStation>();
    }
  }
}

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class Lorrenix_LorrenixEquipmentSocket_I__I__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterArray<global::Lorrenix.LorrenixEquipmentSocket>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_List_1_Gameplay_ObjectiveRequirement__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterList<global::Gameplay.ObjectiveRequirement>();
    }
  }
}

namespace Gameplay.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static partial class Gameplay_CompositeRequirementMode_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      DeltaWriteFunc<global::Gameplay.CompositeRequirementMode> deltaWriter_a0;
      DeltaReadFunc<global::Gameplay.CompositeRequirementMode> deltaReader_a0;
      Packer<global::Gameplay.CompositeRequirementMode>.RegisterWriter(Write);
      deltaWriter_a0 = WriteDelta;
      DeltaPacker<global::Gameplay.CompositeRequirementMode>.RegisterWriter(deltaWriter_a0);
      NativeDeltaPacker<global::Gameplay.CompositeRequirementMode>.RegisterWriter(deltaWriter_a0);
      Packer<global::Gameplay.CompositeRequirementMode>.RegisterReader(Read);
      deltaReader_a0 = ReadDelta;
      DeltaPacker<global::Gameplay.CompositeRequirementMode>.RegisterReader(deltaReader_a0);
      NativeDeltaPacker<global::Gameplay.CompositeRequirementMode>.RegisterReader(deltaReader_a0);
    }
  }
}

namespace Gameplay.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static partial class Gameplay_NumericComparison_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      DeltaWriteFunc<global::Gameplay.NumericComparison> deltaWriter_a0;
      DeltaReadFunc<global::Gameplay.NumericComparison> deltaReader_a0;
      Packer<global::Gameplay.NumericComparison>.RegisterWriter(Write);
      deltaWriter_a0 = WriteDelta;
      DeltaPacker<global::Gameplay.NumericComparison>.RegisterWriter(deltaWriter_a0);
      NativeDeltaPacker<global::Gameplay.NumericComparison>.RegisterWriter(deltaWriter_a0);
      Packer<global::Gameplay.NumericComparison>.RegisterReader(Read);
      deltaReader_a0 = ReadDelta;
      DeltaPacker<global::Gameplay.NumericComparison>.RegisterReader(deltaReader_a0);
      NativeDeltaPacker<global::Gameplay.NumericComparison>.RegisterReader(deltaReader_a0);
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_Dictionary_2_Interaction_InteractionController_System_ValueTuple_4_Physical_PhysicalItem_System_Boolean_UnityEngine_Transform_UnityEngine_Vector3___Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterDictionary<global::Interaction.InteractionController, global::System.ValueTuple<global::Physical.PhysicalItem, global::System.Boolean, global::UnityEngine.Transform, global::UnityEngine.Vector3>>();
    }
  }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static class System_Collections_Generic_List_1_Gameplay_QuotaPeriod__Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register()
    {
      PackCollections.RegisterList<global::Gameplay.QuotaPeriod>();
    }
  }
}

namespace Gameplay.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static partial class Gameplay_QuotaPeriod_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      DeltaWriteFunc<global::Gameplay.QuotaPeriod> deltaWriter_a0;
      DeltaReadFunc<global::Gameplay.QuotaPeriod> deltaReader_a0;
      Packer<global::Gameplay.QuotaPeriod>.RegisterWriter(Write);
      deltaWriter_a0 = WriteDelta;
      DeltaPacker<global::Gameplay.QuotaPeriod>.RegisterWriter(deltaWriter_a0);
      NativeDeltaPacker<global::Gameplay.QuotaPeriod>.RegisterWriter(deltaWriter_a0);
      Packer<global::Gameplay.QuotaPeriod>.RegisterReader(Read);
      deltaReader_a0 = ReadDelta;
      DeltaPacker<global::Gameplay.QuotaPeriod>.RegisterReader(deltaReader_a0);
      NativeDeltaPacker<global::Gameplay.QuotaPeriod>.RegisterReader(deltaReader_a0);
      global::PurrNet.Packing.PurrEquality.Override<global::Gameplay.QuotaPeriod>();
    }
  }
}

namespace Gameplay.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static partial class Gameplay_QuotaRolloverMode_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      DeltaWriteFunc<global::Gameplay.QuotaRolloverMode> deltaWriter_a0;
      DeltaReadFunc<global::Gameplay.QuotaRolloverMode> deltaReader_a0;
      Packer<global::Gameplay.QuotaRolloverMode>.RegisterWriter(Write);
      deltaWriter_a0 = WriteDelta;
      DeltaPacker<global::Gameplay.QuotaRolloverMode>.RegisterWriter(deltaWriter_a0);
      NativeDeltaPacker<global::Gameplay.QuotaRolloverMode>.RegisterWriter(deltaWriter_a0);
      Packer<global::Gameplay.QuotaRolloverMode>.RegisterReader(Read);
      deltaReader_a0 = ReadDelta;
      DeltaPacker<global::Gameplay.QuotaRolloverMode>.RegisterReader(deltaReader_a0);
      NativeDeltaPacker<global::Gameplay.QuotaRolloverMode>.RegisterReader(deltaReader_a0);
    }
  }
}

namespace Gameplay.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static partial class Gameplay_TimerRequirementMode_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      DeltaWriteFunc<global::Gameplay.TimerRequirementMode> deltaWriter_a0;
      DeltaReadFunc<global::Gameplay.TimerRequirementMode> deltaReader_a0;
      Packer<global::Gameplay.TimerRequirementMode>.RegisterWriter(Write);
      deltaWriter_a0 = WriteDelta;
      DeltaPacker<global::Gameplay.TimerRequirementMode>.RegisterWriter(deltaWriter_a0);
      NativeDeltaPacker<global::Gameplay.TimerRequirementMode>.RegisterWriter(deltaWriter_a0);
      Packer<global::Gameplay.TimerRequirementMode>.RegisterReader(Read);
      deltaReader_a0 = ReadDelta;
      DeltaPacker<global::Gameplay.TimerRequirementMode>.RegisterReader(deltaReader_a0);
      NativeDeltaPacker<global::Gameplay.TimerRequirementMode>.RegisterReader(deltaReader_a0);
    }
  }
}

namespace Player.PurrNet.CodeGen.Serializers
{
  [GeneratedByIL]
  [Preserve]
  public static partial class Player_PlayerVisualAction_Serializer
  {
    [RegisterPackers(-1)]
    internal static void Register_Type_Generated_PurrNet()
    {
      DeltaWriteFunc<global::Player.PlayerVisualAction> deltaWriter_a0;
      DeltaReadFunc<global::Player.PlayerVisualAction> deltaReader_a0;
      Packer<global::Player.PlayerVisualAction>.RegisterWriter(Write);
      deltaWriter_a0 = WriteDelta;
      DeltaPacker<global::Player.PlayerVisualAction>.RegisterWriter(deltaWriter_a0);
      NativeDeltaPacker<global::Player.PlayerVisualAction>.RegisterWriter(deltaWriter_a0);
      Packer<global::Player.PlayerVisualAction>.RegisterReader(Read);
      deltaReader_a0 = ReadDelta;
      DeltaPacker<global::Player.PlayerVisualAction>.RegisterReader(deltaReader_a0);
      NativeDeltaPacker<global::Player.PlayerVisualAction>.RegisterReader(deltaReader_a0);
    }
  }
}
