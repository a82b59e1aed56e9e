// Stand-in for the Unity engine (UnityEngine core): coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    /// <summary>
    /// This stub declares no constructor, so only the parameterless one exists and m_Seconds is
    /// always 0, unlike Unity's WaitForSeconds, which takes the number of seconds to wait.
    /// </summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }
        public override void Reset() { m_WaitUntil = -1f; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, Seconds, Fixed, EndOfFrame, Custom, Routine, Async }
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal IEnumerator m_Root;
        internal Wait m_Wait;
        internal object m_WaitObject;
        internal float m_ResumeAt;
        internal int m_YieldFrame;
        internal bool m_Done;
        internal readonly List<Coroutine> m_Waiters = new List<Coroutine>();
        internal Coroutine() { }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> s_All = new List<Coroutine>();

        internal static void Reset() => s_All.Clear();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine is null) throw new NullReferenceException("routine is null");
            if (!owner || owner.m_GameObject is null || !owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{(owner ? owner.name : "null")}' is inactive!");
                return null;
            }
            var c = new Coroutine { m_Owner = owner, m_Root = routine };
            c.m_Stack.Push(routine);
            s_All.Add(c);
            Step(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            if (s_All.Count == 0) return;
            foreach (var c in s_All.ToArray())
                if (ReferenceEquals(c.m_Owner, owner)) Finish(c, false);
        }

        static void Finish(Coroutine c, bool resumeWaiters = true)
        {
            if (c.m_Done) return;
            c.m_Done = true;
            c.m_Stack.Clear();
            s_All.Remove(c);
            if (!resumeWaiters) return;
            foreach (var w in c.m_Waiters.ToArray())
                if (!w.m_Done && w.m_Wait == Coroutine.Wait.Routine) Step(w);
            c.m_Waiters.Clear();
        }

        static void Step(Coroutine c)
        {
            c.m_Wait = Coroutine.Wait.None;
            c.m_WaitObject = null;
            while (!c.m_Done)
            {
                if (!c.m_Owner || !c.m_Owner.m_GameObject.activeInHierarchy) { Finish(c); return; }
                var top = c.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, c.m_Owner); Finish(c); return; }
                if (c.m_Done) return;
                if (!moved)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object cur = top.Current;
                c.m_YieldFrame = Time.frameCount;
                switch (cur)
                {
                    case null: c.m_Wait = Coroutine.Wait.NextFrame; return;
                    case WaitForSeconds w: c.m_Wait = Coroutine.Wait.Seconds; c.m_ResumeAt = Time.time + w.m_Seconds; return;
                    case WaitForFixedUpdate: c.m_Wait = Coroutine.Wait.Fixed; return;
                    case WaitForEndOfFrame: c.m_Wait = Coroutine.Wait.EndOfFrame; return;
                    case CustomYieldInstruction ci:
                        if (!ci.keepWaiting) continue;
                        c.m_Wait = Coroutine.Wait.Custom; c.m_WaitObject = ci; return;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        c.m_Wait = Coroutine.Wait.Routine; other.m_Waiters.Add(c); return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        c.m_Wait = Coroutine.Wait.Async; c.m_WaitObject = op; return;
                    case IEnumerator nested: c.m_Stack.Push(nested); continue;
                    default: c.m_Wait = Coroutine.Wait.NextFrame; return;
                }
            }
        }

        // After Update: yield null, WaitForSeconds, custom instructions and async operations.
        internal static void RunDelayed()
        {
            if (s_All.Count == 0) return;
            int frame = Time.frameCount;
            foreach (var c in s_All.ToArray())
            {
                if (c.m_Done || c.m_YieldFrame >= frame) continue;
                bool resume = c.m_Wait switch
                {
                    Coroutine.Wait.NextFrame => true,
                    Coroutine.Wait.Seconds => Time.time >= c.m_ResumeAt,
                    Coroutine.Wait.Custom => !((CustomYieldInstruction)c.m_WaitObject).keepWaiting,
                    Coroutine.Wait.Async => ((AsyncOperation)c.m_WaitObject).isDone,
                    _ => false,
                };
                if (resume) Step(c);
            }
        }

        internal static void RunFixed() => RunKind(Coroutine.Wait.Fixed);
        internal static void RunEndOfFrame() => RunKind(Coroutine.Wait.EndOfFrame);

        static void RunKind(Coroutine.Wait kind)
        {
            if (s_All.Count == 0) return;
            foreach (var c in s_All.ToArray())
                if (!c.m_Done && c.m_Wait == kind) Step(c);
        }
    }
}
