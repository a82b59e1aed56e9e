// Stand-in for the Unity engine (UnityEngine core): Instantiate's deep copy of objects and GameObject trees.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly object Skip = new object();
        const int MaxDepth = 10;

        sealed class FieldPlan { public FieldInfo Field; public bool Serialized; }
        static readonly Dictionary<Type, FieldPlan[]> s_Plans = new Dictionary<Type, FieldPlan[]>();

        static bool IsEngineBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
            || t == typeof(ScriptableObject) || t == typeof(Transform) || t == typeof(RectTransform) || t == typeof(GameObject) || t == typeof(object) || t == typeof(ValueType);

        static FieldPlan[] Plan(Type type)
        {
            lock (s_Plans)
            {
                if (s_Plans.TryGetValue(type, out var p)) return p;
                var list = new List<FieldPlan>();
                for (var t = type; t is not null && !IsEngineBase(t); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        bool serialized = (f.IsPublic && !f.IsNotSerialized) || f.IsDefined(typeof(SerializeField), false);
                        list.Add(new FieldPlan { Field = f, Serialized = serialized });
                    }
                return s_Plans[type] = list.ToArray();
            }
        }

        internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            if (parent is not null && parent.m_Destroyed) parent = null;
            GameObject srcGo = original as GameObject ?? (original as Component)?.m_GameObject;
            if (srcGo is null) return CloneAsset(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            var created = new List<GameObject>();
            var tmp = new Engine.ComposeContext { Prefab = true };
            Engine.PushContext(tmp);
            GameObject root;
            try { root = CloneTree(srcGo, null, map, pairs, created); }
            finally { Engine.PopContext(); }
            root.name = srcGo.name + "(Clone)";
            root.m_Source = srcGo.m_IsAsset ? srcGo : srcGo.m_Source ?? srcGo;
            foreach (var (s, d) in pairs) CopyFields(s, d, d.GetType(), map, 0);

            // Placement: where Unity would put the instance.
            var ctx = Engine.CurrentContext;
            var src = srcGo.m_Transform;
            var rt = root.m_Transform;
            Vector3 wp = src.position; Quaternion wr = src.rotation; Vector3 ls = src.m_LocalScale;
            if (ctx is not null && ctx.Prefab)
            {
                if (parent is not null) rt.SetParent(parent, false);
            }
            else
            {
                var scene = parent?.m_GameObject.m_Scene ?? ctx?.Scene ?? SceneManagement.SceneRegistry.ActiveForNewObjects();
                foreach (var go in created)
                {
                    go.m_IsAsset = false;
                    go.m_Scene = scene;
                    if (ctx is not null) { go.m_Deferred = true; ctx.Created.Add(go); }
                }
                if (parent is null) scene.roots.Add(root);
                else { rt.m_Parent = parent; parent.m_Children.Add(rt); }
            }
            if (position.HasValue)
            {
                rt.rotation = rotation ?? Quaternion.identity;
                rt.position = position.Value;
            }
            else if (parent is null || worldStays)
            {
                rt.rotation = wr;
                rt.position = wp;
                if (parent is not null) rt.m_LocalScale = Vector3.Scale(src.lossyScale, InvScale(parent.lossyScale));
            }
            rt.m_LocalScale = position.HasValue || parent is null || !worldStays ? ls : rt.m_LocalScale;

            if (!Engine.IsSuspended(root) && root.activeInHierarchy)
            {
                var comps = new List<Component>();
                foreach (var go in created) comps.AddRange(go.m_Components);
                Engine.ActivateBatch(comps);
            }
            return original is Component c ? (Object)map[c] : root;
        }

        static Vector3 InvScale(Vector3 s) => new Vector3(s.x == 0 ? 0 : 1 / s.x, s.y == 0 ? 0 : 1 / s.y, s.z == 0 ? 0 : 1 / s.z);

        static GameObject CloneTree(GameObject src, GameObject parentClone, Dictionary<object, object> map, List<(Component, Component)> pairs, List<GameObject> created)
        {
            var go = new GameObject(src.name);
            created.Add(go);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.m_Layer = src.m_Layer;
            go.m_Tag = src.m_Tag;
            go.hideFlags = src.hideFlags;
            if (src.m_Transform is RectTransform srt)
            {
                var rt = (RectTransform)go.AddComponent(typeof(RectTransform));
                rt.CopyRectFrom(srt);
            }
            var t = go.m_Transform;
            t.m_LocalPosition = src.m_Transform.m_LocalPosition;
            t.m_LocalRotation = src.m_Transform.m_LocalRotation;
            t.m_LocalScale = src.m_Transform.m_LocalScale;
            map[src] = go;
            map[src.m_Transform] = t;
            if (parentClone is not null) { t.m_Parent = parentClone.m_Transform; parentClone.m_Transform.m_Children.Add(t); }
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var d = Engine.CreateComponentRaw(go, c.GetType());
                if (d is null) continue;
                if (c is Behaviour sb && d is Behaviour db) db.m_Enabled = sb.m_Enabled;
                d.hideFlags = c.hideFlags;
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (var child in src.m_Transform.m_Children.ToArray())
                CloneTree(child.m_GameObject, go, map, pairs, created);
            return go;
        }

        static Object CloneAsset(Object original)
        {
            var copy = original.ShallowClone();
            copy.m_InstanceID = Engine.NextInstanceId();
            copy.m_Destroyed = false;
            copy.m_DestroyPending = false;
            copy.name = original.name + "(Clone)";
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = copy };
            CopyFields(original, copy, copy.GetType(), map, 0);
            if (copy is ScriptableObject so)
            {
                so.m_Awoken = false; so.m_EnabledRunning = false;
                Engine.RegisterAsset(so);
                Engine.AwakeScriptableObject(so);
            }
            return copy;
        }

        internal static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map, int depth)
        {
            foreach (var p in Plan(type))
            {
                var f = p.Field;
                object v = f.GetValue(src);
                object nv;
                if (p.Serialized) nv = CopyValue(v, map, depth);
                else nv = v is null || v is Object || v is string || f.FieldType.IsValueType ? Remap(v, map) : Skip;
                if (!ReferenceEquals(nv, Skip)) f.SetValue(dst, nv);
            }
        }

        static object Remap(object v, Dictionary<object, object> map) => v is Object o && map.TryGetValue(o, out var m) ? m : v;

        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            // A null serialized field stays null in the copy, whereas Unity's serializer gives a
            // null field of a [Serializable] class type a fresh default instance.
            if (v is null) return null;
            if (v is Object) return Remap(v, map);
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || v is string || v is decimal) return v;
            if (depth >= MaxDepth) return Skip;
            if (v is Delegate) return Skip;
            if (v is UnityEventBase ue)
            {
                var copy = (UnityEventBase)Activator.CreateInstance(type, true);
                copy.CopyListenersFrom(ue, o => Remap(o, map));
                return copy;
            }
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(type.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++)
                {
                    var e = CopyValue(arr.GetValue(i), map, depth + 1);
                    copy.SetValue(ReferenceEquals(e, Skip) ? arr.GetValue(i) : e, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)v;
                var copy = (IList)Activator.CreateInstance(type, list.Count);
                foreach (var item in list)
                {
                    var e = CopyValue(item, map, depth + 1);
                    copy.Add(ReferenceEquals(e, Skip) ? item : e);
                }
                return copy;
            }
            if (type.IsValueType)
            {
                // v is already a fresh boxed copy: deep-copy its reference fields in place.
                if (!type.IsPrimitive && type.Assembly != typeof(Object).Assembly) CopyFields(v, v, type, map, depth + 1);
                return v;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false))
            {
                object copy;
                try { copy = Activator.CreateInstance(type, true); }
                catch (MissingMethodException) { copy = RuntimeHelpers.GetUninitializedObject(type); }
                CopyFields(v, copy, type, map, depth + 1);
                return copy;
            }
            return Skip; // Unity does not serialize other classes: the instance keeps its own initial value.
        }
    }
}
