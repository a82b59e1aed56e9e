// Replacement for PurrNet: SyncVar, SyncArray and SyncList (values with change events; the server's changes travel to its clients).
using System;
using System.Collections;
using System.Collections.Generic;
using PurrNet.Packing;
using UnityEngine;

namespace PurrNet
{
    /// <summary>
    /// What NetworkManager needs of a sync field: its whole state packed (a snapshot), and a received
    /// snapshot or change applied with the same change events as a local change.
    /// </summary>
    public abstract class SyncType
    {
        [NonSerialized] internal NetworkIdentity _identity;
        [NonSerialized] internal int _index;

        internal abstract void WriteState(BitPacker packer);
        internal abstract void ReadState(BitPacker packer);

        /// <summary>A local change: the server sends it on (an Instantiate copy still bound to its original does not).</summary>
        protected void Changed(Action<BitPacker> change)
        {
            var identity = _identity;
            if (!identity || !identity.isSpawned || identity._syncs == null || identity._syncs[_index] != this) return;
            var manager = identity._manager;
            if (manager && manager.isServer) manager.SendSync(identity, this, change);
        }
    }

    /// <summary>A value with a change event. onChanged fires with the new value when it changes, never for the initial value.</summary>
    [Serializable]
    public class SyncVar<T> : SyncType
    {
        [SerializeField] private T _value;
        private static readonly EqualityComparer<T> Comparer = EqualityComparer<T>.Default;

        [field: NonSerialized] public event Action<T> onChanged;

        public SyncVar() { }

        /// <summary>
        /// sendIntervalInSeconds and ownerAuth are ignored in this stub. Every change is packed and
        /// sent at once, and only the server's changes go out. In PurrNet the interval holds
        /// changes back and sends them together, and ownerAuth lets the owning client set the
        /// value.
        /// </summary>
        public SyncVar(T initialValue, float sendIntervalInSeconds = 0, bool ownerAuth = false) => _value = initialValue;

        public T value
        {
            get => _value;
            set
            {
                if (Comparer.Equals(_value, value)) return;
                _value = value;
                onChanged?.Invoke(value);
                Changed(WriteState);
            }
        }

        internal override void WriteState(BitPacker packer) => Packer<T>.Write(packer, _value);

        internal override void ReadState(BitPacker packer)
        {
            T received = default;
            Packer<T>.Read(packer, ref received);
            if (Comparer.Equals(_value, received)) return;
            _value = received;
            onChanged?.Invoke(received);
        }

        /// <summary>
        /// This body is empty in this stub. In PurrNet it sends a change held back by the send
        /// interval at once, but here a change has already been sent inside the value setter.
        /// </summary>
        public void FlushImmediately() { }

        public static implicit operator T(SyncVar<T> syncVar) => syncVar._value;

        public override string ToString() => _value?.ToString() ?? "null";
    }

    public enum SyncArrayOperation { Set, Resized, Cleared }

    public readonly struct SyncArrayChange<T>
    {
        public readonly SyncArrayOperation operation;
        public readonly T value;
        public readonly int index;

        public SyncArrayChange(SyncArrayOperation operation, T value = default, int index = -1)
        {
            this.operation = operation;
            this.value = value;
            this.index = index;
        }
    }

    [Serializable]
    public class SyncArray<T> : SyncType, IEnumerable<T>
    {
        [SerializeField] private T[] _items = Array.Empty<T>();

        [field: NonSerialized] public event Action<SyncArrayChange<T>> onChanged;

        public SyncArray() { }
        public SyncArray(int length) => _items = new T[Math.Max(0, length)];

        public int Length
        {
            get => _items.Length;
            set
            {
                if (value == _items.Length) return;
                Array.Resize(ref _items, Math.Max(0, value));
                onChanged?.Invoke(new SyncArrayChange<T>(SyncArrayOperation.Resized));
                Changed(WriteState);
            }
        }

        public T this[int index]
        {
            get => _items[index];
            set
            {
                if (EqualityComparer<T>.Default.Equals(_items[index], value)) return;
                _items[index] = value;
                onChanged?.Invoke(new SyncArrayChange<T>(SyncArrayOperation.Set, value, index));
                Changed(WriteState);
            }
        }

        internal override void WriteState(BitPacker packer) => Packer<T[]>.Write(packer, _items);

        /// <summary>Takes the received items, raising Resized and a Set for each changed slot.</summary>
        internal override void ReadState(BitPacker packer)
        {
            T[] received = null;
            Packer<T[]>.Read(packer, ref received);
            received ??= Array.Empty<T>();
            if (received.Length != _items.Length)
            {
                Array.Resize(ref _items, received.Length);
                onChanged?.Invoke(new SyncArrayChange<T>(SyncArrayOperation.Resized));
            }
            for (int i = 0; i < received.Length; i++)
            {
                if (EqualityComparer<T>.Default.Equals(_items[i], received[i])) continue;
                _items[i] = received[i];
                onChanged?.Invoke(new SyncArrayChange<T>(SyncArrayOperation.Set, received[i], i));
            }
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public enum SyncListOperation { Added, Removed, Insert, Set, Cleared }

    public readonly struct SyncListChange<T>
    {
        public readonly SyncListOperation operation;
        public readonly T value;
        public readonly int index;

        public SyncListChange(SyncListOperation operation, T value = default, int index = -1)
        {
            this.operation = operation;
            this.value = value;
            this.index = index;
        }
    }

    [Serializable]
    public class SyncList<T> : SyncType, IEnumerable<T>
    {
        [SerializeField] private List<T> _items = new();

        [field: NonSerialized] public event Action<SyncListChange<T>> onChanged;

        public SyncList() { }
        /// <summary>
        /// ownerAuth is ignored in this stub, so only the server's changes are sent. In PurrNet it
        /// lets the owning client change the list.
        /// </summary>
        public SyncList(bool ownerAuth) { }

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set
            {
                _items[index] = value;
                onChanged?.Invoke(new SyncListChange<T>(SyncListOperation.Set, value, index));
                Changed(WriteState);
            }
        }

        public void Add(T item)
        {
            _items.Add(item);
            onChanged?.Invoke(new SyncListChange<T>(SyncListOperation.Added, item, _items.Count - 1));
            Changed(WriteState);
        }

        public void RemoveAt(int index)
        {
            T item = _items[index];
            _items.RemoveAt(index);
            onChanged?.Invoke(new SyncListChange<T>(SyncListOperation.Removed, item, index));
            Changed(WriteState);
        }

        public void Clear()
        {
            _items.Clear();
            onChanged?.Invoke(new SyncListChange<T>(SyncListOperation.Cleared));
            Changed(WriteState);
        }

        internal override void WriteState(BitPacker packer) => Packer<List<T>>.Write(packer, _items);

        /// <summary>Takes the received items: Cleared, then Added for each (nothing when they are the same).</summary>
        internal override void ReadState(BitPacker packer)
        {
            List<T> received = null;
            Packer<List<T>>.Read(packer, ref received);
            received ??= new List<T>();
            if (received.Count == _items.Count)
            {
                bool same = true;
                for (int i = 0; i < received.Count && same; i++) same = EqualityComparer<T>.Default.Equals(_items[i], received[i]);
                if (same) return;
            }
            _items.Clear();
            onChanged?.Invoke(new SyncListChange<T>(SyncListOperation.Cleared));
            foreach (var item in received)
            {
                _items.Add(item);
                onChanged?.Invoke(new SyncListChange<T>(SyncListOperation.Added, item, _items.Count - 1));
            }
        }

        public List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
