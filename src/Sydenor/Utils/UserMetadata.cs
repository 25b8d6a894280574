/*
 * Four constant string keys for heart rate and cycling cadence, power and trainer metadata.
 */
namespace Sydenor.Utils
{
    public static class UserMetadata
    {
        public const string HeartRateKey = "heart";
        public const string CyclingCadenceKey = "cycling-cadence";
        public const string CyclingPowerKey = "cycling-power";
        public const string CyclingTrainerKey = "cycling-trainer";
    }
}
