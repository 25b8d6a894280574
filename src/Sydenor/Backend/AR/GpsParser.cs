/*
 * Reads route GPS samples from comma-separated text whose first line names the columns. Every data
 * row must have as many fields as the header. lat and lon are parsed as doubles, while ele, time
 * and dist become float arrays. Each extra "altitude-" column becomes a float array keyed by the
 * rest of its header name. All numbers are parsed with invariant culture, so "." is the decimal
 * separator.
 */
using System.IO;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sydenor.Backend.AR.Model;
using Unity.VisualScripting;
using SydenorLib.Logging;
using NLog;

namespace Sydenor.Backend.AR
{
    public static class GpsParser
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        /// <summary>
        /// Index order matters: Parse reads lat and lon at 0 and 1, and ele, time and dist at 2–4.
        /// </summary>
        private static string[] mandatoryColumnHeaders = new[] { "lat", "lon", "ele", "time", "dist" };
        private const string OptionalColumnPrefix = "altitude-";

        public static GpsData ParseFromPath(string path)
            => Parse(File.ReadAllLines(path));

        public static GpsData Parse(string content)
            => Parse(content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None));

        private static GpsData Parse(string[] lines)
        {
            string[] headers = lines.First().Split(',');
            // Rows with at most one field, such as blank lines, are dropped before the field-count
            // check.
            var data = lines.Skip(1).Select(x => x.Split(',')).Where(x => x.Length > 1).ToList();
            int COLUMN_COUNT = headers.Length;

            foreach (var d in data)
                if (d.Length != COLUMN_COUNT)
                    throw new Exception(
                        $"Inconsistent number of fields in GPS data ({d.Length} got, {COLUMN_COUNT} required - \"{string.Join(",", d)}\")");

            // At least two data rows are needed, counted after blank rows are dropped.
            if (data.Count < 2)
                throw new Exception("Not enough data points in GPS data.");

            // Example: header "lat,lon,ele,time,dist,altitude-baro" gives mandatory indices
            // [0,1,2,3,4] and one extra column ("baro", 5).
            int[] mandatoryIndices = GetMandatoryColumnIndices(headers);
            var optionalIndices = GetOptionalColumnIndices(headers);

            var latitude = data.Select(x => double.Parse(x[mandatoryIndices[0]], System.Globalization.CultureInfo.InvariantCulture.NumberFormat)).ToArray();
            var longitude = data.Select(x => double.Parse(x[mandatoryIndices[1]], System.Globalization.CultureInfo.InvariantCulture.NumberFormat)).ToArray();
            // Sized like the mandatory headers so slots line up with mandatoryIndices. Slots 0 and
            // 1 stay null because lat and lon were parsed above.
            float[][] optionalColumns = new float[mandatoryColumnHeaders.Count()][];
            float[][] additionalColumns = new float[optionalIndices.Count][];

            for (int column = 2; column < optionalColumns.Length; column++) // we need columns from index 2 - those lat and lon are stored elsewhere as doubles
                optionalColumns[column] = data.Select((x, i) => float.Parse(data[i][mandatoryIndices[column]], System.Globalization.CultureInfo.InvariantCulture.NumberFormat)).ToArray();
            for(int column = 0; column < optionalIndices.Count; column++)
                additionalColumns[column] = data.Select((x, i) => float.Parse(data[i][optionalIndices[column].index], System.Globalization.CultureInfo.InvariantCulture.NumberFormat)).ToArray();

            Log.Info("Parsed {GpsPointCount} GPS points, including {OptionalLinesCount} optional columns ({OprionalLineNames})",
                data.Count, optionalIndices.Count,
                string.Join(",", optionalIndices.Select(x => x.name)));

            return new GpsData(
                latitudes: latitude,
                longitude,
                optionalColumns[2],
                optionalColumns[3],
                optionalColumns[4],
                optionalIndices
                    .Select((x, i) => (additionalColumns[i], x.name))
                    .ToDictionary(x => x.name, x => x.Item1)
            );
        }

        private static int[] GetMandatoryColumnIndices(string[] headers)
            => Enumerable.Range(0, mandatoryColumnHeaders.Length)
                .Select(x => GetColumnIndex(mandatoryColumnHeaders[x], headers))
                .ToArray();

        private static List<(string name, int index)> GetOptionalColumnIndices(
            string[] headers)
        {
            var ret = new List<(string name, int index)>();
            for (int i = 0; i < headers.Length; i++)
            {
                if (headers[i].StartsWith(OptionalColumnPrefix))
                {
                    ret.Add((
                        name: headers[i][OptionalColumnPrefix.Count()..],
                        index: i));
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the first exact, case-sensitive position of the header name.
        /// </summary>
        internal static int GetColumnIndex(string headerName, string[] headers)
        {
            try
            {
                return Array.IndexOf(headers, headerName);
            }
            catch (Exception)
            {
                Log.Error("Header {headerName} not found in GPS data ({headerNames})", headerName, string.Join(",", headers));
                throw;
            }
        }
    }
}
