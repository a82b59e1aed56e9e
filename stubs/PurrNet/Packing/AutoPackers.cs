// Replacement for PurrNet: packers made on first use for types that nobody registered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace PurrNet.Packing
{
    /// <summary>
    /// Enums pack their underlying integer; nullables, arrays, lists, sets, queues and dictionaries pack as
    /// PackCollections does; other structs pack every instance field in declaration order; reference types
    /// (Unity objects, network identities, anything else) travel as process-local object handles.
    /// </summary>
    internal static class AutoPackers
    {
        private const BindingFlags StaticAny = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static WriteFunc<T> Writer<T>()
        {
            var type = typeof(T);
            if (type.IsEnum) return EnumWriter<T>();
            if (Collection(type, "Write") is { } method) return method.CreateDelegate<WriteFunc<T>>();
            if (!type.IsValueType) return ObjectHandles.Write;
            var fields = FieldsOf(type).Select(f => (f, Boxed<Action<BitPacker, object>>(f.FieldType, "WriteBoxed"))).ToArray();
            return (packer, value) =>
            {
                object boxed = value;
                foreach (var (field, write) in fields) write(packer, field.GetValue(boxed));
            };
        }

        public static ReadFunc<T> Reader<T>()
        {
            var type = typeof(T);
            if (type.IsEnum) return EnumReader<T>();
            if (Collection(type, "Read") is { } method) return method.CreateDelegate<ReadFunc<T>>();
            if (!type.IsValueType) return ObjectHandles.Read;
            var fields = FieldsOf(type).Select(f => (f, Boxed<Func<BitPacker, object, object>>(f.FieldType, "ReadBoxed"))).ToArray();
            return (BitPacker packer, ref T value) =>
            {
                object boxed = value;
                foreach (var (field, read) in fields) field.SetValue(boxed, read(packer, field.GetValue(boxed)));
                value = (T)boxed;
            };
        }

        private static WriteFunc<T> EnumWriter<T>()
        {
            int bits = Unsafe.SizeOf<T>() * 8;
            return (packer, value) => packer.WriteBits(bits switch
            {
                8 => Unsafe.As<T, byte>(ref value),
                16 => Unsafe.As<T, ushort>(ref value),
                32 => Unsafe.As<T, uint>(ref value),
                _ => Unsafe.As<T, ulong>(ref value),
            }, bits);
        }

        private static ReadFunc<T> EnumReader<T>()
        {
            int bits = Unsafe.SizeOf<T>() * 8;
            return (BitPacker packer, ref T value) =>
            {
                ulong raw = packer.ReadBits(bits);
                switch (bits)
                {
                    case 8: { byte b = (byte)raw; value = Unsafe.As<byte, T>(ref b); break; }
                    case 16: { ushort s = (ushort)raw; value = Unsafe.As<ushort, T>(ref s); break; }
                    case 32: { uint i = (uint)raw; value = Unsafe.As<uint, T>(ref i); break; }
                    default: value = Unsafe.As<ulong, T>(ref raw); break;
                }
            };
        }

        /// <summary>The PackCollections method (Write/Read + kind) for a collection type, closed over its element types.</summary>
        private static MethodInfo Collection(Type type, string verb)
        {
            string kind = null;
            Type[] args = null;
            if (type.IsArray && type.GetArrayRank() == 1)
            {
                kind = "Array";
                args = new[] { type.GetElementType() };
            }
            else if (type.IsGenericType)
            {
                var definition = type.GetGenericTypeDefinition();
                args = type.GetGenericArguments();
                if (definition == typeof(List<>)) kind = "List";
                else if (definition == typeof(HashSet<>)) kind = "HashSet";
                else if (definition == typeof(Queue<>)) kind = "Queue";
                else if (definition == typeof(Dictionary<,>)) kind = "Dictionary";
                else if (definition == typeof(Nullable<>)) kind = "Nullable";
            }
            return kind == null ? null : typeof(PackCollections).GetMethod(verb + kind, StaticAny)!.MakeGenericMethod(args);
        }

        internal static FieldInfo[] FieldsOf(Type type) =>
            type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .OrderBy(f => f.MetadataToken).ToArray();

        private static TDelegate Boxed<TDelegate>(Type fieldType, string name) where TDelegate : Delegate =>
            typeof(Packer<>).MakeGenericType(fieldType).GetMethod(name, StaticAny)!.CreateDelegate<TDelegate>();
    }

    /// <summary>
    /// Object references: presence bit, then a 32-bit handle valid inside this process with this process's
    /// token (in one process both ends resolve it to the same object), then for a spawned network object
    /// its network id, which another program resolves to its own copy.
    /// </summary>
    internal static class ObjectHandles
    {
        private static readonly ConditionalWeakTable<object, object> Ids = new();
        private static readonly Dictionary<int, WeakReference<object>> Objects = new();
        private static readonly uint Process = (uint)System.Environment.ProcessId ^ (uint)System.Environment.TickCount;
        private static int _next;

        public static void Write<T>(BitPacker packer, T value)
        {
            if (BitPacker.IsNullRef(value))
            {
                packer.WriteBit(false);
                return;
            }
            packer.WriteBit(true);
            packer.WriteBits(Process, 32);
            packer.WriteBits((uint)IdOf(value), 32);
            bool network = value is NetworkIdentity { isSpawned: true } identity && identity.id.HasValue;
            packer.WriteBit(network);
            if (network) packer.WriteBits(((NetworkIdentity)(object)value).id.Value.id, 64);
        }

        public static void Read<T>(BitPacker packer, ref T value)
        {
            if (!packer.ReadBit())
            {
                value = default;
                return;
            }
            uint process = (uint)packer.ReadBits(32);
            int handle = (int)(uint)packer.ReadBits(32);
            ulong networkId = packer.ReadBit() ? packer.ReadBits(64) : 0;
            value = default;
            if (process == Process)
            {
                lock (Objects)
                    if (Objects.TryGetValue(handle, out var reference) && reference.TryGetTarget(out var target) && target is T typed)
                        value = typed;
                return;
            }
            var manager = NetworkManager.main;
            if (networkId != 0 && manager && manager.TryGetSpawned(new NetworkID(networkId), out var identity) && identity is T found)
                value = found;
        }

        private static int IdOf(object value)
        {
            lock (Objects)
            {
                if (Ids.TryGetValue(value, out var boxed)) return (int)boxed;
                int id = ++_next;
                Ids.Add(value, id);
                Objects[id] = new WeakReference<object>(value);
                return id;
            }
        }
    }
}
