/*
 * Decodes a GPMF telemetry buffer into a flat list of KlvData entries in stream order. ParseLevel
 * walks one level of 8-byte headers and payloads, and recurses into container payloads, so nested
 * entries land in the same list. For each entry it builds a per-element type string. Decode then
 * turns the payload into a typed value: text, a UTC time, GPS points, XYZ shorts, SYST timing, or
 * plain numbers. ReadSamples, ElementSize and ReadValue together read fixed-layout big-endian
 * samples.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Sydenor.Utils.GpsData.FourCC;
using SydenorLib.Utils.Parsers;

namespace Sydenor.Utils.GpsData
{
    /// <summary>
    /// Decodes GoPro GPMF telemetry: big-endian KLV entries (FourCC key, type char, struct size, repeat count,
    /// payload padded to 4 bytes), containers (type 0, e.g. DEVC/STRM) flattened in stream order.
    /// </summary>
    public class GpsMetadataParser
    {
        public List<KlvData> ParseMetadata(byte[] metadata)
        {
            var result = new List<KlvData>();
            // A null buffer is parsed as empty, so the caller gets an empty list rather than an
            // exception.
            ParseLevel(metadata ?? Array.Empty<byte>(), result);
            return result;
        }

        private static void ParseLevel(byte[] data, List<KlvData> output)
        {
            var reader = new BigEndianReader(data);
            // Held per call: a nested level starts with no TYPE, so a TYPE only describes '?'
            // entries that follow it in the same level.
            string typeDefinition = null; // TYPE of the enclosing stream, describes '?' entries
            var offset = 0;
            // Stops when fewer than 8 bytes remain, so trailing bytes too short for a header are
            // ignored without error.
            while (data.Length - offset >= 8)
            {
                var keyBytes = reader.ReadBytes(4);
                if (keyBytes.All(b => b == 0))
                {
                    break; // a null key ends the level
                }

                var key = Encoding.ASCII.GetString(keyBytes);
                var type = (char)reader.ReadByte();
                int size = reader.ReadByte();
                int repeat = reader.ReadUInt16();
                // The payload length is struct size times repeat count; for example, size 20 and
                // repeat 3 give 60 bytes.
                var length = size * repeat;
                offset += 8;
                // A key is rejected unless every character is a space or an ASCII letter or digit,
                // or when its payload runs past the buffer; the reported offset is the header
                // start.
                if (!key.All(c => c == ' ' || c < 128 && char.IsLetterOrDigit(c)) || length > data.Length - offset)
                {
                    throw new InvalidDataException($"Broken GPMF metadata: invalid entry '{key}' at offset {offset - 8}");
                }

                var payload = reader.ReadBytes(length);
                // Rounds the length up to a multiple of 4, but never past the buffer end; for
                // example, length 5 gives padding 3, while a final entry with only 5 bytes left
                // gets padding 0.
                var padding = Math.Min((length + 3) / 4 * 4, data.Length - offset) - length;
                reader.ReadBytes(padding);
                offset += length + padding;

                if (type == '\0')
                {
                    // Container entries are not added themselves; their children are appended to
                    // the same output list.
                    ParseLevel(payload, output);
                    continue;
                }

                if (key == "TYPE")
                {
                    // The TYPE entry is still decoded and added below, like any other entry.
                    typeDefinition = Encoding.ASCII.GetString(payload).TrimEnd('\0');
                }

                // For a plain type, the type character is repeated once per element; for example,
                // 'l' with size 20 gives "lllll". An unknown type yields one character, which
                // ReadSamples rejects if it is reached.
                var elementTypes = type == '?' ? typeDefinition : new string(type, ElementSize(type) > 0 ? size / ElementSize(type) : 1);
                if (key == "GPRI")
                {
                    // Karma GPS: one point per sample, each sample timed by the preceding SYST
                    foreach (var sample in ReadSamples(payload, size, repeat, elementTypes))
                    {
                        // Each sample must hold at least four values, or the index throws.
                        var karma = new KarmaGpsData { Lat = Number.ToDouble(sample[0]), Lon = Number.ToDouble(sample[1]), Alt = Number.ToDouble(sample[2]), Speed = Number.ToDouble(sample[3]) };
                        output.Add(new KlvData(key, karma, payload));
                    }
                    continue;
                }

                output.Add(new KlvData(key, Decode(key, type, size, repeat, elementTypes, payload), payload));
            }
        }

        private static object Decode(string key, char type, int size, int repeat, string elementTypes, byte[] payload)
        {
            switch (type)
            {
                // The text is read as UTF-8 with trailing NULs removed; only VFOV is mapped to an
                // enum.
                case 'c':
                    var text = Encoding.UTF8.GetString(payload).TrimEnd('\0');
                    return key == "VFOV" ? ToVfov(text) : text;
                case 'U':
                    return ParseUtc(payload);
                case 'F':
                    // Returns the whole payload as ASCII, not the per-sample split that ReadValue
                    // makes.
                    return Encoding.ASCII.GetString(payload);
            }

            // A '?' entry bypasses this check because its layout comes from the stored TYPE
            // string.
            if (type != '?' && ElementSize(type) == 0)
            {
                return null; // unknown type: only RawData is meaningful
            }

            var samples = ReadSamples(payload, size, repeat, elementTypes);
            switch (key)
            {
                case "SCAL":
                    // Flattens every sample into one list of scale values.
                    return samples.SelectMany(s => s).ToList();
                case "GPS5":
                case "GPS9":
                    return samples.Select(ToGpsData).ToList();
                case "GYRO":
                case "ACCL":
                    // Only three 16-bit values per sample become XYZData; any other layout falls
                    // through to the generic list.
                    if (type == 's' && size == 6)
                    {
                        return samples.Select(s => new XYZData<short> { X = (short)s[0], Y = (short)s[1], Z = (short)s[2] }).ToList();
                    }
                    break;
                case "SYST":
                    var values = samples.SelectMany(s => s).ToList();
                    // Uses the first two values, so SYST must carry at least two.
                    return new SYSTData(Convert.ToUInt64(values[0]), Convert.ToUInt64(values[1]));
            }

            var all = samples.SelectMany(s => s).ToList();
            // A single value is returned unwrapped; otherwise a flat list is returned, so callers
            // must handle both shapes.
            return all.Count == 1 ? all[0] : all;
        }

        private static FourCC.GpsData ToGpsData(object[] s)
        {
            var gps = new FourCC.GpsData { Lat = Number.ToDouble(s[0]), Lon = Number.ToDouble(s[1]), Alt = Number.ToDouble(s[2]), Speed = Number.ToDouble(s[3]) };
            // GPS5 samples have five values, so only the first four are used; the 3D speed at
            // index 4 is not stored either way.
            if (s.Length >= 9)
            {
                // GPS9: lat, lon, alt, 2D speed, 3D speed, days since 2000, ms since midnight, DOP x100, fix
                gps.DaysSince2000 = Number.ToDouble(s[5]);
                gps.Milliseconds = Number.ToDouble(s[6]);
                gps.DOP = Number.ToDouble(s[7]);
                gps.FIX = (int)Number.ToDouble(s[8]);
            }
            return gps;
        }

        private static List<object[]> ReadSamples(byte[] payload, int size, int repeat, string elementTypes)
        {
            // Throws when no layout is known (for example '?' before any TYPE), when the element
            // sizes do not add up to the struct size (for example "sss" = 6 against size 7), or
            // when any element type is unknown.
            if (string.IsNullOrEmpty(elementTypes) || elementTypes.Sum(ElementSize) != size || elementTypes.Any(t => ElementSize(t) == 0))
            {
                throw new InvalidDataException($"Broken GPMF metadata: structure '{elementTypes}' does not match size {size}");
            }

            var reader = new BigEndianReader(payload);
            var samples = new List<object[]>(repeat);
            for (var i = 0; i < repeat; i++)
            {
                // Elements are read in layout order, once for each repeat.
                samples.Add(elementTypes.Select(t => ReadValue(reader, t)).ToArray());
            }
            return samples;
        }

        private static int ElementSize(char type)
        {
            switch (type)
            {
                case 'b':
                case 'B':
                    return 1;
                case 's':
                case 'S':
                    return 2;
                case 'l':
                case 'L':
                case 'f':
                case 'q':
                case 'F':
                    return 4;
                case 'j':
                case 'J':
                case 'd':
                case 'Q':
                    return 8;
                default:
                    return 0;
            }
        }

        private static object ReadValue(BigEndianReader reader, char type)
        {
            switch (type)
            {
                case 'b':
                    // Reinterpreted as signed, so 0xFF becomes -1.
                    return (sbyte)reader.ReadByte();
                case 'B':
                    return reader.ReadByte();
                case 's':
                    return reader.ReadInt16();
                case 'S':
                    return reader.ReadUInt16();
                case 'l':
                    return reader.ReadInt32();
                case 'L':
                    return reader.ReadUInt32();
                case 'f':
                    return reader.ReadFloat();
                case 'q':
                    // A signed fixed-point value with 16 fractional bits; for example, raw 98304
                    // becomes 1.5.
                    return reader.ReadInt32() / 65536.0;
                case 'F':
                    return Encoding.ASCII.GetString(reader.ReadBytes(4));
                case 'j':
                    return reader.ReadInt64();
                case 'J':
                    return reader.ReadUInt64();
                case 'd':
                    // Reinterprets the 64 bits as an IEEE double rather than converting the
                    // integer value.
                    return BitConverter.Int64BitsToDouble(reader.ReadInt64());
                default: // 'Q'
                    // A 64-bit fixed-point value with 32 fractional bits, read through a signed
                    // Int64.
                    return reader.ReadInt64() / 4294967296.0;
            }
        }

        private static DateTime? ParseUtc(byte[] payload)
        {
            // "yymmddhhmmss.sss", UTC
            var text = Encoding.ASCII.GetString(payload, 0, Math.Min(16, payload.Length));
            // Returns null instead of throwing when the text does not match, including a payload
            // shorter than 16 bytes. The styles make the result's Kind Utc.
            return DateTime.TryParseExact(text, "yyMMddHHmmss.fff", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time)
                ? time
                : (DateTime?)null;
        }

        private static LabelVFOV.GoProVFOV ToVfov(string label)
        {
            switch (label)
            {
                case "L":
                    return LabelVFOV.GoProVFOV.Liner;
                case "W":
                    return LabelVFOV.GoProVFOV.Wide;
                case "H":
                    return LabelVFOV.GoProVFOV.HyperView;
                case "S":
                    return LabelVFOV.GoProVFOV.SuperView;
                default:
                    return LabelVFOV.GoProVFOV.Unknown;
            }
        }
    }
}
