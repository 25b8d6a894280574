/*
 * Answers whether a shortcut action was triggered this frame by reading keyboard state against the
 * combos in a ShortcutList, and whether a click event carries an action's modifiers. Every public
 * check walks the entries for an action type through the private CheckInput. That method shares
 * state across calls: the action currently held, when it was first pressed, and a per-frame count
 * of entries checked per action, which LateUpdate zeroes. Control is read from the Command keys,
 * and the text helpers format combos for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.UI.Screens;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Shortcuts {
    public class ShortcutController : MonoBehaviour {
        [SerializeField]
        private ShortcutList shortcuts;
        public static ShortcutController Instance { get; private set; }

        [SerializeField]
        private float burstDelay = 0.3f;
        /// <summary>
        /// Time.time of the first frame the current action was pressed, or -1 when none is held.
        /// </summary>
        private double keyPressTime = -1;
        
        /// <summary>
        /// For each action type, how many of its entries CheckInput has examined since the last
        /// LateUpdate.
        /// </summary>
        private Dictionary<ShortcutActionType, int> passes = new();
        
        private ShortcutActionType currentlyPressed;
        private void Awake() {
            Instance = this;

            // Seeds a zero count for every enum value so the increment in CheckInput never meets a
            // missing key.
            passes = Enum
                .GetValues(typeof(ShortcutActionType))
                .Cast<ShortcutActionType>()
                .ToDictionary(actionType => actionType, _ => 0);
        }

        private bool CheckInput(ShortcutEntry shortcut, bool burst) {
            // Any held mouse button, or a focused text field in the top screen, suppresses all
            // shortcuts.
            if (shortcut == null || 
                Input.GetMouseButton(0) || 
                Input.GetMouseButton(1) || 
                Input.GetMouseButton(2) ||
                ScreensManager.Instance.TopScreen.IsTextInputFocused()) {
                return false;
            }
            
            passes[shortcut.ActionType]++;
            
            if(IsShortKeyPressed(shortcut.Action, burst)) {
                if (currentlyPressed != shortcut.ActionType) {
                    currentlyPressed = shortcut.ActionType;
                    keyPressTime = Time.time;
                }
                
                // True on the frame of the press, and on every frame once the key has been held
                // longer than burstDelay (0.3 s by default). E.g. with burst and a press at 1.0 s,
                // the frame at 1.0 s fires and so does every frame after 1.3 s. Without burst,
                // GetKeyDown is true only on the press frame, so the shortcut fires once.
                return Math.Abs(keyPressTime - Time.time) < float.Epsilon || Time.time - keyPressTime > burstDelay;
            }

            if (currentlyPressed != shortcut.ActionType) {
                return false;
            }

            // When an action has several entries, the held state clears only after all of them
            // were checked this frame with none pressed. E.g. with two entries, the first miss
            // (passes 1 < 2) returns early and the second (passes 2) resets.
            if (shortcuts.GetShortcuts().Sum(s => s.ActionType == shortcut.ActionType ? 1 : 0) > passes[shortcut.ActionType]) {
                return false;
            }
            
            currentlyPressed = ShortcutActionType.None;
            keyPressTime = -1;

            return false;
        }

        void LateUpdate() {
            passes.Keys.ToList().ForEach(key => passes[key] = 0);
        }

        public void CheckInput(ShortcutActionType type, Action callback, bool burst = false) {
            CheckInput(type, _ => callback?.Invoke(), burst);
        }

        public void CheckInput(ShortcutActionType type, Action<bool> callback, bool burst = false) {
            foreach(var keyShortcut in shortcuts.GetShortcuts().FindAll(item => item.ActionType == type)) {
                if(CheckInput(keyShortcut, burst)) {
                    // The callback gets whether the combo's optional modifier is held; only the
                    // first matching entry fires it.
                    callback?.Invoke(CheckModifier(keyShortcut.Action.Optional));
                    return;
                }
            }
        }

        public bool CheckInput(ShortcutActionType type) {
            return CheckInput(type, out var _);
        }
        
        public bool CheckInput(ShortcutActionType type, out bool optional, bool burst = false) {
            optional = false;
            foreach (var shortcut in shortcuts.GetShortcuts().FindAll(item => item.ActionType == type)) {
                if (CheckInput(shortcut, burst)) {
                    optional = CheckModifier(shortcut.Action.Optional);
                    return true;
                }
            }
            return false;
        }

        public ShortcutCombo GetShortcutCombo(ShortcutActionType type) {
            return shortcuts.GetShortcuts().Find(item => item.ActionType == type)?.Action;
        }

        public (EventModifiers, EventModifiers) GetShortcutComboModifiers(ShortcutActionType type) {
            // Control maps to EventModifiers.Command, matching how CheckModifier reads Control
            // from the Command keys.
            EventModifiers Map(Modifier modifier) {
                switch (modifier)
                {
                    case Modifier.None:
                        return EventModifiers.None;
                    case Modifier.Control:
                        return EventModifiers.Command;
                    case Modifier.Shift:
                        return EventModifiers.Shift;
                    case Modifier.Alt:
                        return EventModifiers.Alt;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(modifier), modifier, null);
                }
            }
            
            var combo = GetShortcutCombo(type);
            if (combo == null)
            {
                // An action with no entry requires no modifiers.
                return (EventModifiers.None, EventModifiers.None);
            }
                
            return (Map(combo.Modifier1), Map(combo.Modifier2));
        }

        public bool CheckClickEvent(ClickEvent evt, ShortcutActionType type, bool allowSuperset = false, bool macTreatCtrlAsCmdToo = false)
        {   
            if (evt == null) return false;

            var (mod1, mod2) = GetShortcutComboModifiers(type);

            // None slots are skipped, so a single-modifier combo yields just that flag.
            EventModifiers required = EventModifiers.None;
            if (mod1 != EventModifiers.None) required |= mod1;
            if (mod2 != EventModifiers.None) required |= mod2;

            // Masks out other flags such as caps lock or function-key state, so only these four
            // modifiers are compared.
            EventModifiers actual = evt.modifiers & (
                  EventModifiers.Shift
                | EventModifiers.Control
                | EventModifiers.Alt
                | EventModifiers.Command
            );

            if (macTreatCtrlAsCmdToo) {
                // Both sides are normalized so that Control on the event satisfies a Command
                // requirement and vice versa.
                NormalizeMacControlToCommand(ref actual);
                NormalizeMacControlToCommand(ref required);
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (!allowSuperset) {
                // Exact match: with Command required, a Command+Shift click fails here but passes
                // the superset test below.
                return actual == required;
            }
            
            return (actual & required) == required;
        }
        
        internal static void NormalizeMacControlToCommand(ref EventModifiers mods) {
            // Either bit counts, so Control, Command or both become Command alone.
            bool hasCtrl = (mods & (EventModifiers.Control | EventModifiers.Command)) != 0;
            mods &= ~(EventModifiers.Control | EventModifiers.Command);
            if (hasCtrl) {
                mods |= EventModifiers.Command;
            }
        }

        public string Text(ShortcutActionType type) {
            var shortcut = shortcuts.GetShortcuts().Find(item => item.ActionType == type);
            // Builds the key name followed by the modifier names, e.g. S with Control and Shift
            // gives S+Control+Shift.
            var result = $"{shortcut.Action.Key}";
            if (shortcut.Action.Modifier1 != Modifier.None) {
                result += $"+{shortcut.Action.Modifier1}";
            }
            
            if (shortcut.Action.Modifier2 != Modifier.None) {
                result += $"+{shortcut.Action.Modifier2}";
            }

            return result;
        }

        private bool IsShortKeyPressed(ShortcutCombo shortKey, bool burst = false) {

            // The key must be newly pressed, or merely held when burst is set. Each modifier is
            // checked with the other modifier and the optional one excluded, so a None slot
            // tolerates only those two being held.
            return (burst ? Input.GetKey(shortKey.Key) : Input.GetKeyDown(shortKey.Key)) && 
                CheckModifier(shortKey.Modifier1, shortKey.Modifier2, shortKey.Optional) &&
                CheckModifier(shortKey.Modifier2, shortKey.Modifier1, shortKey.Optional);
        }

        private bool CheckModifier(Modifier modifier, Modifier exclude = Modifier.None, Modifier exclude2 = Modifier.None) {
            var ctrl = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            var alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            
            var dict = new Dictionary<Modifier, bool>() {
                { Modifier.Control, ctrl},
                { Modifier.Alt, alt},
                { Modifier.Shift, shift}
            };

            switch (modifier)
            {
                // For None, returns true when no modifier other than the excluded ones is held.
                // E.g. a Control-only combo with Shift optional passes with Control+Shift held but
                // fails with Control+Alt.
                case Modifier.None:
                    return !dict.Where(kv => kv.Key != exclude && kv.Key != exclude2).Any(kv => kv.Value);
                case Modifier.Control:
                    return ctrl;
                case Modifier.Alt:
                    return alt;
                case Modifier.Shift:
                    return shift;
                default:
                    return false;
            }
        }

        public string GetShortcutText(List<ShortcutTooltip> list) {
            return string.Join(", ", list.Select(shortcutTooltip => new {
                shortcutTooltip, 
                shortcut = shortcuts.GetShortcuts().FirstOrDefault(s => s.ActionType == shortcutTooltip.Type)
            }).Where(a => a.shortcut != null).Select(a => $"{(string.IsNullOrEmpty(a.shortcutTooltip.Label) ? "" : $"{a.shortcutTooltip.Label}: ")}{a.shortcut.Action.ToString(a.shortcutTooltip.Optional)}").ToList());
        }

        public class ShortcutTooltip {
            public string Label;
            public ShortcutActionType Type;
            public bool Optional;
        }
    }
}
