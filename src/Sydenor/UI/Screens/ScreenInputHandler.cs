/*
 * Adds key auto-repeat on top of Unity input. Each frame, Update tracks which monitored keys are
 * held and when each one next repeats. GetKeyDown then reports true on a real press or on a repeat
 * frame. The modifier helpers combine that with live Shift, Control and Command state, and Command
 * counts as Control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Sydenor.UI.Screens {
    public class ScreenInputHandler : MonoBehaviour
    {
        /// <summary>
        /// Maps each monitored key to the time its next repeat is due; an entry exists only while
        /// the key is held.
        /// </summary>
        private readonly Dictionary<KeyCode, DateTime> heldKeys = new();
        private readonly List<KeyCode> repeatedKeys = new();

        public readonly List<KeyCode> RepeatingKeysMonitor = new();

        [SerializeField]
        public float DelayBeforeFirstRepeatingMs = 500f;
        [SerializeField]
        public float DelayBetweenRepeatingMs = 100f;
        
        void Update()
        {
            foreach(var key in RepeatingKeysMonitor) {
                if (Input.GetKeyDown(key)) {
                    // A fresh press restarts the countdown, e.g. a key pressed at 0 ms gives its
                    // first repeat in the first frame after 500 ms.
                    heldKeys[key] = DateTime.Now + TimeSpan.FromMilliseconds(DelayBeforeFirstRepeatingMs);
                }

                if (!Input.GetKey(key)) {
                    heldKeys.Remove(key);
                }
            }

            repeatedKeys.Clear();
            // Copies the keys because values are reassigned inside the loop.
            foreach(var key in heldKeys.Keys.ToArray()) {
                if (DateTime.Now <= heldKeys[key]) continue;
                
               repeatedKeys.Add(key);
               // Steps from the previous deadline, not from now, so repeats fall due at 500, 600,
               // 700 ms. After a long frame the deadline can still be in the past, so repeats
               // follow one per frame until they catch up.
               heldKeys[key] += TimeSpan.FromMilliseconds(DelayBetweenRepeatingMs);
            }
        }

        public bool GetKeyDown(KeyCode key) {
            // Keys not in RepeatingKeysMonitor never repeat and behave like Input.GetKeyDown.
            return Input.GetKeyDown(key) || repeatedKeys.Contains(key);
        }
        
        public bool GetCtrlKeyDown(KeyCode key) {
            return GetCtrl() && GetKeyDown(key);
        }
        
        public bool GetShiftKeyDown(KeyCode key) {
            return GetShift() && GetKeyDown(key);
        }
        
        public bool GetCmdKeyDown(KeyCode key) {
            return GetCmd() && GetKeyDown(key);
        }

        public bool GetCmd() {
            return Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
        }

        public bool GetCtrl() {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || GetCmd();
        }
    
        public bool GetShift() {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }
    }
}
