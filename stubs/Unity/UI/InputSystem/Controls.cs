// Stand-in for the Unity Input System: controls (buttons, keys, axes, 2D vectors) holding this and last update's value.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Controls here keep a current and a previous-update float per leaf axis, and sticks and dpads
    /// derive their extra controls from those leaves. Unity reads controls from device state memory
    /// instead.
    /// </summary>
    public abstract class InputControl
    {
        internal readonly List<InputControl> m_Children = new();

        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public string shortDisplayName { get; internal set; }
        public InputDevice device { get; internal set; }
        public InputControl parent { get; internal set; }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;

        // Actuation of the control at the current (or previous) update, 0 when at rest.
        internal abstract float Magnitude(bool previous);
        internal virtual float ReadFloat(bool previous) => Magnitude(previous);
        internal virtual Vector2 ReadVector(bool previous) => default;

        internal T Add<T>(T child, string childName, string display = null, string shortName = null) where T : InputControl
        {
            child.name = childName;
            child.displayName = display ?? InputControlNames.Humanize(childName);
            child.shortDisplayName = shortName;
            child.parent = this;
            m_Children.Add(child);
            return child;
        }

        internal InputControl Child(string childName)
        {
            foreach (var c in m_Children)
                if (string.Equals(c.name, childName, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        internal InputControl FindPath(string relativePath)
        {
            InputControl at = this;
            foreach (var part in relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                at = at.Child(part) ?? at.FindAlias(part);
                if (at == null) return null;
            }
            return at;
        }

        internal virtual InputControl FindAlias(string alias) => null;

        public override string ToString() => $"{GetType().Name}:{path}";
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    static class InputControlNames
    {
        // "leftShift" -> "Left Shift"
        internal static string Humanize(string controlName)
        {
            if (string.IsNullOrEmpty(controlName)) return controlName;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < controlName.Length; i++)
            {
                char c = controlName[i];
                if (i == 0) sb.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c) && !char.IsUpper(controlName[i - 1])) sb.Append(' ').Append(c);
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_Value, m_Previous;
        // Derived axes (stick directions, dpad axes) compute their value from siblings.
        internal Func<bool, float> m_Source;

        internal float Get(bool previous) => m_Source != null ? m_Source(previous) : previous ? m_Previous : m_Value;
        internal void Set(float value) => m_Value = value;
        internal void BeginUpdate() => m_Previous = m_Value;

        public override float ReadValue() => Get(false);
        internal override float Magnitude(bool previous) => Math.Abs(Get(previous));
        internal override float ReadFloat(bool previous) => Get(previous);
    }

    public class ButtonControl : AxisControl
    {
        /// <summary>
        /// Fixed at 0.5 here, while Unity lets each button or the input settings set the press
        /// point.
        /// </summary>
        internal const float PressPoint = 0.5f;

        public bool isPressed => Get(false) >= PressPoint;
        public bool wasPressedThisFrame => Get(false) >= PressPoint && Get(true) < PressPoint;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; internal set; }
        public AxisControl y { get; internal set; }

        internal Vector2Control() { }

        internal void CreateAxes()
        {
            x = Add(new AxisControl(), "x", "X");
            y = Add(new AxisControl(), "y", "Y");
        }

        internal Vector2 Get(bool previous) => new Vector2(x.Get(previous), y.Get(previous));
        public override Vector2 ReadValue() => Get(false);
        internal override float Magnitude(bool previous) => Get(previous).magnitude;
        internal override Vector2 ReadVector(bool previous) => Get(previous);
    }

    // A stick: leaf x/y axes plus derived up/down/left/right buttons.
    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        /// <summary>
        /// No deadzone is applied to these axes, unlike Unity's gamepad sticks, so even slight
        /// drift counts as actuation.
        /// </summary>
        internal StickControl()
        {
            CreateAxes();
            up = Add(new ButtonControl { m_Source = p => Math.Max(0f, y.Get(p)) }, "up");
            down = Add(new ButtonControl { m_Source = p => Math.Max(0f, -y.Get(p)) }, "down");
            left = Add(new ButtonControl { m_Source = p => Math.Max(0f, -x.Get(p)) }, "left");
            right = Add(new ButtonControl { m_Source = p => Math.Max(0f, x.Get(p)) }, "right");
        }
    }

    // A dpad: leaf up/down/left/right buttons plus derived x/y axes.
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        /// <summary>
        /// A diagonal gives a vector of length about 1.41 here because x and y are not normalized,
        /// whereas Unity's dpad normalizes it.
        /// </summary>
        internal DpadControl()
        {
            up = Add(new ButtonControl(), "up");
            down = Add(new ButtonControl(), "down");
            left = Add(new ButtonControl(), "left");
            right = Add(new ButtonControl(), "right");
            x = Add(new AxisControl { m_Source = p => right.Get(p) - left.Get(p) }, "x", "X");
            y = Add(new AxisControl { m_Source = p => up.Get(p) - down.Get(p) }, "y", "Y");
        }
    }
}
