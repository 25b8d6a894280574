/*
 * Wraps three buttons that step to the previous keyframe, toggle the current one, and step to the
 * next. Each button click raises a matching event. The Set* methods replace that event's handlers
 * and set the button's tooltip. The toggle button's icon switches between an empty and a full
 * keyframe image to show whether the current position holds a keyframe.
 */
using System;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Shortcuts;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Common
{
    public class KeyframeControl : TemplateManagementScript
    {
        private const string IconKeyframeEmptyPath = "Icons/icon-keyframe-empty";
        private const string IconKeyframeFullPath = "Icons/icon-keyframe-full";
        
        private readonly Button previous;
        private readonly Button current;
        private readonly Button next;

        public event Action GoToPrevious;
        public event Action ToggleCurrent;
        public event Action GoToNext;
        
        public KeyframeControl(VisualElement root) : base(root)
        {
            previous = root.Q<Button>("Previous");
            current = root.Q<Button>("Current");
            next = root.Q<Button>("Next");
            
            // The lambdas read the event at click time, so handlers assigned later through
            // SetPrevious, SetCurrent or SetNext take effect without re-subscribing to the
            // buttons.
            previous.clicked += () => GoToPrevious?.Invoke();
            current.clicked += () => ToggleCurrent?.Invoke();
            next.clicked += () => GoToNext?.Invoke();
        }

        public void SetCurrentPositionActive(bool active)
        {
            // The icon texture is loaded from Resources on every call.
            current.iconImage = Resources.Load<Texture2D>(active ? IconKeyframeFullPath : IconKeyframeEmptyPath);
        }
        
        public void HideToggleButton()
        {
            // Hidden visibility keeps the button's layout space, so the previous and next buttons
            // stay where they are.
            current.style.visibility = UnityEngine.UIElements.Visibility.Hidden;
        }
        
        public void SetPreviousEnabled(bool enabled)
        {
            previous.SetEnabled(enabled);
        }
        
        public void SetNextEnabled(bool enabled)
        {
            next.SetEnabled(enabled);
        }
        
        public void SetCurrentEnabled(bool enabled)
        {
            current.SetEnabled(enabled);
        }
        
        public void SetPrevious(Action action, string tooltip, ShortcutActionType? shortcut)
        {
            // Assignment drops every handler added earlier with +=, leaving only this action.
            GoToPrevious = action;
            previous.tooltip = tooltip;
            if (shortcut != null)
            {
                // The tooltip becomes the text, a pipe, and the shortcut enum's name, for example
                // "Previous|SomeShortcut". With no shortcut it is the text alone.
                previous.tooltip += $"|{shortcut}";
            }
        }
        
        public void SetNext(Action action, string tooltip, ShortcutActionType? shortcut)
        {
            GoToNext = action;
            next.tooltip = tooltip;
            if (shortcut != null)
            {
                next.tooltip += $"|{shortcut}";
            }
        }
        
        public void SetCurrent(Action action, string tooltip, ShortcutActionType? shortcut)
        {
            ToggleCurrent = action;
            current.tooltip = tooltip;
            if (shortcut != null)
            {
                current.tooltip += $"|{shortcut}";
            }
        }
    }
}
