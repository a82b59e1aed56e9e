// Replacement for PurrNet: value copies used by delta packing (PurrCopy, PurrCopy<T>).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PurrNet.Packing
{
    /// <summary>
    /// IDuplicate first; values without references, strings and Unity objects are shared as they are;
    /// collections, structs holding references and types marked with Override are copied through their
    /// packer (written and read back); other classes are shared.
    /// </summary>
    public static class PurrCopy<T>
    {
        private static Func<T, T> _copy;
        internal static bool overridden;

        public static T Duplicate(ref T value) => (_copy ??= Resolve())(value);

        internal static void Reset() => _copy = null;

        private static Func<T, T> Resolve()
        {
            var type = typeof(T);
            if (typeof(IDuplicate<T>).IsAssignableFrom(type))
                return v => v is null ? v : ((IDuplicate<T>)v).Duplicate();
            if (!RuntimeHelpers.IsReferenceOrContainsReferences<T>() || type == typeof(string)
                || typeof(UnityEngine.Object).IsAssignableFrom(type) || type.IsInterface || type.IsAbstract)
                return v => v;
            if (overridden || type.IsValueType || type.IsArray || IsCollection(type)) return RoundTrip;
            return v => v;
        }

        private static bool IsCollection(Type type)
        {
            if (!type.IsGenericType) return false;
            var definition = type.GetGenericTypeDefinition();
            return definition == typeof(List<>) || definition == typeof(HashSet<>) || definition == typeof(Queue<>)
                   || definition == typeof(Dictionary<,>);
        }

        private static T RoundTrip(T value)
        {
            if (BitPacker.IsNullRef(value)) return value;
            var packer = BitPackerPool.Get();
            try
            {
                Packer<T>.Write(packer, value);
                packer.ResetPositionAndMode(true);
                T copy = default;
                Packer<T>.Read(packer, ref copy);
                return copy;
            }
            finally
            {
                BitPackerPool.Free(packer);
            }
        }
    }

    public static class PurrCopy
    {
        /// <summary>Marks T as having a generated copy: it is copied through its packer.</summary>
        public static void Override<T>()
        {
            PurrCopy<T>.overridden = true;
            PurrCopy<T>.Reset();
        }
    }
}
