// Stand-in for the Unity player's screen and input devices: prints visible UI text changes and runs typed commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Reads command lines on a background thread into a queue and runs them at the start of each
    /// frame. The commands press buttons and toggles, type into fields, set dropdowns, sliders and
    /// toggles, or queue keyboard and mouse state events. Those inputs stay down until the frame
    /// after they reach the device, or until their held time is up. At the end of each frame it
    /// prints each visible screen text, and each field or dropdown that shows only its own value,
    /// as "[owner] text". An object prints only when its line changes, at most five times in a
    /// sixty-frame window. Attach and Detach share a generation counter, so a reader thread left
    /// from an earlier Attach drops the line it was reading and stops once the counter has moved
    /// on.
    /// </summary>
    public static class ConsoleScreen
    {
        static readonly ConcurrentQueue<string> s_Commands = new();
        static readonly Dictionary<object, Shown> s_Shown = new();
        static int s_Frame;
        // Keys and mouse buttons down until the given unscaled time (or, for a press, the frame after it reached the device).
        static readonly List<(Keyboard keyboard, Key key, float until)> s_HeldKeys = new();
        static readonly List<(Mouse mouse, MouseButton button, float until)> s_HeldButtons = new();
        static readonly List<(Keyboard keyboard, Key key, float until)> s_Releasing = new();
        static TextWriter s_Out;
        static int s_Generation;

        // Starts reading command lines from input (on a background thread) and printing UI text to output.
        public static void Attach(TextReader input, TextWriter output)
        {
            Detach();
            s_Out = output;
            Hook();
            if (input == null) return;
            int generation = s_Generation;
            var reader = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = input.ReadLine()) != null && generation == s_Generation)
                        s_Commands.Enqueue(line);
                }
                catch (Exception) { }   // a closed input ends reading, like end of file
            }) { IsBackground = true, Name = "ConsoleScreen input" };
            reader.Start();
        }

        public static void Detach()
        {
            Interlocked.Increment(ref s_Generation);
            s_Out = null;
            s_Commands.Clear();
            s_Shown.Clear();
        }

        // Keys and buttons held at the end of a run are not held in the next one.
        internal static void Reset()
        {
            s_HeldKeys.Clear();
            s_HeldButtons.Clear();
            s_Releasing.Clear();
        }

        // Idempotent: EngineHost.Shutdown drops every frame listener, so each Attach or command renews the hooks.
        static void Hook()
        {
            InputSystem.InputSystem.EnsureInitialized();
            EngineHost.FrameStarted -= OnFrameStarted;
            EngineHost.FrameStarted += OnFrameStarted;
            EngineHost.FrameEnded -= OnFrameEnded;
            EngineHost.FrameEnded += OnFrameEnded;
        }

        static TextWriter Out => s_Out ?? Console.Out;

        static void OnFrameStarted()
        {
            ReleaseKeys();
            ReleaseButtons();
            while (s_Commands.TryDequeue(out var line)) Execute(line);
        }

        // ---- commands ----

        // Runs one command line; returns false when it did nothing (unknown command, no match).
        public static bool Execute(string line)
        {
            Hook();
            line = line?.Trim();
            if (string.IsNullOrEmpty(line)) return true;
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            try
            {
                switch (verb)
                {
                    case "click": return Click(rest);
                    case "type": return Type(rest);
                    case "select": return Select(rest);
                    case "key": return PressKey(rest);
                    case "mouse": return MouseInput(rest);
                    case "quit": Application.Quit(); return true;
                    case "help": case "ls": List(); return true;
                    default: return Fail($"unknown command '{verb}' (try help)");
                }
            }
            catch (Exception e)
            {
                return Fail($"{verb} failed: {e.GetBaseException().Message}");
            }
        }

        static bool Fail(string message)
        {
            Out.WriteLine("! " + message);
            return false;
        }

        static bool Click(string label)
        {
            if (label.Length == 0) return Fail("usage: click <label>");
            var target = Find(Visible<Selectable>().Where(s => (s is Button || s is Toggle) && s.IsInteractable()), label);
            if (target is Button button) { button.Press(); return true; }
            if (target is Toggle toggle) { toggle.Press(); return true; }
            return Fail($"no visible, enabled button '{label}'");
        }

        static bool Type(string args)
        {
            var fields = Visible<Selectable>().OfType<TMP_InputField>().Where(f => f.IsInteractable()).ToList();
            foreach (var (name, text) in Splits(args, 0))
            {
                if (Find(fields, name, exactOnly: true) is not TMP_InputField field) continue;
                field.Type(text);
                return true;
            }
            if (args.Length > 0 && Find(fields, args.Split(' ')[0]) is TMP_InputField near)
            {
                near.Type(string.Join(" ", args.Split(' ').Skip(1)));
                return true;
            }
            return Fail(args.Length == 0 ? "usage: type <field> <text>" : $"no visible, enabled field in '{args}'");
        }

        static bool Select(string args)
        {
            var controls = Visible<Selectable>().Where(s => (s is TMP_Dropdown || s is Slider || s is Toggle) && s.IsInteractable()).ToList();
            var words = args.Split(' ');
            var splits = Splits(args, 1).Select(x => (x.name, x.rest, exact: true)).ToList();
            if (words.Length > 1) splits.Add((words[0], string.Join(" ", words.Skip(1)), false));
            foreach (var (name, choice, exact) in splits)
            {
                switch (Find(controls, name, exactOnly: exact))
                {
                    case TMP_Dropdown dropdown:
                        int index = dropdown.options.FindIndex(o => Same(o.text, choice));
                        if (index < 0) index = dropdown.options.FindIndex(o => Plain(o.text).Contains(choice, StringComparison.OrdinalIgnoreCase));
                        if (index < 0 && int.TryParse(choice, out int i) && i >= 0 && i < dropdown.options.Count) index = i;
                        if (index < 0) return Fail($"'{name}' has no option '{choice}'");
                        dropdown.value = index;
                        return true;
                    case Slider slider:
                        if (!float.TryParse(choice, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return Fail($"'{choice}' is not a number");
                        slider.value = v;
                        return true;
                    case Toggle toggle:
                        string c = choice.ToLowerInvariant();
                        if (c is not ("on" or "off" or "true" or "false" or "1" or "0")) return Fail("use on or off");
                        toggle.isOn = c is "on" or "true" or "1";
                        return true;
                }
            }
            return Fail(args.Length == 0 ? "usage: select <control> <option>" : $"no visible dropdown, slider or toggle in '{args}'");
        }

        // "key <name>" presses for one frame; "key <name> <seconds>" holds it that long.
        static bool PressKey(string args)
        {
            var words = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return Fail("usage: key <name> [seconds]");
            float seconds = 0f;
            if (words.Length > 1 && !TrySeconds(words[^1], out seconds)) return Fail($"'{words[^1]}' is not a number of seconds");
            string name = words[0];
            string alias = name.ToLowerInvariant() switch { "esc" => "Escape", "return" => "Enter", "ctrl" => "LeftCtrl", "shift" => "LeftShift", "alt" => "LeftAlt", _ => name.Length == 1 && char.IsDigit(name[0]) ? "Digit" + name : name };
            if (!Enum.TryParse(alias, true, out Key key) || key == Key.None || int.TryParse(alias, out _))
                return Fail($"unknown key '{name}'");
            var keyboard = Keyboard.current;
            if (keyboard == null) return Fail("no keyboard");
            s_HeldKeys.RemoveAll(h => h.keyboard == keyboard && h.key == key);
            s_HeldKeys.Add((keyboard, key, seconds > 0f ? Time.unscaledTime + seconds : -1f));
            QueueKeys(keyboard);
            return true;
        }

        static bool TrySeconds(string word, out float seconds) =>
            float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds >= 0f;

        // The keyboard's state with exactly the keys held here down (as far as they are known to this console).
        static void QueueKeys(Keyboard keyboard)
        {
            var state = keyboard.CurrentState();
            foreach (var h in s_Releasing) if (h.keyboard == keyboard) state.Set(h.key, false);
            foreach (var held in s_HeldKeys) if (held.keyboard == keyboard) state.Set(held.key, true);
            InputSystem.InputSystem.QueueStateEvent(keyboard, state);
        }

        // A pressed key is released on the frame after the press reached the keyboard's state; a held one once its time is up.
        static void ReleaseKeys()
        {
            var release = s_HeldKeys.Where(h => !h.keyboard.added || h.keyboard[h.key].isPressed && Time.unscaledTime >= h.until).ToList();
            s_Releasing.Clear();
            s_Releasing.AddRange(release);
            if (release.Count == 0) return;
            foreach (var group in release.GroupBy(h => h.keyboard))
            {
                var keyboard = group.Key;
                foreach (var h in group) s_HeldKeys.Remove(h);
                if (!keyboard.added) continue;
                var state = keyboard.CurrentState();
                foreach (var h in group) state.Set(h.key, false);
                InputSystem.InputSystem.QueueStateEvent(keyboard, state);
            }
        }

        // "mouse <dx> <dy>" moves the mouse by that many pixels in one frame; "mouse left|right|middle [seconds]" presses a button.
        static bool MouseInput(string args)
        {
            var words = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var mouse = Mouse.current;
            if (mouse == null) return Fail("no mouse");
            if (words.Length == 2 && TryNumber(words[0], out float dx) && TryNumber(words[1], out float dy))
            {
                var moved = MouseStateNow(mouse);
                moved.delta = new Vector2(dx, dy);
                moved.position += moved.delta;
                InputSystem.InputSystem.QueueStateEvent(mouse, moved);
                return true;
            }
            if (words.Length is < 1 or > 2 || !Enum.TryParse(words[0], true, out MouseButton button) || int.TryParse(words[0], out _))
                return Fail("usage: mouse <dx> <dy> | mouse left|right|middle [seconds]");
            float seconds = 0f;
            if (words.Length == 2 && !TrySeconds(words[1], out seconds)) return Fail($"'{words[1]}' is not a number of seconds");
            s_HeldButtons.RemoveAll(h => h.mouse == mouse && h.button == button);
            s_HeldButtons.Add((mouse, button, seconds > 0f ? Time.unscaledTime + seconds : -1f));
            InputSystem.InputSystem.QueueStateEvent(mouse, MouseStateNow(mouse));
            return true;
        }

        static bool TryNumber(string word, out float value) => float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        // The mouse where it is, with the buttons held here down and no motion.
        static MouseState MouseStateNow(Mouse mouse)
        {
            var state = new MouseState { position = mouse.position.ReadValue() };
            foreach (var held in s_HeldButtons) if (held.mouse == mouse) state.WithButton(held.button);
            return state;
        }

        static ButtonControl ButtonOf(Mouse mouse, MouseButton button) => button switch
        {
            MouseButton.Left => mouse.leftButton, MouseButton.Right => mouse.rightButton, MouseButton.Middle => mouse.middleButton,
            MouseButton.Forward => mouse.forwardButton, _ => mouse.backButton,
        };

        static void ReleaseButtons()
        {
            var release = s_HeldButtons.Where(h => !h.mouse.added || ButtonOf(h.mouse, h.button).isPressed && Time.unscaledTime >= h.until).ToList();
            if (release.Count == 0) return;
            foreach (var h in release) s_HeldButtons.Remove(h);
            foreach (var mouse in release.Select(h => h.mouse).Distinct())
                if (mouse.added) InputSystem.InputSystem.QueueStateEvent(mouse, MouseStateNow(mouse));
        }

        static void List()
        {
            var o = Out;
            o.WriteLine("commands: click <label> | type <field> <text> | select <control> <option> | key <name> [seconds] | mouse <dx> <dy> | mouse left|right|middle [seconds] | quit | ls");
            foreach (var s in Visible<Selectable>())
            {
                string state = s.IsInteractable() ? "" : " (disabled)";
                switch (s)
                {
                    case Button b: o.WriteLine($"  button   {b.name}{Quote(Label(b))}{state}"); break;
                    case Toggle t: o.WriteLine($"  toggle   {t.name} = {(t.isOn ? "on" : "off")}{Quote(Label(t))}{state}"); break;
                    case TMP_InputField f: o.WriteLine($"  field    {f.name} = \"{f.text}\"{Quote(Plain(TextOf(f.placeholder)))}{state}"); break;
                    case TMP_Dropdown d:
                        string shown = d.value >= 0 && d.value < d.options.Count ? Plain(d.options[d.value].text) : "";
                        o.WriteLine($"  dropdown {d.name} = {shown} [{string.Join(" | ", d.options.Select(x => Plain(x.text)))}]{state}");
                        break;
                    case Slider sl: o.WriteLine($"  slider   {sl.name} = {sl.value.ToString(CultureInfo.InvariantCulture)} ({sl.minValue.ToString(CultureInfo.InvariantCulture)}..{sl.maxValue.ToString(CultureInfo.InvariantCulture)}){state}"); break;
                }
            }
            o.Flush();
        }

        // "a b c" as (name, rest) pairs, longest name first, leaving at least minRest words for the rest.
        static IEnumerable<(string name, string rest)> Splits(string args, int minRest)
        {
            var words = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int n = words.Length - minRest; n >= 1; n--)
                yield return (string.Join(" ", words.Take(n)), string.Join(" ", words.Skip(n)));
        }

        static string Quote(string s) => string.IsNullOrEmpty(s) ? "" : $" \"{s}\"";
        static string TextOf(Graphic g) => g is TMP_Text t ? t.text : null;

        // ---- matching ----

        static Selectable Find(IEnumerable<Selectable> candidates, string wanted, bool exactOnly = false)
        {
            var list = candidates.ToList();
            var exact = list.FirstOrDefault(s => Same(s.name, wanted) || Same(Label(s), wanted) || Same(s.transform.parent?.name, wanted)
                || s is TMP_InputField f && Same(Plain(TextOf(f.placeholder)), wanted));
            if (exact != null || exactOnly) return exact;
            return list.FirstOrDefault(s => Contains(s.name, wanted) || Contains(Label(s), wanted)
                || s is TMP_InputField f && Contains(Plain(TextOf(f.placeholder)), wanted));
        }

        static bool Same(string a, string b) => a != null && string.Equals(Plain(a), b.Trim(), StringComparison.OrdinalIgnoreCase);
        static bool Contains(string a, string b) => !string.IsNullOrEmpty(a) && Plain(a).Contains(b.Trim(), StringComparison.OrdinalIgnoreCase);

        // The text a player reads on a control: its first visible label below it.
        static string Label(Selectable s)
        {
            foreach (var t in s.GetComponentsInChildren<TMP_Text>())
            {
                if (s is TMP_InputField f && (t == f.textComponent || t == f.placeholder)) continue;
                if (t.GetComponentInParent<Selectable>() != s) continue;
                string plain = Plain(t.text);
                if (plain.Length > 0) return plain;
            }
            return null;
        }

        // ---- visibility ----

        static IEnumerable<T> Visible<T>() where T : Selectable
        {
            Selectable[] all;
            lock (Selectable.s_All) all = Selectable.s_All.ToArray();
            return all.OfType<T>().Where(s => IsVisible(s));
        }

        // Active and enabled, under no disabled canvas, and not faded out by a CanvasGroup.
        static bool IsVisible(Behaviour b)
        {
            // Unlike what a Unity player actually shows, masks, clipping, graphic colours other
            // than a text's own alpha, and positions off screen are not checked here, so a control
            // scrolled or moved out of view still counts as visible.
            if (!b || !b.isActiveAndEnabled) return false;
            if (b is TMP_Text text && text.color.a <= 0f) return false;
            bool groupsDone = false;
            for (var t = b.transform; t != null; t = t.parent)
            {
                var canvas = t.GetComponent<Canvas>();
                if (canvas != null && !canvas.enabled) return false;
                if (groupsDone) continue;
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (g.alpha <= 0f) return false;
                    groupsDone |= g.ignoreParentGroups;
                }
            }
            return true;
        }

        // ---- printing ----

        static readonly Regex s_Tags = new(@"<[^<>]{1,64}>", RegexOptions.Compiled);
        static readonly Regex s_Space = new(@"[ \t]+", RegexOptions.Compiled);

        static string Plain(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            s = s_Tags.Replace(s, "").Replace("\r", "");
            var lines = s.Split('\n').Select(l => s_Space.Replace(l, " ").Trim()).Where(l => l.Length > 0);
            return string.Join(" / ", lines);
        }

        static void OnFrameEnded()
        {
            var o = s_Out;
            if (o == null) return;
            s_Frame++;
            var printed = new HashSet<string>();
            var seen = new HashSet<object>();

            TMP_Text[] texts;
            lock (TMP_Text.s_All) texts = TMP_Text.s_All.ToArray();
            foreach (var t in texts)
            {
                if (t is TextMeshPro) continue;   // 3D world text is not screen UI
                Show(o, t, IsVisible(t) ? TextLine(t) : null, seen, printed);
            }
            // Fields and dropdowns without a text component show their own value.
            Selectable[] selectables;
            lock (Selectable.s_All) selectables = Selectable.s_All.ToArray();
            foreach (var s in selectables)
            {
                string line = null;
                if (s is TMP_InputField f && !f.textComponent && IsVisible(f) && f.text.Length > 0)
                    line = $"[{f.name} field] {Plain(f.text)}";
                else if (s is TMP_Dropdown d && !d.captionText && IsVisible(d) && d.value >= 0 && d.value < d.options.Count)
                    line = $"[{d.name} dropdown] {Plain(d.options[d.value].text)}";
                else if (s is not TMP_InputField && s is not TMP_Dropdown) continue;
                Show(o, s, line, seen, printed);
            }
            // Forget objects that disappeared, so they print again when they come back.
            foreach (var key in s_Shown.Keys.Where(k => !seen.Contains(k)).ToList()) s_Shown.Remove(key);
            o.Flush();
        }

        sealed class Shown { public string Line; public int WindowStart, Count; }

        // At most this many prints per object per window of frames; a text that changes every frame
        // (a timer, a meter) then prints its latest value once the window has passed.
        const int WindowFrames = 60, PrintsPerWindow = 5;

        static void Show(TextWriter o, object key, string line, HashSet<object> seen, HashSet<string> printed)
        {
            if (line == null) return;
            seen.Add(key);
            if (!s_Shown.TryGetValue(key, out var shown)) s_Shown[key] = shown = new Shown { WindowStart = s_Frame };
            else if (shown.Line == line) return;
            if (s_Frame - shown.WindowStart >= WindowFrames) { shown.WindowStart = s_Frame; shown.Count = 0; }
            if (shown.Count >= PrintsPerWindow) return;
            shown.Line = line;
            if (line.EndsWith("] ") || !printed.Add(line)) return;
            shown.Count++;
            o.WriteLine(line);
        }

        // "[Name] text", naming the control a label belongs to: "[Solo button] Play solo".
        static string TextLine(TMP_Text t)
        {
            string text = Plain(t.text);
            var owner = t.GetComponentInParent<Selectable>();
            string name = t.name;
            switch (owner)
            {
                case Button b: name = b.name + " button" + (b.IsInteractable() ? "" : ", disabled"); break;
                case Toggle g: name = g.name + " toggle: " + (g.isOn ? "on" : "off"); break;
                case TMP_InputField f when t == f.placeholder:
                    if (f.text.Length > 0) return null;
                    name = f.name + " field, empty"; break;
                case TMP_InputField f: name = f.name + " field"; break;
                case TMP_Dropdown d: name = d.name + " dropdown"; break;
                case Slider s: name = s.name + " slider"; break;
            }
            return $"[{name}] {text}";
        }
    }
}
