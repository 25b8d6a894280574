using UnityEngine;

namespace SydenorLib.UI.Performance
{
    /// <summary>
    /// Counts frames and the current frame rate; one shared instance lives on its own GameObject.
    /// </summary>
    public class FpsCounter : MonoBehaviour
    {
        private static FpsCounter sharedInstance;

        public static FpsCounter SharedInstance
        {
            get
            {
                if (sharedInstance == null)
                {
                    sharedInstance = new GameObject(nameof(FpsCounter)).AddComponent<FpsCounter>();
                }

                return sharedInstance;
            }
        }

        public double Fps { get; private set; }

        public long FrameIndex { get; private set; }

        private void Update()
        {
            FrameIndex++;
            var delta = Time.unscaledDeltaTime;
            Fps = delta > 0 ? 1.0 / delta : 0;
        }
    }
}
