// Replacement for PurrNet: packers for collections (list, array, hash set, dictionary, queue, nullable).
using System.Collections.Generic;

namespace PurrNet.Packing
{
    /// <summary>
    /// A collection travels as a presence bit, a 32-bit count and its elements through Packer of the
    /// element type. A read fills the existing collection when there is one.
    /// </summary>
    public static class PackCollections
    {
        public static void RegisterList<T>()
        {
            Packer<List<T>>.RegisterWriter(WriteList);
            Packer<List<T>>.RegisterReader(ReadList);
        }

        public static void RegisterArray<T>()
        {
            Packer<T[]>.RegisterWriter(WriteArray);
            Packer<T[]>.RegisterReader(ReadArray);
        }

        public static void RegisterHashSet<T>()
        {
            Packer<HashSet<T>>.RegisterWriter(WriteHashSet);
            Packer<HashSet<T>>.RegisterReader(ReadHashSet);
        }

        public static void RegisterQueue<T>()
        {
            Packer<Queue<T>>.RegisterWriter(WriteQueue);
            Packer<Queue<T>>.RegisterReader(ReadQueue);
        }

        public static void RegisterDictionary<TKey, TValue>()
        {
            Packer<Dictionary<TKey, TValue>>.RegisterWriter(WriteDictionary);
            Packer<Dictionary<TKey, TValue>>.RegisterReader(ReadDictionary);
        }

        public static void RegisterNullable<T>() where T : struct
        {
            Packer<T?>.RegisterWriter(WriteNullable);
            Packer<T?>.RegisterReader(ReadNullable);
        }

        internal static void WriteCount(BitPacker p, int count) => p.WriteBits((uint)count, 32);

        internal static int ReadCount(BitPacker p)
        {
            int count = (int)(uint)p.ReadBits(32);
            if (count < 0) throw new System.InvalidOperationException("BitPacker: negative collection count.");
            return count;
        }

        internal static void WriteList<T>(BitPacker p, List<T> list)
        {
            if (!p.WriteIsNull(list)) return;
            WriteCount(p, list.Count);
            foreach (var item in list) Packer<T>.Write(p, item);
        }

        internal static void ReadList<T>(BitPacker p, ref List<T> list)
        {
            if (!p.ReadIsNull(ref list)) return;
            int count = ReadCount(p);
            list.Clear();
            for (int i = 0; i < count; i++)
            {
                T item = default;
                Packer<T>.Read(p, ref item);
                list.Add(item);
            }
        }

        internal static void WriteArray<T>(BitPacker p, T[] array)
        {
            if (!p.WriteIsNull(array)) return;
            WriteCount(p, array.Length);
            foreach (var item in array) Packer<T>.Write(p, item);
        }

        internal static void ReadArray<T>(BitPacker p, ref T[] array)
        {
            if (!p.ReadIsNull(ref array)) return;
            int count = ReadCount(p);
            if (array.Length != count) array = new T[count];
            for (int i = 0; i < count; i++) Packer<T>.Read(p, ref array[i]);
        }

        internal static void WriteHashSet<T>(BitPacker p, HashSet<T> set)
        {
            if (!p.WriteIsNull(set)) return;
            WriteCount(p, set.Count);
            foreach (var item in set) Packer<T>.Write(p, item);
        }

        internal static void ReadHashSet<T>(BitPacker p, ref HashSet<T> set)
        {
            if (!p.ReadIsNull(ref set)) return;
            int count = ReadCount(p);
            set.Clear();
            for (int i = 0; i < count; i++)
            {
                T item = default;
                Packer<T>.Read(p, ref item);
                set.Add(item);
            }
        }

        internal static void WriteQueue<T>(BitPacker p, Queue<T> queue)
        {
            if (!p.WriteIsNull(queue)) return;
            WriteCount(p, queue.Count);
            foreach (var item in queue) Packer<T>.Write(p, item);
        }

        internal static void ReadQueue<T>(BitPacker p, ref Queue<T> queue)
        {
            if (!p.ReadIsNull(ref queue)) return;
            int count = ReadCount(p);
            queue.Clear();
            for (int i = 0; i < count; i++)
            {
                T item = default;
                Packer<T>.Read(p, ref item);
                queue.Enqueue(item);
            }
        }

        internal static void WriteDictionary<TKey, TValue>(BitPacker p, Dictionary<TKey, TValue> dictionary)
        {
            if (!p.WriteIsNull(dictionary)) return;
            WriteCount(p, dictionary.Count);
            foreach (var pair in dictionary)
            {
                Packer<TKey>.Write(p, pair.Key);
                Packer<TValue>.Write(p, pair.Value);
            }
        }

        internal static void ReadDictionary<TKey, TValue>(BitPacker p, ref Dictionary<TKey, TValue> dictionary)
        {
            if (!p.ReadIsNull(ref dictionary)) return;
            int count = ReadCount(p);
            dictionary.Clear();
            for (int i = 0; i < count; i++)
            {
                TKey key = default;
                TValue value = default;
                Packer<TKey>.Read(p, ref key);
                Packer<TValue>.Read(p, ref value);
                if (key is not null) dictionary[key] = value;
            }
        }

        internal static void WriteNullable<T>(BitPacker p, T? value) where T : struct
        {
            p.WriteBit(value.HasValue);
            if (value.HasValue) Packer<T>.Write(p, value.Value);
        }

        internal static void ReadNullable<T>(BitPacker p, ref T? value) where T : struct
        {
            if (!p.ReadBit())
            {
                value = null;
                return;
            }
            T inner = value.GetValueOrDefault();
            Packer<T>.Read(p, ref inner);
            value = inner;
        }
    }
}
