/*
 * Handles a player's bare-handed punches and pushes, and glove punches. The owner calls TryPunch
 * or TryPush, which animates the swing at once and sends StrikeServerRpc. The server rechecks
 * cooldowns and aim, broadcasts the pose and queues an Impact, which Update resolves once its
 * contact time arrives. ServerStrike takes the nearest collider that is not the attacker's own and
 * then knocks the target down, puts a guest to sleep, counts corpse limb hits or applies combo
 * damage. LateUpdate poses each arm from a per-hand start time that StartHands sets. Cooldowns are
 * kept twice: local copies for prediction and server copies that decide.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Transports;
using Player;
using Interaction;
using Physical;
using UnityEngine;
using System.Collections.Generic;

namespace DwarfInn
{
    // Predicted unarmed combat: simultaneous punch/push and a server-owned combo window.
    // Owner animates instantly; the server damages the struck target NetworkHealth
    // regardless of that target's ownership.
    [DefaultExecutionOrder(10010)]
    public sealed partial class InnUnarmedCombat : NetworkBehaviour
    {
        public const float ComboWindow = 2.5f;
        public const int MinimumComboDamage = 7;
        public const int MaximumComboDamage = 12;
        public const int CorpseHitsToSever = 10;

        /// <summary>
        /// Per-hand punch ready times, index 0 for the left hand and 1 for the right; the local
        /// array only gates prediction, and the server array decides.
        /// </summary>
        private readonly float[] localPunchReadyAt = new float[2];
        private readonly float[] serverPunchReadyAt = new float[2];

        /// <summary>
        /// True only while ServerStrike's ServerApplyDamage call runs, so code reached from that
        /// call can tell the damage came from a fist; the finally block clears it even if the call
        /// throws.
        /// </summary>
        public static bool ApplyingFistDamage { get; private set; }

        /// <summary>
        /// Example: previous 7 with 1s elapsed gives 8; previous 12 gives 12 (capped); any previous
        /// after 3s gives 7; a starting combo of 0 gives 7 because it is below the minimum.
        /// </summary>
        public static int NextCombo(int previous, float elapsed) =>
            elapsed <= ComboWindow && previous >= MinimumComboDamage
                ? Mathf.Min(previous + 1, MaximumComboDamage)
                : MinimumComboDamage;

        /// <summary>
        /// Negative counts clamp to 0 before adding one, and the result caps at CorpseHitsToSever:
        /// 9 gives 10, 10 stays 10, -3 gives 1.
        /// </summary>
        public static int NextCorpseHitCount(int previous) =>
            Mathf.Min(CorpseHitsToSever, Mathf.Max(0, previous) + 1);

        private const float Reach = 2.3f;
        private const float Cooldown = 0.28f;
        public const float PunchCooldown = 0.25f;

        /// <summary>
        /// -100 puts each swing far in the past, so its age exceeds Cooldown and the hand counts as
        /// idle.
        /// </summary>
        private float[] handStartedAt = { -100f, -100f };
        private Vector3[] handAim = new Vector3[2];
        private bool[] handPush = new bool[2];
        private readonly List<Impact> impacts = new List<Impact>();
        /// <summary>
        /// Starts far in the past so the first landed punch is outside ComboWindow and begins at
        /// MinimumComboDamage.
        /// </summary>
        private float lastLandedAt = -100f;
        /// <summary>
        /// Blow counts per corpse and per limb region, kept only on the server by
        /// ServerCorpsePunch.
        /// </summary>
        private readonly Dictionary<NetworkHealth, Dictionary<DismembermentRegion,int>> corpseHits = new Dictionary<NetworkHealth,Dictionary<DismembermentRegion,int>>();
        /// <summary>
        /// A strike waiting for its contact time; Root is the attacker's position at request time,
        /// so Update can shift Origin by how far the attacker has moved since.
        /// </summary>
        public struct Impact : IPurrEquatable<Impact>, IDuplicate<Impact>
        {
            public float At; public bool Push; public BoxingGloveInteraction Glove; public Vector3 Origin, Direction, Root;

            public bool PurrEquals(Impact other) =>
                other.At == At && other.Push == Push && other.Glove == Glove && other.Origin == Origin && other.Direction == Direction && other.Root == Root;

            /// <summary>
            /// Struct assignment copies At and the vectors; Push and Glove are then passed through
            /// PurrCopy.
            /// </summary>
            public Impact Duplicate()
            {
                Impact copy = this;
                copy.Push = PurrCopy<bool>.Duplicate(ref Push);
                copy.Glove = PurrCopy<BoxingGloveInteraction>.Duplicate(ref Glove);
                return copy;
            }
        }

        /// <summary>
        /// Caches sibling components; the arm helpers made here may be rebuilt by ResolveArms if
        /// their hand was not found.
        /// </summary>
        private void Awake() { _interactions = GetComponent<InteractionController>(); _player = GetComponent<NetworkPlayer>(); _presentation = GetComponent<PlayerPresentation>(); leftArm = new InnCombatPose.Arm(transform, "Left", -1f); rightArm = new InnCombatPose.Arm(transform, "Right", 1f); }
        private InteractionController _interactions; private NetworkPlayer _player; private PlayerPresentation _presentation;
        private float localReadyAt, serverReadyAt, comboShownAt; private int combo, comboShown;
        private GUIStyle comboStyle, comboShadow;
        private Transform pickupVisual; private Vector3 pickupStart; private Quaternion pickupStartRotation; private float pickupStartedAt;

        [ObserversRpc(runLocally:true, bufferLast:false, channel:Channel.ReliableOrdered)]
        private void StrikePoseObserversRpc(byte action, Vector3 aim, double tick)
        {
            // Hands start 'lagSeconds' seconds into the swing, so a late RPC stays in step with
            // the server. For example, a 3-tick gap at a tickDelta of 0.02 gives 0.06s. Negative
            // gaps clamp to 0.
            if (isOwner) return; // Predicted at click time; do not replay the owner late.
            float lagSeconds = networkManager && networkManager.tickModule != null
                ? Mathf.Max(0f,(float)((networkManager.tickModule.syncedPreciseTick - tick)*networkManager.tickModule.tickDelta)) : 0f;
            // Wire encoding: 2 is a push, 1 a right punch, any other value a left punch.
            StartHands(action == 2 ? PlayerVisualAction.Push :
                action == 1 ? PlayerVisualAction.PunchRight : PlayerVisualAction.PunchLeft, aim, lagSeconds);
        }
        /// <summary>
        /// Dropping queued impacts keeps a strike from landing after the component is disabled; the
        /// hands and pose ownership are reset with them.
        /// </summary>
        private void OnDisable() { impacts.Clear(); handStartedAt[0] = handStartedAt[1] = -100f; pendingImpact = false; anticipation = EmptyHandAction.None;
            pickupVisual = null; leftArm?.ResetStretch(); rightArm?.ResetStretch(); ResetCombatPose(); }
        /// <summary>
        /// A punch needs either hand free of cooldown, while a push needs both.
        /// </summary>
        public bool LocalActionReady => LocalHandReady(false) || LocalHandReady(true);
        public bool LocalPushReady => LocalHandReady(false) && LocalHandReady(true);
        public void SetInputAnticipation(EmptyHandAction action) { anticipation = action; }

        /// <summary>
        /// Owner-only push; it sets only the shared localReadyAt, which LocalHandReady checks for
        /// both hands, so neither hand can punch until it runs out.
        /// </summary>
        public bool TryPush()
        {
            if (!isOwner || !_interactions || !_interactions.HandsFree || _interactions.ActiveInteraction ||
                !_interactions.CanStartInteraction || !LocalPushReady) return false;
            localReadyAt = Time.time + Cooldown;
            PlayLocal(PlayerVisualAction.Push); Ray aim = _interactions.AimRay;
            StrikeServerRpc((byte)2, aim.origin, aim.direction);
            return true;
        }

        /// <summary>
        /// Owner-side mirror of the server's timers: a hand is ready once its own punch cooldown
        /// and the shared push cooldown have both run out.
        /// </summary>
        public bool LocalHandReady(bool right) =>
            Time.time >= localReadyAt && Time.time >= localPunchReadyAt[right ? 1 : 0];

        /// <summary>Owner: throw a punch with one hand, predicted at once and confirmed by the server.</summary>
        public bool TryPunch(bool right = false)
        {
            if (!isOwner || !_interactions || !_interactions.HandsFree || _interactions.ActiveInteraction ||
                !_interactions.CanStartInteraction || !LocalHandReady(right)) return false;
            int hand = right ? 1 : 0;
            // Only this hand's timer is set, so the other hand can punch straight away and the
            // hands can alternate.
            localPunchReadyAt[hand] = Time.time + PunchCooldown;
            PlayLocal(right ? PlayerVisualAction.PunchRight : PlayerVisualAction.PunchLeft); Ray aim = _interactions.AimRay;
            // Wire encoding: 0 for a left punch, 1 for a right one.
            StrikeServerRpc((byte)hand, aim.origin, aim.direction);
            return true;
        }

        /// <summary>
        /// Starts the predicted swing at once; predictedRevision records the visual-action revision
        /// the server's replicated action should carry next.
        /// </summary>
        public void PlayLocal(PlayerVisualAction action)
        {
            localAction = action; anticipation = EmptyHandAction.None; localActionAt = Time.time;
            localAim = _interactions ? _interactions.AimRay.direction : transform.forward;
            StartHands(action, localAim); predictedRevision = (ushort)(_player.VisualActionRevision + 1); hasPredictedAction = true;
        }

        /// <summary>
        /// Records where the picked-up item's visual starts so LateUpdate can blend it from there
        /// into its held pose.
        /// </summary>
        public void BeginPickupReturn(PhysicalItem item)
        {
            if (!isOwner || !item || !item.Visual) return;
            pickupVisual = item.Visual; pickupStart = pickupVisual.position;
            pickupStartRotation = pickupVisual.rotation; pickupStartedAt = Time.time;
        }

        /// <summary>
        /// Returns -1 whenever no glove swing can show; non-owners use the replicated age only for
        /// a right punch, and the owner uses its own right-hand start time.
        /// </summary>
        public float GloveActionAge
        {
            get
            {
                if (!_player || _player.CurrentEmote != PlayerEmote.None || _player.IsDead ||
                    !_presentation || _presentation.IsRagdolled || !_interactions || !_interactions.HeldItem ||
                    !_interactions.HeldItem.GetComponent<BoxingGloveInteraction>()) return -1f;
                if (!isOwner)
                    return _player.CurrentVisualAction == PlayerVisualAction.PunchRight
                        ? _player.VisualActionAge : -1f;
                return Time.time - handStartedAt[1];
            }
        }

        // While gripping a glove, the right hand keeps its grip pose.
        public static bool UsesArmPose(int hand, bool holdingGlove) => !holdingGlove || hand != 1;

        private void ResetCombatPose()
        {
            RestoreHandPose(0); RestoreHandPose(1); poseOwned = false;
        }

        /// <summary>
        /// The rotation maps the glove's up axis onto the fingers and its back axis onto the palm,
        /// then the position moves back by the rotated, scaled cuff offset so the cuff lands on the
        /// wrist.
        /// </summary>
        public static Pose GlovePoseAtHand(Vector3 wrist, Vector3 fingers, Vector3 palm, Vector3 cuff, Vector3 scale)
        {
            Quaternion rotation = RigHandIKMath.AlignAxes(Vector3.up, Vector3.back, fingers, palm);
            return new Pose(wrist - rotation * Vector3.Scale(cuff, scale), rotation);
        }

        /// <summary>
        /// Each frame decides, in order: emote, ragdoll or death, pickup blend, ragdoll carry,
        /// replicated swings, anticipation pose, then active swings; an earlier case can return
        /// before later ones run.
        /// </summary>
        private void LateUpdate()
        {
            if (_player && _player.CurrentEmote != PlayerEmote.None)
            {
                anticipation = EmptyHandAction.None; handStartedAt[0] = handStartedAt[1] = -100f;
                leftPoseOwned = rightPoseOwned = poseOwned = false;
                // Syncing observedPoseRevision means the emote's revision does not start a swing
                // once the emote ends.
                observedPoseRevision = _player.VisualActionRevision; pickupVisual = null; return;
            }
            leftArm?.ResetStretch();
            // The right arm's stretch is kept while an item is held.
            if (_interactions == null || !_interactions.HeldItem) rightArm?.ResetStretch();
            if (!_player || _presentation == null || _presentation.IsRagdolled || _player.IsDead) { ResetCombatPose(); return; }
            if (pickupVisual)
            {
                // t stays 0 until ContactTime, then eases to 1 at Cooldown (0.28s), blending from
                // the recorded start to wherever the visual now sits.
                float elapsed = Time.time - pickupStartedAt;
                if (elapsed >= Cooldown) pickupVisual = null;
                else { float t = Mathf.SmoothStep(0,1,Mathf.InverseLerp(InnCombatPose.ContactTime,Cooldown,elapsed));
                    pickupVisual.SetPositionAndRotation(Vector3.Lerp(pickupStart,pickupVisual.position,t), Quaternion.Slerp(pickupStartRotation,pickupVisual.rotation,t)); }
            }
            // Bones are looked up lazily the first time LateUpdate reaches here with no left upper
            // arm.
            if (leftUpper==null) ResolveArms();
            if (_interactions) { if(_interactions.ActiveInteraction is RagdollHandle carriedHand && carriedHand.IsCarry)
                {
                    // Carrying a ragdoll holds both arms out at reach 0.75 and skips all strike
                    // posing.
                    Drive(leftUpper,leftLower,leftHand,_player.transform.rotation,-1f,0.75f);
                    Drive(rightUpper,rightLower,rightHand,_player.transform.rotation,1f,0.75f);
                    return;
                } }
            // Non-owners start a swing whenever the replicated revision changes, backdated by the
            // replicated age so they catch up.
            if (!isOwner && observedPoseRevision != _player.VisualActionRevision)
            {
                observedPoseRevision = _player.VisualActionRevision;
                StartHands(_player.CurrentVisualAction, _player.VisualActionAim, _player.VisualActionAge);
            }
            // The owner holds the anticipation pose only when no local action started within the
            // last Cooldown seconds; the other hand is released.
            if (!(isOwner && Time.time - localActionAt < Cooldown) && isOwner && anticipation != EmptyHandAction.None)
            {
                poseOwned = true;
                Quaternion frame = Quaternion.LookRotation(_interactions.AimRay.direction, _player.transform.up);
                Vector3? look = NetworkPlayer.LocalViewCamera ? NetworkPlayer.LocalViewCamera.transform.position : null;
                if (anticipation == EmptyHandAction.Left) { leftArm?.Pose(frame,-0.06f,0.25f,false,false,look,0f); leftPoseOwned=true; RestoreHandPose(1); }
                else { rightArm?.Pose(frame,-0.06f,0.25f,false,false,look,0f); rightPoseOwned=true; RestoreHandPose(0); }
                return;
            }
            bool acting = false;
            Vector3? lookTarget = isOwner && NetworkPlayer.LocalViewCamera ? NetworkPlayer.LocalViewCamera.transform.position : null;
            for (int h = 0; h < 2; h++)
            {
                float age = Time.time - handStartedAt[h];
                InnCombatPose.Arm arm = h == 0 ? leftArm : rightArm;
                // A hand poses only while its swing age is within 0 to Cooldown; outside that
                // window it is released.
                if (age < 0f || age > Cooldown) { RestoreHandPose(h); continue; }
                acting = true;
                // During a pickup, the right hand stops posing at contact so the item blend takes
                // over.
                if (h==1 && pickupVisual && age>=InnCombatPose.ContactTime) continue;
                // A near-zero aim falls back to the player's forward so LookRotation gets a usable
                // direction.
                Quaternion frame = Quaternion.LookRotation(handAim[h].sqrMagnitude > 0.001f ? handAim[h] : _player.transform.forward, _player.transform.up);
                PhysicalItem held = _interactions ? _interactions.HeldItem : null;
                bool gripsGlove = held && held.GetComponent<BoxingGloveInteraction>();
                if (!UsesArmPose(h, gripsGlove)) { RestoreHandPose(h); continue; }
                arm?.Pose(frame, InnCombatPose.Extension(age, handPush[h]), InnCombatPose.Weight(age),
                    handPush[h], false, lookTarget, age);
                if (h == 0) leftPoseOwned = true; else rightPoseOwned = true;
            }
            poseOwned = acting;
        }

        /// <summary>
        /// Only undoes what this component posed; the right hand's fingers and stretch stay
        /// untouched while an item is held.
        /// </summary>
        private void RestoreHandPose(int hand)
        {
            bool owned = hand == 0 ? leftPoseOwned : rightPoseOwned;
            if (!owned) return;
            if (hand == 0) { leftArm?.ResetFingers(); leftArm?.ResetStretch(); leftPoseOwned=false; }
            else { if (!_interactions || !_interactions.HeldItem) { rightArm?.ResetFingers(); rightArm?.ResetStretch(); } rightPoseOwned=false; }
        }

        /// <summary>
        /// Searches all children, inactive ones included, by bone name; if a name repeats, the last
        /// match wins.
        /// </summary>
        private void ResolveArms()
        {
            foreach (Transform item in GetComponentsInChildren<Transform>(true))
                switch (item.name)
                {
                    case "mixamorig:LeftArm": leftUpper = item; break;
                    case "mixamorig:LeftForeArm": leftLower = item; break;
                    case "mixamorig:LeftHand": leftHand = item; break;
                    case "mixamorig:RightArm": rightUpper = item; break;
                    case "mixamorig:RightForeArm": rightLower = item; break;
                    case "mixamorig:RightHand": rightHand = item; break;
                }
            if (leftHand && (leftArm==null || !leftArm.Hand)) leftArm = new InnCombatPose.Arm(transform,"Left",-1f);
            if (rightHand && (rightArm==null || !rightArm.Hand)) rightArm = new InnCombatPose.Arm(transform,"Right",1f);
        }

        /// <summary>
        /// With reach 0.75 the hand target sits 0.56 ahead of the shoulder, 0.12 to the side and
        /// 0.12 down; the pole out to the side and behind bends the elbow outward, and the hand
        /// turns 75% toward the frame.
        /// </summary>
        private static void Drive(Transform upper, Transform lower, Transform hand, Quaternion frame, float side, float reach)
        {
            if (!upper || !lower || !hand) return;
            Vector3 target = upper.position + frame * new Vector3(side * .12f, -.12f, .20f + reach * .48f);
            Vector3 pole = upper.position + frame * new Vector3(side * .48f, -.30f, -.12f);
            RigHandIKMath.Solve(upper, lower, hand, target, pole, reach);
            hand.rotation = Quaternion.Slerp(
                hand.rotation,
                frame * Quaternion.Euler(0f, side * 12f, 0f),
                reach
            );
        }

        private bool pendingImpact, pendingPush;
        private Vector3 pendingOrigin, pendingDirection, pendingRoot;
        private InnCombatPose.Arm leftArm, rightArm;
        private Vector3 localAim; ushort predictedRevision; bool hasPredictedAction;
        private Transform chest; private EmptyHandAction anticipation;
        private PlayerVisualAction localAction; private float localActionAt;
        private Transform leftUpper,leftLower,leftHand,rightUpper,rightLower,rightHand;
        private ushort observedPoseRevision;
        private bool poseOwned, leftPoseOwned, rightPoseOwned;
        private BoxingGloveInteraction pendingGlove; float impactAt;
        // Glove punches put a struck awake guest into deep sleep; a miss or any other
        // target makes the glove strike fail.
        private bool ServerStrike(bool push, Vector3 origin, Vector3 direction, bool glove = false)
        {
            // A 0.15 sphere swept 2.3 units on all layers, ignoring triggers; the hits are sorted
            // because only the nearest valid one is used.
            RaycastHit[] hits = Physics.SphereCastAll(origin, 0.15f, direction, Reach, ~0, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a,b)=>a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                if (IgnoreStrikeCollider(hit.collider, transform, _interactions ? _interactions.HeldItem : null)) continue;
                NetworkHealth health = hit.transform.GetComponentInParent<NetworkHealth>();
                // The first collider that is not ignored ends the strike, so a wall or an object
                // without health blocks anything behind it.
                if (!health) return false;
                NetworkPlayer player = health.GetComponent<NetworkPlayer>();
                GuestActor guest = health.GetComponent<GuestActor>();
                if (!player && !guest) return false;
                NetworkRagdoll ragdoll = health.GetComponent<NetworkRagdoll>();
                // Taken before the blow, so glove success depends on the guest's state before the
                // strike.
                bool awake = guest && !health.IsDead;
                if (push) ragdoll?.ServerKnockDown(direction * 4f, guest);
                else if (glove)
                {
                    if (!guest || !guest.ServerBeginImmediateDeepSleep(30f)) return false;
                }
                else if (health.IsDead) ServerCorpsePunch(health, hit, direction);
                else
                {
                    combo = NextCombo(combo, Time.time - lastLandedAt); lastLandedAt = Time.time;
                    ApplyingFistDamage = true;
                    try { health.ServerApplyDamage(new DamageHit(combo, hit.point, direction, DismembermentRegion.None)); }
                    finally { ApplyingFistDamage = false; }
                    // Sent only to the attacker's owner, whose camera shake grows with the combo.
                    ComboTargetRpc(owner.Value, combo);
                }
                if (guest && !health.IsDead) health.GetComponent<GuestKnowledge>()?.ServerAssaultContact(_player);
                NetworkIdentity target = health.GetComponent<NetworkIdentity>();
                HitObserversRpc(hit.point, target, push);
                // True only for a glove strike, since the glove branch has already returned false
                // for anything other than a guest that went to sleep.
                return awake && !push && glove;
            }
            return false;
        }

        /// <summary>
        /// The attacker's own colliders and those of its held item never count as targets.
        /// </summary>
        public static bool IgnoreStrikeCollider(Collider collider, Transform attacker, PhysicalItem held) =>
            !collider || (attacker && collider.transform.IsChildOf(attacker)) ||
                (held && collider.transform.IsChildOf(held.transform));

        private void ServerCorpsePunch(NetworkHealth health, RaycastHit hit, Vector3 direction)
        {
            DismembermentRegion region = NetworkHealth.ResolveRegion(hit, health);
            // Only the four limbs are tracked; blows to any other region are ignored.
            if (region != DismembermentRegion.LeftArm && region != DismembermentRegion.RightArm && region != DismembermentRegion.LeftLeg && region != DismembermentRegion.RightLeg) return;
            // Repeated blows at the same tracked limb accumulate; distinct limbs remain separate.
            if (!corpseHits.TryGetValue(health, out Dictionary<DismembermentRegion,int> byRegion))
                corpseHits[health] = byRegion = new Dictionary<DismembermentRegion,int>();
            int hits = NextCorpseHitCount(byRegion.TryGetValue(region, out int value) ? value : 0);
            byRegion[region] = hits;
            // For example, the tenth blow to the same limb reaches CorpseHitsToSever and severs
            // it.
            if (hits < CorpseHitsToSever) return;
            health.GetComponent<NetworkDismemberment>()?.ServerSeverRegion(region, direction * 2f);
        }

        /// <summary>
        /// Trauma is 0.08 plus 0.02 per combo point: 7 gives 0.22, 12 gives 0.32.
        /// </summary>
        [TargetRpc(channel: Channel.ReliableOrdered)]
        private void ComboTargetRpc(PlayerID recipient, int value)
        {
            if (!isOwner) return;
            _presentation?.AddTrauma(0.08f + value * 0.02f);
        }
        /// <summary>
        /// Plays the hit sound everywhere, louder for a push; if the local player was punched,
        /// their view is kicked upward.
        /// </summary>
        [ObserversRpc(runLocally:true, bufferLast:false, channel:Channel.ReliableOrdered)]
        private void HitObserversRpc(Vector3 position, NetworkIdentity victim, bool push)
        {
            InnSounds.PlayAt("HitConfirm", position, push ? 1f : 0.65f, 0.06f, 1f);
            if (!push && victim && NetworkPlayer.Local && victim.GetComponent<NetworkPlayer>() == NetworkPlayer.Local)
                NetworkPlayer.Local.GetComponent<PlayerPresentation>()?.AddPunchLookUp(4f);
        }

        /// <summary>
        /// Server gate: action must be 0 to 2 and the sender must be the owner. A push needs the
        /// shared cooldown and both hand cooldowns expired, while a punch needs the shared one and
        /// its own.
        /// </summary>
        [ServerRpc(requireOwnership:true, channel:Channel.ReliableOrdered)]
        private void StrikeServerRpc(byte action, Vector3 requestedOrigin, Vector3 requestedDirection, RPCInfo info = default)
        {
            if (info.sender != owner || action>2 || !_interactions || _interactions.HasAuthoritativeInteraction ||
                !_interactions.HandsFree || !_interactions.CanStartInteraction ||
                Time.time < serverReadyAt || (action == 2
                    ? Time.time < Mathf.Max(serverPunchReadyAt[0],serverPunchReadyAt[1])
                    : Time.time < serverPunchReadyAt[action])) return;
            // The validated origin and direction replace the requested ones for everything after
            // this point.
            if (!_interactions.TryValidateActionAim(requestedOrigin, requestedDirection, out Vector3 origin, out Vector3 direction, double.NaN)) return;
            // A push sets only the shared timer and a punch only its hand's timer, matching the
            // owner's prediction.
            if (action==2) serverReadyAt = Time.time + Cooldown; else serverPunchReadyAt[action]=Time.time+PunchCooldown;
            // The current tick lets observers work out how late the RPC arrived.
            StrikePoseObserversRpc(action,direction,networkManager?.tickModule?.syncedPreciseTick ?? 0d);
            _player?.ServerPlayVisualAction(action == 2 ? PlayerVisualAction.Push : action == 1 ? PlayerVisualAction.PunchRight : PlayerVisualAction.PunchLeft,direction);
            pendingImpact=true;
            pendingGlove = null;
            // The impact is due ContactTime after the request, not at once.
            pendingPush = action == 2; pendingOrigin = origin; pendingDirection = direction; pendingRoot = transform.position; impactAt=Time.time+InnCombatPose.ContactTime;
            impacts.Add(new Impact { At = impactAt, Push = pendingPush, Glove = pendingGlove, Origin = origin, Direction = direction, Root = transform.position });
        }

        // Server authority path for a client holding a real glove: the punch goes
        // through the same delayed hit resolution as a bare-handed one.
        public bool ServerGloveStrike(InteractionController holder, BoxingGloveInteraction glove)
            => holder && ServerGloveStrike(holder, glove, holder.AimRay.origin, holder.AimRay.direction);
        /// <summary>
        /// Glove strikes check and set only the shared cooldown, always show as a right punch and
        /// record the glove on the impact.
        /// </summary>
        public bool ServerGloveStrike(InteractionController holder, BoxingGloveInteraction glove, Vector3 requestedOrigin, Vector3 requestedDirection)
        {
            if (!isServer || !glove || holder != _interactions || Time.time < serverReadyAt) return false;
            if (!_interactions.TryValidateActionAim(requestedOrigin, requestedDirection, out Vector3 origin, out Vector3 direction, double.NaN)) return false;
            serverReadyAt = Time.time + Cooldown;
            _player?.ServerPlayVisualAction(PlayerVisualAction.PunchRight,direction);
            pendingImpact=true; pendingPush=false; pendingGlove=glove;
            pendingOrigin=origin; pendingDirection=direction; pendingRoot=transform.position;
            impactAt=Time.time+InnCombatPose.ContactTime;
            impacts.Add(new Impact { At = impactAt, Push = pendingPush, Glove = pendingGlove, Origin = origin, Direction = direction, Root = transform.position });
            return true;
        }

        /// <summary>
        /// Runs only on the server and walks the queue backwards so RemoveAt does not skip entries;
        /// every queued impact is rechecked each frame and dropped as soon as it can no longer
        /// complete, even before it is due.
        /// </summary>
        private void Update()
        {
            if (!isServer) return;
            for (int i=impacts.Count-1;i>=0;i--)
            {
                Impact impact=impacts[i];
                // A glove impact requires that glove's item to be still held, and a bare-handed
                // impact requires the hands to be free.
                bool sameGlove=_interactions && (impact.Glove ? _interactions.HeldItem==impact.Glove.GetComponent<PhysicalItem>() : _interactions.HandsFree);
                if (!InnCombatPose.CanCompleteImpact(_player && !_player.IsDead,
                    _presentation && _presentation.IsRagdolled,sameGlove,
                    _interactions && _interactions.CanStartInteraction,
                    _interactions && _interactions.HasAuthoritativeInteraction)) { impacts.RemoveAt(i);continue;}
                if (Time.time < impact.At) continue;
                impacts.RemoveAt(i);
                // Revalidate the aim at the contact instant, shifted by how far the attacker
                // has moved since the strike was requested.
                if (_interactions.TryValidateActionAim(impact.Origin + transform.position - impact.Root,
                    impact.Direction, out Vector3 origin, out Vector3 direction, double.NaN) &&
                    ServerStrike(impact.Push, origin, direction, impact.Glove))
                    impact.Glove?.ServerConsumeSuccessfulHit();
            }
        }

        /// <summary>
        /// A push starts both hands and a punch starts only its own. Age backdates the start, so
        /// age 0.06 shows the hand 0.06s into its swing.
        /// </summary>
        private void StartHands(PlayerVisualAction action, Vector3 aim, float age = 0f)
        {
            for (int h = 0; h < 2; h++)
                if (action == PlayerVisualAction.Push || (h == 0 ? action == PlayerVisualAction.PunchLeft : action == PlayerVisualAction.PunchRight))
                { handStartedAt[h] = Time.time - age; handAim[h] = aim; handPush[h] = action == PlayerVisualAction.Push; }
        }
    }
}
