// Stand-in for the Unity Input System: actions, bindings, action maps and assets, read from the current device state.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Actions, maps and assets here answer every query by reading the matching device controls'
    /// current and previous values directly, and the strongest binding wins. Unity runs actions
    /// through phases, interactions and processors, but this stub stores interaction, processor and
    /// group strings without ever applying them, and it drops expectedControlType. The action type
    /// is kept but never changes how a value is evaluated, while Unity treats Value, Button and
    /// PassThrough actions differently.
    /// </summary>
    public enum InputActionType { Value, Button, PassThrough }

    [Serializable]
    public struct InputBinding
    {
        [Flags]
        public enum DisplayStringOptions
        {
            DontUseShortDisplayNames = 1 << 0,
            DontOmitDevice = 1 << 1,
            DontIncludeInteractions = 1 << 2,
            IgnoreBindingOverrides = 1 << 3,
        }

        public InputBinding(string path, string action = null, string groups = null, string processors = null,
            string interactions = null, string name = null)
        {
            this.path = path; this.action = action; this.groups = groups; this.processors = processors;
            this.interactions = interactions; this.name = name;
            overridePath = null; isComposite = false; isPartOfComposite = false;
        }

        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string interactions { get; set; }
        public string processors { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;

        public override string ToString() => isPartOfComposite ? $"{name}:{effectivePath}" : effectivePath;
    }

    public sealed class InputAction : IDisposable
    {
        internal readonly List<InputBinding> m_Bindings = new();
        [NonSerialized] bool m_Enabled;
        [NonSerialized] List<Group> m_Resolved;
        [NonSerialized] int m_ResolvedVersion = -1;

        public InputAction() { }

        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            if (!string.IsNullOrEmpty(binding))
                m_Bindings.Add(new InputBinding(binding, name, interactions: interactions, processors: processors));
        }

        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public ReadOnlyArray<InputBinding> bindings => new(m_Bindings.ToArray());

        public void Enable() => m_Enabled = true;
        public void Disable() => m_Enabled = false;
        public void Dispose() => m_Enabled = false;

        // The bound control currently driving the action, null while the action is at rest.
        public InputControl activeControl
        {
            get
            {
                if (!m_Enabled) return null;
                var e = Evaluate(false);
                return e.magnitude > 0f ? e.control : null;
            }
        }

        /// <summary>
        /// The press point is fixed at 0.5 here, whereas Unity takes it from the control or from
        /// the input settings, where it is 0.5 by default.
        /// </summary>
        public bool IsPressed() => m_Enabled && Evaluate(false).magnitude >= Controls.ButtonControl.PressPoint;
        /// <summary>
        /// Only the strongest binding's value now and at the previous update are compared, so a
        /// press and release within one update is missed here, while Unity reports a press that
        /// happened at any point in the frame.
        /// </summary>
        public bool WasPressedThisFrame() => m_Enabled && Pressed(false) && !Pressed(true);
        public bool WasReleasedThisFrame() => m_Enabled && !Pressed(false) && Pressed(true);

        bool Pressed(bool previous) => Evaluate(previous).magnitude >= Controls.ButtonControl.PressPoint;

        /// <summary>
        /// Types other than float, Vector2, double and bool give default here, where Unity throws
        /// when the type does not match the control's value type. Reading a Vector2 from a button
        /// or axis binding also gives zero here.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!m_Enabled) return default;
            var e = Evaluate(false);
            object boxed = typeof(TValue) == typeof(float) ? e.value
                : typeof(TValue) == typeof(Vector2) ? e.vector
                : typeof(TValue) == typeof(double) ? (double)e.value
                : typeof(TValue) == typeof(bool) ? e.magnitude >= Controls.ButtonControl.PressPoint
                : null;
            return boxed is TValue v ? v : default;
        }

        /// <summary>
        /// Only DontUseShortDisplayNames is honoured in this stub. The other options are ignored,
        /// and an override path is always shown when one is set.
        /// </summary>
        public string GetBindingDisplayString(int bindingIndex, InputBinding.DisplayStringOptions options = default)
        {
            if (bindingIndex < 0 || bindingIndex >= m_Bindings.Count) return string.Empty;
            bool shortNames = (options & InputBinding.DisplayStringOptions.DontUseShortDisplayNames) == 0;
            var binding = m_Bindings[bindingIndex];
            if (!binding.isComposite) return BindingPaths.DisplayName(binding.effectivePath, shortNames);
            var parts = new List<string>();
            for (int i = bindingIndex + 1; i < m_Bindings.Count && m_Bindings[i].isPartOfComposite; i++)
                parts.Add(BindingPaths.DisplayName(m_Bindings[i].effectivePath, shortNames));
            return string.Join("/", parts);
        }

        internal InputAction Copy()
        {
            var copy = new InputAction(name, type);
            copy.m_Bindings.AddRange(m_Bindings);
            return copy;
        }

        internal void BindingsChanged() => m_ResolvedVersion = -1;

        // ---- evaluation over the bound controls of every device that matches each binding path ----

        sealed class Group
        {
            public string composite;                       // null for a plain binding
            public readonly List<(string part, InputControl control)> controls = new();
        }

        struct Eval
        {
            public float magnitude, value;
            public Vector2 vector;
            public InputControl control;
        }

        List<Group> Resolve()
        {
            if (m_Resolved != null && m_ResolvedVersion == InputSystem.s_DeviceVersion) return m_Resolved;
            var devices = InputSystem.DevicesSnapshot();
            var groups = new List<Group>();
            Group composite = null;
            foreach (var b in m_Bindings)
            {
                if (b.isComposite)
                {
                    string kind = b.effectivePath ?? "";
                    int paren = kind.IndexOf('(');
                    // Parameters in parentheses, such as a 2D vector's mode, are dropped here, so
                    // composite parts are always read as analog values.
                    composite = new Group { composite = (paren >= 0 ? kind.Substring(0, paren) : kind).Trim() };
                    groups.Add(composite);
                    continue;
                }
                Group target;
                if (b.isPartOfComposite && composite != null) target = composite;
                else { composite = null; target = new Group(); groups.Add(target); }
                foreach (var c in BindingPaths.Controls(b.effectivePath, devices))
                    target.controls.Add((b.name ?? "", c));
            }
            m_Resolved = groups;
            m_ResolvedVersion = InputSystem.s_DeviceVersion;
            return groups;
        }

        Eval Evaluate(bool previous)
        {
            InputSystem.EnsureInitialized();
            var best = new Eval();
            foreach (var g in Resolve())
            {
                var e = g.composite == null ? EvaluatePlain(g, previous) : EvaluateComposite(g, previous);
                if (e.magnitude > best.magnitude) best = e;
            }
            return best;
        }

        static Eval EvaluatePlain(Group g, bool previous)
        {
            var best = new Eval();
            foreach (var (_, c) in g.controls)
            {
                float m = c.Magnitude(previous);
                if (m <= best.magnitude) continue;
                best = new Eval
                {
                    magnitude = m, control = c,
                    value = c is Controls.Vector2Control ? m : c.ReadFloat(previous),
                    vector = c.ReadVector(previous),
                };
            }
            return best;
        }

        static Eval EvaluateComposite(Group g, bool previous)
        {
            var parts = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            InputControl strongest = null;
            float strongestValue = 0f;
            foreach (var (part, c) in g.controls)
            {
                float v = c.Magnitude(previous);
                parts[part] = Math.Max(parts.TryGetValue(part, out var old) ? old : 0f, v);
                if (v > strongestValue) { strongestValue = v; strongest = c; }
            }
            float P(string part) => parts.TryGetValue(part, out var v) ? v : 0f;
            var e = new Eval { control = strongest };
            switch (g.composite.ToLowerInvariant())
            {
                case "2dvector":
                case "dpad":
                    var vec = new Vector2(P("right") - P("left"), P("up") - P("down"));
                    if (vec.magnitude > 1f) vec = vec.normalized;
                    e.vector = vec;
                    e.magnitude = e.value = vec.magnitude;
                    break;
                case "1daxis":
                case "axis":
                    e.value = P("positive") - P("negative");
                    e.magnitude = Math.Abs(e.value);
                    break;
                default:
                    // Modifier composites: the main part counts only while every modifier is held.
                    float main = Math.Max(P("binding"), P("button"));
                    bool held = (!parts.ContainsKey("modifier") || P("modifier") >= 0.5f)
                        && (!parts.ContainsKey("modifier1") || P("modifier1") >= 0.5f)
                        && (!parts.ContainsKey("modifier2") || P("modifier2") >= 0.5f);
                    e.magnitude = e.value = held ? main : 0f;
                    break;
            }
            if (e.magnitude <= 0f) e.control = null;
            return e;
        }

        public override string ToString() => actionMap != null ? $"{actionMap.name}/{name}" : name;
    }

    public sealed class InputActionMap : IDisposable
    {
        internal readonly List<InputAction> m_Actions = new();

        public InputActionMap() { }
        public InputActionMap(string name) { this.name = name; }

        public string name { get; }
        public InputActionAsset asset { get; internal set; }

        /// <summary>
        /// Only names match in this stub, while Unity also accepts action ids.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            foreach (var a in m_Actions)
                if (string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) return a;
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            return null;
        }

        public void Enable() { foreach (var a in m_Actions) a.Enable(); }
        public void Disable() { foreach (var a in m_Actions) a.Disable(); }
        public void Dispose() => Disable();

        internal InputActionMap Copy(InputActionAsset owner)
        {
            var copy = new InputActionMap(name) { asset = owner };
            foreach (var a in m_Actions)
            {
                var ac = a.Copy();
                ac.actionMap = copy;
                copy.m_Actions.Add(ac);
            }
            return copy;
        }

        public override string ToString() => name;
    }

    public class InputActionAsset : ScriptableObject
    {
        [SerializeField] List<InputActionMap> m_ActionMaps = new();

        // An instantiated copy shares the original's maps until first use; it then takes its own,
        // disabled copies, so enabling one asset's actions leaves the other alone.
        List<InputActionMap> Maps()
        {
            m_ActionMaps ??= new List<InputActionMap>();
            if (m_ActionMaps.Exists(m => !ReferenceEquals(m.asset, this)))
                m_ActionMaps = m_ActionMaps.ConvertAll(m => m.Copy(this));
            return m_ActionMaps;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            foreach (var m in Maps())
                if (string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase)) return m;
            if (throwIfNotFound) throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{name}'", nameof(nameOrId));
            return null;
        }

        internal void AddMap(InputActionMap map)
        {
            Maps();
            map.asset = this;
            m_ActionMaps.Add(map);
        }
    }

    // Building assets in code: the asset composition in start/ uses these, as Unity projects do.
    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            if (asset.FindActionMap(name) != null) throw new InvalidOperationException($"Action map '{name}' already exists");
            var map = new InputActionMap(name);
            asset.AddMap(map);
            return map;
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default,
            string binding = null, string interactions = null, string processors = null, string groups = null,
            string expectedControlLayout = null)
        {
            if (map.FindAction(name) != null) throw new InvalidOperationException($"Action '{name}' already exists in '{map.name}'");
            var action = new InputAction(name, type) { actionMap = map };
            if (!string.IsNullOrEmpty(binding)) action.AddBinding(binding, interactions, processors, groups);
            map.m_Actions.Add(action);
            return action;
        }

        public static BindingSyntax AddBinding(this InputAction action, string path, string interactions = null,
            string processors = null, string groups = null)
        {
            action.m_Bindings.Add(new InputBinding(path, action.name, groups, processors, interactions));
            action.BindingsChanged();
            return new BindingSyntax(action, action.m_Bindings.Count - 1);
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite,
            string interactions = null, string processors = null)
        {
            action.m_Bindings.Add(new InputBinding(composite, action.name, processors: processors, interactions: interactions, name: composite) { isComposite = true });
            action.BindingsChanged();
            return new CompositeSyntax(action);
        }

        public readonly struct BindingSyntax
        {
            readonly InputAction m_Action;
            readonly int m_Index;
            internal BindingSyntax(InputAction action, int index) { m_Action = action; m_Index = index; }
        }

        public readonly struct CompositeSyntax
        {
            readonly InputAction m_Action;
            internal CompositeSyntax(InputAction action) { m_Action = action; }

            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                m_Action.m_Bindings.Add(new InputBinding(binding, m_Action.name, groups, processors, name: name) { isPartOfComposite = true });
                m_Action.BindingsChanged();
                return this;
            }
        }
    }

    // "<Layout>/control/child" paths resolved against devices.
    static class BindingPaths
    {
        static readonly Dictionary<string, InputDevice> s_Prototypes = new(StringComparer.OrdinalIgnoreCase);

        static bool Split(string path, out string layout, out string rest)
        {
            layout = rest = null;
            if (string.IsNullOrEmpty(path) || path[0] != '<') return false;
            int close = path.IndexOf('>');
            if (close < 0) return false;
            layout = path.Substring(1, close - 1);
            rest = path.Substring(close + 1).TrimStart('/');
            return true;
        }

        /// <summary>
        /// Only "&lt;Layout&gt;/..." paths resolve in this stub. Paths by device name, usage or
        /// wildcard, which Unity accepts, match no control here.
        /// </summary>
        internal static IEnumerable<InputControl> Controls(string path, List<InputDevice> devices)
        {
            if (!Split(path, out var layout, out var rest)) yield break;
            foreach (var d in devices)
            {
                if (!d.MatchesLayout(layout)) continue;
                var c = d.FindPath(rest);
                if (c != null) yield return c;
            }
        }

        internal static string DisplayName(string path, bool shortNames)
        {
            if (!Split(path, out var layout, out var rest)) return path ?? string.Empty;
            if (!s_Prototypes.TryGetValue(layout, out var proto))
            {
                proto = Array.Find(new InputDevice[] { new Keyboard(), new Mouse(), new Gamepad() }, d => d.MatchesLayout(layout));
                s_Prototypes[layout] = proto;
            }
            var c = proto?.FindPath(rest);
            if (c == null) return InputControlNames.Humanize(rest.Substring(rest.LastIndexOf('/') + 1));
            if (c.parent is Controls.Vector2Control && c.parent != proto && c.parent.parent == proto)
                return (shortNames ? c.parent.shortDisplayName ?? c.parent.displayName : c.parent.displayName) + " " + c.displayName;
            return shortNames && c.shortDisplayName != null ? c.shortDisplayName : c.displayName;
        }
    }
}
