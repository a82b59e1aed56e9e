using PurrNet;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Scripting;

namespace Lorrenix
{
    // The existing server wheel is the only mechanical authority. A player grips the mounted wheel;
    // pointer drag uses raw relative Look motion and the wheel's visible angle is presentation only.
    [Preserve]
    public sealed class LorrenixWheel : LorrenixHandControl
    {
        public Transform wheel, rudder;
        public SyncVar<float> angle = new(0);
        double lastTurn = -10;
        float presented, nextSend, pending;
        public override string LeaveNoun => "wheel";
        public override string Prompt => "Hold to grip wheel";
        public override string ControlHint => "Hold Main · drag to steer · release to let go";
        /// <summary>
        /// Vertical look is passed through while gripping; horizontal look is taken by the wheel.
        /// </summary>
        public override Vector2 FilterLook(Vector2 input) => new(0, input.y);

        protected override void Operate(Player.PlayerMotor motor)
        {
            // On release, any unsent motion is flushed before leaving so the last bit of the turn
            // is not lost.
            if (!motor.GetAction("MainInteract").IsPressed())
            {
                if (Mathf.Abs(pending) > .01f) { if (Time.unscaledTime < nextSend) return; TurnServerRpc(pending); }
                pending = 0;
                ExitServerRpc();
                return;
            }
            var action = motor.GetAction("Look");
            var look = action.ReadValue<Vector2>();
            // Pointer deltas are already per-frame, so they are only scaled; stick input is a rate
            // of 180 degrees per second times frame time.
            float delta = action.activeControl?.device is Pointer ? look.x * .7f : look.x * 180 * Time.deltaTime;
            pending += delta;
            // Present the wheel immediately on the driver; observers get bounded authority
            // updates at most every 50ms. Relative pointer motion is never used as an absolute angle.
            presented = LorrenixMechanismRules.Wheel(presented, delta);
            // Motion sent is whatever piled up since the last send, so nothing is lost between
            // sends.
            if (Time.unscaledTime >= nextSend) { TurnServerRpc(pending); pending = 0; nextSend = Time.unscaledTime + .05f; }
        }
        [ServerRpc(requireOwnership: false)]
        void TurnServerRpc(float delta, RPCInfo info = default)
        {
            // A cumulative bounded authority update, applied at most every 45ms.
            if (!Authorized(info) || !float.IsFinite(delta) || LorrenixWater.Seconds - lastTurn < .045) return;
            lastTurn = LorrenixWater.Seconds;
            // Each update moves the wheel by at most 13.5 degrees, which bounds how fast any
            // client can spin it.
            angle.value = LorrenixMechanismRules.Wheel(angle.value, Mathf.Clamp(delta, -13.5f, 13.5f));
            // Steering is the wheel angle divided by 270, so 270 degrees gives full steering of 1;
            // small corrections don't creak.
            ship.Steering = angle.value / LorrenixMechanismRules.WheelLimit; if (Mathf.Abs(delta) > .5f) CreakObserversRpc();
        }
        [ObserversRpc(runLocally: true, requireServer: true)]
        void CreakObserversRpc() => LorrenixMechanismAudio.Emit(transform.position, "Wheel");
        [ServerRpc(requireOwnership: false)]
        void ExitServerRpc(RPCInfo info = default) { if (Authorized(info)) ServerExit(Controller); }

        void LateUpdate()
        {
            var controller = Controller;
            // Observers ease toward the synced angle; the driver creeps at 20 degrees per second,
            // so its own immediate local turn is not snapped back.
            if (!controller || !controller.IsLocallyControlled)
                presented = Mathf.Lerp(presented, angle.value, 1 - Mathf.Exp(-18 * Time.deltaTime));
            else presented = Mathf.MoveTowards(presented, angle.value, 20 * Time.deltaTime);
            if (wheel) wheel.localRotation = Quaternion.Euler(0, 0, -presented);
            // Rudder shows the authoritative angle: 270 degrees of wheel gives 30 degrees of
            // rudder.
            if (rudder) rudder.localRotation = Quaternion.Euler(0, angle.value / LorrenixMechanismRules.WheelLimit * 30, 0);
        }
        // Hub return is a deliberate round reset.
        public void ResetForHub() { if (isServer) { angle.value = 0; ship.Steering = 0; } }
    }
}
