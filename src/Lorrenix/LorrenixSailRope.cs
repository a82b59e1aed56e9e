/*
 * Drives a sail rope control: hauling raises `ship.sail.value` through
 * `LorrenixMechanismRules.SailPull`, and on the server an untied rope that nobody occupies lets
 * the sail pay out each frame while the session is not transitioning. Every frame, the sail value
 * clamped to 0–1 scales and moves the canvas, grows the gathered bundle as the canvas shrinks, and
 * draws a three-point running rope from this control to the top edge of the canvas.
 */
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Lorrenix
{
    [PreserveAttribute]
    public sealed class LorrenixSailRope : LorrenixRopeControl
    {
        public Transform canvas, gathered;
        public LineRenderer runningRope;
        public override string LeaveNoun => "sail rope";
        protected override bool Available
        {
            // The rope counts as available only when the ship carries a `LorrenixEquipmentRig`
            // whose `HasSail` is true.
            get { return ship && ship.GetComponent<LorrenixEquipmentRig>() is { HasSail: true }; }
        }

        protected override void Haul() { ship.sail.value = LorrenixMechanismRules.SailPull(ship.sail.value); }

        protected override void Update()
        {
            base.Update();
            if (!ship) return;
            var session = LorrenixSessionState.Current;
            if (isServer && !tied.value && !IsOccupied && session && !session.IsTransitioning)
                ship.sail.value = LorrenixMechanismRules.Payout(ship.sail.value, Time.deltaTime);
            float amount = Mathf.Clamp01(ship.sail.value);
            if (canvas)
            {
                // At amount 0.5 the canvas is 1.4 tall and sits at 5.7. At amount 0 the 0.08 floor
                // leaves a thin strip visible.
                canvas.localScale = new Vector3(4, Mathf.Max(0.08f, 2.8f * amount), 0.06f);
                canvas.localPosition = new Vector3(0, 6.4f - 1.4f * amount, 1.5f);
            }
            if (gathered) gathered.localScale = new Vector3(4, 0.1f + 0.35f * (1f - amount), 0.25f);
            if (runningRope && canvas)
            {
                runningRope.positionCount = 3;
                runningRope.SetPosition(0, transform.position);
                runningRope.SetPosition(1, canvas.parent.TransformPoint(new Vector3(-1.1f, 6.5f, 1.5f)));
                runningRope.SetPosition(2, canvas.position + canvas.up * canvas.localScale.y * 0.5f);
            }
        }
    }
}
