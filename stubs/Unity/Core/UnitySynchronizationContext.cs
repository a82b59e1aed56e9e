// Stand-in for the Unity engine (UnityEngine core): the loop thread's SynchronizationContext; posted work runs between frames.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    internal sealed class UnitySynchronizationContext : SynchronizationContext
    {
        // One instance per run: libraries (UniTask) capture it as the run starts. Work posted to the context of a run
        // that has ended is dropped, as it would be with the process of that run gone.
        internal static UnitySynchronizationContext Instance { get; private set; } = new UnitySynchronizationContext();
        bool m_Closed;

        readonly object m_Lock = new object();
        List<(SendOrPostCallback cb, object state, ManualResetEventSlim done)> m_Queue = new();
        List<(SendOrPostCallback cb, object state, ManualResetEventSlim done)> m_Running = new();
        internal int m_ThreadId;

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (m_Lock) if (!m_Closed) m_Queue.Add((d, state, null));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == m_ThreadId) { d(state); return; }
            using var done = new ManualResetEventSlim(false);
            lock (m_Lock)
            {
                if (m_Closed) return;
                m_Queue.Add((d, state, done));
            }
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        // Runs the work posted so far; work posted while running waits for the next call.
        internal static void ExecuteTasks() => Instance.Exec();

        void Exec()
        {
            lock (m_Lock)
            {
                if (m_Queue.Count == 0) return;
                (m_Queue, m_Running) = (m_Running, m_Queue);
            }
            foreach (var (cb, state, done) in m_Running)
            {
                try { cb(state); }
                catch (Exception e) { Debug.LogException(e); }
                finally { done?.Set(); }
            }
            m_Running.Clear();
        }

        // The next run gets a context of its own; the ended run's waiting work is let go.
        internal static void Renew()
        {
            var old = Instance;
            Instance = new UnitySynchronizationContext();
            lock (old.m_Lock)
            {
                old.m_Closed = true;
                foreach (var q in old.m_Queue) q.done?.Set();
                old.m_Queue.Clear();
            }
        }
    }
}
