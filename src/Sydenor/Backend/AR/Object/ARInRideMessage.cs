/*
 * Holds an in-ride message and converts it from and to ARModelInRideMessageData, where the
 * duration is a number of seconds. Copy builds a separate object, so a backup does not share it
 * with the live model.
 */
using System;
using Sydenor.Backend.AR.Serialization;

namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// The text an in-ride message model shows to the rider and for how long.
    /// </summary>
    public class ARInRideMessage
    {
        public ARInRideMessage()
        {
        }

        public ARInRideMessage(ARModelInRideMessageData data)
        {
            Text = data.Text;
            // For example, a data value of 2.5 becomes 2.5 s; Serialize turns it back with
            // TotalSeconds.
            Duration = TimeSpan.FromSeconds(data.Duration);
        }

        public string Text { get; set; }
        public TimeSpan Duration { get; set; }

        public ARInRideMessage Copy() => new ARInRideMessage { Text = Text, Duration = Duration };

        public ARModelInRideMessageData Serialize()
        {
            return new ARModelInRideMessageData
            {
                Text = Text,
                Duration = Duration.TotalSeconds,
            };
        }
    }
}
