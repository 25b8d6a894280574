/*
 * Stores the configured shortcut entries as a Unity asset and returns those meant for macOS or for
 * both platforms; each entry keeps its action type as a string, parsed into the enum on read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;

namespace Sydenor.UI.Shortcuts {
    [CreateAssetMenu(fileName = "ShortcutList", menuName = "Custom/Shortcut list")]
    public class ShortcutList : ScriptableObject {
        /// <summary>
        /// FormerlySerializedAs lets data saved under the old field name load into this field.
        /// </summary>
        [FormerlySerializedAs("Shortcuts")] [SerializeField]
        private List<ShortcutEntry> shortcuts;

        public List<ShortcutEntry> GetShortcuts() {
            // Returns a new filtered list on each call, so adding or removing items from it does
            // not change the asset.
            return shortcuts.Where(s => s.Action.Platform == Platform.Both || (s.Action.Platform == Platform.MacOSX))
                .ToList();
        }
    }

    [Serializable]
    public class ShortcutEntry {
        [SerializeField]
        private string actionType;

        public ShortcutActionType ActionType {
            get {
                if (Enum.TryParse(actionType, out ShortcutActionType result)) {
                    return result;
                }

                // A stored name that matches no enum value throws on every read.
                throw new Exception($"Action type {actionType} is not supported");
            }
            set => actionType = value.ToString();
        }

        public ShortcutCombo Action;
    }
}
