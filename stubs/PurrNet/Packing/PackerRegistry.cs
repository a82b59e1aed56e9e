// Replacement for PurrNet: the start-up call of every [RegisterPackers] method.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace PurrNet.Packing
{
    public static class PackerRegistry
    {
        private static int _called;

        /// <summary>
        /// Once per process: scans the loaded assemblies that reference PurrNet (and PurrNet itself), takes
        /// every static method marked [RegisterPackers] in a static class and invokes them, highest priority
        /// first (the built-in packers first). An exception is logged and the next method still runs.
        /// </summary>
        public static void CallAllRegisters()
        {
            if (Interlocked.Exchange(ref _called, 1) == 1) return;
            var methods = new List<(int priority, string order, MethodInfo method)>();
            foreach (var assembly in Candidates())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                {
                    if (!(type.IsAbstract && type.IsSealed) || type.ContainsGenericParameters) continue;
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attribute = method.GetCustomAttribute<RegisterPackersAttribute>();
                        if (attribute == null || method.GetParameters().Length != 0) continue;
                        methods.Add((attribute.priority, type.FullName + "." + method.Name, method));
                    }
                }
            }
            foreach (var (_, order, method) in methods.OrderByDescending(m => m.priority).ThenBy(m => m.order, StringComparer.Ordinal))
            {
                try { method.Invoke(null, null); }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError($"[PurrNet] Register method {order} failed: {(e as TargetInvocationException)?.InnerException ?? e}");
                }
            }
        }

        internal static void EnsureCalled()
        {
            if (Volatile.Read(ref _called) == 0) CallAllRegisters();
        }

        private static IEnumerable<Assembly> Candidates()
        {
            var self = typeof(PackerRegistry).Assembly;
            string name = self.GetName().Name;
            // The entry program's references may not be loaded yet; load them so their registrations are found.
            var entry = Assembly.GetEntryAssembly();
            if (entry != null)
                foreach (var reference in entry.GetReferencedAssemblies())
                {
                    try { Assembly.Load(reference); }
                    catch (Exception) { }
                }
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic) continue;
                if (assembly == self || assembly.GetReferencedAssemblies().Any(r => r.Name == name)) yield return assembly;
            }
        }
    }
}
