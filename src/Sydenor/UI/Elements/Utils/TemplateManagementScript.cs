/*
 * Gives subclasses a per-frame Update hook tied to a UI element's panel lifetime. Attaching starts
 * a loop that awaits each frame and calls Update while the root is visible, and detaching cancels
 * it. The constructor starts the loop at once when the root is already on a panel, because no
 * attach event will follow.
 */
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.Utils
{
    public abstract class TemplateManagementScript
    {
        public VisualElement Root { get; }

        public TemplateManagementScript(VisualElement root)
        {
            Root = root;

            root.RegisterCallback<AttachToPanelEvent>(OnAttach);
            root.RegisterCallback<DetachFromPanelEvent>(OnDetach);

            if (root.panel != null)
            {
                OnAttach(null);
            }
        }

        ~TemplateManagementScript()
        {
            cts?.Dispose();
        }

        protected virtual void Update()
        {

        }

        private void OnAttach(AttachToPanelEvent e)
        {
            // Cancelling any earlier loop first keeps at most one loop running after repeated
            // attaches.
            CancelCt();
            cts = new CancellationTokenSource();
            UpdateAsync(cts.Token);
        }

        private void OnDetach(DetachFromPanelEvent e)
        {
            CancelCt();
        }

        private async void UpdateAsync(CancellationToken ct)
        {
            while (true)
            {
                await Awaitable.NextFrameAsync();
                // The check comes after the await, so a loop cancelled during the frame exits
                // without one last Update.
                if (Root == null || ct.IsCancellationRequested) return;
                // Hidden roots skip Update but keep the loop running.
                if (!Root.visible) continue;

                Update();
            }
        }

        private void CancelCt()
        {
            if (cts != null)
            {
                cts.Cancel();
                cts.Dispose();
                cts = null;
            }
        }

        private CancellationTokenSource? cts;
    }
}
