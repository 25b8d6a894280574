/*
 * Copies the backend's video generation contract into the app's own RouteVideoGeneration, field by
 * field, for both the video entries and the optical flow entries.
 */
using ArApp.Bff.Model.Response;
using System.Linq;

namespace Sydenor.Backend.Video
{
	/// <summary>
	/// Převede kontraktové <code>VideoGenerationContractData</code>
	/// do interní reprezentace <code>RouteVideoGeneration</code>.
	/// </summary>
	public static class RouteVideoConvertor
	{
		public static RouteVideoGeneration ToRouteVideoGeneration(this VideoGenerationContractData data)
		{
			// A null contract gives null rather than an empty generation, so callers such as
			// ProjectVideoSelector.Select return None for it.
			if (data == null) return null;

			// A missing Videos or OpticalFlows list becomes an empty list, so consumers never get
			// a null list from this conversion.
			return new RouteVideoGeneration
			{
				Generation = data.Generation,
				Videos = data.Videos?.Select(v => new RouteVideoData
				{
					Url = v.Url,
					Quality = v.Quality,
					SizeBytes = v.SizeBytes,
					Fps = v.Fps,
					IsPreview = v.IsPreview,
					OpticalFlowMaxCodedMagnitude = v.OpticalFlowMaxCodedMagnitude
				}).ToList() ?? new System.Collections.Generic.List<RouteVideoData>(),
				OpticalFlows = data.OpticalFlows?.Select(o => new RouteVideoOpticalFlowData
				{
					Url = o.Url,
					Quality = o.Quality,
					SizeBytes = o.SizeBytes,
					Fps = o.Fps
				}).ToList() ?? new System.Collections.Generic.List<RouteVideoOpticalFlowData>()
			};
		}
	}
}
