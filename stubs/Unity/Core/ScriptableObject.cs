// Stand-in for the Unity engine (UnityEngine core): ScriptableObject.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        internal bool m_Awoken, m_EnabledRunning;

        public ScriptableObject() { Engine.RegisterAsset(this); }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.AwakeScriptableObject(so);
            return so;
        }
    }
}
