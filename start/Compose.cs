// Helpers for the compositions: objects, plain UI controls, serialized fields set as Unity's serializer would.
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Start
{
    /// <summary>
    /// Extension and factory helpers that build scene objects in code. Set and Add return their
    /// target, so a component can be created and wired in one chain.
    /// </summary>
    static class Compose
    {
        /// <summary>
        /// Instance fields of any visibility; statics are left out, so a static with the same name
        /// is never set or filled.
        /// </summary>
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // Sets a serialized field by name (private [SerializeField] ones included), as the deserializer does.
        public static T Set<T>(this T target, string field, object value) where T : class
        {
            // Walks from the runtime type up through its base classes with DeclaredOnly, because a
            // private field declared on a base class is not found when looking it up on the
            // derived type. The first, most derived match wins if a name repeats.
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var info = type.GetField(field, Fields | BindingFlags.DeclaredOnly);
                if (info == null) continue;
                // FieldInfo.SetValue throws when value cannot be assigned to the field's type, so
                // a wrong value fails here, while the scene is being composed.
                info.SetValue(target, value);
                return target;
            }
            // Reached only when no type in the chain declares the name, so a misspelt or renamed
            // field name fails at once instead of being ignored.
            throw new MissingFieldException(target.GetType().Name, field);
        }

        // Adds a component whose serialized arrays, lists and [Serializable] objects are never null, as after deserialization.
        public static T Add<T>(this GameObject go) where T : Component
        {
            // An existing component of T is reused rather than duplicated, so a second Add for a
            // type the object already has returns that same instance. Unity's overloaded ! also
            // treats a destroyed component as missing.
            var component = go.GetComponent<T>();
            if (!component) component = go.AddComponent<T>();
            // Only types outside the assembly that declares Component are walked. Engine types'
            // own fields are left alone, while fields of game types and of UI package types are
            // filled.
            for (var type = component.GetType(); type != null && type.Assembly != typeof(Component).Assembly; type = type.BaseType)
                foreach (var info in type.GetFields(Fields | BindingFlags.DeclaredOnly))
                {
                    // Static, readonly and already assigned fields are skipped, so a value given
                    // by a field initializer is kept.
                    if (info.IsStatic || info.IsInitOnly || info.GetValue(component) != null) continue;
                    // A non-public field counts only with [SerializeField], the same rule Unity's
                    // serializer uses to pick fields.
                    if (!info.IsPublic && info.GetCustomAttribute<SerializeField>() == null) continue;
                    var t = info.FieldType;
                    // An array gets a zero-length array of its element type, e.g. Transform[]
                    // becomes new Transform[0]. A List<T> gets a new empty list, and a
                    // non-abstract [Serializable] class with a public parameterless constructor
                    // gets a fresh instance. Strings, UnityEngine.Object references and other
                    // types stay null, and a fresh instance's own fields are not filled in turn.
                    if (t.IsArray) info.SetValue(component, Array.CreateInstance(t.GetElementType(), 0));
                    else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) info.SetValue(component, Activator.CreateInstance(t));
                    else if (!t.IsAbstract && !typeof(UnityEngine.Object).IsAssignableFrom(t) && t.IsClass && t != typeof(string)
                             && (t.Attributes & TypeAttributes.Serializable) != 0 && t.GetConstructor(Type.EmptyTypes) != null)
                        info.SetValue(component, Activator.CreateInstance(t));
                }
            return component;
        }

        /// <summary>
        /// Go builds a plain object with a Transform and Ui one with a RectTransform, which UI
        /// components and layout need from the start; both then pass through Place.
        /// </summary>
        public static GameObject Go(string name, Transform parent = null, bool active = true) => Place(new GameObject(name), parent, active);

        public static GameObject Ui(string name, Transform parent = null, bool active = true) =>
            Place(new GameObject(name, typeof(RectTransform)), parent, active);

        static GameObject Place(GameObject go, Transform parent, bool active)
        {
            // SetParent with worldPositionStays false keeps the local position, rotation and
            // scale, so a new child sits at its parent's origin. A null parent leaves the object
            // at the scene root.
            if (parent) go.transform.SetParent(parent, false);
            // Deactivation comes after parenting and only when asked for. Components added to an
            // inactive object are not woken until it is activated.
            if (!active) go.SetActive(false);
            return go;
        }

        public static GameObject Canvas(string name, int order = 0)
        {
            var go = Ui(name);
            // The canvas is a root object; sortingOrder decides which canvas draws over another,
            // higher on top, e.g. 5 over a default 0.
            go.Add<Canvas>().sortingOrder = order;
            return go;
        }

        public static TMP_Text Text(Transform parent, string name, string text = "")
        {
            // The label is a child named by name and stretches nothing; it only carries the given
            // text, empty by default.
            var label = Ui(name, parent).Add<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        public static Button Button(Transform parent, string name, string label = null)
        {
            var go = Ui(name, parent);
            // The Image is the control's graphic, which UI raycasts need to hit the control. label
            // falls back to the object's name only when it is null, so an empty string gives an
            // empty label.
            go.Add<Image>();
            var button = go.Add<Button>();
            Text(go.transform, "Label", label ?? name);
            return button;
        }

        public static TMP_InputField Field(Transform parent, string name, string placeholder)
        {
            var go = Ui(name, parent);
            go.Add<Image>();
            var field = go.Add<TMP_InputField>();
            // Both texts are children of the field: textComponent shows what is typed and
            // placeholder the hint.
            field.textComponent = Text(go.transform, "Text");
            field.placeholder = Text(go.transform, "Placeholder", placeholder);
            return field;
        }

        public static TMP_Dropdown Dropdown(Transform parent, string name, params string[] options)
        {
            var go = Ui(name, parent);
            go.Add<Image>();
            var dropdown = go.Add<TMP_Dropdown>();
            dropdown.captionText = Text(go.transform, "Label");
            // Options are added in the given order, and RefreshShownValue puts the selected one,
            // index 0 by default, into the caption at once.
            dropdown.AddOptions(new List<string>(options));
            dropdown.RefreshShownValue();
            return dropdown;
        }

        public static Slider Slider(Transform parent, string name, float min = 0, float max = 1)
        {
            var slider = Ui(name, parent).Add<Slider>();
            slider.minValue = min;
            slider.maxValue = max;
            return slider;
        }

        public static Toggle Toggle(Transform parent, string name, string label = null)
        {
            var go = Ui(name, parent);
            go.Add<Image>();
            var toggle = go.Add<Toggle>();
            Text(go.transform, "Label", label ?? name);
            return toggle;
        }

        // One asset with the maps and actions the game looks up: Player, Spectator and UI.
        public static InputActionAsset Actions()
        {
            // Each call builds a new asset in memory, so callers that must share the same actions
            // have to keep the returned instance.
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            asset.name = "ProjectS Input";
            var player = asset.AddActionMap("Player");
            // Move has no binding of its own; the 2D vector composite from Vector gives it W, S, A
            // and D as up, down, left and right.
            Vector(player.AddAction("Move", InputActionType.Value), "w", "s", "a", "d");
            player.AddAction("Look", InputActionType.Value, "<Mouse>/delta", groups: KM);
            player.AddAction("Jump", InputActionType.Button, "<Keyboard>/space", groups: KM);
            player.AddAction("Sprint", InputActionType.Button, "<Keyboard>/leftShift", groups: KM);
            player.AddAction("Crouch", InputActionType.Button, "<Keyboard>/leftCtrl", groups: KM);
            player.AddAction("EmoteWheel", InputActionType.Button, "<Keyboard>/e", groups: KM);
            player.AddAction("Mark", InputActionType.Button, "<Mouse>/middleButton", groups: KM);
            player.AddAction("PushToTalk", InputActionType.Button, "<Keyboard>/v", groups: KM);
            player.AddAction("MainInteract", InputActionType.Button, "<Mouse>/leftButton", groups: KM);
            player.AddAction("SecondaryInteract", InputActionType.Button, "<Mouse>/rightButton", groups: KM);
            player.AddAction("DropItem", InputActionType.Button, "<Keyboard>/q", groups: KM);
            player.AddAction("ReleaseItem", InputActionType.Button, "<Keyboard>/g", groups: KM);
            player.AddAction("Holster", InputActionType.Button, "<Keyboard>/h", groups: KM);
            player.AddAction("Reload", InputActionType.Button, "<Keyboard>/r", groups: KM);
            player.AddAction("SecureCargo", InputActionType.Button, "<Keyboard>/f", groups: KM);
            player.AddAction("SlotScroll", InputActionType.Value, "<Mouse>/scroll/y", groups: KM);
            // Slot1 to Slot4 bind to the number keys, e.g. i = 3 gives action Slot3 on
            // <Keyboard>/3.
            for (int i = 1; i <= 4; i++) player.AddAction("Slot" + i, InputActionType.Button, "<Keyboard>/" + i, groups: KM);
            var spectator = asset.AddActionMap("Spectator");
            Vector(spectator.AddAction("Move", InputActionType.Value), "w", "s", "a", "d");
            spectator.AddAction("Look", InputActionType.Value, "<Mouse>/delta", groups: KM);
            spectator.AddAction("Ascend", InputActionType.Button, "<Keyboard>/e", groups: KM);
            spectator.AddAction("Descend", InputActionType.Button, "<Keyboard>/q", groups: KM);
            spectator.AddAction("Boost", InputActionType.Button, "<Keyboard>/leftShift", groups: KM);
            spectator.AddAction("Speed", InputActionType.Value, "<Mouse>/scroll/y", groups: KM);
            spectator.AddAction("CycleTarget", InputActionType.Button, "<Mouse>/leftButton", groups: KM);
            spectator.AddAction("PreviousTarget", InputActionType.Button, "<Mouse>/rightButton", groups: KM);
            spectator.AddAction("SwitchView", InputActionType.Button, "<Keyboard>/f", groups: KM);
            var ui = asset.AddActionMap("UI");
            // UI Navigate uses the arrow keys instead of W, S, A and D. Like Point and Click it is
            // PassThrough, so it reports each control change instead of a button's press phases.
            Vector(ui.AddAction("Navigate", InputActionType.PassThrough), "upArrow", "downArrow", "leftArrow", "rightArrow");
            ui.AddAction("Submit", InputActionType.Button, "<Keyboard>/enter", groups: KM);
            ui.AddAction("Cancel", InputActionType.Button, "<Keyboard>/escape", groups: KM);
            ui.AddAction("Point", InputActionType.PassThrough, "<Mouse>/position", groups: KM);
            ui.AddAction("Click", InputActionType.PassThrough, "<Mouse>/leftButton", groups: KM);
            return asset;
        }

        /// <summary>
        /// Each part of the composite binds to &lt;Keyboard&gt;/ plus the given key name and
        /// carries the KM group, like the single bindings.
        /// </summary>
        static void Vector(InputAction action, string up, string down, string left, string right) =>
            action.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/" + up, KM).With("Down", "<Keyboard>/" + down, KM)
                .With("Left", "<Keyboard>/" + left, KM).With("Right", "<Keyboard>/" + right, KM);

        // The control scheme group that the prompts look a key's label up by.
        const string KM = "Keyboard&Mouse";
    }
}
