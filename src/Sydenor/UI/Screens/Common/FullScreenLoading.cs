/*
 * Drives a loading overlay that shows a text label and spins an image while it is visible.
 * SetLabel changes the base text, SetProgress appends a progress string to it, and Update must be
 * called each frame to rotate the spinner.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Common
{
    public class FullScreenLoading
    {
        public VisualElement Root { get; private set; }

        private const float RotationsPerSecond = 0.5f;
        private VisualElement spinnerImage;
        private Label loadingLabel;
        private string loadingText;

        public FullScreenLoading(VisualElement root)
        {
            Root = root;
            spinnerImage = root.Q<VisualElement>("SpinnerImage");
            loadingLabel = root.Q<Label>("LoadingLabel");
            loadingText = I18n.Ugc.Get("loading").ToUpper();
            loadingLabel.text = loadingText;
        }

        public void SetLabel(string label)
        {
            loadingText = label;
            loadingLabel.text = loadingText;
        }
        
        public void SetProgress(string progress)
        {
            // Progress always follows the last base text rather than the previously shown text, so
            // repeated calls replace the suffix instead of piling up.
            loadingLabel.text = $"{loadingText} {progress}";
        }

        public void Update(float deltaTime)
        {
            if (spinnerImage != null)
            {
                // At 0.5 rotations per second this turns 180 degrees per second, so a frame with a
                // deltaTime of 0.02 rotates it 3.6 degrees.
                spinnerImage.transform.rotation *= Quaternion.Euler(0, 0, deltaTime * RotationsPerSecond * 360);
            }
        }
    }
}
