// Stand-in for the Unity engine (UnityEngine core): AsyncOperation (scene loads, resource requests).
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> m_Completed;
        internal bool m_IsDone;
        internal float m_Progress;
        /// <summary>
        /// Scripts cannot set this flag in this stub, unlike Unity, whose AsyncOperation exposes it
        /// as allowSceneActivation.
        /// </summary>
        internal bool m_AllowSceneActivation = true;

        public bool isDone => m_IsDone;
        public float progress => m_IsDone ? 1f : m_Progress;

        public event Action<AsyncOperation> completed
        {
            add { if (m_IsDone) value?.Invoke(this); else m_Completed += value; }
            remove => m_Completed -= value;
        }

        internal void Complete()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            m_Progress = 1f;
            var c = m_Completed; m_Completed = null;
            if (c is null) return;
            try { c(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset => m_Asset;
    }
}
