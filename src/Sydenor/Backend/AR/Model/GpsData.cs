/*
 * Keeps a GPS track as parallel arrays of latitude, longitude, altitude, relative time and
 * relative distance, plus named alternative altitude profiles. From these it builds a cache of
 * GpsDataPoint structs and raw and smoothed bearing arrays. Both constructors and UpdatePoints
 * rebuild that cache, so reads through the indexer, DataPoints, GetPoint and the bearing methods
 * reflect the arrays as of the last rebuild. Distance lookups clamp at the track ends, find the
 * enclosing segment by binary search and interpolate linearly, which relies on RelativeDistance
 * being non-decreasing. Altitudes at or below EmptyHeightPlaceholder count as missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SydenorLib.Logging;
using Unity.VisualScripting;

namespace Sydenor.Backend.AR.Model
{
	public struct GpsDataPoint
	{
		public double Latitude;
		public double Longitude;
		public float Altitude;
		public float RelativeTime;
		public float RelativeDistance;

		public string ToPrint() => $"{Latitude};{Longitude}";
	}

	public struct SimplifiedGpsDataPoint
	{
		public float Distance;
		public float Altitude;
		public bool Visible;

		public static SimplifiedGpsDataPoint FromGpsDataPoint(GpsDataPoint point)
			=> new SimplifiedGpsDataPoint
			{
				Altitude = point.Altitude,
				Distance = point.RelativeDistance,
				Visible = point.Altitude > GpsData.EmptyHeightPlaceholder,
			};
	}

	public class GpsData
	{
		public int DataCount { get; private set; }
		public string[] AdditionalAltitudeNames => additionalAltitudes.Keys.ToArray();

		/// <summary>
		/// Reads the raw arrays on every call, whereas the indexer returns the cached struct from
		/// the last rebuild.
		/// </summary>
		public GpsDataPoint DataPoint(int index) => new GpsDataPoint()
		{
			Latitude = latitudes[index],
			Longitude = longitudes[index],
			Altitude = altitudes[index],
			RelativeTime = relativeTimes[index],
			RelativeDistance = relativeDistances[index],
		};

		public GpsDataPoint this[int index] => cachedDataPoints[index];

		/// <summary>
		/// Returns the cache array itself, so writing into it changes what the indexer and GetPoint
		/// return until the next rebuild.
		/// </summary>
		public GpsDataPoint[] DataPoints() => cachedDataPoints;

		public const float EmptyHeightPlaceholder = -10000;
		private readonly double[] latitudes;
		private readonly double[] longitudes;
		private readonly float[] relativeTimes;
		private readonly float[] relativeDistances;
		private readonly float[] altitudes;
		private readonly Dictionary<string, float[]> additionalAltitudes;
		private GpsDataPoint[] cachedDataPoints;
		private float[] azimuth;
		private float[] smoothAzimuth;

		/// <summary>
		/// The dictionary is new, but its float arrays are shared with this instance.
		/// </summary>
		public Dictionary<string, float[]> AdditionalAltitudes => new Dictionary<string, float[]>(additionalAltitudes);

		/// <summary>
		/// The arrays are stored by reference, so later writes by the caller show up here. The
		/// lengths of the additional profiles are not compared with DataCount.
		/// </summary>
		public GpsData(double[] latitudes, double[] longitudes, float[] altitudes, float[] relativeTimes,
			float[] relativeDistances, Dictionary<string, float[]> additionalAltitudes = null)
		{
			this.latitudes = latitudes;
			this.longitudes = longitudes;
			this.altitudes = altitudes;
			this.relativeTimes = relativeTimes;
			this.relativeDistances = relativeDistances;
			this.additionalAltitudes = additionalAltitudes ?? new Dictionary<string, float[]>();

			DataCount = latitudes.Length;

			if (DataCount != longitudes.Length ||
				DataCount != altitudes.Length ||
				DataCount != relativeTimes.Length ||
				DataCount != relativeDistances.Length)
			{
				throw new ArgumentException("Data points count mismatch.");
			}

			UpdateDataPoints();
		}

		public GpsData(IEnumerable<GpsDataPoint> points)
		{
			var dataPoints = points.ToArray();

			latitudes = dataPoints.Select(x => x.Latitude).ToArray();
			longitudes = dataPoints.Select(x => x.Longitude).ToArray();
			altitudes = dataPoints.Select(x => x.Altitude).ToArray();
			relativeTimes = dataPoints.Select(x => x.RelativeTime).ToArray();
			relativeDistances = dataPoints.Select(x => x.RelativeDistance).ToArray();
			additionalAltitudes = new();

			DataCount = dataPoints.Length;

			UpdateDataPoints();
		}

		public SimplifiedGpsDataPoint[] SimplifiedData(string altitudeColumnName = null)
		{
			var selectedAltitudes = altitudes;
			// A null name selects the default altitudes. An unknown name logs an error and also
			// falls back to them.
			if(altitudeColumnName != null && !additionalAltitudes.TryGetValue(altitudeColumnName, out selectedAltitudes))
			{
				Log.Error($"Additional altitude column {altitudeColumnName} not found, using default altitudes");
				selectedAltitudes = altitudes;
			}

			return Enumerable.Range(0, DataCount).Select(i => new SimplifiedGpsDataPoint()
			{
				Distance = relativeDistances[i],
				Altitude = selectedAltitudes[i],
				Visible = selectedAltitudes[i] > EmptyHeightPlaceholder,
			}).ToArray();
		}

		public void UpdatePoints(IEnumerable<SimplifiedGpsDataPoint> modifiedPoints)
		{
			// Only Altitude from each element is used; Distance and Visible are ignored. The input
			// is enumerated twice, once by Count and once by Select.
			if(modifiedPoints.Count() != DataCount)
				throw new ArgumentException("Data points count mismatch.");

			var newAltitudes = modifiedPoints.Select(p => p.Altitude).ToArray();

			for(var index = 0; index < DataCount; index++)
				altitudes[index] = newAltitudes[index];

			UpdateDataPoints();
		}

		public void AddCustomProfiles(Dictionary<string, float[]> profiles)
		{
			additionalAltitudes.AddRange(profiles);
		}

		public double CalculateAscendedMeters()
		{
			double ascension = 0;

			// Only rises are summed: altitudes 100, 105, 102, 110 give 5 + 0 + 8 = 13.
			for(var i = 1; i < altitudes.Length; i++)
				ascension += Math.Max(0f, altitudes[i] - altitudes[i-1]);

			return ascension;
		}

		public void AddCustomProfileWidthPlaceholders(string name, float[] profile)
		{
			// Dictionary.Add throws ArgumentException if the name is already present.
			additionalAltitudes.Add(name, profile);
		}

		public void RemoveCustomProfile(string name)
		{
			// Removing a name that isn't present does nothing.
			additionalAltitudes.Remove(name);
		}

		/// <summary>
		/// Every array, including each profile array, is copied, so the clone shares no arrays with
		/// this instance.
		/// </summary>
		public GpsData Clone() => new GpsData(
			latitudes.ToArray(),
			longitudes.ToArray(),
			altitudes.ToArray(),
			relativeTimes.ToArray(),
			relativeDistances.ToArray(),
			additionalAltitudes.ToDictionary(x => x.Key, x => x.Value.ToArray())//deep clone
		);

		/// <summary>
		/// Rebuilds the cache first, because the bearing computation reads it. Both bearing arrays
		/// are replaced through the out parameters.
		/// </summary>
		private void UpdateDataPoints(int ema = 2)
		{
			cachedDataPoints = Enumerable.Range(0, DataCount).Select(DataPoint).ToArray();
			global::Utils.GpsData.GpsUtils.ComputeBearingsAndSmooth(
				cachedDataPoints,
				ema,
				out azimuth,
				out smoothAzimuth
			);
		}

		public GpsDataPoint GetPoint(float distance)
		{
			if (cachedDataPoints == null || cachedDataPoints.Length == 0)
				throw new InvalidOperationException("No data points available.");

			// With a single point, that point is returned whatever the distance.
			if (cachedDataPoints.Length == 1)
				return cachedDataPoints[0];

			//clamp at the ends
			if (distance <= cachedDataPoints[0].RelativeDistance)
				return cachedDataPoints[0];

			if (distance >= cachedDataPoints[^1].RelativeDistance)
				return cachedDataPoints[^1];

			//find the two points
			var index = FindSegmentIndex(distance);

			ref var p1 = ref cachedDataPoints[index];
			ref var p2 = ref cachedDataPoints[index + 1];

			var segmentSpan = p2.RelativeDistance - p1.RelativeDistance;
			// Duplicate distances give a zero-length segment; returning p1 avoids dividing by
			// zero.
			if(segmentSpan <= float.Epsilon)
				return p1;

			// E.g. p1 at 100 m and p2 at 200 m with distance 125 give t = 0.25, so altitudes 10 →
			// 30 give 15.
			var t = (distance - p1.RelativeDistance) / segmentSpan;

			return new GpsDataPoint
			{
				Latitude = Lerp(p1.Latitude, p2.Latitude, t),
				Longitude = Lerp(p1.Longitude, p2.Longitude, t),
				Altitude = Lerp(p1.Altitude, p2.Altitude, t),
				RelativeTime = Lerp(p1.RelativeTime, p2.RelativeTime, t),
				RelativeDistance = distance,
			};
		}

		public float GetSmoothBearing(float distance) => GetBearing(distance, smoothAzimuth);
		public float GetBearing(float distance) => GetBearing(distance, azimuth);

		private float GetBearing(float distance, float[] bearings)
		{
			// Bearings need at least two points, unlike GetPoint, which accepts one.
			if (cachedDataPoints == null || cachedDataPoints.Length < 2)
				throw new InvalidOperationException("No data points available.");

			if (bearings == null || bearings.Length != cachedDataPoints.Length)
				throw new ArgumentException("Bearings array must have the same length as cachedDataPoints.", nameof(bearings));

			if(distance <= cachedDataPoints[0].RelativeDistance)
				return bearings[0];

			if(distance >= cachedDataPoints[^1].RelativeDistance)
				return bearings[^1];

			var index = FindSegmentIndex(distance);
			var d0 = cachedDataPoints[index].RelativeDistance;
			var d1 = cachedDataPoints[index + 1].RelativeDistance;
			var segmentSpan = d1 - d0;
			if(segmentSpan <= float.Epsilon)
				return bearings[index];

			var t = (distance - d0) / segmentSpan;
			var b0 = bearings[index];
			var b1 = bearings[index + 1];

			return LerpAngle(b0, b1, t);

			float LerpAngle(float a, float b, float t)
			{
				// Interpolates along the shorter turn. For a = 350 and b = 10: Repeat(-160, 360) =
				// 200, so delta = 20. The result is not wrapped, so t = 0.5 gives 360.
				var delta = Repeat(b - a + 180f, 360f) - 180f;
				return a + (delta * t);
			}

			float Repeat(float t, float length)
			{
				// Floor rather than truncation keeps negative inputs in [0, length): -160 becomes
				// 200.
				return t - (float)Math.Floor(t / length) * length;
			}
		}

		/// <summary>
		/// Keeps distance[low] &lt;= distance &lt; distance[high]. With distances 0, 10, 20, 30 and
		/// distance 15: mid 1 sets low = 1, mid 2 sets high = 2, and 1 is returned.
		/// </summary>
		private int FindSegmentIndex(float distance)
		{
			var low = 0;
			var high = cachedDataPoints.Length - 1;

			while (high - low > 1)
			{
				var mid = (low + high) >> 1;
				if (cachedDataPoints[mid].RelativeDistance <= distance)
					low = mid;
				else
					high = mid;
			}
			return low;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		private static double Lerp(double a, double b, float t) => a + (b - a) * t;
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		private static float Lerp(float a, float b, float t) => a + (b - a) * t;

		protected static readonly NLog.ILogger Log = SydenorLogger.GetLogger();
	}
}
