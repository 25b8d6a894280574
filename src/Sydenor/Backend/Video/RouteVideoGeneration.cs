using System.Collections.Generic;

namespace Sydenor.Backend.Video
{
	/// <summary>
	/// Generace videí projektu včetně videí a optical flow dat.
	/// </summary>
	public class RouteVideoGeneration
	{
		/// <summary>
		/// Values above MaxSupportedGeneration are never selected for playback.
		/// </summary>
		public int Generation { get; set; }
		
		public List<RouteVideoData> Videos { get; set; }
		
		public List<RouteVideoOpticalFlowData> OpticalFlows { get; set; }
	}
}
