using System.Linq;
using SydenorLib.Logging;
using NLog;

namespace Sydenor.Backend.Video
{
	/// <summary>
	/// Vyběr videa pro přehrání.
	/// </summary>
	public static class ProjectVideoSelector
	{
		private static readonly ILogger Log = SydenorLogger.GetLogger();

		/// <summary>
		/// Maximální podporovaná generace videa, kterou videoplayer umí přehrát.
		/// Pokud BE vrátí vyšší číslo, video se nevybere.
		/// </summary>
		public const int MaxSupportedGeneration = 2;

		/// <summary>
		/// Kód legacy generace videa.
		/// </summary>
		public const int LegacyGeneration = 1;

		/// <summary>
		/// Returns None when the generation is null, newer than MaxSupportedGeneration, or has no
		/// playable video left after filtering.
		/// </summary>
		public static ProjectVideoSelection Select(RouteVideoGeneration generation)
		{
			if (generation == null) return ProjectVideoSelection.None;
			if (generation.Generation > MaxSupportedGeneration)
			{
				Log.Warn("Video generation {Generation} is not supported, max supported generation is {MaxGeneration}", generation.Generation, MaxSupportedGeneration);
				return ProjectVideoSelection.None; // no playback
			}

			// Previews and entries without a URL are dropped before grouping, so they can never
			// decide which FPS variant wins.
			var videos = generation.Videos?.Where(v => !v.IsPreview && !string.IsNullOrEmpty(v.Url)).ToList();
			if (videos == null || videos.Count == 0) return ProjectVideoSelection.None;

			return new ProjectVideoSelection(generation.Generation, SelectSingleFpsVariant(videos));
		}
		
		/// <summary>
		/// Z daného listu videí vybere právě jednu FPS variantu.
		/// Přednost má 30 FPS, potom nižší hodnota FPS. Videa vybrané varianty se seřadí sestupně podle kvality
		/// a pro každou kvalitu se ponechá jen jedno.
		/// </summary>
		private static System.Collections.Generic.List<RouteVideoData> SelectSingleFpsVariant(System.Collections.Generic.List<RouteVideoData> videos)
		{
			// A null Fps shares the empty-string group, which parses to 0 and counts as 30 fps.
			// The 30 fps group wins first, then the lowest value: "60" and "29.97" give "29.97";
			// "50" and "60" give "50". First() cannot fail because Select passes a non-empty list.
			return videos
				.GroupBy(v => v.Fps ?? string.Empty)
				.OrderBy(g => RouteVideoFpsUtils.Parse(g.Key) == RouteVideoFps.Fps30 ? 0 : 1)
				.ThenBy(g => RouteVideoFpsUtils.ParseValue(g.Key))
				.First()
				.OrderByDescending(v => v.Quality)
				.GroupBy(v => v.Quality)
				.Select(g => g.First())
				.ToList();
		}
	}
}
