namespace Sydenor.Backend
{
    /// <summary>
    /// Sensor data and other attributes gathered from Sydenor app.
    /// </summary>
    public enum SydenorAttribute
    {
        /// <summary>
        /// No attribute
        /// </summary>
        None = 0,
        /// <summary>
        /// HeartRate in BPM
        /// </summary>
        HeartRate = 1,
        /// <summary>
        /// Cadence in Rev/min
        /// </summary>
        Cadence = 2,
        /// <summary>
        /// Speed in km/h
        /// </summary>
        Speed = 3,
        /// <summary>
        /// Power Output in W
        /// </summary>
        Power = 4,
        /// <summary>
        /// Altitude in m
        /// </summary>
        Altitude = 5,
        /// <summary>
        /// Power Balance in %
        /// </summary>
        PowerBalance = 10,
        /// <summary>
        /// Distance passed in m
        /// </summary>
        Distance = 12,
        /// <summary>
        /// Gps latitude - only in Free ride
        /// </summary>
        Latitude = 18,
        /// <summary>
        /// Gps Longitude - only in Free ride
        /// </summary>
        Longitude = 19,
        /// <summary>
        /// Power Output target in W
        /// </summary>
        TargetPower = 23,
        /// <summary>
        /// Power Output target in W/kg
        /// </summary>
        TargetPowerPerKg = 24,
        /// <summary>
        /// FTP target in W
        /// </summary>
        TargetFTP = 25,
        /// <summary>
        /// Slope, only in workout, %
        /// </summary>
        TargetSlope = 26,
        /// <summary>
        /// Torque effectiveness left pedal precent
        /// </summary>
        TorqueEffectivenessLeft = 28,
        /// <summary>
        /// Torque effectiveness right pedal precent
        /// </summary>
        TorqueEffectivenessRight = 29,
        /// <summary>
        /// Pedal smoothness left pedal precent
        /// </summary>
        PedalSmoothnessLeft = 30,
        /// <summary>
        /// Pedal smoothness right pedal precent
        /// </summary>
        PedalSmoothnessRight = 31,
        /// <summary>
        /// Reality level, only in workout
        /// </summary>
        RealityLevel = 101
    }
}
