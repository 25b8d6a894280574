using Sydenor.Backend.AR.Controller;
using Sydenor.UI.Analytics;
using UnityEngine;

namespace Sydenor.Backend.AR
{
    /// <summary>
    /// Start / finish tool of the editor: moves the edit cursor onto the route start or finish.
    /// </summary>
    public class ARSplitsController : MonoBehaviour
    {
        private ARSceneControllerEditor sceneController;
        private ARScenePositionController positionController;
        private IUiAnalyticsManager analytics;

        /// <summary>
        /// Must run before JumpToStart or JumpToFinish, since both read the controllers set here.
        /// </summary>
        public void Init(ARSceneControllerEditor sceneController, ARScenePositionController positionController, IUiAnalyticsManager analytics)
        {
            this.sceneController = sceneController;
            this.positionController = positionController;
            this.analytics = analytics;
        }

        public void JumpToStart() => JumpToCursorDistance(sceneController.StartDistance);

        public void JumpToFinish() => JumpToCursorDistance(sceneController.FinishDistance);

        // the edit cursor stands CursorOffset metres ahead of the playback position
        private void JumpToCursorDistance(float distance)
        {
            // Subtracting the offset lands the cursor itself on the target: with CursorOffset 8, a
            // start at 120 m seeks playback to 112 m.
            positionController.SeekDistance(distance - ARSceneControllerEditor.CursorOffset);
        }
    }
}
