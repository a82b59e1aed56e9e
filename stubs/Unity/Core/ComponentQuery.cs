// Stand-in for the Unity engine (UnityEngine core): GetComponent* lookups (self, children, parents; interfaces allowed).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class ComponentQuery
    {
        internal static object First(GameObject go, Type type)
        {
            if (go is null || go.m_Destroyed || type is null) return null;
            foreach (var c in go.m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        static IEnumerable<GameObject> Walk(GameObject go, bool children, bool parents, bool includeInactive)
        {
            if (children)
            {
                var stack = new Stack<Transform>();
                stack.Push(go.m_Transform);
                while (stack.Count > 0)
                {
                    var t = stack.Pop();
                    var g = t.m_GameObject;
                    if (!includeInactive && !g.activeInHierarchy) continue;
                    yield return g;
                    for (int i = t.m_Children.Count - 1; i >= 0; i--) stack.Push(t.m_Children[i]);
                }
            }
            else if (parents)
            {
                for (var t = go.m_Transform; t is not null; t = t.m_Parent)
                    if (includeInactive || t.m_GameObject.activeInHierarchy) yield return t.m_GameObject;
            }
            else yield return go;
        }

        internal static T FirstIn<T>(GameObject go, bool children, bool parents, bool includeInactive)
        {
            var o = FirstInOf(go, typeof(T), children, parents, includeInactive);
            return o is null ? default : (T)o;
        }

        internal static object FirstInOf(GameObject go, Type type, bool children, bool parents, bool includeInactive)
        {
            // A destroyed GameObject gives null or an empty result here, whereas Unity throws
            // MissingReferenceException when a destroyed GameObject is queried.
            if (go is null || go.m_Destroyed) return null;
            foreach (var g in Walk(go, children, parents, includeInactive))
            {
                var c = First(g, type);
                if (c is not null) return c;
            }
            return null;
        }

        internal static T[] All<T>(GameObject go, bool children, bool parents, bool includeInactive)
        {
            var list = new List<T>();
            Fill(go, list, children, parents, includeInactive);
            return list.ToArray();
        }

        internal static void Fill<T>(GameObject go, List<T> results, bool children, bool parents, bool includeInactive)
        {
            results.Clear();
            if (go is null || go.m_Destroyed) return;
            foreach (var g in Walk(go, children, parents, includeInactive || (!children && !parents)))
                foreach (var c in g.m_Components)
                    if (!c.m_Destroyed && c is T t) results.Add(t);
        }
    }
}
