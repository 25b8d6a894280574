/*
 * JSON contracts for route previews. RouteOverviewData holds list-level fields, and
 * RouteDetailData extends it with author, AR, location, options, slope, video generations and
 * description. Small nested records carry thumbnails, slope figures, start coordinates and video
 * sets. GeometryVideoPointsData pairs geometry points with sync points that tie a distance along
 * the route to a time in the video. RouteVideoSetData also names the known quality levels and the
 * subset offered for streaming.
 */
using System;
using System.Text.Json.Serialization;
using Sydenor.Backend.Project.Model;
using Sydenor.Backend.Project.Remote.Model;
using Sydenor.Backend.Video;
using Sydenor.Utils.GpsData;

namespace Sydenor.Backend.Project.PreviewData;

/// <summary>
/// One geometry sample. Its Distance field can be compared with the Distance of the
/// VideoSyncPointData entries delivered alongside it in GeometryVideoPointsData.
/// </summary>
public class GeometryPointData
{
    [JsonPropertyName("latitude")]
    public double Latitude { get; set; }
    [JsonPropertyName("longitude")]
    public double Longitude { get; set; }
    [JsonPropertyName("distance")]
    public double Distance { get; set; }
    [JsonPropertyName("altitude")]
    public double Altitude { get; set; }
}

public class GeometryVideoPointsData
{
    [JsonPropertyName("geometry")]
    public GeometryPointData[] Geometry { get; set; }
    /// <summary>
    /// This key is "video_points" in snake case, unlike the camelCase keys elsewhere here, so the
    /// exact string must be kept when renaming.
    /// </summary>
    [JsonPropertyName("video_points")]
    public VideoSyncPointData[] VideoPoints { get; set; }
}

public class RouteArPropertiesData
{
    [JsonPropertyName("arFileUrl")]
    public string ArFileUrl { get; set; }
    [JsonPropertyName("arVersion")]
    public int ArVersion { get; set; }
}

/// <summary>
/// Deserializes its own keys and every RouteOverviewData key from one JSON object, since the
/// overview properties are inherited.
/// </summary>
public class RouteDetailData : RouteOverviewData
{
    [JsonPropertyName("createdByUsername")]
    public string CreatedByUserName { get; set; }
    /// <summary>
    /// Typed as DateTime rather than DateTimeOffset as in LocalProjectData, so no separate offset
    /// is stored with the value.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }
    [JsonPropertyName("ratingsCount")]
    public int RatingsCount { get; set; }
    [JsonPropertyName("arProperties")]
    public RouteArPropertiesData ArProperties { get; set; }
    [JsonPropertyName("startLocation")]
    public RouteLocationData StartLocation { get; set; }
    [JsonPropertyName("supportedOptions")]
    public RouteSupportedOptionsData SupportedOptions { get; set; }
    [JsonPropertyName("slope")]
    public RouteSlopeData Slope { get; set; }
    [JsonPropertyName("videoGenerations")]
    public RouteVideoGeneration[] VideoGenerations { get; set; }
    [JsonPropertyName("geometryJsonUrl")]
    public string GeometryJsonUrl { get; set; }
    [JsonPropertyName("splits")]
    public int[] Splits { get; set; }
    [JsonPropertyName("collections")]
    public string[] Collections { get; set; }
    [JsonPropertyName("personalRecordSeconds")]
    public int PersonalRecordSeconds { get; set; }
    [JsonPropertyName("description")]
    public string Description { get; set; }
    [JsonPropertyName("multiplayerConnectionString")]
    public string  MultiplayerConnectionString{ get; set; }
}

public class RouteLocationData
{
    [JsonPropertyName("latitude")]
    public double Latitude { get; set; }
    [JsonPropertyName("longitude")]
    public double Longitude { get; set; }
}

public class RouteOverviewData
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    [JsonPropertyName("recommendationId")]
    public string RecommendationId { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("distanceMeters")]
    public double DistanceMeters { get; set; }
    [JsonPropertyName("ascendedMeters")]
    public int AscendedMeters { get; set; }
    [JsonPropertyName("coinsForCompletion")]
    public int CoinsForCompletion { get; set; }
    [JsonPropertyName("onlineRidersCount")]
    public int OnlineRidersCount { get; set; }
    [JsonPropertyName("simplifiedGeometryPoints")]
    public int[] SimplifiedGeometryPoints { get; set; }
    [JsonPropertyName("thumbnails")]
    public RouteThumbnailsData Thumbnails { get; set; }
    [JsonPropertyName("rating")]
    public double Rating { get; set; }
    [JsonPropertyName("estimatedTimeSeconds")]
    public int EstimatedTimeSeconds { get; set; }
    [JsonPropertyName("stravaSegmentsCount")]
    public int StravaSegmentsCount { get; set; }
    [JsonPropertyName("flags")]
    public string[] Flags { get; set; }
    [JsonPropertyName("promoVideoSet")]
    public int[] PromoVideoSet { get; set; }
    [JsonPropertyName("countryCodeISO")]
    public string CountryCodeIso { get; set; }
    [JsonPropertyName("tags")]
    public string[] Tags { get; set; }
}

public class RouteSlopeData
{
    [JsonPropertyName("avgPercent")]
    public double AvgPercent { get; set; }
    [JsonPropertyName("maxPercent")]
    public double MaxPercent { get; set; }
}
    
public class RouteSupportedOptionsData
{
    [JsonPropertyName("multiLap")]
    public bool MultiLap { get; set; }
    [JsonPropertyName("panorama")]
    public bool Panorama { get; set; }
}

public class RouteThumbnailsData
{
    [JsonPropertyName("small")]
    public string Small { get; set; }
    [JsonPropertyName("medium")]
    public string Medium { get; set; }
    [JsonPropertyName("large")]
    public string Large { get; set; }
}

public class RouteVideoSetData
{
    [JsonPropertyName("url")]
    public string Url { get; set; }
    [JsonPropertyName("quality")]
    public int Quality { get; set; }
    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }
    [JsonPropertyName("isOpticalFlow")]
    public bool IsOpticalFlow { get; set; }
    /// <summary>
    /// Named quality levels that a Quality value can be compared with. QhdQuality is defined but is
    /// not part of StreamingQualities.
    /// </summary>
    public const int MobileQuality = 540;
    public const int DesktopQuality = 720;
    public const int HdQuality = 1080;
    public const int QhdQuality = 1440;
    
    /// <summary>
    /// Builds a new array on every call, in ascending order 540, 720, 1080, so a caller may change
    /// its copy without affecting others.
    /// </summary>
    public static int[] StreamingQualities()
    {
        return new[] { MobileQuality, DesktopQuality, HdQuality } ;
    }
}

public class VideoSyncPointData
{
    [JsonPropertyName("distance")]
    public double Distance { get; set; }
    /// <summary>
    /// The JSON key "time" maps to VideoTime. Together with Distance, each entry marks the video
    /// time at a given distance along the route.
    /// </summary>
    [JsonPropertyName("time")]
    public double VideoTime { get; set; }
}
