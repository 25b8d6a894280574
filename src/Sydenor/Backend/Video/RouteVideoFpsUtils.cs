using System.Globalization;

namespace Sydenor.Backend.Video
{
	public static class RouteVideoFpsUtils
	{
		/// <summary>
		/// The boundary between 30 and 60 fps, defining lowest acceptable value for 60 fps.
		/// The closest value for 30 fps should be 29,97, 60fps will be nice with any fps value higher than one defined.
		/// </summary>
		private const double Fps60Threshold = 45.0; // 29,97 60,00

		public static RouteVideoFps Parse(string fps)
		{
			// Null, unparsable or below-45 values count as 30 fps: "29.97" gives Fps30, "50" gives
			// Fps60.
			return ParseValue(fps) >= Fps60Threshold ? RouteVideoFps.Fps60 : RouteVideoFps.Fps30;
		}

		public static double ParseValue(string fps)
		{
			// Only dot decimals parse; "29,97" fails and yields 0.
			return double.TryParse(fps, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0.0;
		}
	}
}
