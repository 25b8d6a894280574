/*
 * Converts an ordered list of decoded KLV telemetry entries into timed GPS points, and can also
 * fill caller-supplied accelerometer and gyroscope lists. BuildGpsPoints walks the entries once
 * and keeps running state: the latest scale factors, the latest GPSU time, and fix and precision
 * values. GPS5 and GPS9 points wait in a chunk buffer that is timed and flushed when the next GPSU
 * entry arrives, and once more at the end. Name, StartTime, Stats and Warnings are reset and
 * refilled on each call. FixTiming then works on a built list: FixTimingAtTheEnd evens out the
 * trailing intervals using the median gap, and if the GPS span is far from the video length, every
 * point is respaced around the first good fix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using SydenorLib.Logging;
using Sydenor.Backend.Project.DataImport;
using Sydenor.Utils.GpsData.FourCC;
using Sydenor.Utils.GpsData;
using SydenorLib.Utils.Parsers;
using UnityEngine;


namespace Sydenor.Utils.GpsData
{
    /// <summary>
    /// Name, StartTime, Stats and Warnings describe the most recent BuildGpsPoints call, and
    /// FixTiming later overwrites StartTime, so one instance should not be shared between
    /// concurrent builds.
    /// </summary>
    public class GpsPointsBuilder
    {
        static readonly NLog.ILogger Log = SydenorLogger.GetLogger();
        public string Name { get; set; }
        public DateTime? StartTime { get; set; }

        /// <summary>
        /// Ok counts points that were added; Empty counts all-zero coordinates that were dropped;
        /// BadFix counts every point with fix 0, kept or not; BadFixSkip counts only those dropped
        /// because skip was true.
        /// </summary>
        public class StatsCounters
        {
            public int Ok { get; set; }
            public int Empty { get; set; }
            public int BadFix { get; set; }
            public int BadFixSkip { get; set; }

            public void Clear()
            {
                Ok = 0;
                Empty = 0;
                BadFix = 0;
                BadFixSkip = 0;
            }
        }
        public StatsCounters Stats { get; set; } = new StatsCounters();
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// Entries are handled in list order, so SCAL, GPSF, GPSP and GPSU affect only entries that
        /// follow them. Either IMU list may be null, and then its samples are ignored. isGps9 is
        /// true when any GPS9 entry exists, and in that case GPS5 entries are not read at all.
        /// </summary>
        public List<GpsPoint> BuildGpsPoints(List<KlvData> data, List<ImuPoint> outputAcclPoints, List<ImuPoint> outputGyroPoints, out bool isGps9, bool skip = false)
        {
            var points = new List<GpsPoint>();
            var gpsChunk = new List<GpsPoint>();
            // lastChunkTime is read only after a GPSU entry has replaced it, so its starting value
            // never reaches a point.
            var lastChunkTime = DateTime.Now;
            DateTime? chunkStart = null;
            DateTime? endPeriod = null;
            // Until a SCAL entry arrives, every scale divisor is 1.
            var scal = new List<object> { 1f, 1f, 1f };
            DateTime? lastGpsu = null;
            var lastDvid = new SYSTData(0, 0);
            Stats.Clear();
            Warnings.Clear();
            Name = null;
            StartTime = null;

            double lastGpsF = 0;
            ulong lastTSMP = 0;
            string gpmfName = "Unknown";
            double lastGpsP = 0;
            var gyroT1 = 0.0;
            var gyroT2 = 0.0;
            var isGpsTimeSet = false;

            // The list is scanned up front because the GPS5 branch must know whether GPS9 data
            // exists before it reaches any GPS9 entry.
            var haveGps9Packets = data.Any(x => x.FourCCString == "GPS9");

            isGps9 = haveGps9Packets;

            // These flags stay true until the first payload that is not a short XYZ list. After
            // that they turn false, which silences further logging and also makes the null-output
            // check stop all later processing for that sensor.
            var isGyroWarningShown = true;
            var isAcclWarningShown = true;
            // Each cumulative time is the GPSU instant up to which that sensor's samples have
            // already been stretched.
            DateTime gyroCumulativeTime = DateTime.Now;
            DateTime acclCumulativeTime = DateTime.Now;
            var isFirstGyroPacket = false;
            var acclT1 = 0.0;
            var acclT2 = 0.0;
            var isFirstAcclPacket = false;
            var tempAccl = new List<ImuPoint>();
            var tempGyro = new List<ImuPoint>();

            foreach (var item in data)
            {
                switch (item.FourCCString)
                {
                    case "SCAL":
                        scal = (List<object>)item.Data;
                        break;
                    case "DVNM":
                        gpmfName = (string)item.Data;
                        break;
                    // Reaching a GPSU closes the current chunk: its buffered points get final
                    // times and move into the result.
                    case "GPSU":
                        lastGpsu = (DateTime?)item.Data;
                        if (chunkStart != null && gpsChunk.Count > 0)
                        {
                            // Points are spread evenly from the previous GPSU to this one. For
                            // example, from 12:00:00 to 12:00:01 with 10 points, point i gets
                            // 12:00:00 plus i×0.1 s, so the last one lands at 12:00:00.9.
                            var chunkTimeDiff = (lastGpsu.Value - lastChunkTime);

                            double secondsPerIndex = chunkTimeDiff.TotalSeconds;
                            for (int i = 0; i < gpsChunk.Count; i++)
                            {
                                gpsChunk[i].Time = lastChunkTime.AddSeconds(i * (secondsPerIndex / gpsChunk.Count));
                            }
                        }
                        else
                        {
                            // Before any chunk start exists, buffered points are placed before
                            // this GPSU in 0.1 s steps in list order: with 3 points, they get
                            // T−0.1, T−0.2 and T−0.3.
                            var subtract = 0.0;
                            foreach (var p in gpsChunk)
                            {
                                subtract -= 0.1;
                                p.Time = lastGpsu.Value.AddSeconds(subtract);
                            }
                        }

                        points.AddRange(gpsChunk);
                        gpsChunk.Clear();

                        isGpsTimeSet = true;
                        lastChunkTime = lastGpsu.Value;

                        // chunkStart keeps the first GPSU time. The IMU branches may shift it
                        // back, and it becomes StartTime unless GPS9 data overrides it.
                        if (chunkStart == null)
                        {
                            chunkStart = lastGpsu;
                        }
                        break;
                    case "GPSF":
                        lastGpsF = Number.ToDouble(item.Data);
                        break;
                    case "TSMP":
                        if (lastTSMP == 0)
                        {
                            lastTSMP = (uint)item.Data;
                        }
                        else
                        {
                            lastTSMP = (uint)item.Data - lastTSMP;
                        }
                        break;
                    case "GPSP":
                        lastGpsP = Number.ToDouble(item.Data);
                        break;
                    case "GYRO":
                        if (item.Data == null)
                        {
                            break;
                        }

                        if ((item.Data is List<FourCC.XYZData<short>>) == false && isGyroWarningShown)
                        {
                            isGyroWarningShown = false;
                            Log.Warn($"Gyro telemetry not short values input type:{item.Data.GetType()}");
                        }

                        if (outputGyroPoints == null || !isGyroWarningShown)
                        {
                            break;
                        }

                        // On the first gyro packet after a GPSU, the gyro timeline is anchored at
                        // chunkStart. If the accelerometer has not anchored yet, chunkStart moves
                        // back 5 ms for each gyro sample already collected, and this shifts
                        // StartTime too.
                        if (chunkStart != null && isFirstGyroPacket == false)
                        {
                            if (!isFirstAcclPacket)
                            {
                                chunkStart -= TimeSpan.FromMilliseconds(outputGyroPoints.Count * 5);
                            }

                            gyroCumulativeTime = chunkStart.Value;
                            isFirstGyroPacket = true;
                        }

                        // Once a newer GPSU has arrived, the samples gathered since the last
                        // stretch are spread over the elapsed time, ending at gyroT2 plus that
                        // time. For example, 200 samples over 1000 ms: sample i gets gyroT2 +
                        // (i+1)/200×1000 ms. If the gap is more than 100 ms per sample, 5 ms per
                        // sample is used instead.
                        if (isFirstGyroPacket == true && gyroCumulativeTime != lastGpsu.Value)
                        {
                            var gyroScale = (lastGpsu.Value - gyroCumulativeTime).TotalMilliseconds;
                            if (gyroScale > tempGyro.Count * 100)
                            {
                                gyroScale = tempGyro.Count * 5;
                            }

                            for (int i = 0; i < tempGyro.Count; i++)
                            {
                                tempGyro[i].Time = gyroT2 + TimeSpan.FromMilliseconds(Mathf.InverseLerp(0, tempGyro.Count, i + 1) * gyroScale).TotalMilliseconds;
                            }

                            // Times are milliseconds stored as doubles. The next packet starts 5
                            // ms after the last output sample, and gyroT2 becomes the base for the
                            // next stretch.
                            gyroT1 = ((outputGyroPoints.Last().Time) + 5);
                            gyroT2 = (outputGyroPoints.Last().Time);
                            tempGyro.Clear();
                            gyroCumulativeTime = lastGpsu.Value;
                        }

                        // Each axis is divided by scal[0]. The provisional 5 ms steps are replaced
                        // only if another GPSU arrives, so samples after the last GPSU keep them.
                        foreach (var i in (List<FourCC.XYZData<short>>)item.Data)
                        {
                            ImuPoint gyroPoint = new()
                            {
                                X = (double)i.X / Number.ToDouble(scal[0]),
                                Y = (double)i.Y / Number.ToDouble(scal[0]),
                                Z = (double)i.Z / Number.ToDouble(scal[0]),
                            };

                            gyroPoint.Time = gyroT1;
                            gyroT1 += 5d;
                            outputGyroPoints.Add(gyroPoint);
                            tempGyro.Add(gyroPoint);
                        }
                        break;
                    case "ACCL":
                        if (item.Data == null)
                        {
                            break;
                        }

                        if ((item.Data is List<FourCC.XYZData<short>>) == false && isAcclWarningShown)
                        {
                            isAcclWarningShown = false;
                            Log.Warn($"Accl telemetry not short values input type:{item.Data.GetType()}");
                        }

                        if (outputAcclPoints == null || !isAcclWarningShown)
                        {
                            break;
                        }

                        // Same anchoring as the gyro branch, and chunkStart is shifted only if the
                        // gyro has not anchored first.
                        if (chunkStart != null && !isFirstAcclPacket)
                        {
                            if (!isFirstGyroPacket)
                            {
                                chunkStart -= TimeSpan.FromMilliseconds(outputAcclPoints.Count * 5);
                            }

                            acclCumulativeTime = chunkStart.Value;
                            isFirstAcclPacket = true;
                        }

                        // Same stretching rule as for the gyro, using the accelerometer's own
                        // buffer and base times.
                        if (isFirstAcclPacket == true && acclCumulativeTime != lastGpsu.Value)
                        {
                            var acclScale = (lastGpsu.Value - acclCumulativeTime).TotalMilliseconds;
                            if (acclScale > tempAccl.Count * 100)
                            {
                                acclScale = tempAccl.Count * 5;
                            }

                            for (int i = 0; i < tempAccl.Count; i++)
                            {
                                tempAccl[i].Time = acclT2 + TimeSpan.FromMilliseconds(Mathf.InverseLerp(0, tempAccl.Count, i + 1) * acclScale).TotalMilliseconds;
                            }

                            acclT1 = (outputAcclPoints.Last().Time) + 5;
                            acclT2 = (outputAcclPoints.Last().Time);
                            tempAccl.Clear();
                            acclCumulativeTime = lastGpsu.Value;
                        }

                        // Accelerometer axes are also divided by scal[0], and samples are stepped
                        // 5 ms apart until the next stretch.
                        foreach (var i in (List<FourCC.XYZData<short>>)item.Data)
                        {
                            ImuPoint acclPoint = new()
                            {
                                X = ((double)i.X / Number.ToDouble(scal[0])),
                                Y = ((double)i.Y / Number.ToDouble(scal[0])),
                                Z = ((double)i.Z / Number.ToDouble(scal[0])),
                            };

                            acclPoint.Time = acclT1;
                            acclT1 += 5d;
                            outputAcclPoints.Add(acclPoint);
                            tempAccl.Add(acclPoint);
                        }
                        break;
                    case "GPS5":
                        // With GPS9 present, GPS5 entries are skipped completely.
                        if (!haveGps9Packets)
                        {
                            // GPS5 - This format does not include a GPSU field (timestamp)
                            // https://github.com/gopro/gpmf-parser#microsofts-klv-metadata
                            double precision = 0.1; // in seconds
                            var avgStart = 0;
                            if (!isGpsTimeSet && lastGpsu != null)
                            {
                                isGpsTimeSet = true;
                                avgStart = points.Count;
                                for (var i = 0; i < avgStart; ++i)
                                {
                                    points[i].Time = lastGpsu.Value.AddTicks((long)((avgStart - i) * precision * -1e+7));
                                }
                            }
                            var avgCount = 0;
                            foreach (var gps5 in (List<FourCC.GpsData>)item.Data)
                            {
                                // A point whose lat, lon and alt are all zero is counted as Empty
                                // and dropped.
                                if (gps5.Lat == 0 && gps5.Lon == 0 && gps5.Alt == 0)
                                {
                                    Warnings.Add("Skipping empty point");
                                    ++Stats.Empty;
                                    continue;
                                }

                                // The fix comes from the latest GPSF entry. A point with fix 0 is
                                // counted as BadFix and dropped only when skip is true.
                                if (lastGpsF == 0)
                                {
                                    ++Stats.BadFix;
                                    if (skip)
                                    {
                                        Warnings.Add("Skipping point due GPSFIX==0");
                                        ++Stats.BadFixSkip;
                                        continue;
                                    }
                                }

                                double lat = gps5.Lat;
                                double lon = gps5.Lon;
                                double alt = gps5.Alt;
                                double speed = gps5.Speed;
                                // Each field has its own divisor: scal[0] for latitude, scal[1]
                                // for longitude, scal[2] for altitude and scal[3] for speed.
                                lat /= Number.ToDouble(scal[0]);
                                lon /= Number.ToDouble(scal[1]);
                                alt /= Number.ToDouble(scal[2]);
                                speed /= Number.ToDouble(scal[3]);
                                // 1e+7 ticks make one second, so the point with avgCount 2 gets
                                // lastGpsu + 0.2 s. Before any GPSU the time is null. Either way,
                                // the time is replaced when the chunk is flushed.
                                DateTime? date = lastGpsu?.AddTicks((long)(avgCount * precision * 1e+7));// no timestamp is available so we calculate using the last timestamp and adding precision this is based on the assumption that points are evenly distributed.
                                // Precision comes from the latest GPSP entry; the fix is the
                                // latest GPSF value cast to int.
                                var p = new GpsPoint(lat, lon, alt, date, speed, lastGpsP, (int)lastGpsF);
                                gpsChunk.Add(p);
                                ++Stats.Ok;
                                ++avgCount;
                            }
                        }
                        break;
                    case "GPS9":
                        double precision9 = 0.1; // in seconds
                        var gps9Start = 0;
                        if (!isGpsTimeSet && lastGpsu != null)
                        {
                            isGpsTimeSet = true;
                            gps9Start = points.Count;
                            for (var i = 0; i < gps9Start; ++i)
                            {
                                points[i].Time = lastGpsu.Value.AddTicks((long)((gps9Start - i) * precision9 * -1e+7));
                            }
                        }

                        foreach (var gps9 in (List<FourCC.GpsData>)item.Data)
                        {
                            // Unlike GPS5, a GPS9 point is treated as empty when only lat and lon
                            // are zero, whatever its altitude.
                            if (gps9.Lat == 0 && gps9.Lon == 0)
                            {
                                Warnings.Add("Skipping empty point");
                                ++Stats.Empty;
                                continue;
                            }
                            // GPS9 carries its own fix value per sample, so GPSF is not consulted
                            // here.
                            if (gps9.FIX == 0)
                            {
                                ++Stats.BadFix;
                                if (skip)
                                {
                                    Warnings.Add("Skipping point due GPSFIX==0");
                                    ++Stats.BadFixSkip;
                                    continue;
                                }
                            }

                            double lat = gps9.Lat;
                            double lon = gps9.Lon;
                            double alt = gps9.Alt;
                            double speed = gps9.Speed;
                            lat /= Number.ToDouble(scal[0]);
                            lon /= Number.ToDouble(scal[1]);
                            alt /= Number.ToDouble(scal[2]);
                            speed /= Number.ToDouble(scal[3]);
                            // Each GPS9 sample is dated as days since 2000-01-01 plus milliseconds
                            // of that day. For example, day 1 with 3600000 ms gives 2000-01-02
                            // 01:00. endPeriod keeps the last sample's date.
                            var epoch = new DateTime(2000, 1, 1);
                            epoch = epoch.AddDays(gps9.DaysSince2000);
                            endPeriod = epoch.AddMilliseconds(gps9.Milliseconds);
                            epoch = new DateTime(2000, 1, 1);
                            epoch = epoch.AddDays(gps9.DaysSince2000);
                            DateTime date = epoch.AddMilliseconds(gps9.Milliseconds);
                            var p = new GpsPoint(lat, lon, alt, date, speed, gps9.DOP, (int)gps9.FIX);
                            // These points also go into the chunk, so a later GPSU flush, or the
                            // end-of-loop pass after any GPSU, replaces their own dates with the
                            // chunk spacing.
                            gpsChunk.Add(p);
                            ++Stats.Ok;
                        }
                        break;
                    case "SYST":
                        // Seconds and milliseconds are divided by scal[0] and scal[1]. The result
                        // is stored only when both are nonzero, so a zero value keeps the previous
                        // SYST time.
                        var lastsyst = (SYSTData)item.Data;
                        var dvid1 = (double)lastsyst.Seconds;
                        var dvid2 = (double)lastsyst.Milliseconds;
                        dvid1 /= Number.ToDouble(scal[0]);
                        dvid2 /= Number.ToDouble(scal[1]);
                        if (dvid1 != 0 && dvid2 != 0)
                        {
                            lastDvid = new SYSTData((ulong)dvid1,(ulong)dvid2);
                        }
                        
                        break;
                    case "GPRI":
                        // GPRI (Karma GPS data) = https://github.com/gopro/gpmf-parser/issues/169.
                        
                        var karmaGps = (KarmaGpsData)item.Data;
                        // Karma packets follow the same empty and GPSF fix rules as GPS5, but each
                        // entry holds a single point.
                        if (karmaGps.Lat == 0 && karmaGps.Lon == 0 && karmaGps.Alt == 0)
                        {
                            Warnings.Add("Skipping empty point");
                            ++Stats.Empty;
                            break;
                        }

                        if (lastGpsF == 0)
                        {
                            ++Stats.BadFix;
                            if (skip)
                            {
                                Warnings.Add("Skipping point due GPSFIX==0");
                                ++Stats.BadFixSkip;
                                continue;
                            }
                        }

                        double karmaLat = karmaGps.Lat;
                        double karmaLon = karmaGps.Lon;
                        double karmaAlt = karmaGps.Alt;
                        double karmaSpeed = karmaGps.Speed;

                        karmaLat /= Number.ToDouble(scal[0]);
                        karmaLon /= Number.ToDouble(scal[1]);
                        karmaAlt /= Number.ToDouble(scal[2]);
                        karmaSpeed /= Number.ToDouble(scal[3]);
                        // Karma points skip the chunk and go straight into the result. Their time
                        // is the stored SYST milliseconds read as Unix epoch milliseconds in UTC.
                        // Until a SYST with nonzero values has been seen, they are dropped without
                        // being counted.
                        if (lastDvid.Seconds != 0 && lastDvid.Milliseconds != 0)
                        {
                            var date = DateTimeOffset.FromUnixTimeMilliseconds((long)lastDvid.Milliseconds).UtcDateTime;
                            var p = new GpsPoint(karmaLat, karmaLon, karmaAlt, date, karmaSpeed, lastGpsP, (int)lastGpsF);
                            
                            points.Add(p);


                            ++Stats.Ok;
                        }

                        break;
                }
            }

            // Points left after the last GPSU are placed after it in 0.1 s steps: with 3 points,
            // they get T+0.1, T+0.2 and T+0.3.
            if (chunkStart != null && gpsChunk.Count > 0)
            {
                var subtract = 0.0;
                foreach (var p in gpsChunk)
                {
                    subtract += 0.1;
                    p.Time = lastGpsu.Value.AddSeconds(subtract);
                }
            }

            // When GPS9 data was read, StartTime becomes the last GPS9 sample's date instead of
            // the first GPSU time.
            if (endPeriod != null)
            {
                chunkStart = endPeriod;
            }

            points.AddRange(gpsChunk);

            gpsChunk.Clear();
            Name = gpmfName;
            StartTime = chunkStart;

            return points;
        }

        /// <summary>
        /// The points are assumed to be in time order, because the span is taken from the first and
        /// last entries. An empty list is left unchanged and keeps the current StartTime.
        /// </summary>
        public void FixTiming(List<GpsPoint> points, double videoDuration)
        {
            if (points.Count == 0)
            {
                return;
            }

            // The anchor is the first point with at least a 3D fix (Fix ≥ 3) and precision below
            // 1000. If no point qualifies, a DataImportException is thrown.
            var startIndex = points.FindIndex(p => p.Fix >= 3 && p.Precision < 1000);
            if (startIndex == -1)
            {
                throw new DataImportException("No valid GPS points found.", DataImportErrorCode.NoValidGpsPoints);
            }

            // The tail is corrected first. Its median gap is then used as the spacing for
            // respacing, and the span below is measured after this correction.
            FixTimingAtTheEnd(points, 50, 0.02, out var gps5DeltaSeconds);

            // Fix timing
            var gpsDuration = (points[^1].Time - points[0].Time).TotalSeconds;
            // Respacing happens only when the span differs from the video length by more than half
            // the video length. For example, a 60 s video with a 100 s span differs by 40 s, which
            // is over 30 s, so all points are respaced.
            if (Math.Abs(gpsDuration - videoDuration) > videoDuration / 2)
            {
                // timing is wrong
                for (var i = startIndex - 1; i >= 0; --i)
                {
                    // Every point is placed a whole number of median gaps away from the anchor.
                    // With a 0.1 s gap and anchor index 5, point 0 lands 0.5 s before the anchor.
                    points[i].Time = points[startIndex].Time.Subtract(TimeSpan.FromSeconds((startIndex - i) * gps5DeltaSeconds));
                }
                for (var i = startIndex + 1; i < points.Count; ++i)
                {
                    points[i].Time = points[startIndex].Time.Add(TimeSpan.FromSeconds((i - startIndex) * gps5DeltaSeconds));
                }

                Log.Warn($"GPS timing fixed gpsDuration:{gpsDuration} videoDuration:{videoDuration}");
            }

            // StartTime is set from the first point, whether or not respacing happened.
            StartTime = points[0].Time;
        }

        // Sometime at the end of video GPS points has lower speed
        // so timestamps of next points are closer to current one.
        // This will fix it by calculating average delta between all points first,
        // and then fixing all points that are different been that.
        // Shortly: fixing only the last n points, if distance between increased.
        private void FixTimingAtTheEnd(List<GpsPoint> points, int n, double epsilon, out double medianDelta)
        {
            // With fewer than two points there are no gaps, so the median is reported as 0 and
            // nothing changes.
            if (points.Count < 2)
            {
                medianDelta = 0;
                return;
            }

            var deltas = new List<double>();
            for (var i = 1; i < points.Count; ++i)
            {
                var delta = (points[i].Time - points[i - 1].Time).TotalSeconds;
                deltas.Add(delta);
            }

            var deltasOrdered = deltas.OrderBy(d => d).ToList();
            // For an even count this takes the upper middle value: gaps [0.1, 0.1, 0.2, 0.3] give
            // index 2, which is 0.2.
            medianDelta = deltasOrdered[deltasOrdered.Count / 2];

            var firstChangedIndex = -1;
            // Only the last n gaps are checked. With n = 50 and 200 points, the scan starts at
            // index 150 and stops at the first gap that differs from the median by more than
            // epsilon.
            for (var i = Math.Max(1, points.Count - n); i < points.Count; ++i)
            {
                var delta = (points[i].Time - points[i - 1].Time).TotalSeconds;
                if (Math.Abs(delta - medianDelta) > epsilon)
                {
                    firstChangedIndex = i;
                    break;
                }
            }

            if (firstChangedIndex == -1)
            {
                // nothing to fix
                return;
            }

            var lastTime = points[^1].Time;
            // From that index to the end, every point is placed one median gap after its
            // predecessor, including points whose gaps already matched.
            for (var i = firstChangedIndex; i < points.Count; ++i)
            {
                points[i].Time = points[i - 1].Time.AddSeconds(medianDelta);
            }

            var newLastTime = points[^1].Time;
            // A positive difference means the tail was shortened, and a negative one means it was
            // stretched.
            var timeDiff = (lastTime - newLastTime).TotalSeconds;

            Log.Info($"Fixed timing of the last {points.Count - firstChangedIndex} points. Time diff: {timeDiff} seconds.");
        }
    }
}
