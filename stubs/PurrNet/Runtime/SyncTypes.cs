// Replacement for PurrNet: SyncVar, SyncArray and SyncList (value storage with change events; nothing is sent).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PurrNet
{
    /// <summary>A value with a change event. onChanged fires with the new value when it changes, never for the initial value.</summary>
    [Serializable]
    public class SyncVar<T>
    {
        [SerializeField] private T _value;
        private static readonly EqualityComparer<T> Comparer = EqualityComparer<T>.Default;

        [field: NonSerialized] public event Action<T> onChanged;

        public SyncVar() { }

        public SyncVar(T initialValue, float sendIntervalInSeconds = 0, bool ownerAuth = false) => _value = initialValue;

        public T value
        {
            get => _value;
            set
            {
                if (Comparer.Equals(_value, value)) return;
                _value = value;
                onChanged?.Invoke(value);
            }
        }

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
    public class SyncArray<T> : IEnumerable<T>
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
    public class SyncList<T> : IEnumerable<T>
    {
        [SerializeField] private List<T> _items = new();

        [field: NonSerialized] public event Action<SyncListChange<T>> onChanged;

        public SyncList() { }
        public SyncList(bool ownerAuth) { }

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set
            {
                _items[index] = value;
                onChanged?.Invoke(new SyncListChange<T>(SyncListOperation.Set, value, index));
            }
        }

        public void Add(T item)
        {
            _items.Add(item);
            onChanged?.Invoke(new SyncListChange<T>(SyncListOperation.Added, item, _items.Count - 1));
        }

        public void RemoveAt(int index)
        {
            T item = _items[index];
            _items.RemoveAt(index);
            onChanged?.Invoke(new SyncListChange<T>(SyncListOperation.Removed, item, index));
        }

        public void Clear()
        {
            _items.Clear();
            onChanged?.Invoke(new SyncListChange<T>(SyncListOperation.Cleared));
        }

        public List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
