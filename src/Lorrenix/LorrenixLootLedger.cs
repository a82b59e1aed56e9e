/*
 * Per-round payout ledger. Each id is credited once. Net is gross minus an unpaid penalty, never
 * below zero.
 */
using System;using System.Collections.Generic;using PurrNet;using PurrNet.Packing;using UnityEngine;
namespace Lorrenix{
public sealed class LorrenixLootLedger:IPurrEquatable<LorrenixLootLedger>{
 readonly HashSet<string> credited=new HashSet<string>();
 int penalty;
 public int Gross{get;private set;}
 public int Net=>Mathf.Max(0,Gross-penalty);
 /// <summary>
 /// Equality compares totals, penalty and the set of credited ids.
 /// </summary>
 public bool PurrEquals(LorrenixLootLedger other)=>other!=null&&other.Gross==Gross&&other.penalty==penalty&&other.credited.SetEquals(credited);
 public void Reset(int unpaidPenalty){credited.Clear();Gross=0;penalty=Mathf.Max(0,unpaidPenalty);}
 /// <summary>
 /// Rejected values never record the id. The payable amount is the rise in Net: with penalty 30,
 /// crediting 20 pays 0, then crediting 50 pays 40.
 /// </summary>
 public bool TryCredit(string id,int value,out int payable){payable=0;if(string.IsNullOrEmpty(id)||value<0||!credited.Add(id))return false;int before=Net;Gross+=value;payable=Net-before;return true;}
}
}
