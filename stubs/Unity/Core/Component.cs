// Stand-in for the Unity engine (UnityEngine core): Component, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;
        // Engine-side message state.
        internal bool m_Awoken, m_EnabledRunning, m_Started, m_InLive;
        internal long m_Seq;
        MessageTable m_Table;
        internal MessageTable Table => m_Table ??= MessageTable.For(GetType());

        /// <summary>
        /// Unity throws if gameObject is read from a MonoBehaviour constructor or field
        /// initializer, but this stub already has the owner set at that point.
        /// </summary>
        protected Component()
        {
            // AddComponent sets the owner before the constructor runs, so field initializers may use it.
            m_GameObject = Engine.s_PendingOwner;
        }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInParent(includeInactive, results);

        // Whether the component counts as enabled for messages (plain Components always are).
        internal virtual bool EnabledFlag => true;
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!m_Destroyed) Engine.OnBehaviourEnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_GameObject is not null && m_GameObject.activeInHierarchy && !Engine.IsSuspended(m_GameObject) && m_Awoken;

        internal override bool EnabledFlag => m_Enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        internal CancellationTokenSource m_DestroyCts;

        public CancellationToken destroyCancellationToken
        {
            get
            {
                if (m_DestroyCts is null)
                {
                    m_DestroyCts = new CancellationTokenSource();
                    if (m_Destroyed) m_DestroyCts.Cancel();
                }
                return m_DestroyCts.Token;
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);

    }
}
