/*
 * Holds a latitude and longitude pair as two plain double values.
 */
namespace Sydenor.Backend.Common.Model
{
    public class GpsLocation
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
