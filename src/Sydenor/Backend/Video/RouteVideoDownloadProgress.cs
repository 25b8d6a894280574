namespace Sydenor.Backend.Video
{
	public class RouteVideoDownloadProgress
	{
		/// <summary>
		/// The amount of bytes downloaded
		/// </summary>
		public long DownloadedBytes;

		/// <summary>
		/// The total amount of bytes to be downloaded
		/// </summary>
		public long TotalBytes;

		/// <summary>
		/// The progress value in 0 -> 1 range
		/// </summary>
		public double Value
		{
			get
			{
				// A zero or negative total (unknown size) reports 0 rather than dividing by zero.
				if (TotalBytes <= 0)
				{
					return 0.0f;
				}

				return (double)DownloadedBytes / TotalBytes;
			}
		}
	}
}
