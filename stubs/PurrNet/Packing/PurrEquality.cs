// Replacement for PurrNet: value equality used by delta packing (PurrEquality, PurrEquality<T>).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PurrNet.Packing
{
    /// <summary>
    /// IPurrEquatable first; Unity objects by Unity's ==; arrays, lists, sets and dictionaries element by
    /// element; a type marked with Override (and not IPurrEquatable) by its packed bits; otherwise the
    /// default equality.
    /// </summary>
    public static class PurrEquality<T>
    {
        private static Func<T, T, bool> _equals;
        internal static bool overridden;

        public static bool Equals(T a, T b) => (_equals ??= Resolve())(a, b);

        internal static void Reset() => _equals = null;

        private static Func<T, T, bool> Resolve()
        {
            var type = typeof(T);
            if (typeof(IPurrEquatable<T>).IsAssignableFrom(type))
                return (a, b) => a is null ? b is null : b is not null && ((IPurrEquatable<T>)a).PurrEquals(b);
            if (typeof(UnityEngine.Object).IsAssignableFrom(type))
                return (a, b) => (a as UnityEngine.Object) == (b as UnityEngine.Object);
            if (Sequence(type) is { } sequence) return sequence;
            if (overridden) return PackedEquals;
            var comparer = EqualityComparer<T>.Default;
            return comparer.Equals;
        }

        private static Func<T, T, bool> Sequence(Type type)
        {
            string name = null;
            Type[] args = null;
            if (type.IsArray && type.GetArrayRank() == 1) { name = nameof(Collections.ListEquals); args = new[] { type.GetElementType() }; }
            else if (type.IsGenericType)
            {
                var definition = type.GetGenericTypeDefinition();
                args = type.GetGenericArguments();
                if (definition == typeof(List<>) || definition == typeof(Queue<>)) name = nameof(Collections.SequenceEquals);
                else if (definition == typeof(HashSet<>)) name = nameof(Collections.SetEquals);
                else if (definition == typeof(Dictionary<,>)) name = nameof(Collections.DictionaryEquals);
            }
            if (name == null) return null;
            var method = typeof(Collections).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!.MakeGenericMethod(args);
            var inner = (Func<object, object, bool>)method.CreateDelegate(typeof(Func<object, object, bool>));
            return (a, b) => inner(a, b);
        }

        private static bool PackedEquals(T a, T b)
        {
            var left = BitPackerPool.Get();
            var right = BitPackerPool.Get();
            try
            {
                Packer<T>.Write(left, a);
                Packer<T>.Write(right, b);
                return left.positionInBits == right.positionInBits && left.ToByteData().AsSpan().SequenceEqual(right.ToByteData().AsSpan());
            }
            finally
            {
                BitPackerPool.Free(left);
                BitPackerPool.Free(right);
            }
        }

        private static class Collections
        {
            internal static bool ListEquals<TItem>(object a, object b) => SequenceEquals<TItem>(a, b);

            internal static bool SequenceEquals<TItem>(object a, object b)
            {
                if (ReferenceEquals(a, b)) return true;
                if (a is not IEnumerable<TItem> x || b is not IEnumerable<TItem> y) return false;
                using var left = x.GetEnumerator();
                using var right = y.GetEnumerator();
                while (true)
                {
                    bool l = left.MoveNext(), r = right.MoveNext();
                    if (l != r) return false;
                    if (!l) return true;
                    if (!PurrEquality<TItem>.Equals(left.Current, right.Current)) return false;
                }
            }

            internal static bool SetEquals<TItem>(object a, object b)
            {
                if (ReferenceEquals(a, b)) return true;
                return a is HashSet<TItem> x && b is HashSet<TItem> y && x.SetEquals(y);
            }

            internal static bool DictionaryEquals<TKey, TValue>(object a, object b)
            {
                if (ReferenceEquals(a, b)) return true;
                if (a is not Dictionary<TKey, TValue> x || b is not Dictionary<TKey, TValue> y || x.Count != y.Count) return false;
                foreach (var pair in x)
                    if (!y.TryGetValue(pair.Key, out var other) || !PurrEquality<TValue>.Equals(pair.Value, other)) return false;
                return true;
            }
        }
    }

    public static class PurrEquality
    {
        /// <summary>Marks T as having generated field-by-field equality.</summary>
        public static void Override<T>()
        {
            PurrEquality<T>.overridden = true;
            PurrEquality<T>.Reset();
        }
    }
}
