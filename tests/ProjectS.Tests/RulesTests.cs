/*
 * These tests call static rule functions from several gameplay namespaces directly, without
 * booting an engine scene, and check each one at the edges of its inputs. Only the door test needs
 * Unity objects: it creates ScriptableObject instances and writes the key's non-public tags field
 * by reflection, so the key carries a known set of tags.
 */
using System.Collections.Generic;
using System.Reflection;
using Actors;
using DwarfInn;
using Gameplay;
using Lorrenix;
using Physical;
using UnityEngine;
using Xunit;

namespace ProjectS.Tests
{
    // The pure rules that the compile-level mends brought into the build, with the enum members they now name.
    public class RulesTests
    {
        [Fact]
        public void RunStartsWhenAllAreReadyOrTheWaitRunsOutButNeverWithNobody()
        {
            // Two of two ready starts at once. One of two at 9 of 10 does not start, but at
            // exactly 10 of 10 it does, so reaching the limit counts as the wait running out. Zero
            // of zero never starts, even at 99.
            Assert.True(RunController.ShouldStart(2, 2, 0f, 10f));
            Assert.False(RunController.ShouldStart(1, 2, 9f, 10f));
            Assert.True(RunController.ShouldStart(1, 2, 10f, 10f));
            Assert.False(RunController.ShouldStart(0, 0, 99f, 10f));
        }

        [Fact]
        public void OnlyAKeyCarryingOneOfTheLockTagsOpensTheDoor()
        {
            ItemTag brass = ScriptableObject.CreateInstance<ItemTag>(), iron = ScriptableObject.CreateInstance<ItemTag>();
            PhysicalItemDefinition key = ScriptableObject.CreateInstance<PhysicalItemDefinition>();
            typeof(PhysicalItemDefinition).GetField("tags", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(key, new List<ItemTag> { brass });

            // Any single shared tag is enough, wherever it sits in the lock's list. An empty lock
            // list and a null key both refuse.
            Assert.True(Door.KeyOpens(new[] { iron, brass }, key));
            Assert.False(Door.KeyOpens(new[] { iron }, key));
            Assert.False(Door.KeyOpens(new ItemTag[0], key));
            Assert.False(Door.KeyOpens(new[] { brass }, null));
        }

        [Fact]
        public void GuestsArePassedOverOnlyBeyondTheGrace()
        {
            // With 100 and a grace of 30, 70 is a gap of exactly 30 and is not missed, while 69
            // is. A negative grace makes even a gap of 1 count as missed.
            Assert.False(GuestDirector.IsMissed(70f, 100f, 30f));
            Assert.True(GuestDirector.IsMissed(69f, 100f, 30f));
            Assert.True(GuestDirector.IsMissed(99f, 100f, -5f));
        }

        [Fact]
        public void InnRulesFollowTheGuestStage()
        {
            // A room counts only when the flag is true. The lobby counts for an arriving guest
            // even with the flag false, but not once the guest is Gone.
            Assert.True(MessArea.Counts(MessAreaKind.Room, true, GuestStage.Staying));
            Assert.False(MessArea.Counts(MessAreaKind.Room, false, GuestStage.Staying));
            Assert.True(MessArea.Counts(MessAreaKind.Lobby, false, GuestStage.Arriving));
            Assert.False(MessArea.Counts(MessAreaKind.Lobby, false, GuestStage.Gone));

            // PayNow is owed while staying, PayOnExit only at CheckingOut, and a true third
            // argument clears what would otherwise be owed.
            Assert.True(GuestActor.OwesPayment(PaymentMode.PayNow, GuestStage.Staying, false));
            Assert.False(GuestActor.OwesPayment(PaymentMode.PayOnExit, GuestStage.Staying, false));
            Assert.True(GuestActor.OwesPayment(PaymentMode.PayOnExit, GuestStage.CheckingOut, false));
            Assert.False(GuestActor.OwesPayment(PaymentMode.PayNow, GuestStage.CheckingOut, true));

            // With Free as the second state, Carried or Socketed as the first arms the stain, and
            // Free to Free does not.
            Assert.True(PoopStain.ArmsOn(PhysicalItemState.Carried, PhysicalItemState.Free));
            Assert.True(PoopStain.ArmsOn(PhysicalItemState.Socketed, PhysicalItemState.Free));
            Assert.False(PoopStain.ArmsOn(PhysicalItemState.Free, PhysicalItemState.Free));

            // Glancing is allowed during Wait and LookAt and refused during Flee.
            Assert.True(GuestAttention.CanGlance(ActorTaskType.Wait));
            Assert.True(GuestAttention.CanGlance(ActorTaskType.LookAt));
            Assert.False(GuestAttention.CanGlance(ActorTaskType.Flee));
        }

        [Fact]
        public void HubCrewRecoveryOnlyInTheHubWithNobodyAlive()
        {
            // Recovery applies in the AtNassau and Loading phases only when the last count is zero
            // and the middle count is nonzero. Sailing, a nonzero last count, or a middle count of
            // zero all refuse it.
            Assert.True(LorrenixRules.NeedsHubCrewRecovery(LorrenixPhase.AtNassau, 2, 0));
            Assert.True(LorrenixRules.NeedsHubCrewRecovery(LorrenixPhase.Loading, 1, 0));
            Assert.False(LorrenixRules.NeedsHubCrewRecovery(LorrenixPhase.Sailing, 2, 0));
            Assert.False(LorrenixRules.NeedsHubCrewRecovery(LorrenixPhase.AtNassau, 2, 1));
            Assert.False(LorrenixRules.NeedsHubCrewRecovery(LorrenixPhase.AtNassau, 0, 0));
        }
    }
}
