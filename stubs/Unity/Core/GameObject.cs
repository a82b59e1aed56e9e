// Stand-in for the Unity engine (UnityEngine core): GameObject (components, activation, layer, tag, scene).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_Layer;
        internal string m_Tag = "Untagged";
        internal SceneData m_Scene;      // null for assets (prefabs) and destroyed objects
        internal bool m_IsAsset;         // built by EngineHost.ComposePrefab: no messages, no scene
        internal bool m_Deferred;        // created while a scene composes: messages wait until it returns
        internal long m_Seq;             // creation order
        internal GameObject m_Source;    // an Instantiate copy: the prefab (or scene object) it was copied from

        public GameObject() : this(null) { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name ?? "New Game Object";
            Engine.InitGameObject(this);
            if (components != null)
                foreach (var t in components) AddComponent(t);
        }

        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (var t = m_Transform; t is not null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        /// <summary>
        /// Any value is stored here, while Unity rejects a layer outside 0 to 31 with an error.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// A tag that is not defined just compares false here, where Unity logs an error for it.
        /// </summary>
        public bool CompareTag(string tag) => m_Tag == tag;
        public Scene scene => m_Scene is null ? default : new Scene(m_Scene.handle);

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            bool wasActive = activeInHierarchy;
            m_ActiveSelf = value;
            bool nowActive = activeInHierarchy;
            if (wasActive != nowActive) Engine.OnHierarchyActiveChanged(this, nowActive);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => Engine.AddComponent(this, componentType);

        public T GetComponent<T>() => (T)(object)ComponentQuery.First(this, typeof(T));
        public Component GetComponent(Type type) => (Component)ComponentQuery.First(this, type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (object)component is not Object { m_Destroyed: true }; }
        public T[] GetComponents<T>() => ComponentQuery.All<T>(this, false, false, true);

        public T GetComponentInChildren<T>() => ComponentQuery.FirstIn<T>(this, true, false, false);
        public T GetComponentInChildren<T>(bool includeInactive) => ComponentQuery.FirstIn<T>(this, true, false, includeInactive);
        public T GetComponentInParent<T>() => ComponentQuery.FirstIn<T>(this, false, true, false);
        public T GetComponentInParent<T>(bool includeInactive) => ComponentQuery.FirstIn<T>(this, false, true, includeInactive);
        public T[] GetComponentsInChildren<T>() => ComponentQuery.All<T>(this, true, false, false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => ComponentQuery.All<T>(this, true, false, includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => ComponentQuery.Fill(this, results, true, false, includeInactive);
        public T[] GetComponentsInParent<T>() => ComponentQuery.All<T>(this, false, true, false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => ComponentQuery.All<T>(this, false, true, includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => ComponentQuery.Fill(this, results, false, true, includeInactive);

        // ---- statics ----
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Rendering and physics types live in other parts of the stand-in: add them by name when present.
            foreach (var n in new[] { "UnityEngine.MeshFilter", "UnityEngine.MeshRenderer" })
            {
                var t = typeof(GameObject).Assembly.GetType(n);
                if (t is not null) go.AddComponent(t);
            }
            string collider = type switch
            {
                PrimitiveType.Sphere => "UnityEngine.SphereCollider",
                PrimitiveType.Capsule or PrimitiveType.Cylinder => "UnityEngine.CapsuleCollider",
                PrimitiveType.Plane or PrimitiveType.Quad => "UnityEngine.MeshCollider",
                _ => "UnityEngine.BoxCollider",
            };
            // A missing collider type falls back to BoxCollider, and with neither the primitive
            // gets no collider, whereas Unity always adds the collider for the shape.
            var ct = typeof(GameObject).Assembly.GetType(collider) ?? typeof(GameObject).Assembly.GetType("UnityEngine.BoxCollider");
            if (ct is not null) go.AddComponent(ct);
            return go;
        }
    }
}
