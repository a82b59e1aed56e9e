// Stand-in for the Unity engine (UnityEngine core): the object registry and message dispatch behind the public API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // Per-type message methods, found by name at any visibility as Unity does.
    internal sealed class MessageTable
    {
        public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit, OnApplicationFocus, OnApplicationPause;
        public int Order;

        static readonly Dictionary<Type, MessageTable> s_Cache = new Dictionary<Type, MessageTable>();

        public static MessageTable For(Type type)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(type, out var t)) return t;
                t = new MessageTable();
                t.Awake = Find(type, "Awake"); t.OnEnable = Find(type, "OnEnable"); t.Start = Find(type, "Start");
                t.Update = Find(type, "Update"); t.FixedUpdate = Find(type, "FixedUpdate"); t.LateUpdate = Find(type, "LateUpdate");
                t.OnDisable = Find(type, "OnDisable"); t.OnDestroy = Find(type, "OnDestroy");
                t.OnApplicationQuit = Find(type, "OnApplicationQuit");
                t.OnApplicationFocus = Find(type, "OnApplicationFocus", typeof(bool));
                t.OnApplicationPause = Find(type, "OnApplicationPause", typeof(bool));
                t.Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                s_Cache[type] = t;
                return t;
            }
        }

        static MethodInfo Find(Type type, string name, Type arg = null)
        {
            for (var t = type; t is not null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    var ps = m.GetParameters();
                    if (arg is null ? ps.Length == 0 : ps.Length == 1 && ps[0].ParameterType == arg) return m;
                }
            }
            return null;
        }
    }

    internal static class Engine
    {
        static int s_NextId;
        static long s_Seq;
        internal static GameObject s_PendingOwner;

        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static int s_DeadGameObjects;
        static readonly List<ScriptableObject> s_Assets = new List<ScriptableObject>();

        // Components whose OnEnable ran (candidates for Start/Update/...), sorted lazily.
        static readonly List<Component> s_Live = new List<Component>();
        static bool s_LiveDirty;

        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static readonly List<(Object obj, float due)> s_DelayedDestroy = new List<(Object, float)>();

        // Composition contexts (EngineHost.RegisterScene composers and ComposePrefab builders).
        internal sealed class ComposeContext { public bool Prefab; public SceneData Scene; public List<GameObject> Created = new List<GameObject>(); }
        static readonly Stack<ComposeContext> s_Contexts = new Stack<ComposeContext>();
        internal static ComposeContext CurrentContext => s_Contexts.Count > 0 ? s_Contexts.Peek() : null;

        internal static int NextInstanceId() => System.Threading.Interlocked.Increment(ref s_NextId);
        internal static long NextSeq() => ++s_Seq;

        internal static void Reset()
        {
            foreach (var go in s_GameObjects) if (go is not null) MarkDead(go);
            s_GameObjects.Clear(); s_DeadGameObjects = 0;
            foreach (var a in s_Assets) a.m_Destroyed = true;
            s_Assets.Clear();
            foreach (var c in s_Live) c.m_InLive = false;
            s_Live.Clear();
            s_DestroyQueue.Clear(); s_DelayedDestroy.Clear();
            s_Contexts.Clear();
            s_PendingOwner = null;
        }

        static void MarkDead(GameObject go)
        {
            foreach (var c in go.m_Components) { c.m_Destroyed = true; if (c is MonoBehaviour mb) CancelToken(mb); }
            go.m_Destroyed = true;
        }

        // ---------- GameObjects ----------
        internal static void InitGameObject(GameObject go)
        {
            go.m_Seq = NextSeq();
            var ctx = CurrentContext;
            if (ctx is not null && ctx.Prefab) go.m_IsAsset = true;
            else if (ctx is not null) { go.m_Scene = ctx.Scene; go.m_Deferred = true; ctx.Created.Add(go); }
            else go.m_Scene = SceneRegistry.ActiveForNewObjects();
            var prev = s_PendingOwner;
            s_PendingOwner = go;
            try { go.m_Transform = (Transform)Activator.CreateInstance(typeof(Transform), true); }
            finally { s_PendingOwner = prev; }
            go.m_Transform.m_GameObject = go;
            go.m_Transform.m_Seq = NextSeq();
            go.m_Components.Add(go.m_Transform);
            s_GameObjects.Add(go);
            go.m_Scene?.roots.Add(go);
        }

        internal static IEnumerable<GameObject> LiveGameObjects()
        {
            if (s_DeadGameObjects > 64 && s_DeadGameObjects > s_GameObjects.Count / 4)
            {
                s_GameObjects.RemoveAll(g => g.m_Destroyed);
                s_DeadGameObjects = 0;
            }
            for (int i = 0; i < s_GameObjects.Count; i++)
            {
                var go = s_GameObjects[i];
                if (!go.m_Destroyed) yield return go;
            }
        }

        internal static void RegisterAsset(ScriptableObject so) => s_Assets.Add(so);

        internal static bool IsSuspended(GameObject go) => go.m_IsAsset || go.m_Deferred;

        internal static void AddRoot(GameObject go) => go.m_Scene?.roots.Add(go);
        internal static void RemoveRoot(GameObject go) => go.m_Scene?.roots.Remove(go);
        internal static void SetRootSiblingIndex(GameObject go, int index)
        {
            var roots = go.m_Scene?.roots;
            if (roots is null) return;
            roots.Remove(go);
            roots.Insert(Math.Clamp(index, 0, roots.Count), go);
        }

        internal static void SetSceneRecursive(GameObject go, SceneData scene)
        {
            go.m_Scene = scene;
            foreach (var c in go.m_Transform.m_Children) SetSceneRecursive(c.m_GameObject, scene);
        }

        internal static void MoveToScene(GameObject go, SceneData scene)
        {
            if (go.m_Transform.m_Parent is not null) { Debug.LogError("Gameobject is not a root in a scene"); return; }
            if (ReferenceEquals(go.m_Scene, scene)) return;
            RemoveRoot(go);
            bool wasAsset = go.m_IsAsset;
            go.m_IsAsset = false;
            SetSceneRecursive(go, scene);
            scene.roots.Add(go);
            if (wasAsset) SetAssetRecursive(go, false);
        }

        static void SetAssetRecursive(GameObject go, bool asset)
        {
            go.m_IsAsset = asset;
            foreach (var c in go.m_Transform.m_Children) SetAssetRecursive(c.m_GameObject, asset);
        }

        internal static void PreOrder(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var c in go.m_Transform.m_Children) PreOrder(c.m_GameObject, into);
        }

        // ---------- components ----------
        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go is null || go.m_Destroyed) throw new NullReferenceException("AddComponent on a destroyed GameObject");
            if (type is null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface || type.ContainsGenericParameters)
            {
                Debug.LogError($"AddComponent asking for invalid type '{type}'");
                return null;
            }
            if (type == typeof(Transform)) return go.m_Transform;
            if (type == typeof(RectTransform))
            {
                if (go.m_Transform is RectTransform rt0) return rt0;
                return ReplaceWithRectTransform(go);
            }
            if (HasDisallowMultiple(type, out var disallowed) && go.m_Components.Any(c => disallowed.IsInstanceOfType(c)))
            {
                Debug.LogError($"Can't add component '{type.Name}' to {go.name} because such a component is already added to the game object!");
                return null;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt is not null && ComponentQuery.First(go, rt) is null)
                    {
                        if (rt == typeof(RectTransform)) ReplaceWithRectTransform(go);
                        else if (!rt.IsAbstract) AddComponent(go, rt);
                    }

            var prev = s_PendingOwner;
            s_PendingOwner = go;
            Component comp;
            try { comp = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
            finally { s_PendingOwner = prev; }
            comp.m_GameObject = go;
            comp.m_Seq = NextSeq();
            go.m_Components.Add(comp);
            if (!IsSuspended(go) && go.activeInHierarchy) Activate(comp);
            return comp;
        }

        // Creates a component without required components or messages (Instantiate copies fields first).
        internal static Component CreateComponentRaw(GameObject go, Type type)
        {
            var prev = s_PendingOwner;
            s_PendingOwner = go;
            Component comp;
            try { comp = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
            finally { s_PendingOwner = prev; }
            comp.m_GameObject = go;
            comp.m_Seq = NextSeq();
            go.m_Components.Add(comp);
            return comp;
        }

        static bool HasDisallowMultiple(Type type, out Type declaring)
        {
            for (var t = type; t is not null && t != typeof(Component); t = t.BaseType)
                if (t.IsDefined(typeof(DisallowMultipleComponent), false)) { declaring = t; return true; }
            declaring = null;
            return false;
        }

        static RectTransform ReplaceWithRectTransform(GameObject go)
        {
            var old = go.m_Transform;
            var prev = s_PendingOwner;
            s_PendingOwner = go;
            RectTransform rt;
            try { rt = (RectTransform)Activator.CreateInstance(typeof(RectTransform), true); }
            finally { s_PendingOwner = prev; }
            rt.m_GameObject = go;
            rt.m_Seq = NextSeq();
            rt.m_LocalPosition = old.m_LocalPosition; rt.m_LocalRotation = old.m_LocalRotation; rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent is not null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            foreach (var c in old.m_Children) { c.m_Parent = rt; rt.m_Children.Add(c); }
            old.m_Children.Clear();
            old.m_Destroyed = true;
            go.m_Components[go.m_Components.IndexOf(old)] = rt;
            go.m_Transform = rt;
            return rt;
        }

        // ---------- messages ----------
        internal static object Invoke(Object target, MethodInfo m, object arg = null, bool hasArg = false)
        {
            if (m is null) return null;
            try { return m.Invoke(target, hasArg ? new[] { arg } : null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            catch (Exception e) { Debug.LogException(e, target); }
            return null;
        }

        // Awake (once) and OnEnable for a component whose GameObject is active.
        internal static void Activate(Component c)
        {
            if (c.m_Destroyed) return;
            var go = c.m_GameObject;
            if (IsSuspended(go) || !go.activeInHierarchy) return;
            var table = c.Table;
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                Invoke(c, table.Awake);
                if (c.m_Destroyed || !go.activeInHierarchy) return;
            }
            if (c.EnabledFlag && !c.m_EnabledRunning)
            {
                c.m_EnabledRunning = true;
                if (!c.m_InLive) { c.m_InLive = true; s_Live.Add(c); s_LiveDirty = true; }
                Invoke(c, table.OnEnable);
            }
        }

        internal static void Deactivate(Component c)
        {
            if (!c.m_EnabledRunning) return;
            c.m_EnabledRunning = false;
            Invoke(c, c.Table.OnDisable);
        }

        internal static void ActivateBatch(IEnumerable<Component> comps)
        {
            var list = comps.ToList();
            // Components with equal execution order are activated in their given order here, a
            // fixed order that Unity does not promise for Awake and OnEnable across objects.
            var ordered = list.Select((c, i) => (c, i)).OrderBy(p => MessageTable.For(p.c.GetType()).Order).ThenBy(p => p.i).Select(p => p.c).ToList();
            foreach (var c in ordered) Activate(c);
        }

        internal static void OnHierarchyActiveChanged(GameObject root, bool nowActive)
        {
            if (IsSuspended(root)) return;
            var gos = new List<GameObject>();
            CollectActiveChange(root, gos, true);
            if (nowActive)
            {
                foreach (var go in gos)
                    foreach (var c in go.m_Components.ToArray())
                        if (go.activeInHierarchy) Activate(c);
            }
            else
            {
                foreach (var go in gos)
                    foreach (var c in go.m_Components.ToArray())
                    {
                        if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                        Deactivate(c);
                    }
            }
        }

        static void CollectActiveChange(GameObject go, List<GameObject> into, bool isRoot)
        {
            if (!isRoot && !go.m_ActiveSelf) return;
            into.Add(go);
            foreach (var c in go.m_Transform.m_Children.ToArray()) CollectActiveChange(c.m_GameObject, into, false);
        }

        internal static void OnBehaviourEnabledChanged(Behaviour b)
        {
            var go = b.m_GameObject;
            if (go is null || IsSuspended(go) || !go.activeInHierarchy) return;
            if (b.m_Enabled) Activate(b); else Deactivate(b);
        }

        internal static Component[] LiveSnapshot()
        {
            if (s_LiveDirty)
            {
                s_Live.RemoveAll(c => { bool dead = !c.m_EnabledRunning || c.m_Destroyed; if (dead) c.m_InLive = false; return dead; });
                // Ties in execution order run in creation order (m_Seq) here, a fixed order that
                // Unity does not promise for Update and the other per-frame messages.
                var keyed = s_Live.Select(c => (c, o: c.Table.Order)).OrderBy(p => p.o).ThenBy(p => p.c.m_Seq).Select(p => p.c).ToList();
                s_Live.Clear(); s_Live.AddRange(keyed);
                s_LiveDirty = false;
            }
            return s_Live.ToArray();
        }

        static void MarkLiveDirty() => s_LiveDirty = true;

        // Start for every enabled component that has not started yet.
        internal static void RunPendingStarts()
        {
            foreach (var c in LiveSnapshot())
            {
                if (c.m_Started || !c.m_EnabledRunning || c.m_Destroyed) continue;
                c.m_Started = true;
                var m = c.Table.Start;
                var r = Invoke(c, m);
                if (r is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
        }

        internal static void RunMessage(Func<MessageTable, MethodInfo> pick)
        {
            RunPendingStarts();
            foreach (var c in LiveSnapshot())
            {
                if (!c.m_Started || !c.m_EnabledRunning || c.m_Destroyed) continue;
                var m = pick(c.Table);
                if (m is not null) Invoke(c, m);
            }
            if (s_Live.Count > 64 && s_Live.Any(c => !c.m_EnabledRunning)) MarkLiveDirty();
        }

        internal static void BroadcastAll(Func<MessageTable, MethodInfo> pick, object arg = null, bool hasArg = false)
        {
            foreach (var c in LiveSnapshot())
            {
                if (!c.m_EnabledRunning || c.m_Destroyed) continue;
                var m = pick(c.Table);
                if (m is not null) Invoke(c, m, arg, hasArg);
            }
        }

        internal static void AwakeScriptableObject(ScriptableObject so)
        {
            var t = MessageTable.For(so.GetType());
            if (!so.m_Awoken) { so.m_Awoken = true; Invoke(so, t.Awake); }
            if (!so.m_EnabledRunning && !so.m_Destroyed) { so.m_EnabledRunning = true; Invoke(so, t.OnEnable); }
        }

        // ---------- destruction ----------
        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (delay > 0f) { s_DelayedDestroy.Add((obj, Time.time + delay)); return; }
            if (obj.m_DestroyPending) return;
            obj.m_DestroyPending = true;
            s_DestroyQueue.Add(obj);
        }

        internal static void ProcessDestroyQueue()
        {
            if (s_DelayedDestroy.Count > 0)
            {
                float now = Time.time;
                for (int i = 0; i < s_DelayedDestroy.Count; i++)
                    if (s_DelayedDestroy[i].due <= now) { ScheduleDestroy(s_DelayedDestroy[i].obj, 0f); s_DelayedDestroy.RemoveAt(i--); }
            }
            int guard = 0;
            while (s_DestroyQueue.Count > 0 && guard++ < 64)
            {
                var batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component c: DestroyComponent(c); break;
                case ScriptableObject so:
                    var table = MessageTable.For(so.GetType());
                    if (so.m_EnabledRunning) { so.m_EnabledRunning = false; Invoke(so, table.OnDisable); }
                    if (so.m_Awoken) Invoke(so, table.OnDestroy);
                    so.m_Destroyed = true;
                    s_Assets.Remove(so);
                    break;
                default: obj.m_Destroyed = true; break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            Deactivate(c);
            if (c.m_Awoken) Invoke(c, c.Table.OnDestroy);
            c.m_Destroyed = true;
            c.m_GameObject?.m_Components.Remove(c);
            if (c is MonoBehaviour m2) CancelToken(m2);
        }

        static void DestroyGameObject(GameObject root)
        {
            var gos = new List<GameObject>();
            PreOrder(root, gos);
            foreach (var go in gos) go.m_DestroyPending = true;
            bool messages = !IsSuspended(root);
            if (messages)
            {
                foreach (var go in gos)
                    foreach (var c in go.m_Components.ToArray())
                    {
                        if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                        Deactivate(c);
                    }
                foreach (var go in gos)
                    foreach (var c in go.m_Components.ToArray())
                        if (c.m_Awoken && !c.m_Destroyed) Invoke(c, c.Table.OnDestroy);
            }
            var parent = root.m_Transform.m_Parent;
            if (parent is not null) parent.m_Children.Remove(root.m_Transform);
            else RemoveRoot(root);
            foreach (var go in gos)
            {
                MarkDead(go);
                s_DeadGameObjects++;
            }
        }

        static void CancelToken(MonoBehaviour mb)
        {
            var cts = mb.m_DestroyCts;
            if (cts is null || cts.IsCancellationRequested) return;
            try { cts.Cancel(); } catch (Exception e) { Debug.LogException(e); }
        }

        // ---------- find ----------
        internal static Object FindFirst(Type type, bool includeInactive)
        {
            foreach (var o in Enumerate(type, includeInactive)) return o;
            return null;
        }

        internal static T[] FindAll<T>(bool includeInactive, Type type = null) where T : Object
        {
            var list = new List<T>();
            foreach (var o in Enumerate(type ?? typeof(T), includeInactive)) if (o is T t) list.Add(t);
            return list.ToArray();
        }

        static IEnumerable<Object> Enumerate(Type type, bool includeInactive)
        {
            bool wantGo = type.IsAssignableFrom(typeof(GameObject));
            bool wantComp = type.IsInterface || typeof(Component).IsAssignableFrom(type) || type == typeof(Object);
            if (wantGo || wantComp)
            {
                foreach (var go in LiveGameObjects().ToArray())
                {
                    if (go.m_IsAsset || go.m_Destroyed || go.m_Scene is null) continue;
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if (wantGo) yield return go;
                    if (wantComp)
                        foreach (var c in go.m_Components.ToArray())
                            if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            }
            if (type.IsAssignableFrom(typeof(ScriptableObject)) || typeof(ScriptableObject).IsAssignableFrom(type) || type.IsInterface)
                foreach (var so in s_Assets.ToArray())
                    if (!so.m_Destroyed && type.IsInstanceOfType(so)) yield return so;
        }

        internal static IEnumerable<Type> SafeTypes(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t is not null); }
        }

        // ---------- composition ----------
        internal static void PushContext(ComposeContext ctx) => s_Contexts.Push(ctx);
        internal static void PopContext() => s_Contexts.Pop();

        // Ends a scene composition: the deferred objects get Awake/OnEnable in creation order (by execution order).
        internal static void ReleaseDeferred(List<GameObject> created)
        {
            foreach (var go in created) go.m_Deferred = false;
            var comps = new List<Component>();
            foreach (var go in created)
                if (!go.m_Destroyed) comps.AddRange(go.m_Components);
            comps.Sort((a, b) => a.m_Seq.CompareTo(b.m_Seq));
            ActivateBatch(comps);
        }
    }
}
