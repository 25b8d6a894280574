/*
 * Starts a route preview for a local AR file. It writes two JSON files into the AR file's
 * directory: one with geometry and video sync points taken from the GPS data, and one with route
 * details that points to the AR file, the geometry file and the single video. It then passes the
 * route-detail path in a deep link, first through a pipe message and otherwise by launching the
 * link.
 */
using System.IO;
using System.Diagnostics;
using System;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.Video;
using Sydenor.Backend.Project.PreviewData;
using System.Linq;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;

namespace Sydenor.Backend.Project {
    public class PreviewStarter {
        private const string PipeName = "ROUVYWIN-Pipe";

        /// <summary>
        /// PrepareData has to finish before the link is sent, because the link only carries the
        /// path of the route-detail file it writes.
        /// </summary>
        public static void StartPreview(string routeName, string routeDescription, string arFilePath, GpsData gpsData, int videoGeneration, RouteVideoData video) {
            string routeDetailFilePath;
            {
                var dir = Path.GetDirectoryName(arFilePath);
                string geometryFilePath = Path.Combine(dir, "preview_geometry.json");
                routeDetailFilePath = Path.Combine(dir, "preview_route_detail.json");
                PrepareData(routeName, routeDescription, gpsData, arFilePath, geometryFilePath, videoGeneration, video, routeDetailFilePath);
            }

            // EscapeDataString encodes the separators in the path, so a path such as C:\a b
            // becomes C%3A%5Ca%20b inside the query value.
            string routeDetailFilePathEscaped = Uri.EscapeDataString(routeDetailFilePath);
            string deepLink = "com.sydenor://start-route-preview?route-detail-file=" + routeDetailFilePathEscaped;
            // The link is opened directly only when the pipe send reports failure.
            if (!SendMessageToServer(PipeName, deepLink)) {
                OpenDeepLink(deepLink);
            }
        }

        private static bool SendMessageToServer(string pipeName, string msg) {
            return false;
        }

        /// <summary>
        /// Returns false if Process.Start returns null or throws, and true otherwise.
        /// </summary>
        private static bool OpenDeepLink(string deepLink) {
            try {
                var process = Process.Start(deepLink);
                if (process == null) {
                    return false;
                }
            } catch (Exception e) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the geometry file first and then the route-detail file that references it.
        /// File.WriteAllText overwrites any earlier preview files in that directory.
        /// </summary>
        private static void PrepareData(string routeName, string routeDescription, GpsData gpsData, string arFilePath, string geometryFilePath, int videoGeneration, RouteVideoData video,
            string routeDetailFilePath) {
            string videoUrl = video.Url;

            // Each GPS point becomes a geometry point with latitude, longitude, altitude and its
            // relative distance along the route.
            var geometryData = gpsData.DataPoints().Select(x => new GeometryPointData {
                Latitude = x.Latitude,
                Longitude = x.Longitude,
                Distance = x.RelativeDistance,
                Altitude = x.Altitude
            }).ToArray();

            // Pairs each point's relative distance with its relative time, giving the player a map
            // from distance to video time.
            var videoPointData = gpsData.DataPoints().Select(x => new VideoSyncPointData {
                Distance = x.RelativeDistance,
                VideoTime = x.RelativeTime
            }).ToArray();

            var geometryVideoData = new GeometryVideoPointsData {
                Geometry = geometryData,
                VideoPoints = videoPointData
            };

            string geometryJson = JsonUtils.ToJSON(geometryVideoData);
            File.WriteAllText(geometryFilePath, geometryJson);

            if (File.Exists(videoUrl)) {
                FileInfo fi = new FileInfo(videoUrl);
                long videoLength = fi.Length;
            }

            RouteDetailData routeDetailData = new RouteDetailData();
            routeDetailData.ArProperties = new RouteArPropertiesData {
                ArFileUrl = arFilePath,
                ArVersion = 1
            };

            // Uses the first GPS point as the start, so gpsData must contain at least one point.
            routeDetailData.StartLocation = new RouteLocationData {
                Latitude = gpsData[0].Latitude,
                Longitude = gpsData[0].Longitude
            };

            routeDetailData.Slope = new RouteSlopeData {
                AvgPercent = 0,
                MaxPercent = 0
            };

            // Builds a single generation with the given generation number and video, and an empty
            // optical-flow list.
            routeDetailData.VideoGenerations = new RouteVideoGeneration[] {
                new RouteVideoGeneration() {
                    Generation = videoGeneration,
                    Videos = new System.Collections.Generic.List<RouteVideoData>() {
                        video
                    },
                    OpticalFlows = new System.Collections.Generic.List<RouteVideoOpticalFlowData>()
                }
            };

            routeDetailData.Name = routeName;
            routeDetailData.Description = routeDescription;
            routeDetailData.Thumbnails = new RouteThumbnailsData {
                Small = "",
                Medium = "",
                Large = ""
            };

            routeDetailData.SupportedOptions = new RouteSupportedOptionsData {
                MultiLap = false,
                Panorama = false
            };
            // The route length is the relative distance of the last point. For points at 0, 120.5
            // and 250 metres it is 250.
            routeDetailData.DistanceMeters = gpsData[gpsData.DataCount - 1].RelativeDistance;
            // Math.Round uses banker's rounding by default, so 152.5 becomes 152 and 153.5 becomes
            // 154.
            routeDetailData.AscendedMeters = (int)Math.Round(gpsData.CalculateAscendedMeters());
            // Points to the local geometry file written above, not to a remote URL.
            routeDetailData.GeometryJsonUrl = geometryFilePath;

            string detailJson = JsonUtils.ToJSON(routeDetailData);
            File.WriteAllText(routeDetailFilePath, detailJson);
        }
    }
}
