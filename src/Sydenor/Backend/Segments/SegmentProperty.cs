/*
 * Segment properties named by this enum: average grade and length.
 */
namespace Sydenor.Backend.Segments
{
    public enum SegmentProperty
    {
        AverageGrade,
        Length
    }
}
