// Stand-in for the Unity engine (UnityEngine core): Resources backed by the registry that EngineHost.RegisterResource fills.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        internal static readonly Dictionary<string, Func<Object>> s_Factories = new Dictionary<string, Func<Object>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        internal static void ResetCache() => s_Cache.Clear();

        static Object Get(string path)
        {
            if (path is null) return null;
            path = path.Replace('\\', '/').Trim('/');
            if (s_Cache.TryGetValue(path, out var o) && o) return o;
            if (!s_Factories.TryGetValue(path, out var create)) return null;
            try { o = create(); }
            catch (Exception e) { Debug.LogException(e); return null; }
            if (o is not null && string.IsNullOrEmpty(o.name)) o.name = path[(path.LastIndexOf('/') + 1)..];
            s_Cache[path] = o;
            return o;
        }

        // A prefab asked for by one of its component types answers with that component, as Unity does.
        static Object As(Object o, Type type)
        {
            if (o is null) return null;
            if (type.IsInstanceOfType(o)) return o;
            if (o is GameObject go && (typeof(Component).IsAssignableFrom(type) || type.IsInterface)) return go.GetComponent(type);
            return null;
        }

        public static T Load<T>(string path) where T : Object => (T)As(Get(path), typeof(T));
    }
}
