using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Sydenor.Backend.Project
{
    /// <summary>
    /// What <see cref="ProjectSubmitValidator"/> found out about a local project before it is submitted; the Submit
    /// screen shows it and <see cref="CreateProjectApiGatewayOperation"/> sends its values to the server.
    /// </summary>
    public class ProjectValidationReport
    {
        /// <summary>
        /// How much longer than its GPS track a video may be.
        /// </summary>
        public static readonly TimeSpan MaximumGpsVideoDurationDifference = TimeSpan.FromSeconds(10);
        /// <summary>
        /// The limit applies to DurationCheck only; DurationCheckNoLimit has none.
        /// </summary>
        public static readonly TimeSpan MaximumDuration = TimeSpan.FromMinutes(90);
        public const double MaximumDistanceBetweenPoints = 30; // metres, as VideoCutDataValidator judges a cut
        public const double MinimumStabilityRating = 2.5;

        /// <summary>False when the project has no video.</summary>
        public ProjectValidationCheck<bool> ProjectCheck { get; } = new ProjectValidationCheck<bool>(true, v => v);

        /// <summary>One entry per video: its path, whether the video loaded and whether its GPS loaded.</summary>
        public ProjectValidationCheck<List<(string Path, bool Exists, bool HasReadPermissions)>> ProjectFilesCheck { get; } =
            new ProjectValidationCheck<List<(string Path, bool Exists, bool HasReadPermissions)>>(
                new List<(string Path, bool Exists, bool HasReadPermissions)>(), v => v.All(f => f.Exists && f.HasReadPermissions));

        /// <summary>
        /// The validator sets this twice: first the GPS duration, then the duration of the cut
        /// video, which is the value that stays. The zero start is invalid until it is set.
        /// </summary>
        public ProjectValidationCheck<TimeSpan> DurationCheck { get; } =
            new ProjectValidationCheck<TimeSpan>(TimeSpan.Zero, v => v > TimeSpan.Zero && v <= MaximumDuration, MaximumDuration);

        /// <summary>The same duration without the upper limit (power users).</summary>
        public ProjectValidationCheck<TimeSpan> DurationCheckNoLimit { get; } =
            new ProjectValidationCheck<TimeSpan>(TimeSpan.Zero, v => v > TimeSpan.Zero);

        /// <summary>By how much a video is longer than its GPS track (the worst file).</summary>
        public ProjectValidationCheck<TimeSpan> DurationDifferenceCheck { get; } =
            new ProjectValidationCheck<TimeSpan>(TimeSpan.Zero, v => v <= MaximumGpsVideoDurationDifference, MaximumGpsVideoDurationDifference);

        /// <summary>
        /// The initial 0 fails until a frame rate has been read.
        /// </summary>
        public ProjectValidationCheck<double> FpsCheck { get; } = new ProjectValidationCheck<double>(0, v => v > 0);

        /// <summary>(all GPS points left after the cut, points with good precision).</summary>
        public ProjectValidationCheck<(int Count, int Valid)> ValidPointCountCheck { get; } =
            new ProjectValidationCheck<(int Count, int Valid)>((0, 0), v => v.Valid > 0);

        /// <summary>The largest jump in metres between videos or across a cut.</summary>
        public ProjectValidationCheck<double> MaximumDistanceBetweenPointsCheck { get; } =
            new ProjectValidationCheck<double>(0, v => v <= MaximumDistanceBetweenPoints, MaximumDistanceBetweenPoints);

        /// <summary>Metres; -1 when no point is precise enough. Informative only.</summary>
        public ProjectValidationCheck<double> AveragePointPrecision { get; } = new ProjectValidationCheck<double>(-1, _ => true);

        /// <summary>Width × height after the crop. Informative only.</summary>
        public ProjectValidationCheck<Vector2> VideoResolution { get; } = new ProjectValidationCheck<Vector2>(Vector2.zero, _ => true);

        /// <summary>Rating 0–5; NaN until the stability was checked (the Submit screen then hides it).</summary>
        public ProjectValidationCheck<double> StabilityScore { get; } =
            new ProjectValidationCheck<double>(double.NaN, v => v >= MinimumStabilityRating, MinimumStabilityRating);

        /// <summary>
        /// The score before it is turned into a rating; NaN when there is no stability data.
        /// </summary>
        public ProjectValidationCheck<double> StabilityScoreRawData { get; } = new ProjectValidationCheck<double>(double.NaN, _ => true);

        /// <summary>False when the videos have no gyro data, so the stability rating does not count.</summary>
        public bool HaveStabilityData { get; set; }

        /// <summary>Whether the project could be loaded at all, so the other checks have values.</summary>
        public bool IsProjectValidable()
        {
            // When this is false, the validator stops, and every other check keeps its initial
            // value.
            return ProjectCheck.IsValid && ProjectFilesCheck.IsValid;
        }

        public bool IsValid()
        {
            // Adds the upper duration limit to the power-user rules.
            return DurationCheck.IsValid && IsValidPowerUsers();
        }

        /// <summary>Power users may submit routes of any length.</summary>
        public bool IsValidPowerUsers()
        {
            // The stability rating counts only when stability data exists.
            return IsProjectValidable()
                   && DurationCheckNoLimit.IsValid
                   && DurationDifferenceCheck.IsValid
                   && FpsCheck.IsValid
                   && ValidPointCountCheck.IsValid
                   && MaximumDistanceBetweenPointsCheck.IsValid
                   && (!HaveStabilityData || StabilityScore.IsValid);
        }
    }
}
