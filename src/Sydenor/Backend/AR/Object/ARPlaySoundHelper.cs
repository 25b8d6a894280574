namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// Trigger marker of a one-time sound; its frame is the sound's PlaySoundFrame.
    /// </summary>
    public class ARPlaySoundHelper : ARObject
    {
        /// <summary>
        /// sound must not be null, because Frame reads through it.
        /// </summary>
        public ARPlaySoundHelper(ARModelEditor sound)
        {
            Sound = sound;
        }

        public ARModelEditor Sound { get; }

        /// <summary>
        /// Reads and writes the sound's PlaySoundFrame, and the marker is moved on the next
        /// transform update.
        /// </summary>
        public float Frame
        {
            get => Sound.PlaySoundFrame;
            set
            {
                Sound.PlaySoundFrame = value;
                NeedsUpdateTransform = true;
            }
        }
    }
}
