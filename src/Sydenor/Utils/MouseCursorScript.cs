/*
 * Hides the system cursor after ten seconds without pointer movement and shows it again as soon as
 * the pointer moves. Update runs each frame, compares the position with the last seen coordinates
 * and stamps movement time in UTC ticks. Cursor.visible and the log change only on a transition.
 * Without a mouse the component destroys itself, and OnDestroy makes the cursor visible again.
 */
using SydenorLib.UI.Controller;
using System;
using UnityEngine;

namespace Sydenor.Utils
{
    public class MouseCursorScript : MonoBehaviourWithLog
    {
        private const float TimeoutSeconds = 10.0f;

        /// <summary>
        /// Starting at float.MinValue makes the first frame count as movement, so lastMouseMovement
        /// gets a real timestamp at once.
        /// </summary>
        private float lastPositionX = float.MinValue;
        private float lastPositionY = float.MinValue;

        private bool cursorVisible = true;
        private long lastMouseMovement = long.MinValue;

        private bool mouseMoved;

        private void Update()
        {
            if (!Input.mousePresent)
            {
                Destroy(this);
                return;
            }

            var mousePosition = Input.mousePosition;

            mouseMoved = false;

            if (mousePosition.x != lastPositionX)
            {
                lastPositionX = mousePosition.x;
                mouseMoved = true;
            }

            if (mousePosition.y != lastPositionY)
            {
                lastPositionY = mousePosition.y;
                mouseMoved = true;
            }

            if (mouseMoved)
            {
                lastMouseMovement = DateTime.UtcNow.Ticks;
                if (!cursorVisible)
                {
                    Cursor.visible = cursorVisible = true;
                    log.Info("Show cursor");
                }
            }
            else
            {
                // Ten seconds is 100,000,000 ticks, so after movement at tick T the cursor stays
                // visible until UtcNow passes T + 100,000,000.
                var timeoutTicks = lastMouseMovement + TimeSpan.FromSeconds(TimeoutSeconds).Ticks;
                var visible = timeoutTicks > DateTime.UtcNow.Ticks;

                if (cursorVisible != visible)
                {
                    log.Info("Hide cursor");
                    Cursor.visible = cursorVisible = false;
                }
            }
        }

        private void OnDestroy()
        {
            if (Input.mousePresent) Cursor.visible = true;
        }
    }
}
