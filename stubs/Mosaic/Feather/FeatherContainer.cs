// Replacement for Mosaic Feather (dependency injection): the buckets and the discovery of [Provide]/[Inject] members.
using System;
using System.Collections.Generic;
using System.Reflection;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Provision;
using Mosaic.Feather.Runtime.Settings;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Mosaic.Feather.Runtime
{
    // A named set of bindings: the default bucket lives for the whole run, a scene bucket as long as its scene.
    public sealed class Bucket
    {
        readonly List<(Type type, object value)> bindings = new();

        public object Identifier { get; }

        internal Bucket(object identifier) => Identifier = identifier;

        internal void Bind(Type type, object value)
        {
            foreach (var (t, v) in bindings)
                if (t == type && ReferenceEquals(v, value)) return;
            bindings.Add((type, value));
        }

        internal void Unbind(Type type) => bindings.RemoveAll(binding => binding.type == type);

        internal void Collect<T>(List<T> into)
        {
            foreach (var (type, value) in bindings)
                if (typeof(T).IsAssignableFrom(type) && FeatherContainer.IsAlive(value) && value is T typed && !into.Contains(typed))
                    into.Add(typed);
        }

        internal object First(Type wanted)
        {
            foreach (var (type, value) in bindings)
                if (wanted.IsAssignableFrom(type) && FeatherContainer.IsAlive(value) && wanted.IsInstanceOfType(value))
                    return value;
            return null;
        }
    }

    // Binding happens without an explicit Bind call: a component's [Provide] methods are called once, after it has
    // awoken in a scene that has a bucket (SceneBucketLifetime creates it) or after it moved to DontDestroyOnLoad.
    // Discovery is lazy: it runs before every Resolve/Inject, which is the only place bindings can be observed.
    internal static class FeatherContainer
    {
        sealed class Members
        {
            public MethodInfo[] Provides;
            public FieldInfo[] Injects;
            public bool Any => Provides.Length > 0 || Injects.Length > 0;
        }

        const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, Members> members = new();
        static readonly Dictionary<object, Bucket> buckets = new();
        static readonly List<Bucket> order = new();
        static readonly HashSet<MonoBehaviour> discovered = new(ReferenceEqualityComparer.Instance);
        static readonly List<MonoBehaviour> injectTargets = new();

        static FeatherContainer() => Reset();

        // A new run starts with only the default bucket, as after Unity's domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            buckets.Clear();
            order.Clear();
            discovered.Clear();
            injectTargets.Clear();
            GetOrCreate(FeatherSettings.DefaultBucketIdentifier);
        }

        internal static Bucket Default => GetOrCreate(FeatherSettings.DefaultBucketIdentifier);

        internal static bool IsAlive(object value) => value is Object unityObject ? unityObject != null : value != null;

        internal static Bucket GetOrCreate(object identifier)
        {
            if (!buckets.TryGetValue(identifier, out var bucket))
            {
                buckets[identifier] = bucket = new Bucket(identifier);
                order.Add(bucket);
            }
            return bucket;
        }

        internal static Bucket Find(object identifier) => identifier != null && buckets.TryGetValue(identifier, out var bucket) ? bucket : null;

        internal static void Dispose(object identifier)
        {
            if (!buckets.Remove(identifier, out var bucket)) return;
            order.Remove(bucket);
        }

        internal static List<T> ResolveAll<T>()
        {
            Discover();
            var result = new List<T>();
            foreach (var bucket in order) bucket.Collect(result);
            return result;
        }

        internal static object ResolveFirst(Type type)
        {
            foreach (var bucket in order)
                if (bucket.First(type) is { } value) return value;
            return null;
        }

        internal static void Inject(MonoBehaviour target)
        {
            if (!target) return;
            Discover();
            if (!injectTargets.Contains(target)) injectTargets.Add(target);
            Fill(target);
        }

        static Members MembersOf(Type type)
        {
            if (members.TryGetValue(type, out var found)) return found;
            var provides = new List<MethodInfo>();
            var injects = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var method in t.GetMethods(InstanceMembers))
                    if (method.GetParameters().Length == 0 && method.ReturnType != typeof(void) && method.IsDefined(typeof(ProvideAttribute), true))
                        provides.Add(method);
                foreach (var field in t.GetFields(InstanceMembers))
                    if (field.IsDefined(typeof(InjectAttribute), true))
                        injects.Add(field);
            }
            return members[type] = new Members { Provides = provides.ToArray(), Injects = injects.ToArray() };
        }

        static bool InBucketScene(MonoBehaviour behaviour)
        {
            Scene scene = behaviour.gameObject.scene;
            return buckets.ContainsKey(scene) || scene.name == "DontDestroyOnLoad";
        }

        // Binds the results of newly seen [Provide] methods, then fills the still-empty [Inject] fields of every
        // tracked component (injection targets and providers), so a dependency provided later still arrives.
        static void Discover()
        {
            discovered.RemoveWhere(behaviour => behaviour == null);
            injectTargets.RemoveAll(behaviour => behaviour == null);
            bool bound = false;
            foreach (var behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (!behaviour || discovered.Contains(behaviour)) continue;
                var found = MembersOf(behaviour.GetType());
                if (!found.Any || !InBucketScene(behaviour)) continue;
                discovered.Add(behaviour);
                if (found.Injects.Length > 0) injectTargets.Add(behaviour);
                foreach (var method in found.Provides)
                {
                    object value;
                    try { value = method.Invoke(behaviour, null); }
                    catch (TargetInvocationException exception) { Debug.LogException(exception.InnerException ?? exception); continue; }
                    if (value == null) continue;
                    // Only BucketMode.Default exists, and it binds into the default bucket.
                    Default.Bind(method.ReturnType, value);
                    bound = true;
                }
            }
            if (!bound) return;
            foreach (var target in injectTargets.ToArray()) Fill(target);
        }

        static void Fill(MonoBehaviour target)
        {
            if (!target) return;
            foreach (var field in MembersOf(target.GetType()).Injects)
            {
                if (IsAlive(field.GetValue(target))) continue;
                if (ResolveFirst(field.FieldType) is { } value) field.SetValue(target, value);
            }
        }
    }
}
