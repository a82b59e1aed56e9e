// Stand-in for the Unity engine (UnityEngine.Events): UnityEvent and UnityAction (runtime listeners only).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);


    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> m_Calls = new List<Delegate>();

        protected void AddCall(Delegate d) { if (d is not null) m_Calls.Add(d); }
        protected void RemoveCall(Delegate d)
        {
            if (d is null) return;
            // Only the first matching registration is removed, whereas Unity's RemoveListener
            // drops every matching runtime listener.
            int i = m_Calls.FindIndex(x => x.Equals(d));
            if (i >= 0) m_Calls.RemoveAt(i);
        }
        protected Delegate[] Snapshot() => m_Calls.Count == 0 ? Array.Empty<Delegate>() : m_Calls.ToArray();

        // Used by Instantiate: copies listeners, retargeting those bound to objects of the copied tree.
        internal void CopyListenersFrom(UnityEventBase source, Func<object, object> remap)
        {
            // Runtime listeners are carried to the copy here, while Unity's Instantiate keeps only
            // persistent listeners.
            m_Calls.Clear();
            foreach (var d in source.m_Calls)
            {
                var target = d.Target;
                var mapped = target is null ? null : remap(target);
                if (target is not null && !ReferenceEquals(mapped, target) && !d.Method.IsStatic)
                {
                    try { m_Calls.Add(Delegate.CreateDelegate(d.GetType(), mapped, d.Method)); continue; }
                    catch (ArgumentException) { }
                }
                m_Calls.Add(d);
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke() { foreach (var d in Snapshot()) ((UnityAction)d)(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void Invoke(T0 arg0) { foreach (var d in Snapshot()) ((UnityAction<T0>)d)(arg0); }
    }
}
