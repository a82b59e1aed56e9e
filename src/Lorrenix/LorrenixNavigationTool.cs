/*
 * Held navigation instruments and the rules behind their readouts. LorrenixNavigationTool cycles a
 * synced setting on each instant interaction, and LorrenixNavigation reads that setting to choose
 * what to show. LorrenixNavigationRules holds the detour points, delivery targets, receiving box,
 * bearing maths and chart scaling.
 */
using UnityEngine;
using Interaction; using PurrNet;
namespace Lorrenix
{
    public sealed class LorrenixNavigationTool : HeldItemInteraction
    {
        public SyncVar<int> setting = new();
        private LorrenixItem instrument;
        protected override void Awake() { base.Awake(); instrument = GetComponent<LorrenixItem>(); }
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override InteractionMode Mode => InteractionMode.Instant;
        public override int RequiredHands => 1;
        public override string Prompt => instrument && instrument.definition ? instrument.definition.kind switch
        {
            LorrenixItemKind.Compass => "Compass · next target (delivery / treasure / rescue)",
            LorrenixItemKind.Map => "Route map · open / fold",
            _ => "Spyglass · raise / lower"
        } : "Use navigation tool";
        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            // Unpaid instruments and items without a definition are refused with an ownership
            // message.
            if (!instrument || !instrument.definition || instrument.Unpaid) { reason = "This instrument is not owned."; return false; }
            return true;
        }
        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Only the server changes the setting, re-checking eligibility first; the SyncVar then
            // carries it to clients.
            if (!isServer || !CanInteractWith(player, out _)) return;
            // A compass cycles 0 → 1 → 2 → 0 (delivery, treasure, rescue); map and spyglass toggle
            // between 0 and 1.
            setting.value = (setting.value + 1) % (instrument.definition.kind == LorrenixItemKind.Compass ? 3 : 2);
        }
    }
    public static class LorrenixNavigationRules
    {
        public static readonly Vector2[] Detours = { new(-105, 245), new(110, 495), new(-100, 660) };
        public static Vector3 DeliveryTarget(float destination, bool aboard) => aboard ? new Vector3(0, 0, destination - 10) : new Vector3(8, 0, destination);
        /// <summary>
        /// Box around the dock at x 8: x 4.5..12, y 0.4..4, z within 6 of the destination, so
        /// destination 800 accepts z strictly between 794 and 806.
        /// </summary>
        public static bool InReceivingArea(Vector3 point, float destination) =>
            point.x > 4.5f && point.x < 12 && point.z > destination - 6 && point.z < destination + 6 && point.y > .4f && point.y < 4;
        /// <summary>
        /// Atan2(dx, dz) makes +z 0° and +x 90°; Repeat folds negatives, so a target due -x gives
        /// -90 → 270.
        /// </summary>
        public static float Bearing(Vector3 origin, Vector3 target) => Mathf.Repeat(Mathf.Atan2(target.x - origin.x, target.z - origin.z) * Mathf.Rad2Deg, 360);
        public static float RelativeBearing(float heading, float bearing) => Mathf.DeltaAngle(heading, bearing);
        /// <summary>
        /// Max(1, …) keeps a zero or negative destination from dividing by zero or flipping the
        /// chart.
        /// </summary>
        public static Vector2 ChartPosition(Vector3 position, float destination) => new(position.x / 200f, position.z / Mathf.Max(1, destination));
    }
}
