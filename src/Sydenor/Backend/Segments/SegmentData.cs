/*
 * Mutable record of one segment's type, start and end distance, derived grade and elevation gain,
 * and climb category. It provides two copy constructors, one of them from a detected climb, an
 * in-place copy, a tolerant ordering, and mapping between SegmentType and the API strings.
 */
using static Sydenor.Utils.ClimbDetector;
using System;
using UnityEngine;

namespace Sydenor.Backend.Segments
{
    public class SegmentData
    {
        public SegmentType Type { get; set; }
        public float StartDistance { get; set; }
        public float EndDistance { get; set; }
        public float AverageGrade { get; set; }
        public float ElevationGain { get; set; }
        public string ClimbCategory { get; set; }
        /// <summary>
        /// Computed on each read, so it follows any change to either distance.
        /// </summary>
        public float Length => EndDistance - StartDistance;

        public SegmentData()
        {
        }

        public SegmentData(SegmentData other)
        {
            Type = other.Type;
            StartDistance = other.StartDistance;
            EndDistance = other.EndDistance;
            AverageGrade = other.AverageGrade;
            ElevationGain = other.ElevationGain;
            ClimbCategory = other.ClimbCategory;
        }

        /// <summary>
        /// The climb's double values are narrowed to float.
        /// </summary>
        public SegmentData(Climb other)
        {
            Type = SegmentType.Climb;
            StartDistance = (float)other.StartDistance;
            EndDistance = (float)other.EndDistance;
            AverageGrade = (float)other.AverageGradePercent;
            ElevationGain = (float)other.ElevationGainMeters;
            ClimbCategory = other.Category;
        }
        
        /// <summary>
        /// Copies into this instance, so holders of the reference see the new values.
        /// </summary>
        public void Set(SegmentData other)
        {
            Type = other.Type;
            StartDistance = other.StartDistance;
            EndDistance = other.EndDistance;
            AverageGrade = other.AverageGrade;
            ElevationGain = other.ElevationGain;
            ClimbCategory = other.ClimbCategory;
        }

        /// <summary>
        /// Null sorts before any segment. Order is by type, then start, then end, and differences
        /// of 0.1 or less count as equal: starts 100.05 and 100.0 tie and fall through to the end
        /// comparison.
        /// </summary>
        public int CompareTo(SegmentData other)
        {
            if (other == null)
                return 1;
        
            var typeComparison = Type.CompareTo(other.Type);
            if (typeComparison != 0)
                return typeComparison;
        
            var startDistanceDiff = StartDistance - other.StartDistance;
            if (Mathf.Abs(startDistanceDiff) > 0.1f)  // Using a small epsilon for floating-point comparison
                return startDistanceDiff < 0 ? -1 : 1;

            var endDistanceDiff = EndDistance - other.EndDistance;
            if (Mathf.Abs(endDistanceDiff) > 0.1f)  // Using a small epsilon for floating-point comparison
                return endDistanceDiff < 0 ? -1 : 1;
        
            return 0;
        }

        /// <summary>
        /// Roll maps to "rolling", not the definition name "roll". Unknown values throw.
        /// </summary>
        public static string ToApiType(SegmentType segmentType)
        {
            switch (segmentType)
            {
                case SegmentType.Climb:
                    return "climb"; 
                case SegmentType.Roll:
                    return "rolling";
                case SegmentType.Sprint:
                    return "sprint";
                default:
                    throw new ArgumentOutOfRangeException(nameof(SegmentType), segmentType, null);
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive; null or any other string throws.
        /// </summary>
        public static SegmentType FromApiType(string apiType)
        {
            switch (apiType)
            {
                case "climb":
                    return SegmentType.Climb;
                case "rolling":
                    return SegmentType.Roll;
                case "sprint":
                    return SegmentType.Sprint;
                default:
                    throw new ArgumentOutOfRangeException(nameof(apiType), apiType, null);
            }
        }
    }
}
