/*
 * Draws an inventory bar from an InteractionController's slots and held item, regenerating its UI
 * objects whenever the controller's slot count changes. Refresh writes key labels, names, icons,
 * background colours and durability pips, but Update calls it only after a controller event, an
 * item Changed event, an input-device switch or an active-slot change has marked the content
 * dirty. Animate runs every frame to ease the bar's alpha and the active slot's scale. Each
 * Refresh drops and re-adds the Changed subscriptions on the items shown. Observe swaps
 * controllers by running the OnDisable and OnEnable subscription paths around the switch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DwarfInn;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Physical;
using Player;

namespace Interaction
    {
        // Item bars along the bottom edge: one per inventory slot plus the held item.
        // Filled bars each show the item's name, icon, and durability.
        public sealed class InventoryHudView: MonoBehaviour
            {
                [Header("Layout")]
                [SerializeField] [Min(24f)] private float slotSize = 74f;
                [SerializeField] [Min(0f)] private float slotSpacing = 8f;
                [SerializeField] [Min(24f)] private float heldSlotSize = 92f;

                [Header("Colours")]
                [SerializeField] private Color emptySlot = new Color(0.09f, 0.10f, 0.12f, 0.55f);
                [SerializeField] private Color filledSlot = new Color(0.14f, 0.17f, 0.19f, 0.80f);
                [SerializeField] private Color activeSlot = new Color(0.22f, 0.67f, 0.61f, 0.92f);
                [SerializeField] private Color keyLabel = new Color(0.78f, 0.86f, 0.88f, 0.75f);
                [SerializeField] private Color itemLabel = new Color(0.98f, 0.97f, 0.91f, 1f);
                [SerializeField] private Color durabilityOn = new Color(0.25f, 0.84f, 0.48f, 1f);
                [SerializeField] private Color durabilityOff = new Color(0.22f, 0.24f, 0.26f, 0.8f);

                [Header("Feel")]
                [SerializeField] [Min(1f)] private float fadeSharpness = 14f;
                [SerializeField] [Min(1f)] private float selectSharpness = 18f;
                /// <summary>
                /// idleAlpha is the bar's opacity while no slot or hand holds an item. For
                /// highlightSeconds after the active slot changes, the bar is forced to full
                /// opacity instead.
                /// </summary>
                [SerializeField] [Range(0f, 1f)] private float idleAlpha = 0.45f;
                [SerializeField] [Min(0f)] private float highlightSeconds = 1.6f;

                [SerializeField] private InteractionController controller;
                [SerializeField] private RectTransform bar;
                [SerializeField] private CanvasGroup barGroup;

                // One cell per inventory slot; rebuilt when the slot count changes.
                private readonly List<Cell> cells = new();
                /// <summary>
                /// Four actions, looked up by name in Awake. Slots past the fourth, or slots
                /// without an action, are labelled with their 1-based number.
                /// </summary>
                private InputAction[] slotActions;
                /// <summary>
                /// Slot count the current cells were built for. The initial -1 differs from any
                /// real count, so the first Update always calls Build.
                /// </summary>
                private int builtFor = -1;
                /// <summary>
                /// Last HeldOriginSlot shown. Setting it to -1 makes the next Update treat the slot
                /// as changed and restart the highlight.
                /// </summary>
                private int displayedActive = -1;
                private float highlightRemaining;
                // Set by inventory/display/active-slot change events; Update skips Refresh
                // on the (common) idle frames in between. Copying name strings and icon
                // lists every frame is the HUD's dominant allocation otherwise.
                private bool contentDirty = true;
                /// <summary>
                /// Which binding group SlotBinding asks for. It follows the device that last
                /// produced input.
                /// </summary>
                private bool gamepad;
                /// <summary>
                /// Set while observing another player. It stops Update from tracking the local
                /// input device.
                /// </summary>
                private bool readOnly;
                private Cell heldCell;
                /// <summary>
                /// Components whose Changed event is currently wired to MarkDirty. These lists keep
                /// each component subscribed once and let ClearConditionSubscriptions undo exactly
                /// those subscriptions.
                /// </summary>
                private readonly List<ItemCondition> observedConditions = new List<ItemCondition>();
                private readonly List<BoxingGloveInteraction> observedGloves = new List<BoxingGloveInteraction>();
                private float targetAlpha = 1f;

                private void Awake()
                    {
                        if (!controller)
                            controller = GetComponentInParent<InteractionController>();
                        if (!bar)
                            bar = transform as RectTransform;
                        if (!barGroup)
                            barGroup = GetComponent<CanvasGroup>();
                        // The motor is looked up next to the controller. Without one, every slot
                        // action is null and the labels fall back to numbers. Awake runs once, so
                        // Observe does not change these actions.
                        PlayerMotor motor = controller ? controller.GetComponent<PlayerMotor>() : null;
                        slotActions = new InputAction[4];
                        for (int i = 0; i < slotActions.Length; i++)
                            slotActions[i] = motor ? motor.GetAction($"Slot{i + 1}") : null;
                    }

                private void OnEnable()
                    {
                        // With no controller nothing is subscribed. Observe(null, ...) therefore
                        // leaves the bar unsubscribed.
                        if (!controller)
                            return;
                        controller.InventoryChanged += MarkDirty;
                        controller.PromptStateChanged += MarkDirty;
                        // Events raised while disabled were missed, so the next Update refreshes
                        // regardless.
                        contentDirty = true;
                    }

                private void OnDisable()
                    {
                        // Item subscriptions are dropped before the controller check, so they go
                        // even when no controller is set.
                        ClearConditionSubscriptions();
                        if (!controller)
                            return;
                        controller.InventoryChanged -= MarkDirty;
                        controller.PromptStateChanged -= MarkDirty;
                    }

                // Retarget the bar at another player. While observing, the bar does not
                // follow the local input device; resetting the displayed active index
                // re-highlights the observed player's held slot.
                public void Observe(InteractionController target, bool observer)
                    {
                        // Skipping an unchanged target avoids a needless unsubscribe and
                        // resubscribe.
                        if (controller == target && readOnly == observer)
                            return;
                        // OnDisable is called directly to unsubscribe from the old controller
                        // before it is replaced. OnEnable is then called only while active;
                        // otherwise Unity's own OnEnable would later subscribe a second time.
                        OnDisable();
                        controller = target;
                        readOnly = observer;
                        displayedActive = -1;
                        if (isActiveAndEnabled)
                            OnEnable();
                        if (bar)
                            bar.gameObject.SetActive(target != null);
                    }

                private void MarkDirty() => contentDirty = true;

                private void Update()
                    {
                        if (!controller || !bar)
                            return;
                        // A device switch changes the key labels, so the content needs a refresh.
                        if (!readOnly && TrackInputDevice())
                            contentDirty = true;
                        // Build also resets displayedActive to -1, so the check below then starts
                        // a highlight for the new cells.
                        if (builtFor != controller.SlotCount)
                            Build(controller.SlotCount);
                        // Example: moving from slot 0 to slot 2 resets the timer to
                        // highlightSeconds (1.6 by default) and queues a Refresh to recolour the
                        // backgrounds.
                        if (controller.HeldOriginSlot != displayedActive)
                            {
                                displayedActive = controller.HeldOriginSlot;
                                highlightRemaining = highlightSeconds;
                                contentDirty = true;
                            }
                        // Inventory and definitions change only on discrete events.
                        if (contentDirty)
                            {
                                contentDirty = false;
                                Refresh();
                            }
                        // Unscaled time keeps the countdown running while the game's time scale is
                        // zero. The clamp stops it at 0.
                        if (highlightRemaining > 0f)
                            highlightRemaining = Mathf.Max(0f, highlightRemaining - Time.unscaledDeltaTime);
                        // Animate runs every frame, even when nothing is dirty, because its lerps
                        // need a step each frame.
                        Animate();
                    }

                private void Build(int count)
                    {
                        // Old cell objects are passed to UnityProxy.Destroy before the lists are
                        // reset. A count of 0 leaves no cells and no held cell.
                        foreach (Cell cell in cells)
                            if (cell.Root)
                                UnityProxy.Destroy(cell.Root.gameObject);
                        if (heldCell != null && heldCell.Root)
                            UnityProxy.Destroy(heldCell.Root.gameObject);
                        cells.Clear();
                        heldCell = null;
                        builtFor = count;
                        if (count <= 0)
                            return;
                        // Example with the defaults and 4 slots: total = 296 + 32 + 92 = 420 and
                        // start = -210. Slot centres fall at -173, -91, -9 and 73, and the held
                        // cell is centred at 164. This leaves exactly one 8-unit gap before the
                        // held cell and none after it, so the row is centred on the bar.
                        float total = count * slotSize + count * slotSpacing + heldSlotSize;
                        bar.sizeDelta = new Vector2(total, heldSlotSize);
                        float start = -total * 0.5f;
                        for (int i = 0; i < count; i++)
                            cells.Add(CreateCell($"Slot{i + 1}", start + slotSize * 0.5f + i * (slotSize + slotSpacing), slotSize));
                        heldCell = CreateCell("HeldItem",
                            start + count * (slotSize + slotSpacing) + heldSlotSize * 0.5f, heldSlotSize);
                        displayedActive = -1;
                        contentDirty = true;
                    }

                private Cell CreateCell(string name, float x, float size)
                    {
                        // New RectTransforms anchor at the parent's centre, so the x passed in is
                        // an offset from the bar's middle.
                        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
                        RectTransform root = (RectTransform)go.transform;
                        root.SetParent(bar, false);
                        root.sizeDelta = new Vector2(size, size);
                        root.anchoredPosition = new Vector2(x, 0f);
                        Image background = go.GetComponent<Image>();
                        background.color = emptySlot;
                        // Disabling raycast targets keeps the HUD from intercepting pointer input.
                        background.raycastTarget = false;
                        Image icon = CreateIcon(root, size);
                        return new Cell
                            {
                                Root = root, Background = background, Icon = icon, Durability = Array.Empty<Image>(),
                                Key = CreateLabel(root, "Key", TextAlignmentOptions.TopLeft, 16f, keyLabel, new Vector2(6f, -4f)),
                                Item = CreateLabel(root, "Item", TextAlignmentOptions.Bottom, 14f, itemLabel, new Vector2(0f, 9f))
                            };
                    }

                private static Image CreateIcon(RectTransform parent, float cellSize)
                    {
                        GameObject go = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                        RectTransform root = (RectTransform)go.transform;
                        root.SetParent(parent, false);
                        Vector2 center = new Vector2(0.5f, 0.5f);
                        root.anchorMax = center;
                        root.anchorMin = center;
                        // The icon takes 70% of the cell and is raised by 10% of it, leaving room
                        // for the name below. For a 74-unit cell that is a 51.8-unit square raised
                        // 7.4 units.
                        root.sizeDelta = Vector2.one * (cellSize * 0.7f);
                        root.anchoredPosition = new Vector2(0f, cellSize * 0.1f);
                        Image image = go.GetComponent<Image>();
                        image.preserveAspect = true;
                        image.raycastTarget = false;
                        return image;
                    }

                private Image[] CreateDurability(RectTransform parent, float cellSize, int count)
                    {
                        Image[] images = new Image[count];
                        if (count == 0)
                            return images;
                        // Pips share the cell width minus 12. The count per row is capped at one
                        // pip per 5 units of that width. Example: a 74-unit cell with 10 pips
                        // gives perRow = min(10, floor(62/5) = 12) = 10 and barWidth = (62 - 18) /
                        // 10 = 4.4, so one row fills all 62 units.
                        int perRow = Mathf.Min(count, Mathf.Max(1, Mathf.FloorToInt((cellSize - 12f) / 5f)));
                        const float gap = 2f;
                        float barWidth = (cellSize - 12f - gap * (perRow - 1)) / perRow;
                        float rowWidth = perRow * barWidth + (perRow - 1) * gap;
                        for (int i = 0; i < images.Length; i++)
                            {
                                GameObject go = new GameObject($"Durability{i + 1}", typeof(RectTransform), typeof(Image));
                                RectTransform rt = (RectTransform)go.transform;
                                rt.SetParent(parent, false);
                                Vector2 bottom = new Vector2(0.5f, 0f);
                                rt.anchorMax = bottom;
                                rt.anchorMin = bottom;
                                rt.pivot = new Vector2(0.5f, 0f);
                                rt.sizeDelta = new Vector2(barWidth, 4f);
                                // Extra pips wrap into rows stacked 6 units higher. A partial last
                                // row starts at the left edge of a full row rather than being
                                // centred.
                                rt.anchoredPosition = new Vector2(-rowWidth * 0.5f + barWidth * 0.5f + (i % perRow) * (barWidth + gap), 4f + (i / perRow) * 6f);
                                images[i] = go.GetComponent<Image>();
                                images[i].raycastTarget = false;
                            }
                        return images;
                    }

                private static TMP_Text CreateLabel(RectTransform parent, string name,
                    TextAlignmentOptions alignment, float size, Color colour, Vector2 offset)
                    {
                        GameObject go = new GameObject(name, typeof(RectTransform));
                        RectTransform rt = (RectTransform)go.transform;
                        rt.SetParent(parent, false);
                        rt.anchorMin = Vector2.zero;
                        rt.anchorMax = Vector2.one;
                        // The label stretches over the cell inset by 4 units, then shifts by
                        // offset. With no wrapping and ellipsis overflow, it stays on a single
                        // line.
                        rt.offsetMin = new Vector2(4f, 4f);
                        rt.offsetMax = new Vector2(-4f, -4f);
                        rt.anchoredPosition += offset;
                        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
                        text.alignment = alignment;
                        text.fontSize = size;
                        text.color = colour;
                        text.raycastTarget = false;
                        text.enableWordWrapping = false;
                        text.overflowMode = TextOverflowModes.Ellipsis;
                        return text;
                    }

                private void Refresh()
                    {
                        // All item subscriptions are dropped first. RefreshItem re-adds them only
                        // for items still shown, so items that have left the bar stop marking it
                        // dirty.
                        ClearConditionSubscriptions();
                        bool anythingHeld = false;
                        for (int i = 0; i < cells.Count; i++)
                            {
                                Cell cell = cells[i];
                                PhysicalItem item = controller.SlotItem(i);
                                bool active = i == controller.HeldOriginSlot;
                                if (item)
                                    anythingHeld = true;
                                cell.Key.text = SlotBinding(i);
                                // Colour precedence is active, then filled, then empty. The active
                                // slot keeps its colour even if the slot reports no item.
                                cell.Background.color = active ? activeSlot : item ? filledSlot : emptySlot;
                                RefreshItem(cell, item);
                            }
                        PhysicalItem heldItem = controller.HeldItem;
                        if (heldItem)
                            anythingHeld = true;
                        if (heldCell != null)
                            {
                                // The held cell always reads HAND. Its background is the active
                                // colour whenever something is held.
                                heldCell.Key.text = "HAND";
                                heldCell.Background.color = heldItem ? activeSlot : emptySlot;
                                RefreshItem(heldCell, heldItem);
                            }
                        // The bar dims to idleAlpha only when every slot and the hand are empty.
                        targetAlpha = anythingHeld ? 1f : idleAlpha;
                    }

                private void RefreshItem(Cell cell, PhysicalItem item)
                    {
                        cell.Item.text = DisplayName(item);
                        cell.Item.color = itemLabel;
                        Sprite icon = item && item.Definition ? item.Definition.Icon : null;
                        cell.Icon.sprite = icon;
                        // The Sprite converts to a bool, so the icon hides when there is no item,
                        // no definition or no icon.
                        cell.Icon.enabled = icon;
                        ItemCondition condition = item ? item.GetComponent<ItemCondition>() : null;
                        // Contains stops a component that is reached twice in one refresh from
                        // being subscribed twice.
                        if (condition && !observedConditions.Contains(condition))
                            {
                                observedConditions.Add(condition);
                                condition.Changed += MarkDirty;
                            }
                        BoxingGloveInteraction gloveInteraction = item ? item.GetComponent<BoxingGloveInteraction>() : null;
                        if (gloveInteraction && !observedGloves.Contains(gloveInteraction))
                            {
                                observedGloves.Add(gloveInteraction);
                                gloveInteraction.Changed += MarkDirty;
                            }
                        // Glove charges take precedence over item condition. A condition
                        // contributes pips only when ShowsDurability is true; otherwise the count
                        // is 0.
                        int durabilityMax = gloveInteraction ? BoxingGloveInteraction.MaximumCharges : condition && condition.ShowsDurability ? condition.MaximumUses : 0;
                        // Pips are recreated only when their count changes. The old ones are
                        // deactivated before UnityProxy.Destroy so they stop drawing immediately.
                        if (cell.Durability.Length != durabilityMax)
                            {
                                foreach (Image old in cell.Durability)
                                    {
                                        old.gameObject.SetActive(false);
                                        UnityProxy.Destroy(old.gameObject);
                                    }
                                cell.Durability = CreateDurability(cell.Root, cell.Root.sizeDelta.x, durabilityMax);
                            }
                        // Pips below uses are lit. With 5 pips and 3 uses, pips 0 to 2 are on and
                        // pips 3 and 4 are off.
                        int uses = gloveInteraction ? gloveInteraction.Charges : condition ? condition.RemainingUses : 0;
                        for (int i = 0; i < cell.Durability.Length; i++)
                            {
                                Image image = cell.Durability[i];
                                image.gameObject.SetActive(durabilityMax > 0);
                                image.color = i < uses ? durabilityOn : durabilityOff;
                            }
                    }

                private void ClearConditionSubscriptions()
                    {
                        // Entries that test false are skipped, but both lists are cleared in full.
                        for (int i = 0; i < observedConditions.Count; i++)
                            if (observedConditions[i])
                                observedConditions[i].Changed -= MarkDirty;
                        observedConditions.Clear();
                        foreach (BoxingGloveInteraction gloveInteraction in observedGloves)
                            if (gloveInteraction)
                                gloveInteraction.Changed -= MarkDirty;
                        observedGloves.Clear();
                    }

                private void Animate()
                    {
                        if (barGroup)
                            {
                                // During a highlight the bar fades toward full opacity, whatever
                                // its contents.
                                float target = highlightRemaining > 0f ? 1f : targetAlpha;
                                // A factor of 1 - exp(-k·dt) makes the easing independent of frame
                                // rate. With k = 14 at 60 fps, about 21% of the remaining gap
                                // closes each frame.
                                barGroup.alpha = Mathf.Lerp(barGroup.alpha, target,
                                    1f - Mathf.Exp(-fadeSharpness * Time.unscaledDeltaTime));
                                // These are reset every frame so the bar never blocks or takes
                                // pointer input.
                                barGroup.blocksRaycasts = false;
                                barGroup.interactable = false;
                            }
                        float selectT = 1f - Mathf.Exp(-selectSharpness * Time.unscaledDeltaTime);
                        for (int i = 0; i < cells.Count; i++)
                            {
                                Cell cell = cells[i];
                                if (!cell.Root)
                                    continue;
                                // Only inventory slots scale; the held cell stays at 1. The active
                                // slot eases toward 1.12 using the current HeldOriginSlot, not
                                // displayedActive.
                                cell.Scale = Mathf.Lerp(cell.Scale, i == controller.HeldOriginSlot ? 1.12f : 1f, selectT);
                                cell.Root.localScale = Vector3.one * cell.Scale;
                            }
                    }

                private string SlotBinding(int index)
                    {
                        // An index past the action array, or a missing action, yields the plain
                        // 1-based number. Otherwise the current scheme's group name and that
                        // number are passed to InteractionPromptView.
                        if (slotActions != null && index < slotActions.Length && slotActions[index] != null)
                            return InteractionPromptView.GetBindingDisplayString(slotActions[index],
                                gamepad ? "Gamepad" : "Keyboard&Mouse", (index + 1).ToString(CultureInfo.InvariantCulture));
                        return (index + 1).ToString(CultureInfo.InvariantCulture);
                    }

                private static string DisplayName(PhysicalItem item)
                    {
                        if (!item)
                            return string.Empty;
                        // An item without a definition shows no name.
                        return item.Definition ? item.Definition.DisplayName : string.Empty;
                    }

                // True when the active input scheme changed; bindings and labels follow it.
                private bool TrackInputDevice()
                    {
                        bool was = gamepad;
                        // Keyboard and mouse are checked second, so they win when a gamepad and a
                        // keyboard update in the same frame.
                        if (Gamepad.current != null && Gamepad.current.wasUpdatedThisFrame)
                            gamepad = true;
                        if ((Keyboard.current != null && Keyboard.current.wasUpdatedThisFrame)
                            || (Mouse.current != null && Mouse.current.wasUpdatedThisFrame))
                            gamepad = false;
                        // Returns true only on a switch between schemes, not on every frame with
                        // input.
                        return was != gamepad;
                    }

                /// <summary>
                /// Mutable per-cell state. Scale holds the current eased value between frames, and
                /// Durability is replaced whenever the pip count changes.
                /// </summary>
                private sealed class Cell
                    {
                        public RectTransform Root;
                        public Image Background;
                        public TMP_Text Key;
                        public TMP_Text Item;
                        public Image Icon;
                        public Image[] Durability;
                        public float Scale = 1f;
                    }
        }
    }
