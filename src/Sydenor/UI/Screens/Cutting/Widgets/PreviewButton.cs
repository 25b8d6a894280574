/*
 * Runs a preview callback once the pointer has rested on a button for DelayMs, and runs a leave
 * callback when the pointer exits or the button is clicked. Every hover start cancels the previous
 * token, so only the latest countdown can still fire its preview.
 */
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Cutting.Widgets
{
    public class PreviewButton
    {
        /// <summary>
        /// A value of zero or less makes hovering preview at once, with no countdown.
        /// </summary>
        public int DelayMs { get; set; } = 1000;


        CancellationTokenSource cts;

        Button root;

        System.Action onPreview;
        System.Action onLeave;


        public PreviewButton(Button root, System.Action onPreview, System.Action onLeave)
        {
            this.root = root;

            this.onPreview = onPreview;
            this.onLeave = onLeave;


            root.RegisterCallback<MouseEnterEvent>(_ => StartHover());
            root.RegisterCallback<MouseLeaveEvent>(_ => LeaveHover());
            // A click counts as leaving, which cancels a pending preview and runs onLeave.
            root.clicked += LeaveHover;
        }

        public void StartHover()
        {
            // Cancelling the old source stops a countdown from an earlier hover from previewing
            // late.
            cts?.Cancel();
            cts = new CancellationTokenSource();

            if (DelayMs > 0)
            {
                Countdown(cts.Token);
            }
            else
            {
                Preview();
            }
        }

        public void LeaveHover()
        {
            cts?.Cancel();
            // onLeave runs even when the preview never fired.
            Leave();
        }

        async void Countdown(CancellationToken ct)
        {
            // The token is not passed to Task.Delay, so the wait always runs its full length and
            // cancellation is checked only afterwards.
            await Task.Delay(DelayMs);

            if (!ct.IsCancellationRequested)
            {
                Preview();
            }
        }

        void Preview()
        {
            onPreview?.Invoke();
        }

        void Leave()
        {
            onLeave?.Invoke();
        }
    }
}
