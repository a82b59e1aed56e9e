// Stand-in for the Unity engine (UnityEngine core): Object base, lifetime, null semantics, Instantiate, Destroy, Find.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public readonly struct EntityId : IEquatable<EntityId>, IComparable<EntityId>
    {
        readonly int m_Id;
        internal EntityId(int id) { m_Id = id; }
        public static ulong ToULong(EntityId id) => unchecked((ulong)(uint)id.m_Id);
        public bool Equals(EntityId other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is EntityId e && e.m_Id == m_Id;
        public override int GetHashCode() => m_Id;
        public int CompareTo(EntityId other) => m_Id.CompareTo(other.m_Id);
        public override string ToString() => m_Id.ToString();
    }

    public class Object
    {
        internal int m_InstanceID;
        internal bool m_Destroyed;
        internal bool m_DestroyPending;
        string m_Name;

        public Object()
        {
            m_InstanceID = Engine.NextInstanceId();
        }

        public string name
        {
            get => this is Component c && c.m_GameObject is not null ? c.m_GameObject.name : (m_Name ?? "");
            set { if (this is Component c && c.m_GameObject is not null) c.m_GameObject.name = value; else m_Name = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;
        public EntityId GetEntityId() => new EntityId(m_InstanceID);

        internal Object ShallowClone() => (Object)MemberwiseClone();

        public static implicit operator bool(Object exists) => exists is not null && !exists.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.m_Destroyed, yNull = y is null || y.m_Destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_Destroyed;
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => m_Destroyed ? "null" : $"{name} ({GetType().FullName})";

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, true, position, rotation);

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_Destroyed) return;
            Engine.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, whereas Unity refuses to destroy an asset
        /// unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj is null || obj.m_Destroyed) return;
            Engine.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is null || target.m_Destroyed) return;
            GameObject go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (go is null) return;
            if (go.transform.parent is not null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            Engine.MoveToScene(go, SceneManagement.SceneRegistry.DontDestroyScene());
        }

        // ---- Find ----
        public static T FindFirstObjectByType<T>() where T : Object => (T)Engine.FindFirst(typeof(T), false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)Engine.FindFirst(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => (T)Engine.FindFirst(typeof(T), false);

        public static T[] FindObjectsByType<T>() where T : Object => Engine.FindAll<T>(false);
        /// <summary>
        /// These overloads ignore sortMode, while Unity sorts by instance ID when InstanceID is
        /// requested.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.FindAll<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => Engine.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Engine.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);
    }
}
