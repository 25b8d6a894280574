namespace Sydenor.Backend.Video
{
	public class RouteVideoData
	{
		/// <summary>
		/// These are known heights only; Quality accepts any int.
		/// </summary>
		public const int Quality540p = 540;
		public const int Quality720p = 720;
		public const int Quality1080p = 1080;
		public const int Quality1440p = 1440;
		
		/// <summary>
		/// URL of the downloaded video
		/// </summary>
		public string Url { get;  set; }
		
		/// <summary>
		/// Target video quality
		/// </summary>
		public int Quality { get;  set; }
		
		/// <summary>
		/// Size of the video file, 0 if unknown
		/// </summary>
		public long SizeBytes { get;  set; }
		
		/// <summary>
		/// Kept as the backend string; parse it through RouteVideoFpsUtils.
		/// </summary>
		public string Fps { get; set; }
		
		/// <summary>
		/// Previews are never chosen by ProjectVideoSelector.Select.
		/// </summary>
		public bool IsPreview { get; set; }

		public double? OpticalFlowMaxCodedMagnitude { get; set; }
	}

	public class RouteVideoOpticalFlowData
	{
		public string Url { get;  set; }

		/// <summary>
		/// Target optical flow quality
		/// </summary>
		public int Quality { get; set; }

		/// <summary>
		/// Size of the optical flow file, 0 if unknown
		/// </summary>
		public long SizeBytes { get; set; }

		public string Fps { get; set; }
	}

	public class RouteVideoInfo
	{
		public string ProjectId { get;  set; }
		
		/// <summary>
		/// Size of the video file, 0 if unknown
		/// </summary>
		public long Size { get;  set; }
		
		public int Quality { get;  set; }

		/// <summary>
		/// Generation of the video (1 = legacy, 2 = new format).
		/// A missing value is treated as 1, see GetGeneration.
		/// </summary>
		public int Generation { get; set; }

		public string Fps { get; set; }
		
		public double? OpticalFlowMaxCodedMagnitude { get; set; }

		/// <summary>
		/// URL of the downloaded video
		/// </summary>
		public string Url { get;  set; }
	}

	public static class RouteVideoInfoExtensions
	{
		/// <summary>
		/// Returns the generation for this video.
		/// Defaults to LegacyGeneration (1) for existing data or when generation is not specified.
		/// </summary>
		public static int GetGeneration(this RouteVideoInfo videoInfo)
		{
			// Zero or negative, as with an unset field, maps to 1. Values above
			// MaxSupportedGeneration pass through unchanged.
			return videoInfo.Generation <= 0 ? ProjectVideoSelector.LegacyGeneration : videoInfo.Generation;
		}
	}
}
