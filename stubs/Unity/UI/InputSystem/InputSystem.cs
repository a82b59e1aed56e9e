// Stand-in for the Unity Input System: the device registry and the event queue, updated once per frame.
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        internal static readonly List<InputDevice> s_Devices = new();
        static readonly List<(InputDevice device, IInputStateTypeInfo state)> s_Queue = new();
        static readonly object s_Lock = new();
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static bool s_Initialized;
        internal static int s_UpdateCount;
        // Bumped whenever the device list changes, so actions re-resolve their bindings.
        internal static int s_DeviceVersion;

        static int s_HookedFrame = int.MinValue;

        // A desktop player starts with a keyboard and a mouse; input is processed at the start of each frame.
        internal static void EnsureInitialized()
        {
            if (!s_Initialized)
            {
                s_Initialized = true;
                AddDevice<Keyboard>();
                AddDevice<Mouse>();
            }
            // EngineHost.Shutdown drops every frame listener, so the hook is renewed (at most once a frame).
            int frame = Time.frameCount;
            if (frame == s_HookedFrame) return;
            s_HookedFrame = frame;
            EngineHost.FrameStarted -= Update;
            EngineHost.FrameStarted += Update;
        }

        public static T AddDevice<T>(string name = null) where T : InputDevice, new()
        {
            EnsureInitialized();
            var device = new T();
            if (!string.IsNullOrEmpty(name)) device.name = name;
            device.added = true;
            lock (s_Lock) s_Devices.Add(device);
            s_DeviceVersion++;
            device.MakeCurrent();
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null) return;
            lock (s_Lock)
            {
                if (!s_Devices.Remove(device)) return;
                s_Queue.RemoveAll(e => e.device == device);
            }
            device.added = false;
            s_DeviceVersion++;
            device.OnRemoved();
        }

        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new System.ArgumentNullException(nameof(device));
            lock (s_Lock) s_Queue.Add((device, state));
        }

        // Moves every control's value to "previous", then applies the queued events in order.
        public static void Update()
        {
            EnsureInitialized();
            List<(InputDevice device, IInputStateTypeInfo state)> events;
            InputDevice[] devices;
            lock (s_Lock)
            {
                events = new(s_Queue);
                s_Queue.Clear();
                devices = s_Devices.ToArray();
            }
            s_UpdateCount++;
            foreach (var d in devices) d.BeginUpdate();
            double now = s_Clock.Elapsed.TotalSeconds;
            foreach (var (device, state) in events)
            {
                if (!device.added) continue;
                device.ApplyState(state);
                device.m_UpdatedInUpdate = s_UpdateCount;
                device.lastUpdateTime = now;
                device.MakeCurrent();
            }
        }

        // A new run starts with no devices; the first use adds the desktop's keyboard and mouse again.
        internal static void Reset()
        {
            foreach (var device in DevicesSnapshotUnlocked()) RemoveDevice(device);
            lock (s_Lock) s_Queue.Clear();
            s_Initialized = false;
            s_HookedFrame = int.MinValue;
        }

        static List<InputDevice> DevicesSnapshotUnlocked()
        {
            lock (s_Lock) return new List<InputDevice>(s_Devices);
        }

        internal static List<InputDevice> DevicesSnapshot()
        {
            EnsureInitialized();
            lock (s_Lock) return new List<InputDevice>(s_Devices);
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] m_Array;

        public ReadOnlyArray(TValue[] array) { m_Array = array; }

        public int Count => m_Array?.Length ?? 0;
        public TValue this[int index] => m_Array[index];

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(m_Array ?? System.Array.Empty<TValue>())).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    }
}
