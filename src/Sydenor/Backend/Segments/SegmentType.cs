/*
 * Kinds of route segment: climb, roll, sprint or clean route.
 */
namespace Sydenor.Backend.Segments
{
    public enum SegmentType
    {
        Climb,
        Roll,
        Sprint,
        CleanRoute
    }
}
