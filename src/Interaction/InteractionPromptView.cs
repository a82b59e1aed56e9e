/*
 * Drives the local player's on-screen interaction prompt and reticle from an
 * InteractionController's state. Controller events, input-device switches, throw charging, a held
 * readable note and reloading all set a dirty flag. When it is set, Update calls RefreshContent,
 * which picks the instruction text, writes it to the labels, measures a target box size and sets
 * the reticle flags. Every frame, the fade, scale, progress bar, box size and reticle then ease
 * from their displayed values toward those targets using unscaled time. Public static helpers
 * build the instruction strings and turn input bindings into readable labels.
 */
using System;
using DG.Tweening;
using DwarfInn;
using Gameplay;
using Notes;
using Physical;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Interaction
{
    /// <summary>
    /// Every animated value uses the same smoothing step, 1 - exp(-sharpness * unscaledDeltaTime).
    /// This keeps the easing independent of frame rate and of time scale.
    /// </summary>
    public sealed class InteractionPromptView : MonoBehaviour
    {
        /// <summary>
        /// The reticle uses this colour when nothing is actionable and no blocked reason applies.
        /// </summary>
        [SerializeField]
        private Color idleReticle = new Color(0.94f, 0.88f, 0.75f, 0.75f);

        [SerializeField]
        private Color activeReticle = new Color(0.22f, 0.67f, 0.61f, 1f);

        /// <summary>
        /// Used only when nothing is actionable and RefreshContent kept a non-empty blocked reason.
        /// </summary>
        [SerializeField]
        private Color blockedReticle = new Color(0.82f, 0.34f, 0.3f, 0.9f);

        /// <summary>
        /// Converted to an RGB hex string and applied to every bracketed binding such as [E] in the
        /// displayed text.
        /// </summary>
        [SerializeField]
        private Color bindingAccent = new Color(0.8509804f, 0.7176471f, 0.49019608f, 1f);

        /// <summary>
        /// These are the smoothing rates. For example, fadeSharpness 14 at 60 fps closes about 21%
        /// of the remaining gap per frame (1 - exp(-14/60)).
        /// </summary>
        [Header("Feel")]
        [SerializeField]
        [Min(1f)]
        private float fadeSharpness = 14f;

        [SerializeField]
        [Min(1f)]
        private float reticleSharpness = 20f;

        [SerializeField]
        [Min(1f)]
        private float resizeSharpness = 16f;

        [SerializeField]
        [Min(1f)]
        private float progressSharpness = 18f;

        /// <summary>
        /// Container scale at zero alpha; it grows to 1 as the group fades in.
        /// </summary>
        [SerializeField]
        private float hiddenScale = 0.97f;

        /// <summary>
        /// Reticle sizes: engaged uses the largest, focused or blocked the middle one, and idle the
        /// smallest.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        private float idleReticleSize = 8f;

        [SerializeField]
        [Min(1f)]
        private float activeReticleSize = 12f;

        [SerializeField]
        [Min(1f)]
        private float engagedReticleSize = 16f;

        /// <summary>
        /// If left unassigned, Awake searches the parents for it. Most steps skip their work while
        /// it is missing.
        /// </summary>
        [SerializeField]
        private InteractionController controller;

        [SerializeField]
        private InputActionAsset actions;

        [SerializeField]
        private CanvasGroup promptGroup;

        [SerializeField]
        private RectTransform promptContainer;

        [SerializeField]
        private TMP_Text promptLabel;

        /// <summary>
        /// Optional. Without it, the secondary text is appended below the primary text inside
        /// promptLabel.
        /// </summary>
        [SerializeField]
        private TMP_Text contextLabel;

        /// <summary>
        /// The bar that is shown and hidden is this image's parent object. The fill itself is kept
        /// active.
        /// </summary>
        [SerializeField]
        private Image progressFill;

        [SerializeField]
        private Image reticle;

        /// <summary>
        /// Starts true so the first Update builds the prompt.
        /// </summary>
        private bool contentDirty = true;
        /// <summary>
        /// The last strings written to the labels. Comparing against them avoids rewriting labels
        /// and re-measuring when nothing changed.
        /// </summary>
        private string displayedText = string.Empty;
        private string displayedContext = string.Empty;
        /// <summary>
        /// Resolved once in Awake. Null leaves GetBindingDisplayString on its fallback labels.
        /// </summary>
        private InputAction mainInteract;
        private InputAction secondaryInteract;
        private InputAction releaseItem;
        /// <summary>
        /// True once a gamepad was the last device used. It switches binding groups and some
        /// wording.
        /// </summary>
        private bool gamepad;
        /// <summary>
        /// Always 0 or 1. The actual alpha eases toward it.
        /// </summary>
        private float targetVisibility;
        private float displayedProgress;
        /// <summary>
        /// Holds the previous frame's reload state so TrackReload can spot when a reload starts or
        /// ends.
        /// </summary>
        private bool wasReloading;
        /// <summary>
        /// Kept only when nothing can be acted on. Reloading, note reading and stations clear it.
        /// </summary>
        private string blockedReason = string.Empty;
        /// <summary>
        /// Written at the end of RefreshContent, so these flags change only when content is
        /// rebuilt.
        /// </summary>
        private bool reticleFocused;
        private bool reticleBlocked;
        private bool reticleEngaged;
        /// <summary>
        /// Zero means the box has not been laid out yet. RefreshLayout snaps to the target the
        /// first time instead of easing from zero.
        /// </summary>
        private float displayedWidth;
        private float displayedHeight;
        private float targetWidth;
        private float targetHeight;
        /// <summary>
        /// Multiplies the visibility-driven scale. The Pop tween animates it back to 1.
        /// </summary>
        private float popScale = 1f;
        private Tween pop;

        /// <summary>
        /// Actions are looked up through a PlayerMotor on the controller's object. Without one, all
        /// three stay null.
        /// </summary>
        private void Awake()
        {
            if (!controller) controller = GetComponentInParent<InteractionController>();
            PlayerMotor player = controller ? controller.GetComponent<PlayerMotor>() : null;
            mainInteract = player ? player.GetAction("MainInteract") : null;
            secondaryInteract = player ? player.GetAction("SecondaryInteract") : null;
            releaseItem = player ? player.GetAction("ReleaseItem") : null;
            // The group starts fully transparent, so the first appearance fades in.
            if (promptGroup) promptGroup.alpha = 0f;
        }

        /// <summary>
        /// These subscriptions are paired with OnDisable. Events raised while disabled are missed,
        /// so the content is marked dirty here to catch up.
        /// </summary>
        private void OnEnable()
        {
            if (!controller) return;
            controller.PromptStateChanged += MarkContentDirty;
            controller.ProgressChanged += MarkContentDirty;
            controller.InteractionFinished += OnInteractionFinished;
            contentDirty = true;
        }

        private void OnDisable()
        {
            if (!controller) return;
            controller.PromptStateChanged -= MarkContentDirty;
            controller.ProgressChanged -= MarkContentDirty;
            controller.InteractionFinished -= OnInteractionFinished;
        }

        /// <summary>
        /// Runs in this order: hide check, dirty checks, rebuild, progress, layout, fade and scale,
        /// then reticle. Layout and progress read targets that the rebuild may have just changed.
        /// </summary>
        private void Update()
        {
            NetworkPlayer localPlayer = controller ? controller.GetComponent<NetworkPlayer>() : null;
            // For a local spectator, or a local player who is not in a playable role or is dead,
            // everything is hidden at once with no fade. The content is marked dirty so it is
            // rebuilt when the prompt returns.
            bool hideWorldPrompt = NetworkSpectator.Local || (localPlayer && (!localPlayer.IsPlayableRole || localPlayer.IsDead));
            if (hideWorldPrompt)
            {
                targetVisibility = 0f;
                contentDirty = true;
                if (promptGroup) promptGroup.alpha = 0f;
                if (promptContainer) promptContainer.gameObject.SetActive(false);
                if (reticle) reticle.enabled = false;
                if (progressFill) progressFill.gameObject.SetActive(false);
                return;
            }

            // Turns the container back on after a hide.
            if (promptContainer && !promptContainer.gameObject.activeSelf)
                promptContainer.gameObject.SetActive(true);

            // A throw charge, a held note and a reload change what the text should say without
            // raising controller events. Their checks therefore rebuild the content every frame
            // while they last.
            if (TrackInputDevice()) contentDirty = true;
            if (controller && controller.IsChargingThrow) contentDirty = true;
            if (controller && controller.HeldItem && controller.HeldItem.GetComponent<ReadableNote>())
                contentDirty = true;
            if (controller && controller.IsReloading) contentDirty = true;
            // Catches the frame a reload ends, since the IsReloading check above no longer fires
            // then.
            TrackReload();
            if (contentDirty)
            {
                contentDirty = false;
                // The pop plays only when the target goes from hidden to shown, not on every text
                // change while already visible.
                bool wasVisible = targetVisibility > 0f;
                targetVisibility = RefreshContent() ? 1f : 0f;
                if (!wasVisible && targetVisibility > 0f) Pop(0.82f);
            }

            RefreshProgress();
            RefreshLayout();

            if (promptGroup)
            {
                // Alpha eases toward the target. Near the end it snaps exactly, so a hidden prompt
                // reaches 0.
                promptGroup.alpha = Mathf.Lerp(promptGroup.alpha, targetVisibility,
                    1f - Mathf.Exp(-fadeSharpness * Time.unscaledDeltaTime));
                // Snap to avoid the tiny residual alpha that would keep the group "visible".
                if (Mathf.Abs(promptGroup.alpha - targetVisibility) < 0.001f)
                    promptGroup.alpha = targetVisibility;
                // The prompt never takes pointer input.
                promptGroup.blocksRaycasts = false;
                promptGroup.interactable = false;
            }

            if (promptContainer)
            {
                // Scale follows the actual alpha. For example, alpha 0.5 eases to 0.75, giving
                // 0.97 + 0.03 × 0.75 ≈ 0.9925 before popScale is applied.
                float visibility = promptGroup ? promptGroup.alpha : targetVisibility;
                float baseScale = Mathf.Lerp(hiddenScale, 1f, EaseOut(visibility));
                promptContainer.localScale = Vector3.one * (baseScale * popScale);
            }

            if (reticle)
            {
                // Hidden while a readable note is held.
                reticle.enabled = ShowReticle(controller ? controller.HeldItem : null);
                float t = 1f - Mathf.Exp(-reticleSharpness * Time.unscaledDeltaTime);
                // Priority is engaged, then blocked, then focused, then idle. Engaged and focused
                // share a colour but differ in size.
                Color target = reticleEngaged ? activeReticle : reticleBlocked ? blockedReticle
                    : reticleFocused ? activeReticle : idleReticle;
                float size = reticleEngaged
                    ? engagedReticleSize
                    : reticleFocused || reticleBlocked ? activeReticleSize : idleReticleSize;
                // Colour and size share one smoothing factor, so they settle together.
                reticle.color = Color.Lerp(reticle.color, target, t);
                reticle.rectTransform.sizeDelta = Vector2.Lerp(reticle.rectTransform.sizeDelta,
                    Vector2.one * size, t);
            }
        }

        /// <summary>
        /// Quadratic ease-out with input clamped to 0..1. For example, 0.5 gives 0.75, so most of
        /// the change happens early.
        /// </summary>
        private static float EaseOut(float value)
        {
            value = Mathf.Clamp01(value);
            return 1f - (1f - value) * (1f - value);
        }

        /// <summary>
        /// True when nothing is held, or when the held item has no ReadableNote component.
        /// </summary>
        public static bool ShowReticle(PhysicalItem heldItem)
        {
            return !heldItem || !heldItem.GetComponent<ReadableNote>();
        }

        /// <summary>
        /// Wording for a held note: "Hold" before reading starts, "Release" while reading.
        /// </summary>
        public static string BuildNoteReadInstruction(string binding, bool reading)
        {
            return reading ? $"Release [{binding}] - Finish reading" : $"Hold [{binding}] - Read note";
        }

        /// <summary>
        /// False when there is no secondary or it is the same as the primary. When the primary is
        /// an empty socket and the secondary is also a socket, the secondary is shown only if
        /// something occupies it. Every other case returns true.
        /// </summary>
        public static bool ShouldShowSecondaryTarget(NetworkInteraction primary,
            NetworkInteraction secondary)
        {
            if (!secondary || secondary == primary) return false;
            if (primary is ItemSocket primarySocket && !primarySocket.Occupant
                && secondary is ItemSocket secondarySocket)
                return secondarySocket.Occupant;
            return true;
        }

        /// <summary>
        /// Returns whether any text exists to show. It also sets blockedReason, the measured target
        /// size and the reticle flags that Update reads.
        /// </summary>
        private bool RefreshContent()
        {
            if (!controller || !promptLabel) return false;

            // Binding labels come from the current device group. On gamepad the fallbacks are RT
            // and B, on keyboard and mouse they are Left Click and Right Click. altInteract reuses
            // the main label.
            string interact = GetBindingDisplayString(mainInteract,
                gamepad ? "Gamepad" : "Keyboard&Mouse", gamepad ? "RT" : "Left Click");
            string altInteract = interact;
            string release = GetBindingDisplayString(releaseItem,
                gamepad ? "Gamepad" : "Keyboard&Mouse", gamepad ? "B" : "Right Click");

            // Primary priority: a placement option first, then a held-item use on the main
            // channel, then the best main-channel target.
            NetworkInteraction primary = controller.TryGetPlacementOption(out InteractionOption placement)
                ? placement.Target
                : controller.TryGetHeldUseOption(InteractionChannel.Main, out InteractionOption heldUse, out _)
                    ? heldUse.Target : controller.GetBestOption(InteractionChannel.Main);
            // The secondary follows the same held-use-or-best rule on its own channel, and a
            // killing option then overrides it.
            NetworkInteraction secondary = controller.TryGetHeldUseOption(InteractionChannel.Secondary,
                out InteractionOption heldUseAlt, out _)
                    ? heldUseAlt.Target : controller.GetBestOption(InteractionChannel.Secondary);
            if (controller.TryGetKillingOption(out InteractionOption killing)) secondary = killing.Target;
            NetworkInteraction activeInteraction = controller.ActiveInteraction;
            // Any active, primary or secondary target counts as something to act on. The
            // controller's blocked reason is kept only when none exist.
            bool canAct = activeInteraction || primary || secondary;
            blockedReason = canAct ? string.Empty : controller.BlockedReason;
            string context = string.Empty;
            string fallbackContext = string.Empty;
            // The main text comes from the first case that applies: reload, throw charge, note
            // reading, active interaction, and otherwise the targets in view.
            FirearmInteraction reloading = controller.ReloadingFirearm;
            if (reloading != null)
            {
                // For example, ReloadProgress 0.456 shows "Reloading  46%".
                context = $"Reloading  {Mathf.RoundToInt(reloading.ReloadProgress * 100f)}%";
                blockedReason = string.Empty;
            }
            else if (controller.IsChargingThrow)
            {
                context = BuildThrowChargeInstruction(release, controller.ThrowCharge);
            }
            else if (controller.HeldItem && controller.HeldItem.GetComponent<ReadableNote>()
                && !controller.InputBlocked && controller.CanStartInteraction
                && !activeInteraction && !controller.TryGetPlacementOption(out InteractionOption placementOption))
            {
                // Note reading is offered only when input is not blocked, an interaction can
                // start, none is active and no placement option exists.
                context = BuildNoteReadInstruction(interact, controller.IsReadingNote);
                blockedReason = string.Empty;
            }
            else if (activeInteraction)
            {
                // The binding shown is chosen by the active interaction's channel.
                string useInteract = activeInteraction.Channel == InteractionChannel.Main ? interact : altInteract;
                string activeInstruction;
                // Special interaction types are matched first. The rest fall back by mode: Hold
                // shows a percentage (Progress 0.3 shows "30%"), Continuous uses release or stop
                // wording, and Instant uses Press.
                if (activeInteraction is RagdollHandle carry && carry.IsPlayerCarry)
                    activeInstruction = $"Carrying player\nTap [{release}] to release · Hold to throw";
                else if (activeInteraction is SleeperStabInteraction)
                    activeInstruction = $"Press [{interact}] to stop";
                else if (activeInteraction is Door activeDoor)
                    activeInstruction = BuildDoorInstruction(activeDoor, controller, useInteract, true);
                else if (activeInteraction is BoxingGloveInteraction)
                    activeInstruction = $"Release [{useInteract}] to punch";
                else
                    activeInstruction = activeInteraction.Mode == InteractionMode.Hold
                        ? $"Holding [{useInteract}] - {activeInteraction.Prompt} {Mathf.RoundToInt(controller.Progress * 100f)}%"
                        : activeInteraction.Mode == InteractionMode.Continuous && activeInteraction.CancelsOnRelease
                            ? BuildContinuousInstruction(useInteract, activeInteraction.Prompt)
                            : activeInteraction.Mode == InteractionMode.Continuous
                                ? $"{activeInteraction.Prompt} - press [{useInteract}] to stop"
                                : BuildInstruction(activeInteraction.Mode, useInteract, activeInteraction.Prompt);
                // The target's name precedes the instruction; FormatForDisplay bolds that first segment.
                context = BuildNamedInstruction(activeInteraction.TargetDisplayName, activeInstruction);
            }
            else
            {
                // An actionable sleeper target on the secondary channel takes precedence over the
                // primary. Its block reason, when set, replaces the instruction.
                if (secondary is SleeperStabInteraction sleeperTarget && sleeperTarget.IsActionable)
                {
                    if (!string.IsNullOrEmpty(controller.KillingBlockReason))
                        context = controller.KillingBlockReason;
                    else
                        context = BuildKillInstruction(altInteract, false, gamepad,
                            sleeperTarget.UsesAxeChopFor(controller));
                }
                else if (primary)
                {
                    // A non-actionable target shows only its prompt. A carried player body is
                    // worded as an instant "Press", whatever its mode.
                    string targetName = primary.TargetDisplayName;
                    string instruction = primary.IsActionable
                        ? primary is Door primaryDoor
                            ? BuildDoorInstruction(primaryDoor, controller, interact, false)
                            : BuildInstruction(primary is RagdollHandle carriedBody && carriedBody.IsPlayerCarry
                                ? InteractionMode.Instant : primary.Mode, interact, primary.Prompt)
                        : primary.Prompt;
                    context = BuildNamedInstruction(targetName, instruction);
                }
                // A station's hint becomes the main text when nothing else claimed it, and
                // otherwise goes into the secondary text. Stations that only take primary input
                // list just the alternate binding as the way to leave.
                if (controller.CurrentStation)
                {
                    // A self-describing station supplies its own hint.
                    string stationHint = controller.CurrentStation is IStationControlInput described
                        ? described.ControlHint
                        : controller.CurrentStation is IStationPrimaryInput
                            ? $"Press [{altInteract}] - Leave {controller.CurrentStation.LeaveNoun}"
                            : $"Press [{interact}] or [{altInteract}] - Leave {controller.CurrentStation.LeaveNoun}";
                    if (string.IsNullOrEmpty(context)) context = stationHint;
                    else fallbackContext = stationHint;
                    blockedReason = string.Empty;
                }
                else if (ShouldShowSecondaryTarget(primary, secondary)
                    && !(secondary is SleeperStabInteraction))
                {
                    string targetName = secondary.TargetDisplayName;
                    string instruction = secondary.IsActionable
                        ? secondary is Door secondaryDoor
                            ? BuildDoorInstruction(secondaryDoor, controller, altInteract, false)
                            : BuildInstruction(secondary.Mode, altInteract, secondary.Prompt)
                        : secondary.Prompt;
                    instruction = BuildNamedInstruction(targetName, instruction);
                    if (string.IsNullOrEmpty(context)) context = instruction;
                    else fallbackContext = instruction;
                }

                // Used only when no text was chosen yet. The fallbacks are, in order, a shop door
                // button's blocked reason, the name and prompt of a non-actionable blocked target,
                // and then any blocked reason.
                NetworkInteraction blockedTarget = controller.BlockedTarget;
                if (string.IsNullOrEmpty(context) && blockedTarget is ShopDoorButton
                    && !string.IsNullOrEmpty(blockedReason))
                    context = blockedReason;
                else if (string.IsNullOrEmpty(context) && blockedTarget && !blockedTarget.IsActionable)
                    context = BuildNamedInstruction(blockedTarget.TargetDisplayName, blockedTarget.Prompt);
                else if (string.IsNullOrEmpty(context) && !string.IsNullOrEmpty(blockedReason))
                    context = blockedReason;
            }
            // Adds a drop hint for a held item unless a throw is charging, a sleeper interaction
            // is active or input is blocked. On keyboard and mouse, the throw hint also requires
            // the item not to be unpaid shop stock and the inventory not to be locked.
            if (!controller.IsChargingThrow && controller.HeldItem
                && !(activeInteraction is SleeperStabInteraction)
                && !controller.InputBlocked)
            {
                // An item with no Definition counts as not throwable.
                bool canThrowHeld = controller.HeldItem.Definition
                    && controller.HeldItem.Definition.CanThrow;
                // Only advertise throwing where the held item can be thrown.
                string holding = gamepad
                    ? canThrowHeld ? $"Tap [{release}] to drop · Hold to throw" : $"Press [{release}] to drop"
                    : canThrowHeld && !controller.HeldItem.IsUnpaidShopStock && !ShopPolicy.InventoryLocked
                        ? $"Tap [{release}] to drop · Hold to throw"
                        : $"Tap [{release}] to drop";
                if (string.IsNullOrEmpty(context)) context = holding;
                else fallbackContext = AppendLine(fallbackContext, holding);
            }

            // Labels are rewritten only when either string differs from what is shown.
            bool changed = HasContentChanged(displayedText, displayedContext, context, fallbackContext);
            if (changed)
            {
                displayedText = context;
                displayedContext = fallbackContext;
                if (contextLabel)
                {
                    promptLabel.text = FormatForDisplay(context, ColorUtility.ToHtmlStringRGB(bindingAccent));
                    contextLabel.text = FormatForDisplay(fallbackContext, ColorUtility.ToHtmlStringRGB(bindingAccent));
                }
                else
                {
                    promptLabel.text = FormatForDisplay(AppendLine(context, fallbackContext),
                        ColorUtility.ToHtmlStringRGB(bindingAccent));
                }
            }

            // Re-measures when the text changed or before the first measurement. For example, text
            // 300 units wide plus 64 padding is clamped up to 420. Heights are then re-measured at
            // the final inner width of 356 so wrapping matches.
            if (promptContainer && (changed || targetWidth <= 0f))
            {
                string formattedPrimary = FormatForDisplay(context, ColorUtility.ToHtmlStringRGB(bindingAccent));
                string formattedContext = FormatForDisplay(fallbackContext, ColorUtility.ToHtmlStringRGB(bindingAccent));
                Vector2 primarySize = promptLabel.GetPreferredValues(formattedPrimary, 680f, 0f);
                Vector2 contextSize = contextLabel && !string.IsNullOrEmpty(fallbackContext)
                    ? contextLabel.GetPreferredValues(formattedContext, 680f, 0f)
                    : Vector2.zero;
                targetWidth = Mathf.Clamp(Mathf.Max(primarySize.x, contextSize.x) + 64f, 420f, 760f);
                primarySize = promptLabel.GetPreferredValues(formattedPrimary, targetWidth - 64f, 0f);
                if (contextLabel)
                    contextSize = contextLabel.GetPreferredValues(formattedContext, targetWidth - 64f, 0f);
                float contextHeight = string.IsNullOrEmpty(fallbackContext) ? 0f : contextSize.y;
                // Height is at least 96. It adds 52 of padding, plus 14 when the progress bar is
                // due at measurement time.
                targetHeight = Mathf.Max(96f, primarySize.y + contextHeight + 52f
                    + (ShouldShowProgress() ? 14f : 0f));
                // Each label gets 4 units of slack above its measured text height.
                promptLabel.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, primarySize.y + 4f);
                if (contextLabel) contextLabel.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                    contextHeight + 4f);
            }

            reticleFocused = canAct;
            reticleEngaged = activeInteraction;
            reticleBlocked = !canAct && !string.IsNullOrEmpty(blockedReason);
            // The prompt counts as visible when either string has text.
            return context.Length > 0 || fallbackContext.Length > 0;
        }

        /// <summary>
        /// Plain string equality, where null differs from empty.
        /// </summary>
        public static bool HasContentChanged(string currentText, string currentContext,
            string nextText, string nextContext)
        {
            return currentText != nextText || currentContext != nextContext;
        }

        /// <summary>
        /// The text is the same at every charge level.
        /// </summary>
        public static string BuildThrowChargeInstruction(string releaseBinding, float charge)
        {
            return $"Release [{releaseBinding}] to throw";
        }

        /// <summary>
        /// The default hex is the default bindingAccent colour, D9 B7 7D in RGB.
        /// </summary>
        public static string FormatForDisplay(string text)
        {
            return FormatForDisplay(text, "D9B77D");
        }

        /// <summary>
        /// Order matters. "&lt;" is escaped first, so only the tags added here take effect. Then
        /// the name is split off, then bindings are styled.
        /// </summary>
        public static string FormatForDisplay(string text, string accentHex)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Escaping runs before any rich-text tags are added, so angle brackets in names or
            // prompts show literally and cannot open TextMeshPro tags.
            text = text.Replace("<", "<noparse><</noparse>");

            // Put the name in bold on its own line above the instruction.
            int split = text.IndexOf("  -  ", StringComparison.Ordinal);
            // Only the first two-space separator splits, and 5 is its length. For example, "Barrel
            // -  Press [E] - Open" becomes a bold "Barrel" line above "Press [E] - Open".
            if (split >= 0)
                text = "<b>" + text.Substring(0, split) + "</b>\n" + text.Substring(split + 5);
            // Matches brackets holding no "]" or line break. The brackets stay in the output,
            // wrapped in bold and the accent colour.
            return System.Text.RegularExpressions.Regex.Replace(
                text, @"\[([^\]\r\n]+)\]",
                "<b><color=#" + accentHex + ">[$1]</color></b>");
        }

        /// <summary>
        /// Does nothing until RefreshContent has measured a width.
        /// </summary>
        private void RefreshLayout()
        {
            if (!promptContainer || targetWidth <= 0f) return;

            float resizeT = 1f - Mathf.Exp(-resizeSharpness * Time.unscaledDeltaTime);
            if (displayedWidth <= 0f) displayedWidth = targetWidth;
            if (displayedHeight <= 0f) displayedHeight = targetHeight;

            // The width never drops below the target, so growing content is not clipped;
            // shrinking is smoothed.
            displayedWidth = Mathf.Max(targetWidth, Mathf.Lerp(displayedWidth, targetWidth, resizeT));
            // Height eases both up and down, with no lower bound at the target.
            displayedHeight = Mathf.Lerp(displayedHeight, targetHeight, resizeT);
            promptContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, displayedWidth);
            promptContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, displayedHeight);
        }

        /// <summary>
        /// Hiding resets the fill to zero, so the next bar grows from empty.
        /// </summary>
        private void RefreshProgress()
        {
            if (!controller || !progressFill) return;

            bool visible = ShouldShowProgress();
            GameObject bar = progressFill.transform.parent
                ? progressFill.transform.parent.gameObject : progressFill.gameObject;
            if (!progressFill.gameObject.activeSelf) progressFill.gameObject.SetActive(true);
            if (bar.activeSelf != visible) bar.SetActive(visible);
            if (!visible)
            {
                displayedProgress = 0f;
                progressFill.fillAmount = 0f;
                return;
            }

            // A firearm reload drives the bar while it runs.
            FirearmInteraction reloading = controller.ReloadingFirearm;
            // Reload progress is used as given, while controller progress is clamped to 0..1.
            float target = reloading ? reloading.ReloadProgress : Mathf.Clamp01(controller.Progress);
            displayedProgress = Mathf.Lerp(displayedProgress, target,
                1f - Mathf.Exp(-progressSharpness * Time.unscaledDeltaTime));
            progressFill.fillAmount = displayedProgress;
        }

        /// <summary>
        /// Marks the content dirty only on the frame the reload state flips.
        /// </summary>
        private void TrackReload()
        {
            bool isReloading = controller && controller.IsReloading;
            if (wasReloading == isReloading) return;
            wasReloading = isReloading;
            contentDirty = true;
        }

        /// <summary>
        /// Charging a throw hides the bar even during a reload, because that check comes first.
        /// </summary>
        private bool ShouldShowProgress()
        {
            if (!controller) return false;
            if (controller.IsChargingThrow) return false;
            if (controller.IsReloading) return true;
            NetworkInteraction active = controller.ActiveInteraction;
            return active && active.ShowsProgress && controller.IsHoldingInteraction;
        }

        /// <summary>
        /// Keyboard and mouse are checked after the gamepad, so they win when both update in the
        /// same frame. Returns true only when the device kind changed.
        /// </summary>
        private bool TrackInputDevice()
        {
            bool previous = gamepad;
            if (Gamepad.current != null && Gamepad.current.wasUpdatedThisFrame)
                gamepad = true;
            if ((Keyboard.current != null && Keyboard.current.wasUpdatedThisFrame)
                || (Mouse.current != null && Mouse.current.wasUpdatedThisFrame))
                gamepad = false;
            return previous != gamepad;
        }

        private void MarkContentDirty()
        {
            contentDirty = true;
        }

        /// <summary>
        /// Kills any running pop, then tweens popScale from fromScale to 1 over 0.22 s with an
        /// overshooting ease. It runs on unscaled time and is linked to this object's lifetime.
        /// </summary>
        private void Pop(float fromScale)
        {
            if (pop != null && pop.IsActive()) pop.Kill();
            popScale = fromScale;
            pop = DOTween.To(() => popScale, value => popScale = value, 1f, 0.22f)
                .SetEase(Ease.OutBack).SetUpdate(true).SetLink(gameObject);
        }

        /// <summary>
        /// Any finished interaction, completed or not, triggers a rebuild.
        /// </summary>
        private void OnInteractionFinished(NetworkInteraction target, bool completed)
        {
            contentDirty = true;
        }

        /// <summary>
        /// With an empty current string, line is returned as-is, even when it is empty itself.
        /// </summary>
        private static string AppendLine(string current, string line)
        {
            return string.IsNullOrEmpty(current) ? line : current + "\n" + line;
        }

        /// <summary>
        /// Skips composite bindings and bindings outside the group, matching the group by
        /// substring. The first non-blank label wins. Otherwise the fallback is returned with its
        /// digits normalised.
        /// </summary>
        public static string GetBindingDisplayString(InputAction action, string group, string fallback)
        {
            if (action == null) return fallback;

            // Prefer a binding from the device group the player is using.
            for (int i = 0; i < action.bindings.Count; i++)
            {
                InputBinding binding = action.bindings[i];
                if (binding.isComposite || binding.isPartOfComposite ||
                    string.IsNullOrEmpty(binding.groups) || !binding.groups.Contains(group))
                    continue;
                // Keyboard and mouse bindings use fixed plain-text labels.
                string text = group == "Keyboard&Mouse"
                    ? StableKeyboardMouseGlyph(binding.effectivePath, fallback)
                    : action.GetBindingDisplayString(i, InputBinding.DisplayStringOptions.DontIncludeInteractions);
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }

            return ToAsciiDigits(fallback);
        }

        /// <summary>
        /// Takes the last path segment. For example, "&lt;Keyboard&gt;/e" gives "E" and
        /// "&lt;Mouse&gt;/rightButton" gives "Right Click". Paths for other devices return the
        /// fallback.
        /// </summary>
        public static string StableKeyboardMouseGlyph(string path, string fallback)
        {
            if (string.IsNullOrWhiteSpace(path)) return ToAsciiDigits(fallback);
            int slash = path.LastIndexOf('/');
            string control = slash >= 0 ? path.Substring(slash + 1) : path;
            // The device prefix test ignores case, but the control names below must match exactly.
            if (path.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase))
            {
                // Single-character keys are shown upper-cased as plain ASCII.
                if (control.Length == 1) return ToAsciiDigits(control.ToUpperInvariant());
                return control switch
                {
                    "space" => "Space",
                    "leftShift" => "L Shift",
                    "rightShift" => "R Shift",
                    "leftCtrl" => "L Ctrl",
                    "rightCtrl" => "R Ctrl",
                    "leftAlt" => "L Alt",
                    "rightAlt" => "R Alt",
                    "escape" => "Esc",
                    "upArrow" => "Up",
                    "downArrow" => "Down",
                    "leftArrow" => "Left",
                    "rightArrow" => "Right",
                    // Any other named key: ToAsciiDigits still normalises alternate-script numbers.
                    _ => ToAsciiDigits(control)
                };
            }

            if (path.StartsWith("<Mouse>", StringComparison.OrdinalIgnoreCase))
            {
                // "y" covers a scroll axis path whose last segment is y. Unlisted mouse controls
                // pass through unchanged.
                return control switch
                {
                    "leftButton" => "Left Click",
                    "rightButton" => "Right Click",
                    "middleButton" => "Middle Click",
                    "scroll" or "y" => "Wheel",
                    _ => control
                };
            }

            return ToAsciiDigits(fallback);
        }

        /// <summary>
        /// Null returns empty. Every character with a Unicode decimal digit value becomes the
        /// matching ASCII digit, and all other characters stay unchanged.
        /// </summary>
        public static string ToAsciiDigits(string value)
        {
            if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
            char[] characters = value.ToCharArray();
            for (int i = 0; i < characters.Length; i++)
            {
                int digit = System.Globalization.CharUnicodeInfo.GetDigitValue(characters[i]);
                if (digit >= 0) characters[i] = (char)('0' + digit);
            }

            return new string(characters);
        }

        /// <summary>
        /// A locked door has no tap part, and the key part appears only when the player holds a
        /// matching key. For example, an unlocked door with a key shows "Tap [E] - Open - Hold [E]
        /// - Lock".
        /// </summary>
        private static string BuildDoorInstruction(Door door, InteractionController player, string binding, bool active)
        {
            string instruction = door.IsLocked ? string.Empty : $"Tap [{binding}] - {door.Prompt}";
            if (!door.HasMatchingKey(player)) return instruction;
            string verb = door.IsLocked ? "Unlock" : "Lock";
            string key = active
                ? $"Holding [{binding}] - {verb} {Mathf.RoundToInt(player.Progress * 100f)}%"
                : $"Hold [{binding}] - {verb}";
            return string.IsNullOrEmpty(instruction) ? key : instruction + " - " + key;
        }

        /// <summary>
        /// Only Instant reads "Press". Every other mode reads "Hold".
        /// </summary>
        public static string BuildInstruction(InteractionMode mode, string binding, string prompt)
        {
            string verb = mode == InteractionMode.Instant ? "Press" : "Hold";
            return $"{verb} [{binding}] - {prompt}";
        }

        /// <summary>
        /// When not mounted, the text is the same whether or not an axe is used. When mounted, it
        /// describes the stab or chop gesture for the current device.
        /// </summary>
        public static string BuildKillInstruction(string binding, bool mounted, bool gamepad, bool axe = false)
        {
            if (!mounted) return $"Press [{binding}] to begin execution";
            if (!axe)
                return $"Flick {(gamepad ? "look stick" : "mouse")} down to stab, flick up to withdraw - Press [{binding}] to stop";
            return $"Pull {(gamepad ? "look stick" : "mouse")} down fast to chop";
        }

        /// <summary>
        /// A case-insensitive "Drag" or "Carry" prefix becomes its -ing form. For example, "Drag
        /// body" gives "Dragging body - release [E] to stop".
        /// </summary>
        public static string BuildContinuousInstruction(string binding, string prompt)
        {
            string action = prompt.StartsWith("Drag", StringComparison.OrdinalIgnoreCase)
                ? "Dragging" + prompt.Substring(4)
                : prompt.StartsWith("Carry", StringComparison.OrdinalIgnoreCase)
                    ? "Carrying" + prompt.Substring(5) : prompt;
            return action + " - release [" + binding + "] to stop";
        }

        /// <summary>
        /// A blank name returns the instruction alone, and a null instruction then becomes empty.
        /// </summary>
        public static string BuildNamedInstruction(string displayName, string instruction)
        {
            // Two spaces either side of the hyphen separate name from instruction; FormatForDisplay
            // styles the name segment separately.
            return string.IsNullOrWhiteSpace(displayName)
                ? instruction ?? string.Empty : displayName.Trim() + "  -  " + instruction;
        }
    }
}
