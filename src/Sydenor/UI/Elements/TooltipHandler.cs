/*
 * Shows at most one hover tooltip at a time for UI Toolkit elements, using static state shared by
 * every caller. StartHover records the hovered element, and Update must run every frame to drive a
 * four-state machine from mouse position and presses: 500 ms of hovering opens the tooltip,
 * leaving starts a 250 ms hide delay, and any mouse press hides it at once. ShowTooltip parses the
 * owner's tooltip string, builds a zero-size anchor holding a content container and a tail, and
 * places it at the owner's centre above or below it. It then adds the tooltip to Root, and a
 * geometry callback keeps the container inside the window.
 */
using System;
using System.Linq;
using Sydenor.UI.Shortcuts;
using SydenorLib.Utils.Clocks;
using UnityEngine;
using UnityEngine.UIElements;
using static Unity.VisualScripting.LinqUtility;

namespace Sydenor.UI.Elements
{
    public static class TooltipHandler
    {
        private const string TailIconPath = "Icons/icon-tooltip-tail";
        private const int OpeningDelayMs = 500;
        private const int HidingDelayMs = 250;
        /// <summary>
        /// Gap between the anchor and the content container; the tail sits at the anchor edge,
        /// overlapping this gap.
        /// </summary>
        private const float TailOffsetY = 7f;
        private const float TailWidth = 14f;
        private const float TailHeight = 8f;
        private const float TooltipWindowMargin = 10f;

        private enum State
        {
            Hidden,
            Opening,
            Opened,
            Hiding
        }

        private static State state;
        private static TimeSpan lastChange;
        private static VisualElement tooltipOwner;

        private static VisualElement tooltip;
        private static VisualElement root;

        public static VisualElement Root
        {
            get => root;
            set
            {
                // Setting a different root first removes and forgets the current tooltip, so it
                // never stays in the previous tree.
                if (root == value)
                    return;

                HideTooltip();
                root = value;
            }
        }

        /// <summary>
        /// Repeated calls for the same element return early, so they don't restart the opening
        /// delay. If a tooltip is already shown or fading, the new element's tooltip replaces it at
        /// once; otherwise the 500 ms delay starts from now.
        /// </summary>
        public static void StartHover(VisualElement element)
        {
            if (tooltipOwner == element)
                return;

            tooltipOwner = element;
            switch (state)
            {
                case State.Opened:
                case State.Hiding:
                    ShowTooltip();
                    break;
                case State.Opening:
                case State.Hidden:
                    lastChange = Clock.Now;
                    state = State.Opening;
                    break;
            }
        }

        public static void Update()
        {
            if (state == State.Hidden)
                return;

            if (tooltipOwner?.panel == null)
            {
                HideTooltip();
                return;
            }

            // Input.mousePosition has its origin at the bottom-left of the screen while panels
            // measure y downwards, so y is flipped first; on a 1080-pixel screen a mouse y of 80
            // becomes 1000.
            var mousePosition = RuntimePanelUtils.ScreenToPanel(tooltipOwner.panel,
                new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));

            var isInTooltipOwnerArea = tooltipOwner.worldBound.Contains(mousePosition);
            // GetMouseButtonDown is true only in the frame a button goes down, so holding a button
            // doesn't keep hiding tooltips.
            var pressedMouseButton = Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) ||
                                     Input.GetMouseButtonDown(2);

            if (state == State.Opening)
            {
                if (!isInTooltipOwnerArea || pressedMouseButton)
                {
                    HideTooltip();
                    return;
                }

                // For example, after StartHover at time 0 with the mouse staying inside, the first
                // Update after 500 ms shows the tooltip.
                if (Clock.Since(lastChange).TotalMilliseconds > OpeningDelayMs)
                    ShowTooltip();
            }
            else if (state == State.Opened)
            {
                if (pressedMouseButton) // Pressed any mouse button.
                {
                    HideTooltip();
                    return;
                }

                // Leaving starts the hide delay instead of hiding, so briefly crossing the edge
                // doesn't close the tooltip.
                if (!isInTooltipOwnerArea)
                {
                    state = State.Hiding;
                    lastChange = Clock.Now;
                }
            }
            else if (state == State.Hiding)
            {
                if (pressedMouseButton) // Pressed any mouse button.
                {
                    HideTooltip();
                    return;
                }

                if (isInTooltipOwnerArea)
                {
                    state = State.Opened;
                    return;
                }

                if (Clock.Since(lastChange).TotalMilliseconds > HidingDelayMs)
                    HideTooltip();
            }
        }

        private static void ShowTooltip()
        {
            // Removes any previous tooltip but keeps tooltipOwner, which StartHover has just set.
            HideTooltip(false);

            // State becomes Opened even when nothing is added below, so hover timing and instant
            // switching keep working for elements without a root or without content.
            state = State.Opened;

            if (root == null)
                return;

            if (!GetTooltipContent(tooltipOwner, out var text, out var shortcut))
                return;

            var tooltipPositionAbove = TooltipPositionAbove(tooltipOwner);
            BuildTooltipGeometry(text, shortcut, tooltipPositionAbove);
            PositionOnTopOfElement(tooltipOwner, tooltipPositionAbove);
            StyleTooltip(tooltipOwner);

            // Add to the tree
            root.Add(tooltip);

            // (Re)position the tooltip now that we know the exact content bounds.
            tooltip.RegisterCallback<GeometryChangedEvent>(e => EnsureTooltipPosition());
        }

        /// <summary>
        /// Copies the owner's first class starting with tooltip-- onto the tooltip, after removing
        /// the tooltip's first such class; only one variant is handled each way.
        /// </summary>
        private static void StyleTooltip(VisualElement hoveredElement)
        {
            // Remove any existing variant class.
            foreach (var cls in tooltip.GetClasses())
            {
                if (!cls.StartsWith("tooltip--")) continue;
                tooltip.RemoveFromClassList(cls);
                break;
            }

            // Add the new variant class, if the tooltip target has one.
            foreach (var cls in hoveredElement.GetClasses())
            {
                if (!cls.StartsWith("tooltip--")) continue;
                tooltip.AddToClassList(cls);
                break;
            }
        }

        /// <summary>
        /// Creates a new tooltip element on every call; with zero size its position is a single
        /// anchor point, and the container and tail are positioned absolutely from it. Every part
        /// ignores picking, so the tooltip isn't picked by pointer events.
        /// </summary>
        private static void BuildTooltipGeometry(string text, string shortcut, bool positionAbove)
        {
            // Main tooltip geometry
            tooltip = new VisualElement();
            tooltip.AddToClassList("tooltip");
            tooltip.pickingMode = PickingMode.Ignore;
            tooltip.style.width = 0;
            tooltip.style.height = 0;
            tooltip.style.position = Position.Absolute;
            tooltip.style.alignItems = Align.Center;

            var container = new VisualElement();
            container.AddToClassList("container");
            container.style.position = Position.Absolute;
            container.pickingMode = PickingMode.Ignore;

            if (positionAbove)
                container.style.bottom = TailOffsetY;
            else
                container.style.top = TailOffsetY;

            tooltip.Add(container);

            // Text
            if (text != null)
            {
                var textLabel = new Label(text);
                textLabel.AddToClassList("text");
                textLabel.pickingMode = PickingMode.Ignore;
                container.Add(textLabel);
            }

            // Shortcut
            if (shortcut != null)
            {
                var shortcutLabel = new Label(shortcut);
                shortcutLabel.AddToClassList("shortcut");
                shortcutLabel.pickingMode = PickingMode.Ignore;
                container.Add(shortcutLabel);
            }

            // Tail
            var tail = new VisualElement();
            tail.AddToClassList("tail");
            tail.pickingMode = PickingMode.Ignore;
            tail.style.backgroundImage = Resources.Load<Texture2D>(TailIconPath);
            tail.style.width = TailWidth;
            tail.style.height = TailHeight;
            tail.style.position = Position.Absolute;
            tail.style.scale = positionAbove ? Vector2.one : new Vector2(1, -1);
            if (positionAbove)
                tail.style.bottom = 0;
            else
                tail.style.top = 0;

            tooltip.Add(tail);
        }

        /// <summary>
        /// Parses strings of the form 'text | label: Action/opt | ...'. For example 'A | B: C/opt'
        /// gives text token A and one shortcut with label B, action C and Optional true, provided C
        /// parses as a ShortcutActionType; segments whose action doesn't parse are dropped. Returns
        /// false when both the text and the shortcut text are null.
        /// </summary>
        private static bool GetTooltipContent(VisualElement element, out string text, out string shortcut)
        {
            // Tooltip property structure: 'text | shortcutLabel: shortcutActionName'
            var tooltipTokens = element.tooltip.Split('|');
            var textToken = tooltipTokens.Length >= 1 ? tooltipTokens[0].Trim() : null;
            shortcut = null;
            if (tooltipTokens.Length > 1)
            {
                var shortcutTokensList = tooltipTokens
                    .Skip(1) // Skip the first tooltip token, it's the text.
                    .Select(s =>
                    {
                        var tokens = s.Split(':');
                        var shortcutLabel = tokens.Length > 1 ? tokens[0].Trim() : null;
                        var actionToken = tokens.Last().Trim();
                        var optionalTokens = actionToken.Split('/');
                        var optional = false;
                        if (optionalTokens.Length > 1)
                        {
                            actionToken = optionalTokens[0].Trim();
                            // Only the exact word opt after the slash marks the shortcut optional;
                            // anything else after it is ignored.
                            optional = optionalTokens[1].Trim() == "opt";
                        }

                        if (Enum.TryParse<ShortcutActionType>(actionToken, out var shortcutActionType))
                            return new ShortcutController.ShortcutTooltip
                            {
                                Label = shortcutLabel, 
                                Type = shortcutActionType, 
                                Optional = optional
                            };
                        return null;
                    })
                    .NotNull().ToList();

                shortcut = ShortcutController.Instance.GetShortcutText(shortcutTokensList);
            }

            // Process text.
            text = null;
            // The text token is looked up in I18n.Ugc, and the raw token is shown when the lookup
            // fails; an empty text token leaves text null.
            if (!string.IsNullOrEmpty(textToken) && !I18n.Ugc.TryGetString(textToken, out text, true))
                text = textToken; // Keep the original string.

            return text != null || shortcut != null;
        }

        private static bool TooltipPositionAbove(VisualElement element)
        {
            // Owners whose top edge lies more than 100 units down in world coordinates get the
            // tooltip above them; those near the top get it below.
            return element.worldBound.y > 100;
        }

        /// <summary>
        /// Runs on each geometry change of the tooltip and moves the container only horizontally.
        /// The anchor has zero width, so left = -x + 10 puts the container's left edge at world x
        /// 10: with the anchor at x 30, left becomes -20 and the container starts at 10.
        /// </summary>
        private static void EnsureTooltipPosition()
        {
            if (tooltip == null || root == null || state == State.Hidden || state == State.Opening)
                return;

            var container = tooltip.Q(null, "container");

            // Wait until the container actually has a size.
            if (container == null || container.worldBound.width == 0)
                return;

            if (container.worldBound.x < 0)
            {
                container.style.left = -tooltip.worldBound.x + TooltipWindowMargin;
            }
            else if (container.worldBound.xMax > root.worldBound.width)
            {
                // Likewise right = x - width + 10 puts the container's right edge 10 units inside
                // the root's width.
                container.style.right = tooltip.worldBound.x - root.worldBound.width + TooltipWindowMargin;
            }
        }

        private static void PositionOnTopOfElement(VisualElement element, bool positionAbove)
        {
            var worldBound = element.worldBound;
            tooltip.style.left = worldBound.x + worldBound.width / 2f;
            if (positionAbove)
                tooltip.style.top = worldBound.y;
            else
                tooltip.style.top = worldBound.yMax;
        }

        private static void PositionOnTopOfCursor(VisualElement tooltip)
        {
            // Convert screen position to runtime panel position.
            var mousePosition = Input.mousePosition;
            mousePosition = new Vector3(mousePosition.x, Screen.height - mousePosition.y, 0f);

            var panelPosition = RuntimePanelUtils.ScreenToPanel(root.panel, mousePosition);

            // Position on top of the cursor.
            tooltip.style.left = panelPosition.x;
            tooltip.style.top = panelPosition.y;
        }

        /// <summary>
        /// With clear false, only the visual and state are reset, keeping the owner for the tooltip
        /// about to be shown.
        /// </summary>
        private static void HideTooltip(bool clear = true)
        {
            tooltip?.RemoveFromHierarchy();
            tooltip = null;
            state = State.Hidden;

            if (clear)
                tooltipOwner = null;
        }
    }
}
