// Stand-in for the Unity Input System (LowLevel): device state structs queued by QueueStateEvent.
namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo { }

    public enum MouseButton { Left, Right, Middle, Forward, Back }

    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3,
        North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11,
        Start = 12, Select = 13, LeftTrigger = 32, RightTrigger = 33,
        X = West, Y = North, A = South, B = East,
        Cross = South, Square = West, Triangle = North, Circle = East,
    }

    /// <summary>
    /// Unity's state structs have a fixed memory layout that the device reads as raw bytes; these
    /// stub structs are plain fields, and their bits are read back only through the Get methods
    /// here.
    /// </summary>
    public struct KeyboardState : IInputStateTypeInfo
    {
        // One bit per Key value (128 bits).
        internal ulong low, high;

        public KeyboardState(params Key[] pressedKeys)
        {
            low = high = 0;
            if (pressedKeys != null)
                foreach (var key in pressedKeys) Set(key, true);
        }

        public void Set(Key key, bool state)
        {
            int bit = (int)key;
            if (bit <= 0 || bit >= 128) return;
            ulong mask = 1UL << (bit & 63);
            if (bit < 64) low = state ? low | mask : low & ~mask;
            else high = state ? high | mask : high & ~mask;
        }

        internal bool Get(Key key)
        {
            int bit = (int)key;
            if (bit <= 0 || bit >= 128) return false;
            return ((bit < 64 ? low : high) & (1UL << (bit & 63))) != 0;
        }
    }

    public struct MouseState : IInputStateTypeInfo
    {
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            ushort mask = (ushort)(1 << (int)button);
            buttons = state ? (ushort)(buttons | mask) : (ushort)(buttons & ~mask);
            return this;
        }
    }

    public struct GamepadState : IInputStateTypeInfo
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            uint mask = 1u << (int)button;
            buttons = value ? buttons | mask : buttons & ~mask;
            // The trigger buttons are axes in the real state; pressing one drives the axis fully.
            if (button == GamepadButton.LeftTrigger) leftTrigger = value ? 1f : 0f;
            if (button == GamepadButton.RightTrigger) rightTrigger = value ? 1f : 0f;
            return this;
        }

        internal bool Get(GamepadButton button) => (buttons & (1u << (int)button)) != 0;
    }
}
