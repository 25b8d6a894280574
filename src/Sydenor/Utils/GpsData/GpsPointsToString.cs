/*
 * Builds a GPX document as a string. The UTF-8 declaration is written by hand, then an XmlWriter
 * adds a single track with one segment, holding one trkpt per point in list order. An optional
 * metadata time and track name are added when given. The accuracy variant adds a cmt holding
 * precision and fix for each point. All numbers and times use invariant formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Sydenor.Utils.GpsData
{
    /// <summary>Writes GPS points as GPX 1.1 (one track, one segment).</summary>
    public static class GpsPointsToString
    {
        /// <summary>
        /// Every element is written in this namespace, so the output carries it as the default
        /// namespace.
        /// </summary>
        private const string GpxNamespace = "http://www.topografix.com/GPX/1/1";

        public static string GenerateGPX(List<GpsPoint> points, DateTime? startTime, string name)
        {
            return Generate(points, startTime, name, false);
        }

        /// <summary>GPX with a &lt;cmt&gt; "GpsAccuracy: n; GpsFix: n" per point, as LocalProjectGpsFileData reads it back.</summary>
        public static string GenerateGPXWithAccuracy(List<GpsPoint> points, DateTime? startTime, string name)
        {
            return Generate(points, startTime, name, true);
        }

        private static string Generate(List<GpsPoint> points, DateTime? startTime, string name, bool withComment)
        {
            // written by hand: a StringWriter would make XmlWriter declare utf-16, but the text is saved as UTF-8
            var text = new StringWriter(CultureInfo.InvariantCulture);
            text.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            // OmitXmlDeclaration stops the writer from adding a second declaration after the
            // hand-written one.
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("gpx", GpxNamespace);
                writer.WriteAttributeString("version", "1.1");
                writer.WriteAttributeString("creator", "Sydenor");
                // Without a start time, the metadata element is left out entirely.
                if (startTime != null)
                {
                    writer.WriteStartElement("metadata", GpxNamespace);
                    writer.WriteElementString("time", GpxNamespace, FormatTime(startTime.Value));
                    writer.WriteEndElement();
                }

                writer.WriteStartElement("trk", GpxNamespace);
                if (!string.IsNullOrEmpty(name))
                {
                    writer.WriteElementString("name", GpxNamespace, name);
                }

                writer.WriteStartElement("trkseg", GpxNamespace);
                foreach (var point in points)
                {
                    writer.WriteStartElement("trkpt", GpxNamespace);
                    // The round-trip format keeps full double precision for the coordinates.
                    writer.WriteAttributeString("lat", point.Latitude.ToString("R", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("lon", point.Longitude.ToString("R", CultureInfo.InvariantCulture));
                    // Elevation is written with at most three decimals and no trailing zeros; for
                    // example, 12.5 gives "12.5" and 100 gives "100".
                    writer.WriteElementString("ele", GpxNamespace, point.Elevation.ToString("0.###", CultureInfo.InvariantCulture));
                    writer.WriteElementString("time", GpxNamespace, FormatTime(point.Time));
                    if (withComment)
                    {
                        // Precision and Fix are written as integers in a fixed text pattern, so
                        // changing it breaks any reader that parses it.
                        writer.WriteElementString("cmt", GpxNamespace, $"GpsAccuracy: {point.Precision}; GpsFix: {point.Fix}");
                    }
                    writer.WriteEndElement();
                }

                // These close trkseg, trk and gpx in that order.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            // Read only after the using block disposes the writer, which flushes its buffered
            // output into the StringWriter.
            return text.ToString();
        }

        // GPS times are UTC; only times read back from a GPX as local time need converting
        private static string FormatTime(DateTime time)
        {
            // Times of Unspecified kind are written unchanged and, like Utc ones, labelled with Z.
            var utc = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
            // Always uses millisecond precision and a literal Z suffix.
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }
    }
}
