// Stand-in for uGUI (UnityEngine.EventSystems): UIBehaviour, EventSystem selection and the select handler.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped, and the data carries nothing; Unity's
        /// BaseEventData keeps it to give the current input module and selected object.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public abstract class BaseInputModule : UIBehaviour { }

    public abstract class BaseRaycaster : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        // Enabled systems; the first one is current.
        static readonly List<EventSystem> s_Systems = new();
        bool m_Selecting;

        public static EventSystem current
        {
            get
            {
                s_Systems.RemoveAll(s => !s);
                return s_Systems.Count > 0 ? s_Systems[0] : null;
            }
            set
            {
                int index = s_Systems.IndexOf(value);
                if (index > 0)
                {
                    s_Systems.RemoveAt(index);
                    s_Systems.Insert(0, value);
                }
            }
        }

        public GameObject currentSelectedGameObject { get; private set; }
        public bool alreadySelecting => m_Selecting;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_Selecting)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            if (selected == currentSelectedGameObject) return;
            m_Selecting = true;
            try
            {
                // The object selected before gets no deselect event here; Unity's EventSystem
                // sends one to it before selecting the new object.
                currentSelectedGameObject = selected;
                if (selected) Send(selected, pointer);
            }
            finally { m_Selecting = false; }
        }

        // Like Unity's ExecuteEvents: only enabled handlers are called, and their exceptions are logged.
        static void Send(GameObject target, BaseEventData data)
        {
            foreach (var handler in target.GetComponents<ISelectHandler>())
            {
                if (handler is Behaviour b && !b.isActiveAndEnabled) continue;
                try { handler.OnSelect(data); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Systems.Contains(this)) s_Systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_Systems.Remove(this);
            base.OnDisable();
        }
    }
}
