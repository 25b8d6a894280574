/*
 * Reads a GPX track from disk into an ordered list of GPS points, then checks and trims that list.
 * LoadGpsFileData finds the gpx element and takes the first trk and its first trkseg. It turns
 * each trkpt into a GpsPoint with position, elevation, an optional time and an optional cmt
 * element carrying accuracy and fix. DataBasicCheck must run afterwards: it sets StartTime,
 * EndTime and TotalDuration from the first and last points and drops points whose time falls
 * outside that span. Every format problem is raised as a ProjectSubmitException with its own error
 * code.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Globalization;
using System.IO;
using NLog;
using Sydenor.Backend.Project.DataImport;
using Sydenor.Utils;
using Sydenor.Utils.GpsData;
using SydenorLib.Logging;

namespace Sydenor.Backend.Project.Model;

public class LocalProjectGpsFileData
{
    private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();

    public List<GpsPoint> Points { get; } = new();

    /// <summary>
    /// Returns null rather than throwing when no points are loaded; LastPoint behaves the same way.
    /// </summary>
    public GpsPoint FirstPoint => Points.Count > 0 ? Points[0] : null;

    public GpsPoint LastPoint => Points.Count > 0 ? Points[^1] : null;

    public DateTime StartTime { get; private set; }
    public DateTime EndTime { get; private set; }
    public TimeSpan TotalDuration { get; private set; }

    /// <summary>
    /// Both flags start as true and are set to false by LoadGpsFileData when, in non-strict mode,
    /// any point lacks a time or a cmt element.
    /// </summary>
    public bool ContainsTime { get; private set; } = true;
    public bool ContainsCmt { get; private set; } = true;

    /// <summary>
    /// With strict false, missing time or cmt elements are tolerated and recorded in the flags;
    /// with strict true they throw. Latitude, longitude and elevation are required either way.
    /// </summary>
    public void LoadGpsFileData(string gpsFilePath, bool strict = false)
    {
        // Clearing first means a load that fails partway leaves only the points parsed before the
        // failing trkpt, never points from an earlier file.
        Points.Clear();

        // Check if the filePath is valid
        if (string.IsNullOrEmpty(gpsFilePath))
        {
            throw new ProjectSubmitException("Invalid GPX file name: " + gpsFilePath,
                ProjectSubmitErrorCode.InvalidGpxFilename);
        }

        if (!File.Exists(gpsFilePath))
        {
            throw new ProjectSubmitException("GPX file not found: " + gpsFilePath,
                ProjectSubmitErrorCode.GpxFileNotFound);
        }

        // A DOCTYPE is skipped rather than processed, and with no resolver set, no external
        // resource is fetched while reading.
        var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        XDocument xmlDoc;
        // Malformed XML makes XDocument.Load throw an XmlException, which reaches the caller as is
        // rather than as a ProjectSubmitException.
        using (var reader = XmlReader.Create(gpsFilePath, readerSettings))
        {
            xmlDoc = XDocument.Load(reader);
        }


        if (xmlDoc == null)
        {
            throw new ProjectSubmitException("Failed to load GPX file: " + gpsFilePath,
                ProjectSubmitErrorCode.FailedToLoadGpxFile);
        }

        var gpxNode = xmlDoc.Root;
        if (gpxNode == null)
        {
            throw new ProjectSubmitException("Missing root element.",
                ProjectSubmitErrorCode.InvalidGpxFormat);
        }

        // Accepts files whose root wraps the gpx element: the first descendant whose local name is
        // gpx is used, at any depth and whatever its namespace.
        if (gpxNode.Name.LocalName != "gpx")
        {
            gpxNode = gpxNode.Descendants().FirstOrDefault(e => e.Name.LocalName == "gpx");
        }

        if (gpxNode == null)
        {
            throw new ProjectSubmitException("Missing gpx element.",
                ProjectSubmitErrorCode.InvalidGpxFormat);
        }

        // All child lookups below use the gpx element's default namespace, so trk, trkseg, trkpt,
        // ele, time and cmt must sit in that namespace or they are not found. The lat and lon
        // attributes are read without a namespace.
        var gpxNameSpace = gpxNode.GetDefaultNamespace();

        // Element returns only the first match, so any later trk element, and any later trkseg
        // inside it, is ignored.
        var trkNode = gpxNode.Element(gpxNameSpace + "trk");

        if (trkNode == null)
        {
            throw new ProjectSubmitException("Missing trk element.",
                ProjectSubmitErrorCode.InvalidGpxFormat);
        }

        var trkSegNode = trkNode.Element(gpxNameSpace + "trkseg");
        if (trkSegNode == null)
        {
            throw new ProjectSubmitException("Missing trkseg element.",
                ProjectSubmitErrorCode.InvalidGpxFormat);
        }

        // Points keep document order. An empty trkseg yields no points without error, and
        // DataBasicCheck then rejects the result.
        foreach (var trkPtNode in trkSegNode.Elements(gpxNameSpace + "trkpt"))
        {
            var latAttribute = trkPtNode.Attribute("lat");
            var lonAttribute = trkPtNode.Attribute("lon");
            var eleNode = trkPtNode.Element(gpxNameSpace + "ele");
            var timeNode = trkPtNode.Element(gpxNameSpace + "time");

            if (latAttribute == null)
            {
                throw new ProjectSubmitException("Some points lack latitude.",
                    ProjectSubmitErrorCode.InvalidGpxFormat);
            }

            if (lonAttribute == null)
            {
                throw new ProjectSubmitException("Some points lack longitude.",
                    ProjectSubmitErrorCode.InvalidGpxFormat);
            }

            if (eleNode == null)
            {
                throw new ProjectSubmitException("Some points lack altitude.",
                    ProjectSubmitErrorCode.InvalidGpxFormat);
            }

            if (timeNode == null)
            {
                if (strict)
                {
                    throw new ProjectSubmitException("Some points lack time.",
                        ProjectSubmitErrorCode.InvalidGpxFormat);
                }
                ContainsTime = false;
            }

            // A point without a time gets new DateTime(), which is DateTime.MinValue.
            var gpsPoint = new GpsPoint
            {
                Latitude = ParseDouble(latAttribute.Value),
                Longitude = ParseDouble(lonAttribute.Value),
                Elevation = ParseDouble(eleNode.Value),
                Time = timeNode != null ? ParseDateTime(timeNode.Value) : new DateTime(),
            };

            var cmtNode = trkPtNode.Element(gpxNameSpace + "cmt");
            if (cmtNode == null)
            {
                if (strict)
                {
                    throw new ProjectSubmitException("Missing cmt element.",
                        ProjectSubmitErrorCode.InvalidGpxFormat);
                }
                ContainsCmt = false;
                // Without a cmt element the point gets fix 3 and precision 500 as defaults.
                gpsPoint.Fix = 3;
                gpsPoint.Precision = 500;
            }
            else
            {
                var cmtText = cmtNode.Value;
                // Expects semicolon-separated key:value pairs. For example, "GpsAccuracy: 5;
                // GpsFix: 3" splits into two parts, which after trimming give precision 5 and fix
                // 3. Fewer than two parts throws.
                var cmtParts = cmtText.Split(';');
                if (cmtParts.Length < 2)
                {
                    throw new ProjectSubmitException("Invalid format of \"cmt\" element: " + cmtText,
                        ProjectSubmitErrorCode.InvalidGpxFormat);
                }

                // Counts recognised keys. Unknown keys are skipped but must still have the
                // key:value shape, and a trailing semicolon leaves an empty part with no colon,
                // which throws.
                var parsedCmtFileds = 0;
                foreach (var cmtPart in cmtParts)
                {
                    var keyValue = cmtPart.Split(':');
                    // A value that itself contains a colon splits into three pieces and is
                    // rejected here.
                    if (keyValue.Length != 2)
                    {
                        throw new ProjectSubmitException("Invalid format of \"cmt\" element: " + cmtText,
                            ProjectSubmitErrorCode.InvalidGpxFormat);
                    }

                    var key = keyValue[0].Trim();
                    var value = keyValue[1].Trim();

                    switch (key)
                    {
                        case "GpsAccuracy":
                            gpsPoint.Precision = ParseInt(value);
                            parsedCmtFileds++;
                            break;
                        case "GpsFix":
                            gpsPoint.Fix = ParseInt(value);
                            parsedCmtFileds++;
                            break;
                    }
                }
                // Exactly two recognised entries are required. A repeated key counts each time, so
                // "GpsFix:3;GpsFix:2" passes with precision never set by this loop.
                if (parsedCmtFileds != 2)
                {
                    throw new ProjectSubmitException("Invalid format of \"cmt\" element: " + cmtText,
                        ProjectSubmitErrorCode.InvalidGpxFormat);
                }
            }

            Points.Add(gpsPoint);
        }
    }

    /// <summary>
    /// Uses int.TryParse with the current culture and integer style, unlike ParseDouble, which
    /// fixes the invariant culture.
    /// </summary>
    private int ParseInt(string text)
    {
        if (!int.TryParse(text, out var value))
        {
            throw new ProjectSubmitException("Invalid integer value: " + text,
                ProjectSubmitErrorCode.InvalidGpxFormat);
        }
        return value;
    }

    private double ParseDouble(string text)
    {
        // NumberStyles.Any with the invariant culture reads "48.1234" the same on every system
        // locale. It also accepts signs, exponents and group separators.
        if (!double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
        {
            throw new ProjectSubmitException("Invalid double value: " + text,
                ProjectSubmitErrorCode.InvalidGpxFormat);
        }
        return value;
    }

    private DateTime ParseDateTime(string text)
    {
        // With DateTimeStyles.None, an ISO time ending in Z is converted to local time, so point
        // times carry the machine's time zone.
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
        {
            throw new ProjectSubmitException("Invalid date time value: " + text,
                ProjectSubmitErrorCode.InvalidGpxFormat);
        }
        return value;
    }

    /// <summary>
    /// Must be called after LoadGpsFileData; it throws when no points were loaded.
    /// </summary>
    public void DataBasicCheck()
    {
        if (Points.Count == 0)
        {
            throw new ProjectSubmitException("No GPS points loaded.",
                ProjectSubmitErrorCode.NoPointsInGpsData);
        }

        // The span comes from the first and last points in document order, not from the earliest
        // and latest times.
        StartTime = Points[0].Time;
        EndTime = Points[^1].Time;
        TotalDuration = EndTime - StartTime;

        // check that start time is before end time
        if (StartTime > EndTime)
        {
            throw new ProjectSubmitException("Gps start time is greater than end time.",
                ProjectSubmitErrorCode.GpsStartTimeGreaterThanEndTime);
        }

        // remove points out of time range from GPS recorded file
        var pointsOutOfRange = new List<GpsPoint>();
        // Out-of-range points are collected first and removed afterwards, because removing during
        // the foreach would break the enumeration. For example, times 10:00, 9:59, 10:05, 10:02
        // give start 10:00 and end 10:02, so 9:59 and 10:05 are removed. If no point had a time,
        // all share the minimum value and none are removed.
        foreach (var gpsPoint in Points)
        {
            if (gpsPoint.Time < StartTime || gpsPoint.Time > EndTime)
            {
                pointsOutOfRange.Add(gpsPoint);
            }
        }
        foreach (var gpsPoint in pointsOutOfRange)
        {
            Points.Remove(gpsPoint);
        }
    }
}
