/*
 * Builds the local player's HUD from a prefab, synthesizes a looping water-wash clip, and then
 * each frame drives the travel fade, underwater tint, water-audio level, a HUD text refresh
 * throttled to 10 Hz, and splash and ripple feedback for every live player. Per-player wet state
 * and a fixed ring of ripple line renderers persist between frames, so entering or leaving water
 * is detected as a change from the last recorded state. A static rope material is published by
 * whichever presentation instance ran Awake last and is cleared only by that instance. A static
 * helper spawns water splashes or dust puffs for projectile impacts. A player-attached interaction
 * lets a teammate tow or revive an incapacitated swimmer, with the outcome applied only on the
 * server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Interaction;
using Physical;
using PurrNet;
using Player;
using Mosaic.Audios.Runtime;
using Mosaic.Audios.Runtime.Core.Handles.Abstractions;
using Mosaic.Audios.Runtime.Core.Requests.Abstractions;

namespace Lorrenix
{
    /// <summary>
    /// In-scene HUD and water feedback for the crew.
    /// </summary>
    public sealed class LorrenixPresentation : MonoBehaviour
    {
        /// <summary>
        /// Inspector-assigned assets: lineMaterial is republished as the static RopeMaterial, and
        /// splashMaterial is shared by ripple lines and the fallback splash particles.
        /// </summary>
        public TMP_FontAsset fontAsset;
        public Material lineMaterial, splashMaterial;
        public AudioClip[] waterSplashes;
        public LorrenixHud hudPrefab;
        private LorrenixHud hud;
        /// <summary>
        /// materialOwner records which instance set ropeMaterial, so destroying a different
        /// instance does not null the material the current owner published.
        /// </summary>
        private static Material ropeMaterial;
        public static Material RopeMaterial => ropeMaterial;
        private static LorrenixPresentation materialOwner;
        private void Awake()
        {
            // The last instance to run Awake becomes the owner.
            materialOwner = this;
            ropeMaterial = lineMaterial;
        }
        /// <summary>
        /// These are copied from the instantiated HUD in Start; they stay null if binding fails,
        /// which is why Update bails out on a missing status.
        /// </summary>
        private TMP_Text status, vitals, guidance, cargoStatus;
        private Image underwater;
        private Image travelFade;
        /// <summary>
        /// Stores each player's swimming flag from the previous frame; a splash fires only when the
        /// new value differs from a stored one, so a player's first sighting only records state.
        /// </summary>
        private readonly Dictionary<Player.NetworkPlayer, bool> wetPlayers = new();
        private readonly List<Player.NetworkPlayer> departedPlayers = new();
        /// <summary>
        /// waterDb starts at -40, the same as the non-swimming target, so the wash begins silent
        /// rather than fading down; nextHud and nextRipple are time gates.
        /// </summary>
        private float waterBlend, waterDb = -40f, nextHud, nextRipple;
        private int rippleIndex;
        /// <summary>
        /// A ring of 16 reusable ripples; once all are in use the oldest slot is overwritten.
        /// </summary>
        private readonly Ripple[] ripples = new Ripple[16];
        /// <summary>
        /// Counts only impact requests actually sent, after the throttle and clip checks pass.
        /// </summary>
        public int WaterImpactAudioCount { get; private set; }
        private IAudioHandle waterAudio;
        private AudioClip proceduralSurf;
        private float nextWaterImpact;

        /// <summary>
        /// Plays at most one impact every 0.15 unscaled seconds; the cooldown starts only once a
        /// non-null clip has been picked, so a null pick does not block the next call.
        /// </summary>
        public void PlayWaterImpact(Vector3 point, float strength)
        {
            if (Time.unscaledTime < nextWaterImpact || AudioSystem.Service == null) return;
            if (waterSplashes == null || waterSplashes.Length == 0) return;
            AudioClip clip = waterSplashes[UnityEngine.Random.Range(0, waterSplashes.Length)];
            if (!clip) return;
            nextWaterImpact = Time.unscaledTime + 0.15f;
            // Strength maps linearly from 0.5 to 2 onto -22 to -17 dB and is clamped outside that
            // range; e.g. strength 1.25 gives t 0.5, -19.5 dB, and a linear volume of about 0.106.
            float db = Mathf.Lerp(-22f, -17f, Mathf.InverseLerp(0.5f, 2f, strength));
            AudioSystem.Service.Play(new AudioRequest
            {
                Key = "Lorrenix/WaterImpact",
                ChannelKey = "SFX",
                Clip = clip,
                SourceData = new AudioSourceData
                {
                    Position = point,
                    SpatialBlend = 1f,
                    MinDistance = 2f,
                    MaxDistance = 50f,
                    DopplerLevel = 0f,
                    Pitch = UnityEngine.Random.Range(0.94f, 1.06f),
                    BaseVolume = Mathf.Pow(10f, db / 20f)
                }
            });
            WaterImpactAudioCount++;
        }

        /// <summary>
        /// age starts at 2, past the 1.4 s visible lifetime, so an unused ripple is hidden until
        /// RippleAt resets it.
        /// </summary>
        private sealed class Ripple { public LineRenderer line; public Vector3 center; public float age = 2f; }

        private void Start()
        {
            // When the prefab is missing or invalid, the component logs an error and disables
            // itself, and neither the HUD nor the water audio is created.
            if (hudPrefab && hudPrefab.Valid)
            {
                hud = Instantiate(hudPrefab, transform);
                status = hud.status;
                guidance = hud.guidance;
                vitals = hud.vitals;
                cargoStatus = hud.cargoStatus;
                underwater = hud.underwater;
                travelFade = hud.travelFade;
            }
            else { Debug.LogError("Lorrenix HUD prefab bindings are missing.", this); enabled = false; return; }

            // Filtered noise with a slow swell, long enough not to repeat obviously during traversal.
            // The tail blends back into the start so the loop is seamless.
            const int rate = 22050; const int length = rate * 4;
            // 22050 Hz for 4 s gives 88200 mono samples.
            var samples = new float[length];
            // The fixed seed makes the wash identical on every run and every client.
            var random = new System.Random(731); float smoothed = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                // A one-pole low-pass with coefficient 0.04 turns white noise into a soft rumble.
                smoothed = Mathf.Lerp(smoothed, (float)random.NextDouble() * 2 - 1, 0.04f);
                // The gain swells between 0.23 and 0.47, following a sine at 2 rad/s that has a
                // period of about 3.14 s.
                samples[i] = smoothed * (0.35f + 0.12f * Mathf.Sin(i / (float)rate * 2f));
            }
            for (int i = 0; i < rate / 10; i++)
            {
                // The crossfade covers the last rate/10 = 2205 samples (0.1 s), with blend running
                // from 0 to exactly 1, so the final sample equals samples[0].
                float blend = i / (float)(rate / 10 - 1);
                int tail = samples.Length - rate / 10 + i;
                samples[tail] = Mathf.Lerp(samples[tail], samples[0], blend);
            }
            proceduralSurf = AudioClip.Create("Lorrenix water wash", length, 1, rate, false);
            proceduralSurf.SetData(samples, 0);
            // If no audio service exists at Start, waterAudio stays null and Update never adjusts
            // it; there is no later retry.
            if (AudioSystem.Service != null)
                waterAudio = AudioSystem.Service.Play(new AudioRequest
                {
                    Key = "Lorrenix/WaterWash",
                    ChannelKey = "SFX",
                    Clip = proceduralSurf,
                    SourceData = new AudioSourceData { Loop = true, SpatialBlend = 0, BaseVolume = 0.02f }
                });
        }

        private void Update()
        {
            var s = LorrenixSessionState.Current;
            if (!s || !status) return;
            // The fade uses unscaled time at 3 alpha per second, so a full fade takes about 0.33 s
            // even when time is paused.
            travelFade.color = new Color(0, 0, 0, Mathf.MoveTowards(travelFade.color.a, s.IsTransitioning ? 1 : 0, Time.unscaledDeltaTime * 3));
            var local = NetworkPlayer.Local;
            var swim = local ? local.GetComponent<LorrenixSwimmer>() : null;
            // The HUD text is rebuilt at most ten times per unscaled second; the overlays and
            // audio below still update every frame.
            if (Time.unscaledTime >= nextHud) { nextHud = Time.unscaledTime + .1f; UpdateHud(s, local, swim); }
            float blendTarget = swim && swim.Underwater ? 1 : 0;
            // The underwater tint eases at 4 units per second, taking about 0.25 s to fully
            // change, and peaks at alpha 0.38.
            waterBlend = Mathf.MoveTowards(waterBlend, blendTarget, Time.deltaTime * 4);
            underwater.color = new Color(.02f, .25f, .32f, waterBlend * .38f);

            float requestedDb = swim && swim.swimming.value ? -14 : -40;
            // The level slews at 24 dB/s, so the change from -40 to -14 dB takes about 1.08 s; the
            // linear volume goes from 0.01 to about 0.2.
            waterDb = Mathf.MoveTowards(waterDb, requestedDb, Time.deltaTime * 24);
            if (waterAudio != null && waterAudio.IsActive)
            {
                // This replaces the 0.02 start volume on the first active frame.
                waterAudio.Request.SourceData.BaseVolume = Mathf.Pow(10, waterDb / 20);
                waterAudio.UpdateVolume();
                if (waterAudio.Emitter?.AudioSource)
                    waterAudio.Emitter.AudioSource.pitch = Mathf.Lerp(1f, 0.65f, waterBlend);
            }
            WaterFeedback(s);
        }

        /// <summary>
        /// Text is layered in a fixed order: base cargo summary, then shop basket, then treasury,
        /// then phase, navigation and station lines appended, so later blocks add to whichever base
        /// text won.
        /// </summary>
        private void UpdateHud(LorrenixSessionState s, NetworkPlayer local, LorrenixSwimmer swim)
        {
            status.text = s.Run
                ? $"<size=24><b>Day {s.Run.day.value} · {s.Run.DaysLeft} days left</b></size>\n<size=22>Tribute  {s.Run.earnings.value} / {s.Run.Target}</size>\n<size=20><color=#FFFFFFB3>Purse {s.wallet.value} coins · Rope {s.ropes.value}</color></size>"
                : $"Crew purse {s.wallet.value} coins · Rope {s.ropes.value}";
            // Tribute progress is earnings over target, e.g. 150 of 400 gives 0.375, clamped to
            // 0..1.
            hud.tributeFill.fillAmount = s.Run ? Mathf.Clamp01(s.Run.earnings.value / (float)s.Run.Target) : 0;
            hud.objective.text = s.notice.value;
            guidance.text = s.manifestCount.value > 0
                ? $"Cargo {s.delivered.value}/{s.manifestCount.value} delivered · {s.destroyed.value} lost · {s.deaths.value} crew deaths"
                : "Choose a shipment at the dock.";
            // In AtNassau and Loading the shop basket replaces the cargo text, and a pending treasury
            // in AtNassau replaces it again; later phases append to whichever text won.
            if (s.Shop && (s.phase.value == LorrenixPhase.AtNassau || s.phase.value == LorrenixPhase.Loading))
                guidance.text = s.Shop.basketSummary.value;
            // The treasury component lives on the session object itself.
            var treasury = s.GetComponent<LorrenixTreasury>();
            if (treasury && treasury.pending.value && s.phase.value == LorrenixPhase.AtNassau)
                guidance.text = $"Treasury · {treasury.remaining.value} loads to unload\nTreasure credited {treasury.lootPayment.value} coins";

            if (s.phase.value == LorrenixPhase.Loading)
            {
                // CanDepart supplies the reason text that is shown when departure is blocked.
                bool ready = s.CanDepart(false, out string readinessReason);
                guidance.text += "\n" + (ready ? "Ready · empty hands, then hold Depart at the wheel." : "Departure · " + readinessReason);
            }

            if (s.phase.value == LorrenixPhase.Sailing || s.phase.value == LorrenixPhase.Delivering)
            {
                var target = LorrenixNavigationRules.DeliveryTarget(s.config.destinationDistance, true);
                // Distance is measured in the XZ plane, so the ship's height does not affect it;
                // under 80 m the approach advice is added.
                float distance = Vector2.Distance(new Vector2(s.ship.transform.position.x, s.ship.transform.position.z), new Vector2(target.x, target.z));
                guidance.text += $"\nDestination berth · {distance:0} m";
                if (distance < 80)
                    guidance.text += "\nReef sails and approach slowly. Anchor beside the dock; use the shore steps if you fall in.";
            }

            var currentStation = local ? local.GetComponent<InteractionController>().CurrentStation : null;
            // Hand controls are checked before plain stations; each subtype check below appends
            // its own independent line.
            if (currentStation is LorrenixHandControl hand)
            {
                guidance.text += "\n" + hand.ControlHint;
                // Progress, tension and depth fields are 0..1 fractions shown as percentages.
                if (hand is LorrenixRopeControl tie) guidance.text += $"\nTie-off · {tie.tieProgress.value * 100:0}% · {(tie.tied.value ? "secured" : "unsecured")}";
                if (hand is LorrenixAnchorRope anchorRope) guidance.text += $"\nRope {anchorRope.length.value:0.0} m · tension {anchorRope.tension.value * 100:0}% · {(anchorRope.grounded.value ? "bottom contact" : "suspended")}";
                if (hand is LorrenixCannon cannon) guidance.text += $"\nRamrod · {(cannon.retracting.value ? "retract" : "push")} · {cannon.ramDepth.value * 100:0}%";
                if (hand is LorrenixHarpoon harpoon) guidance.text += "\n" + (harpoon.lineFitted.value ? "Recovery line tied" : "UNTETHERED · bolt must be found manually");
                if (hand is LorrenixHarpoonReel reel && reel.gun) guidance.text += $"\nLine {reel.gun.ropeLength.value:0.0} m · tension {reel.gun.Tension * 100:0}% · {(reel.gun.blocked.value ? "OBSTRUCTED" : "recovering")}";
            }
            else if (currentStation is LorrenixStation station)
                guidance.text += "\n" + (station.control == ShipControl.Helm ? "Helm · A/D or left stick to steer"
                    : station.control == ShipControl.Sail ? "Sails · W to deploy / S to reef · left stick up/down"
                    : "Anchor · Main interaction toggles · W to raise / S to lower") + "\nSecondary interaction to leave the station.";

            // Grow the objective area to fit its text instead of clipping it.
            float desired = Mathf.Clamp(guidance.GetPreferredValues(guidance.text, guidance.rectTransform.rect.width, 0).y, 42, 550);
            // The preferred height is clamped to 42..550, and the parent panel gets 24 extra units
            // of padding around the text.
            guidance.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, desired);
            ((RectTransform)guidance.transform.parent).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, desired + 24);

            var hull = s.ship ? s.ship.GetComponent<LorrenixHull>() : null;
            // The ship panel appears only while sailing or delivering and only when the ship has a
            // hull; flooding is 0..100, mapped to the fill.
            hud.shipPanel.SetActive(hull && (s.phase.value == LorrenixPhase.Sailing || s.phase.value == LorrenixPhase.Delivering));
            hud.shipStatus.text = hull ? $"SHIP · {hull.Leaks} leaks\nFlooding {hull.flooding.value:0}%" : "";
            hud.floodFill.fillAmount = hull ? Mathf.Clamp01(hull.flooding.value / 100) : 0;
            // Priority is the rescue countdown, then the swim stats, otherwise empty; a dead local
            // player overrides both, and empty text hides the panel.
            vitals.text = swim && swim.Incapacitated ? $"RESCUE NEEDED · {swim.rescue.value:0}s"
                : swim && swim.swimming.value ? $"Swim endurance {swim.stamina.value * 100:0}% · Breath {swim.breath.value * 100:0}%\nSprint: swim faster · Jump: rise · Crouch: dive" : "";
            if (local && local.IsDead) vitals.text = "You died. Watching the crew until Nassau.";
            hud.vitalsPanel.SetActive(!string.IsNullOrEmpty(vitals.text));
            hud.staminaFill.fillAmount = swim ? swim.stamina.value : 0;
            hud.breathFill.fillAmount = swim ? swim.breath.value : 0;

            // The held item wins; otherwise the first current interaction option whose target has
            // cargo is shown.
            LorrenixCargo shownCargo = null;
            if (local)
            {
                var controller = local.GetComponent<InteractionController>();
                if (controller.HeldItem) shownCargo = controller.HeldItem.GetComponent<LorrenixCargo>();
                if (!shownCargo)
                    foreach (var option in controller.CurrentOptions)
                        if (option.Target && option.Target.TryGetComponent(out LorrenixCargo target)) { shownCargo = target; break; }
            }
            // A cleat index of 0 or more means the cargo is tied to a cleat.
            cargoStatus.text = shownCargo ? $"{shownCargo.kind} · {shownCargo.integrity.value:0}% integrity\n{(shownCargo.cleat.value >= 0 ? $"Tied · rope {shownCargo.ropeCondition.value * 100f:0}% · interact to untie" : "Loose · F / left trigger + interact to secure")}" : "";
            // Held treasure is described only when no cargo is shown.
            if (!shownCargo && local)
            {
                var heldItem = local.GetComponent<InteractionController>().HeldItem;
                var loot = heldItem ? heldItem.GetComponent<LorrenixLoot>() : null;
                if (loot)
                    cargoStatus.text = $"Treasure · {loot.integrity.value:0}% integrity · {loot.value.value} coins\nUnload at Nassau treasury after returning.";
            }
            // Text turns red below 30% cargo integrity.
            cargoStatus.color = shownCargo && shownCargo.integrity.value < 30 ? new Color(1, .45f, .35f) : new Color(.95f, .89f, .8f);
            hud.cargoPanel.SetActive(!string.IsNullOrEmpty(cargoStatus.text));

            var heldTool = local ? local.GetComponent<InteractionController>().HeldItem : null;
            var nav = heldTool ? heldTool.GetComponent<LorrenixNavigationTool>() : null;
            // The map counts as open only when the held navigation tool is on setting 1 and its
            // item kind is Map; the objective panel hides while it is open.
            bool mapOpen = nav && nav.setting.value == 1 && nav.GetComponent<LorrenixItem>().definition.kind == LorrenixItemKind.Map;
            hud.objectivePanel.SetActive(!mapOpen && !s.IsTransitioning && !string.IsNullOrEmpty(s.notice.value));
        }

        private void WaterFeedback(LorrenixSessionState state)
        {
            var water = LorrenixWater.Current;
            if (!water) return;
            foreach (var player in NetworkPlayer.LivePlayers)
                if (player && player.TryGetComponent(out LorrenixSwimmer sw))
                {
                    bool wet = sw.swimming.value;
                    // A splash needs a previously recorded state that differs from the current one
                    // and no session transition; the new state is recorded regardless.
                    if (wetPlayers.TryGetValue(player, out bool previous) && previous != wet && !state.IsTransitioning)
                    {
                        // The splash is placed at the water surface height under the player, not
                        // at the player's body height.
                        var p = player.transform.position; p.y = water.Height(p);
                        Splash(p);
                        RippleAt(p);
                        // The entry sound is fixed at -17 dB (10^-0.85, about 0.141) and reaches
                        // 20 m, unlike the 50 m of projectile impacts.
                        if (AudioSystem.Service != null && waterSplashes != null && waterSplashes.Length > 0)
                        {
                            var clip = waterSplashes[UnityEngine.Random.Range(0, waterSplashes.Length)];
                            if (clip)
                            AudioSystem.Service.Play(new AudioRequest
                            {
                                Key = "Lorrenix/WaterEntry",
                                ChannelKey = "SFX",
                                Clip = clip,
                                SourceData = new AudioSourceData
                                {
                                    Position = p,
                                    SpatialBlend = 1f,
                                    MinDistance = 2f,
                                    MaxDistance = 20f,
                                    DopplerLevel = 0f,
                                    Pitch = UnityEngine.Random.Range(0.94f, 1.06f),
                                    BaseVolume = Mathf.Pow(10f, -0.85f)
                                }
                            });
                        }
                    }
                    wetPlayers[player] = wet;
                    // Swimmers get a ripple whenever the gate is open; it is reset only after the
                    // loop, so every swimmer ripples in the same frame, every 0.55 s.
                    if (wet && Time.time >= nextRipple && !state.IsTransitioning) RippleAt(player.transform.position);
                }
            if (Time.time >= nextRipple) nextRipple = Time.time + .55f;
            // Departed or destroyed players are gathered first and removed afterwards, because
            // removing from wetPlayers while enumerating its keys would throw.
            departedPlayers.Clear();
            foreach (var tracked in wetPlayers.Keys)
                if (!tracked || !NetworkPlayer.LivePlayers.Contains(tracked)) departedPlayers.Add(tracked);
            foreach (var departed in departedPlayers) wetPlayers.Remove(departed);
            // Each visible ripple grows from radius 0.25 m to about 1.16 m over its 1.4 s life
            // while alpha fades from 0.32 to 0.
            foreach (var ripple in ripples)
            {
                if (ripple == null || !ripple.line) continue;
                ripple.age += Time.deltaTime;
                bool visible = ripple.age < 1.4f;
                ripple.line.enabled = visible;
                if (!visible) continue;
                const int Segments = 24;
                float radius = .25f + ripple.age * .65f;
                var color = new Color(.7f, .91f, 1f, ((1 - ripple.age / 1.4f) * .32f));
                ripple.line.startColor = ripple.line.endColor = color;
                // The 24 points match positionCount set in RippleAt, and loop closes the circle;
                // each point follows the wave height plus 0.025 m so it stays above the surface.
                for (int i = 0; i < Segments; i++)
                {
                    float angle = i * Mathf.PI * 2 / Segments;
                    var offset = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * radius;
                    var position = ripple.center + offset;
                    position.y = water.Height(position) + .025f;
                    ripple.line.SetPosition(i, position);
                }
            }
        }
        /// <summary>
        /// Reuses the slot at rippleIndex, creating its LineRenderer the first time, then advances
        /// the index modulo 16.
        /// </summary>
        private void RippleAt(Vector3 position)
        {
            var ripple = ripples[rippleIndex];
            if (ripple == null)
            {
                var g = new GameObject("Swimming ripple"); g.transform.SetParent(transform, false);
                var line = g.AddComponent<LineRenderer>(); line.sharedMaterial = splashMaterial; line.loop = true; line.useWorldSpace = true;
                line.positionCount = 24; line.widthMultiplier = .035f; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
                ripple = new Ripple { line = line }; ripples[rippleIndex] = ripple;
            }
            ripple.center = position; ripple.age = 0; rippleIndex = (rippleIndex + 1) % ripples.Length;
        }
        /// <summary>
        /// Uses the sea effects splash when available; otherwise builds a one-shot burst of 24
        /// falling particles, destroyed after 1.5 s.
        /// </summary>
        private void Splash(Vector3 p)
        {
            var sea = LorrenixWater.Current ? LorrenixWater.Current.GetComponent<LorrenixSeaEffects>() : null;
            if (sea) { sea.Splash(p, 1f, false); return; }
            var g = new GameObject("Water entry splash"); g.transform.SetParent(transform, false);
            g.transform.position = p;
            var ps = g.AddComponent<ParticleSystem>();
            // The system is stopped first because Unity only allows main.duration to change while
            // a particle system is stopped.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.loop = false; main.duration = .3f; main.startLifetime = .6f;
            main.startSpeed = 2; main.startSize = .08f; main.startColor = new Color(.65f, .9f, 1f, .6f);
            main.gravityModifier = 1f;
            var emission = ps.emission; emission.rateOverTime = 0; emission.SetBursts(new[] { new ParticleSystem.Burst(0, 24) });
            g.GetComponent<ParticleSystemRenderer>().sharedMaterial = splashMaterial;
            ps.Play(); UnityEngine.Object.Destroy(g,
                1.5f);
        }

        /// <summary>
        /// Stops the looping wash and frees the generated clip; the shared rope material is cleared
        /// only if this instance still owns it.
        /// </summary>
        private void OnDestroy()
        {
            if (waterAudio != null && waterAudio.IsActive) waterAudio.Stop();
            if (proceduralSurf) UnityEngine.Object.Destroy(proceduralSurf);
            if (materialOwner == this)
            {
                ropeMaterial = null;
                materialOwner = null;
            }
        }
    }

    /// <summary>
    /// SmokeMaterial is a static that is set from outside; until it is, Burst does nothing.
    /// </summary>
    public static class LorrenixProjectileEffects
    {
        public static Material SmokeMaterial;
        /// <summary>
        /// Wet hits go only to the sea effects splash and do nothing when there is no water or sea
        /// effects; dry hits play the mechanism sound and a sandy dust puff.
        /// </summary>
        public static void Impact(Vector3 point, Vector3 normal, bool wet, float size)
        {
            if (wet)
            {
                var water = LorrenixWater.Current;
                var sea = water ? water.GetComponent<LorrenixSeaEffects>() : null;
                if (sea) sea.Splash(point, size, true);
            }
            else
            {
                LorrenixMechanismAudio.Emit(point, "Anchor");
                Burst(point, normal, size, new Color(.72f, .67f, .53f, .65f));
            }
        }
        /// <summary>
        /// The puff is not parented to anything, emits 8 particles manually because the emission
        /// rate is zero, sizes them at a fifth of size, and is destroyed after 0.7 s.
        /// </summary>
        public static void Burst(Vector3 point, Vector3 forward, float size, Color color)
        {
            if (!SmokeMaterial) return;
            var g = new GameObject("Weapon puff");
            // A near-zero forward (squared length at or below 0.01) falls back to up, avoiding
            // LookRotation on a zero vector.
            g.transform.SetPositionAndRotation(point, Quaternion.LookRotation(forward.sqrMagnitude > .01f ? forward : Vector3.up));
            var ps = g.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main; m.loop = false; m.playOnAwake = false; m.duration = .15f; m.startLifetime = .35f;
            m.startSpeed = 2; m.startSize = size * .2f; m.startColor = color; m.maxParticles = 20;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission; emission.rateOverTime = 0;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 20; shape.radius = .03f;
            g.GetComponent<ParticleSystemRenderer>().sharedMaterial = SmokeMaterial;
            ps.Play(); ps.Emit(8);
            UnityEngine.Object.Destroy(g, .7f);
        }
    }

    /// <summary>
    /// Hold Interact beside a distressed teammate to haul them back onto the deck.
    /// The existing interaction system owns reach, actors, and progress presentation.
    /// </summary>
    public sealed class LorrenixRescue : NetworkInteraction
    {
        /// <summary>
        /// The swimmer component on the same player object supplies the rescue state.
        /// </summary>
        LorrenixSwimmer swimmer;
        void Awake() => swimmer = GetComponent<LorrenixSwimmer>();
        public override string Prompt => swimmer.swimming.value ? "Tow teammate" : "Revive teammate";
        /// <summary>
        /// Swimming victims are towed continuously; on deck, the revive is a 5-second hold.
        /// </summary>
        public override InteractionMode Mode => swimmer.swimming.value ? InteractionMode.Continuous : InteractionMode.Hold;
        public override float Duration => 5;
        public override int RequiredHands => 1;
        public override bool IsActionable => swimmer && swimmer.Incapacitated && !GetComponent<NetworkPlayer>().IsDead;
        protected override bool CanInteractWith(InteractionController p, out string reason)
        {
            // An empty reason means the interaction is allowed; a player cannot rescue themselves.
            reason = !IsActionable ? "No rescue needed." : p.gameObject == gameObject ? "A teammate must help." : "";
            return reason.Length == 0;
        }
        /// <summary>
        /// The rescuer is set on the server only during a tow, and cancelling clears it whatever
        /// the mode.
        /// </summary>
        protected override void OnInteractionStarted(InteractionController p)
        { if (isServer && swimmer.swimming.value) swimmer.rescuer.value = p; }
        protected override void OnInteractionCancelled(InteractionController p)
        { if (isServer) swimmer.rescuer.value = null; }
        /// <summary>
        /// Completion revives only a victim who is out of the water.
        /// </summary>
        protected override void OnInteractionCompleted(InteractionController p)
        { if (isServer && !swimmer.swimming.value) swimmer.ServerRevive(); }
    }
}
