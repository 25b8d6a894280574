using System.Collections.Generic;
using System.Linq;

namespace Sydenor.Backend.Video
{
	/// <summary>
	/// The videos of one project that the player can play: one per quality, highest quality first
	/// (as <see cref="ProjectVideoSelector"/> orders them).
	/// </summary>
	public class ProjectVideoSelection
	{
		/// <summary>
		/// Shared empty selection with generation 0.
		/// </summary>
		public static readonly ProjectVideoSelection None = new ProjectVideoSelection(0, new List<RouteVideoData>());

		public ProjectVideoSelection(int generation, List<RouteVideoData> videos)
		{
			Generation = generation;
			Videos = videos;
		}

		public int Generation { get; }

		public IReadOnlyList<RouteVideoData> Videos { get; }

		public bool HasVideo => Videos.Count > 0;

		/// <summary>
		/// Sorts instead of taking the last item, so it does not depend on the list order; null
		/// when there are no videos.
		/// </summary>
		public RouteVideoData LowestQualityVideo => Videos.OrderBy(v => v.Quality).FirstOrDefault();

		/// <summary>
		/// Index of the video a downloaded video was made from (same generation, quality and frame rate), -1 if the
		/// selection no longer offers it.
		/// </summary>
		public int IndexOf(RouteVideoInfo info)
		{
			if (info == null || info.GetGeneration() != Generation)
			{
				return -1;
			}

			for (int i = 0; i < Videos.Count; i++)
			{
				// A null frame rate and an empty one count as the same.
				if (Videos[i].Quality == info.Quality && (Videos[i].Fps ?? string.Empty) == (info.Fps ?? string.Empty))
				{
					return i;
				}
			}

			return -1;
		}

		/// <summary>
		/// The best video not above the preferred quality, else the lowest one; -1 when there is no video.
		/// </summary>
		public int GetIndexForPreferredQuality(int preferredQuality)
		{
			int best = -1;
			int lowest = -1;
			for (int i = 0; i < Videos.Count; i++)
			{
				int quality = Videos[i].Quality;
				// With qualities 1080, 720 and 480: preferred 720 gives 720, 600 gives 480, and
				// 360 falls back to the lowest, 480.
				if (quality <= preferredQuality && (best < 0 || quality > Videos[best].Quality))
				{
					best = i;
				}

				if (lowest < 0 || quality < Videos[lowest].Quality)
				{
					lowest = i;
				}
			}

			return best >= 0 ? best : lowest;
		}

		public RouteVideoData GetVideoForPreferredQuality(int preferredQuality)
		{
			int index = GetIndexForPreferredQuality(preferredQuality);
			return index < 0 ? null : Videos[index];
		}
	}
}
