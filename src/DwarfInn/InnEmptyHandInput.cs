/*
 * Turns per-tick left and right hand input into at most one empty-hand action. A press on one hand
 * waits ChordSeconds for the other hand. If the other hand presses in that window while the first
 * is still held, the two become one Push; otherwise the first hand fires alone. An action that
 * fails its ready check is kept in queued and retried for RecoveryBufferSeconds, and new presses
 * are held back meanwhile. After Reset or a Push, chordLatched blocks new presses and repeats
 * until both hands are released.
 */
using UnityEngine;
using PurrNet.Packing;
using System;
namespace DwarfInn
{
    public sealed class InnEmptyHandInput : IPurrEquatable<InnEmptyHandInput>
    {
        public const float ChordSeconds=0.08f, RecoveryBufferSeconds=0.12f;
        public EmptyHandAction Pending{get;private set;}
        public bool IsRepeat{get;private set;}
        bool repeatLeft,repeatRight;EmptyHandAction lastRepeat,queued;
        float deadline,queuedUntil;bool chordLatched;
        /// <summary>
        /// Compares the private fields as well, so two inputs match only when their whole chord,
        /// queue and repeat state is the same.
        /// </summary>
        public bool PurrEquals(InnEmptyHandInput other)=>other!=null&&other.Pending==Pending&&other.IsRepeat==IsRepeat&&other.repeatLeft==repeatLeft&&other.repeatRight==repeatRight&&other.lastRepeat==lastRepeat&&other.queued==queued&&other.deadline==deadline&&other.queuedUntil==queuedUntil&&other.chordLatched==chordLatched;
        /// <summary>
        /// Latching here means a player who becomes eligible while still holding a button gets no
        /// action until both hands are let go.
        /// </summary>
        public void Reset(){Pending=queued=EmptyHandAction.None;StopRepeating();chordLatched=true;}
        public void RepeatPunch(EmptyHandAction hand){if(hand==EmptyHandAction.Left)repeatLeft=true;else if(hand==EmptyHandAction.Right)repeatRight=true;}
        public void StopRepeating(){repeatLeft=repeatRight=IsRepeat=false;}
        public EmptyHandAction Tick(float now,bool leftPressed,bool rightPressed,bool leftHeld,bool rightHeld,bool eligible,bool ready)=>Tick(now,leftPressed,rightPressed,leftHeld,rightHeld,eligible, _=>ready);
        public EmptyHandAction Tick(float now,bool leftPressed,bool rightPressed,bool leftHeld,bool rightHeld,bool eligible,Func<EmptyHandAction,bool> ready)
        {
            IsRepeat=false;
            if(!eligible){Reset();return EmptyHandAction.None;}
            if(!leftHeld)repeatLeft=false;
            if(!rightHeld)repeatRight=false;
            if(!leftHeld&&!rightHeld)chordLatched=false;
            if(queued!=EmptyHandAction.None)
            {
                if(now<=queuedUntil&&ready(queued)){var action=queued;queued=EmptyHandAction.None;return action;}
                if(now>queuedUntil)queued=EmptyHandAction.None;else return EmptyHandAction.None;
            }
            if(Pending==EmptyHandAction.None)
            {
                if(chordLatched)return EmptyHandAction.None;
                if(!leftPressed&&!rightPressed)
                {
                    // When both hands repeat and are ready, lastRepeat makes them alternate: after
                    // a Left repeat the Right fires, then Left on the next tick.
                    var repeat=repeatLeft&&leftHeld&&ready(EmptyHandAction.Left)&&(lastRepeat!=EmptyHandAction.Left||!repeatRight||!rightHeld||!ready(EmptyHandAction.Right))?EmptyHandAction.Left:repeatRight&&rightHeld&&ready(EmptyHandAction.Right)?EmptyHandAction.Right:EmptyHandAction.None;
                    if(repeat!=EmptyHandAction.None){IsRepeat=true;lastRepeat=repeat;return repeat;}
                    return EmptyHandAction.None;
                }
                if(leftPressed&&rightPressed&&leftHeld&&rightHeld){chordLatched=true;return Dispatch(EmptyHandAction.Push,now,ready(EmptyHandAction.Push));}
                Pending=leftPressed?EmptyHandAction.Left:EmptyHandAction.Right;deadline=now+ChordSeconds;
            }
            bool late=now>deadline;
            bool opposite=Pending==EmptyHandAction.Left?rightPressed&&leftHeld:leftPressed&&rightHeld;
            // Example: Left pressed at 1.00 sets the deadline to 1.08. Right pressed at 1.05 with
            // Left still held pushes instead. A press at exactly 1.08 still counts as in time.
            if(!late&&opposite){Pending=EmptyHandAction.None;StopRepeating();chordLatched=true;return Dispatch(EmptyHandAction.Push,now,ready(EmptyHandAction.Push));}
            if(now<deadline)return EmptyHandAction.None;
            // The pending hand fires once its window closes. An opposite press on this tick
            // becomes the next pending hand with a fresh window; for example, Right at 1.10 after
            // Left at 1.00.
            var firing=Pending;Pending=firing==EmptyHandAction.Left&&rightPressed?EmptyHandAction.Right:firing==EmptyHandAction.Right&&leftPressed?EmptyHandAction.Left:EmptyHandAction.None;
            if(Pending!=EmptyHandAction.None)deadline=now+ChordSeconds;
            return Dispatch(firing,now,ready(firing));
        }
        EmptyHandAction Dispatch(EmptyHandAction action,float now,bool ready)
        {
            if(action==EmptyHandAction.Push)StopRepeating();
            // A queued action is dropped at now+0.12 unless a later Tick finds it ready first.
            if(ready)return action;queued=action;queuedUntil=now+RecoveryBufferSeconds;return EmptyHandAction.None;
        }
    }
}
