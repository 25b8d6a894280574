/*
 * JSON contract for a project as the cloud reports it, plus extensions that turn its string fields
 * into enums. Status strings are mapped through one fixed table in both directions, and the
 * readiness and upload checks read the status through GetStatus. Publication details live in
 * PublishInfoData, whose accessibility and content source strings convert to RouteAccessType and
 * RouteSourceType. Those converters throw on any value they do not list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
namespace Sydenor.Backend.Project.Remote.Model;

/// <summary>
/// Uses public fields rather than properties. System.Text.Json fills fields only when its options
/// enable field handling, so these attributes take effect only under that setting.
/// </summary>
public class PublishInfoData
{
    [JsonPropertyName("routeId")]
    public int RouteId;
    [JsonPropertyName("publishedAt")]
    public string PublishedAt;
    [JsonPropertyName("routeDetailUrl")]
    public string RouteDetailUrl;
    [JsonPropertyName("accessibility")]
    public string Accessibility;
    [JsonPropertyName("contentSource")]
    public string ContentSource;
    [JsonPropertyName("active")]
    public bool IsActive;
}
public static class PublishInfoDataExtensions
{
    /// <summary>
    /// Throws ArgumentOutOfRangeException when Accessibility is null or not one of the three listed
    /// strings.
    /// </summary>
    public static RouteAccessType GetRouteAccessType(this PublishInfoData publishInfo)
    {
        return RouteAccessTypeExtensions.FromApiString(publishInfo.Accessibility);
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException when ContentSource is null or not one of the two listed
    /// strings.
    /// </summary>
    public static RouteSourceType GetRouteSourceType(this PublishInfoData publishInfo)
    {
        return RouteSourceTypeExtensions.FromApiString(publishInfo.ContentSource);
    }
}
public class RemoteProjectData
{
    /// <summary>
    /// Cloud ID - cloud's GUID of the project (it's the same as local project's cloudId)
    /// </summary>
    [JsonPropertyName("taskId")]
    public string CloudId { get; set; }
    
    [JsonPropertyName("routeName")]
    public string Name { get; set; }
    
    [JsonPropertyName("status")]
    public string Status { get; set; }
    
    /// <summary>
    /// Kept as the raw string from the API, unlike the DateTimeOffset timestamps of
    /// LocalProjectData, so callers must parse it themselves.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public string CreatedAt { get; set; }
    
    [JsonPropertyName("updatedAt")]
    public string UpdatedAt { get; set; }
    
    [JsonPropertyName("version")] 
    public int Version { get; set; }
    
    [JsonPropertyName("remainingProcessingTime")]
    public int RemainingProcessingTime { get; set; }
    
    [JsonPropertyName("publishInfo")]
    public PublishInfoData PublishInfo { get; set; }
    /// <summary>
    /// Filled from the JSON key "output".
    /// </summary>
    [JsonPropertyName("output")]
    public ArApp.Bff.Model.Response.VideoGenerationContractData VideoGeneration { get; set; }
}

public static class RemoteProjectDataExtensions
{
    /// <summary>
    /// Keys must match exactly, including case; each enum value appears once, so lookups in both
    /// directions are unambiguous.
    /// </summary>
    private static readonly Dictionary<string, RemoteProjectDataStatus> StatusMap = new()
    {
        { "ready_for_upload", RemoteProjectDataStatus.ReadyForUpload },
        { "data_uploading", RemoteProjectDataStatus.DataUploading },
        { "ready_for_processing", RemoteProjectDataStatus.ReadyForProcessing},
        { "processing", RemoteProjectDataStatus.Processing },
        { "success", RemoteProjectDataStatus.Success },
        { "failed", RemoteProjectDataStatus.Failed },
        { "published", RemoteProjectDataStatus.Published },
        { "deleted", RemoteProjectDataStatus.Deleted },
        { "unknown_state", RemoteProjectDataStatus.Unknown }
    };

    public static RemoteProjectDataStatus GetStatus(this RemoteProjectData data)
    {
        // Any unlisted string reads as ReadyForProcessing. A null Status throws
        // ArgumentNullException from the dictionary lookup.
        return StatusMap.GetValueOrDefault(data.Status, RemoteProjectDataStatus.ReadyForProcessing);
    }

    public static void SetStatus(this RemoteProjectData data, RemoteProjectDataStatus newStatus)
    {
        // Reverse lookup by a linear scan of the table. An enum value missing from the table gives
        // a null key, so "unknown" is written. That string is not in the table, so GetStatus
        // afterwards reads it as ReadyForProcessing.
        data.Status = StatusMap.FirstOrDefault(kvp => kvp.Value == newStatus).Key ?? "unknown";
    }

    public static bool IsReadyToOpen(this RemoteProjectData data)
    {
        // GetStatus is evaluated up to twice here, and each call repeats the dictionary lookup.
        return data.GetStatus() == RemoteProjectDataStatus.Success ||
               data.GetStatus() == RemoteProjectDataStatus.Published;
    }
    public static bool IsUploading(this RemoteProjectData data)
    {
        return data.GetStatus() == RemoteProjectDataStatus.DataUploading ||
               data.GetStatus() == RemoteProjectDataStatus.ReadyForUpload;
    }

    public static bool IsPublished(this RemoteProjectData data)
    {
        // Depends only on PublishInfo being present, not on Status or IsActive, so a deactivated
        // route counts as both published and deactivated.
        return data.PublishInfo != null;
    }

    public static bool IsDeactivated(this RemoteProjectData data)
    {
        // The property pattern is true only when PublishInfo is non-null and IsActive is false; a
        // null PublishInfo gives false.
        return data.PublishInfo is { IsActive: false };
    }

    public static bool TryGetRouteAccessType(this RemoteProjectData data, out RouteAccessType? accessType)
    {
        // When PublishInfo is null, accessType becomes null and the method returns false. When
        // PublishInfo is present but Accessibility is unrecognised, FromApiString throws instead
        // of returning false.
        accessType = data.PublishInfo?.GetRouteAccessType();
        return accessType != null;
    }
    
    public static bool TryGetRouteSourceType(this RemoteProjectData data, out RouteSourceType? sourceType)
    {
        // Same contract as TryGetRouteAccessType: false only for a missing PublishInfo, and an
        // exception for an unrecognised ContentSource.
        sourceType = data.PublishInfo?.GetRouteSourceType();
        return sourceType != null;
    }
}

public static class RouteAccessTypeExtensions
{
    public static RouteAccessType FromApiString(string accessType)
    {
        // Exact lowercase match only; "Public" or null falls to the discard arm and throws.
        return accessType switch
        {
            "private" => RouteAccessType.Private,
            "protected" => RouteAccessType.Protected,
            "public" => RouteAccessType.Public,
            _ => throw new ArgumentOutOfRangeException(nameof(accessType), accessType, null)
        };
    }

    public static string GetApiString(this RouteAccessType accessType)
    {
        // The inverse of FromApiString, so a value converted with GetApiString reads back
        // unchanged.
        return accessType switch
        {
            RouteAccessType.Private => "private",
            RouteAccessType.Protected => "protected",
            RouteAccessType.Public => "public",
            _ => throw new ArgumentOutOfRangeException(nameof(RouteAccessType), accessType, null)
        };
    }

    public static string GetLocalizedString(this RouteAccessType accessType)
    {
        // Looks up a display label in the Ugc table by a fixed key for each access type.
        return accessType switch
        {
            RouteAccessType.Private => I18n.Ugc.Get("routeAccessTypePrivate"),
            RouteAccessType.Protected => I18n.Ugc.Get("routeAccessTypeProtected"),
            RouteAccessType.Public => I18n.Ugc.Get("routeAccessTypePublic"),
            _ => throw new ArgumentOutOfRangeException(nameof(RouteAccessType), accessType, null)
        };
    }
}

public static class RouteSourceTypeExtensions
{
    /// <summary>
    /// Exact lowercase match only; any other string, including null, throws.
    /// </summary>
    public static RouteSourceType FromApiString(string sourceType)
    {
        return sourceType switch
        {
            "community" => RouteSourceType.Community,
            "official" => RouteSourceType.Official,
            _ => throw new ArgumentOutOfRangeException(nameof(sourceType), sourceType, null)
        };
    }

    public static string GetApiString(this RouteSourceType sourceType)
    {
        // The inverse of FromApiString, so community and official round-trip unchanged.
        return sourceType switch
        {
            RouteSourceType.Community => "community",
            RouteSourceType.Official => "official",
            _ => throw new ArgumentOutOfRangeException(nameof(RouteSourceType), sourceType, null)
        };
    }
}
