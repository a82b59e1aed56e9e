// Stand-in for the Unity Input System: devices (Keyboard, Mouse/Pointer, Gamepad) and their controls.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Devices are the roots of control trees. Each update first copies their leaf axes to the
    /// previous values, then sets them from keyboard, mouse or gamepad state structs. Each device
    /// type keeps its own current instance.
    /// </summary>
    public abstract class InputDevice : InputControl
    {
        internal readonly List<AxisControl> m_Leaves = new();
        internal int m_UpdatedInUpdate = -1;

        public bool added { get; internal set; }
        public double lastUpdateTime { get; internal set; }
        public bool wasUpdatedThisFrame => m_UpdatedInUpdate == InputSystem.s_UpdateCount;

        protected InputDevice() { device = this; }

        internal override float Magnitude(bool previous) => 0f;

        public virtual void MakeCurrent() { }
        internal virtual void OnRemoved() { }

        // Whether a binding path's "<Layout>" part names this device.
        internal abstract bool MatchesLayout(string layout);
        internal abstract void ApplyState(IInputStateTypeInfo state);

        internal virtual void BeginUpdate()
        {
            foreach (var leaf in m_Leaves) leaf.BeginUpdate();
        }

        internal T Control<T>(T control, string controlName, string display = null, string shortName = null, InputControl under = null) where T : InputControl
        {
            (under ?? this).Add(control, controlName, display, shortName);
            control.device = this;
            foreach (var c in Flatten(control))
            {
                c.device = this;
                if (c is AxisControl axis && axis.m_Source == null) m_Leaves.Add(axis);
            }
            return control;
        }

        internal Vector2Control Vector(string controlName)
        {
            var v = new Vector2Control();
            v.CreateAxes();
            return Control(v, controlName);
        }

        static IEnumerable<InputControl> Flatten(InputControl c)
        {
            yield return c;
            foreach (var child in c.m_Children)
                foreach (var d in Flatten(child)) yield return d;
        }

        // Newest device of type T other than the one being removed.
        internal static T Latest<T>(InputDevice except) where T : InputDevice
        {
            T found = null;
            foreach (var d in InputSystem.s_Devices)
                if (d is T t && d != except) found = t;
            return found;
        }
    }

    public class Keyboard : InputDevice
    {
        static Keyboard s_Current;
        readonly KeyControl[] m_Keys = new KeyControl[128];

        public static Keyboard current { get { InputSystem.EnsureInitialized(); return s_Current; } }

        public Keyboard()
        {
            name = "Keyboard";
            // Key display names are fixed, humanized enum names here, while Unity takes them from
            // the platform's current keyboard layout.
            foreach (string keyName in Enum.GetNames(typeof(Key)))
            {
                var key = Enum.Parse<Key>(keyName);
                if (key == Key.None || key == Key.IMESelected || m_Keys[(int)key] != null || s_Aliases.Contains(keyName)) continue;
                m_Keys[(int)key] = Control(new KeyControl { keyCode = key }, KeyName(keyName), KeyDisplay(keyName));
            }
        }

        /// <summary>
        /// Out-of-range keys give null here, where Unity throws ArgumentOutOfRangeException.
        /// </summary>
        public KeyControl this[Key key] => (int)key > 0 && (int)key < m_Keys.Length ? m_Keys[(int)key] : null;
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl f3Key => this[Key.F3];

        public override void MakeCurrent() => s_Current = this;
        /// <summary>
        /// When the current keyboard is removed, the newest other keyboard becomes current here,
        /// whereas Unity sets current to null. Mouse and Gamepad do the same.
        /// </summary>
        internal override void OnRemoved() { if (s_Current == this) s_Current = Latest<Keyboard>(this); }
        internal override bool MatchesLayout(string layout) => string.Equals(layout, "Keyboard", StringComparison.OrdinalIgnoreCase);

        internal override void ApplyState(IInputStateTypeInfo state)
        {
            if (state is not KeyboardState k) return;
            for (int i = 1; i < m_Keys.Length; i++)
                m_Keys[i]?.Set(k.Get((Key)i) ? 1f : 0f);
        }

        internal KeyboardState CurrentState()
        {
            var state = new KeyboardState();
            for (int i = 1; i < m_Keys.Length; i++)
                if (m_Keys[i] != null && m_Keys[i].isPressed) state.Set((Key)i, true);
            return state;
        }

        // Control names as binding paths spell them: "escape", "leftShift", "1", "numpad1", "f3".
        static readonly HashSet<string> s_Aliases = new() { "AltGr", "LeftWindows", "RightWindows", "LeftApple", "RightApple", "LeftCommand", "RightCommand" };

        internal static string KeyName(string s)
        {
            if (s.StartsWith("Digit")) return s.Substring(5);
            if (s.StartsWith("OEM")) return s;
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        static string KeyDisplay(string keyName)
        {
            string n = KeyName(keyName);
            return n.Length == 1 ? n.ToUpperInvariant() : InputControlNames.Humanize(n);
        }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; }
        public Vector2Control delta { get; }

        public Pointer()
        {
            name = "Pointer";
            position = Vector("position");
            delta = Vector("delta");
        }

        internal override bool MatchesLayout(string layout) => string.Equals(layout, "Pointer", StringComparison.OrdinalIgnoreCase);
        internal override void ApplyState(IInputStateTypeInfo state) { }

        internal override void BeginUpdate()
        {
            base.BeginUpdate();
            // Deltas are per update: they fall back to zero unless an event brings new motion.
            delta.x.Set(0); delta.y.Set(0);
        }
    }

    public class Mouse : Pointer
    {
        static Mouse s_Current;

        public static Mouse current { get { InputSystem.EnsureInitialized(); return s_Current; } }

        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }

        public Mouse()
        {
            name = "Mouse";
            scroll = Vector("scroll");
            leftButton = Control(new ButtonControl(), "leftButton", "Left Button", "LMB");
            rightButton = Control(new ButtonControl(), "rightButton", "Right Button", "RMB");
            middleButton = Control(new ButtonControl(), "middleButton", "Middle Button", "MMB");
            forwardButton = Control(new ButtonControl(), "forwardButton", "Forward");
            backButton = Control(new ButtonControl(), "backButton", "Back");
        }

        public override void MakeCurrent() => s_Current = this;
        internal override void OnRemoved() { if (s_Current == this) s_Current = Latest<Mouse>(this); }
        internal override bool MatchesLayout(string layout) => base.MatchesLayout(layout) || string.Equals(layout, "Mouse", StringComparison.OrdinalIgnoreCase);
        internal override InputControl FindAlias(string alias) => string.Equals(alias, "press", StringComparison.OrdinalIgnoreCase) ? leftButton : null;

        internal override void BeginUpdate()
        {
            base.BeginUpdate();
            scroll.x.Set(0); scroll.y.Set(0);
        }

        internal override void ApplyState(IInputStateTypeInfo state)
        {
            if (state is not MouseState m) return;
            position.x.Set(m.position.x); position.y.Set(m.position.y);
            delta.x.Set(delta.x.ReadValue() + m.delta.x); delta.y.Set(delta.y.ReadValue() + m.delta.y);
            scroll.x.Set(scroll.x.ReadValue() + m.scroll.x); scroll.y.Set(scroll.y.ReadValue() + m.scroll.y);
            var buttons = new[] { leftButton, rightButton, middleButton, forwardButton, backButton };
            for (int i = 0; i < buttons.Length; i++)
                buttons[i].Set((m.buttons & (1 << i)) != 0 ? 1f : 0f);
        }
    }

    public class Gamepad : InputDevice
    {
        static Gamepad s_Current;

        public static Gamepad current { get { InputSystem.EnsureInitialized(); return s_Current; } }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }

        public Gamepad()
        {
            name = "Gamepad";
            buttonSouth = Control(new ButtonControl(), "buttonSouth", "Button South", "A");
            buttonEast = Control(new ButtonControl(), "buttonEast", "Button East", "B");
            buttonWest = Control(new ButtonControl(), "buttonWest", "Button West", "X");
            buttonNorth = Control(new ButtonControl(), "buttonNorth", "Button North", "Y");
            startButton = Control(new ButtonControl(), "start", "Start");
            selectButton = Control(new ButtonControl(), "select", "Select");
            leftShoulder = Control(new ButtonControl(), "leftShoulder", "Left Shoulder", "LB");
            rightShoulder = Control(new ButtonControl(), "rightShoulder", "Right Shoulder", "RB");
            leftTrigger = Control(new ButtonControl(), "leftTrigger", "Left Trigger", "LT");
            rightTrigger = Control(new ButtonControl(), "rightTrigger", "Right Trigger", "RT");
            leftStickButton = Control(new ButtonControl(), "leftStickPress", "Left Stick Press", "LS");
            rightStickButton = Control(new ButtonControl(), "rightStickPress", "Right Stick Press", "RS");
            leftStick = Control(new StickControl(), "leftStick", "Left Stick", "LS");
            rightStick = Control(new StickControl(), "rightStick", "Right Stick", "RS");
            dpad = Control(new DpadControl(), "dpad", "D-Pad");
        }

        public ButtonControl this[GamepadButton button] => button switch
        {
            GamepadButton.DpadUp => dpad.up, GamepadButton.DpadDown => dpad.down,
            GamepadButton.DpadLeft => dpad.left, GamepadButton.DpadRight => dpad.right,
            GamepadButton.North => buttonNorth, GamepadButton.East => buttonEast,
            GamepadButton.South => buttonSouth, GamepadButton.West => buttonWest,
            GamepadButton.LeftStick => leftStickButton, GamepadButton.RightStick => rightStickButton,
            GamepadButton.LeftShoulder => leftShoulder, GamepadButton.RightShoulder => rightShoulder,
            GamepadButton.Start => startButton, GamepadButton.Select => selectButton,
            GamepadButton.LeftTrigger => leftTrigger, GamepadButton.RightTrigger => rightTrigger,
            _ => null,
        };

        public override void MakeCurrent() => s_Current = this;
        internal override void OnRemoved() { if (s_Current == this) s_Current = Latest<Gamepad>(this); }

        /// <summary>
        /// A plain Gamepad here also matches XInputController and DualShockGamepad paths, while
        /// Unity binds those layouts only to devices of that layout or one derived from it.
        /// </summary>
        internal override bool MatchesLayout(string layout) =>
            layout.Equals("Gamepad", StringComparison.OrdinalIgnoreCase)
            || layout.Equals("XInputController", StringComparison.OrdinalIgnoreCase)
            || layout.Equals("DualShockGamepad", StringComparison.OrdinalIgnoreCase);

        internal override InputControl FindAlias(string alias) => alias.ToLowerInvariant() switch
        {
            "a" or "cross" => buttonSouth, "b" or "circle" => buttonEast,
            "x" or "square" => buttonWest, "y" or "triangle" => buttonNorth,
            _ => null,
        };

        internal override void ApplyState(IInputStateTypeInfo state)
        {
            if (state is not GamepadState g) return;
            foreach (GamepadButton b in Enum.GetValues(typeof(GamepadButton)))
                if (b != GamepadButton.LeftTrigger && b != GamepadButton.RightTrigger)
                    this[b]?.Set(g.Get(b) ? 1f : 0f);
            leftTrigger.Set(g.leftTrigger);
            rightTrigger.Set(g.rightTrigger);
            leftStick.x.Set(g.leftStick.x); leftStick.y.Set(g.leftStick.y);
            rightStick.x.Set(g.rightStick.x); rightStick.y.Set(g.rightStick.y);
        }
    }
}
