/*
 * Server-side item cleanup. One method despawns the items a player holds or carries in slots,
 * keeping cargo and bound anchor loads. The other destroys purchased, uninstalled items left in
 * the session's scene. If the crew is not wiped, it first spares whatever living players keep in
 * their slots. Both methods return at once on clients.
 */
using Interaction;
using Physical;
using Player;
using PurrNet;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
namespace Lorrenix{
public static class LorrenixItemLifecycle {
 public static void DestroyInventory(NetworkPlayer player) {
  if (!player || !player.isServer) return;
  // The held item may also sit in a slot, so a set gathers the items and each is despawned only
  // once.
  var interactor=player.GetComponent<InteractionController>(); var unique=new HashSet<PhysicalItem>(); if(interactor.HeldItem)unique.Add(interactor.HeldItem); for(int i=0;i<interactor.SlotCount;i++)if(interactor.SlotItem(i))unique.Add(interactor.SlotItem(i));
  // Cargo, and anchor loads that are bound, stay in the world; every other item is prepared and
  // then despawned.
  foreach(var item in unique) if(item&&!item.GetComponent<LorrenixCargo>()){var anchorLoad=item.GetComponent<LorrenixAnchorLoad>(); if(anchorLoad is null||!anchorLoad.Bound){item.ServerPrepareForDespawn();item.Despawn();}}
 }
 public static void LoseLooseShipItems(LorrenixSessionState state,bool crewWipe=true){
  if(!state||!state.isServer) return;var equipped=new HashSet<PhysicalItem>();
  // Only slot items count as equipped here, not the item in hand.
  if(!crewWipe) foreach(var player in NetworkPlayer.LivePlayers) if(player&&!player.IsDead){var interactor=player.GetComponent<InteractionController>();if(interactor)for(int slot=0;slot<interactor.SlotCount;slot++)if(interactor.SlotItem(slot))equipped.Add(interactor.SlotItem(slot));}
  // Iterates over a copy, so the loop is unaffected if destroying an item changes Live.
  foreach(var piece in LorrenixItem.Live.ToArray()) if(piece&&piece.gameObject.scene==state.gameObject.scene&&piece.purchased.value&&!piece.IsInstalled&&!equipped.Contains(piece.Physical)) piece.DestroyItem();
 }
}
}
