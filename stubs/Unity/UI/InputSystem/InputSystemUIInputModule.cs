// Stand-in for the Unity Input System (UI): the UI input module holds its actions asset; it drives no pointer.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        [SerializeField] InputActionAsset m_ActionsAsset;

        public InputActionAsset actionsAsset { get => m_ActionsAsset; set => m_ActionsAsset = value; }

        // A "UI" map with the usual default bindings.
        public void AssignDefaultActions()
        {
            // Unity's default UI map also has RightClick, MiddleClick, TrackedDevicePosition and
            // TrackedDeviceOrientation actions; this stub leaves them out, so only the six actions
            // added below exist.
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            asset.name = "DefaultInputActions";
            var ui = asset.AddActionMap("UI");
            var navigate = ui.AddAction("Navigate", InputActionType.PassThrough);
            navigate.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
            navigate.AddBinding("<Gamepad>/leftStick");
            navigate.AddBinding("<Gamepad>/dpad");
            var submit = ui.AddAction("Submit", InputActionType.Button, "<Keyboard>/enter");
            submit.AddBinding("<Gamepad>/buttonSouth");
            var cancel = ui.AddAction("Cancel", InputActionType.Button, "<Keyboard>/escape");
            cancel.AddBinding("<Gamepad>/buttonEast");
            ui.AddAction("Point", InputActionType.PassThrough, "<Mouse>/position");
            ui.AddAction("Click", InputActionType.PassThrough, "<Mouse>/leftButton");
            ui.AddAction("ScrollWheel", InputActionType.PassThrough, "<Mouse>/scroll");
            m_ActionsAsset = asset;
            if (isActiveAndEnabled) ui.Enable();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_ActionsAsset) m_ActionsAsset.FindActionMap("UI")?.Enable();
        }

        protected override void OnDisable()
        {
            if (m_ActionsAsset) m_ActionsAsset.FindActionMap("UI")?.Disable();
            base.OnDisable();
        }
    }
}
