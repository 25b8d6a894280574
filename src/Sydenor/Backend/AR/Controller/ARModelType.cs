/*
 * Lists the kinds of AR model the scene code can request. ARSceneVisibilityControllerEditor passes
 * VisibilityValueHelper to the prefab loader to build its helper objects.
 */
namespace Sydenor.Backend.AR.Controller
{
    public enum ARModelType
    {
        StartLine,
        FinishLine,
        Split,
        LaneWidth,
        LightDirection,
        LightIntensity,
        RiderPrefab,
        RouteMesh,
        EditDistanceHelper,
        VisibilityHelper,
        VisibilityValueHelper,
        SoundTriggerHelper,
        ShadeLightStart,
        ShadeLightEnd,
        ShadeLightInternal,
        SprintSegmentStart,
        SprintSegmentFinish,
        ClimbSegmentStart,
        ClimbSegmentFinish,
        RollingSegmentStart,
        RollingSegmentFinish
    }
}
