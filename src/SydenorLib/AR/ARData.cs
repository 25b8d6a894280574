/*
 * Reads and writes a route's AR package as a zip holding one JSON entry. LoadFromFile opens the
 * archive and deserializes the entry; SaveToFile and SaveToByteData serialize this object into a
 * new in-memory zip. The nested converters share ReadFloats and WriteFloats, so Unity vectors and
 * quaternions are stored as plain number arrays of fixed length.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using UnityEngine;

namespace SydenorLib.AR
{
    /// <summary>
    /// The AR package of a route (arData.zip): a zip archive with one entry, <see cref="EntryName"/>, holding this
    /// object as UTF-8 JSON (snake_case names; Vector3 as [x, y, z], Quaternion as [x, y, z, w]).
    /// </summary>
    public class ARData
    {
        public const string EntryName = "ar_data.json";

        /// <summary>
        /// The two converters registered here make every Vector3 and Quaternion field in the object
        /// tree, nested data types included, read and write as number arrays.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = JsonUtils.MakeCopy(o =>
        {
            o.Converters.Add(new Vector3ArrayConverter());
            o.Converters.Add(new QuaternionArrayConverter());
        });

        [JsonPropertyName("version")]
        public int Version { get; set; }

        [JsonPropertyName("route")]
        public ARRouteData Route { get; set; }

        [JsonPropertyName("objects")]
        public ARObjectData[] Objects { get; set; }

        /// <summary>
        /// Panorama data of the consumer app; passed through untouched.
        /// </summary>
        [JsonPropertyName("panoramas")]
        public object Panoramas { get; set; }

        /// <summary>
        /// Typed as object, so System.Text.Json reads the value as a JsonElement and writes it back
        /// as it was read.
        /// </summary>
        [JsonPropertyName("panoramas_20")]
        public object Panoramas20 { get; set; }

        [JsonPropertyName("in_ride_messages")]
        public ARInRideMessageData[] InRideMessages { get; set; }

        public static ARData LoadFromFile(string path)
        {
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                // A zip without the expected entry fails with InvalidDataException rather than
                // returning null.
                ZipArchiveEntry entry = zip.GetEntry(EntryName) ?? throw new InvalidDataException($"{path} has no {EntryName}.");
                using (Stream stream = entry.Open())
                {
                    return JsonSerializer.Deserialize<ARData>(stream, JsonOptions);
                }
            }
        }

        public void SaveToFile(string path)
        {
            // GetFullPath lets a bare file name resolve to the current directory, so
            // GetDirectoryName returns a folder that CreateDirectory can create; an existing
            // folder is left as it is.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, SaveToByteData());
        }

        public byte[] SaveToByteData()
        {
            using (var memory = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream survives when the archive is disposed.
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                using (Stream stream = zip.CreateEntry(EntryName, CompressionLevel.Optimal).Open())
                {
                    byte[] json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, JsonOptions));
                    stream.Write(json, 0, json.Length);
                }

                // This runs after the archive is disposed, which writes the zip's central
                // directory; reading the bytes earlier would give an incomplete zip.
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Entered with the reader on StartArray and left on the matching EndArray, as a
        /// JsonConverter's Read must leave it.
        /// </summary>
        private static float[] ReadFloats(ref Utf8JsonReader reader, int count)
        {
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException($"Expected an array of {count} numbers.");
            }

            var values = new float[count];
            int i = 0;
            // Rejects an array that is too long, and the check after the loop rejects one that is
            // too short: [1, 2] for a Vector3 stops with i = 2 and throws.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                if (i >= count)
                {
                    throw new JsonException($"Expected an array of {count} numbers.");
                }

                // GetSingle throws on a token that is not a number, so nested arrays or strings
                // inside the list fail too.
                values[i++] = reader.GetSingle();
            }

            if (i != count)
            {
                throw new JsonException($"Expected an array of {count} numbers.");
            }

            return values;
        }

        private static void WriteFloats(Utf8JsonWriter writer, params float[] values)
        {
            writer.WriteStartArray();
            foreach (float value in values)
            {
                writer.WriteNumberValue(value);
            }

            writer.WriteEndArray();
        }

        private class Vector3ArrayConverter : JsonConverter<Vector3>
        {
            public override Vector3 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                float[] v = ReadFloats(ref reader, 3);
                return new Vector3(v[0], v[1], v[2]);
            }

            public override void Write(Utf8JsonWriter writer, Vector3 value, JsonSerializerOptions options)
            {
                WriteFloats(writer, value.x, value.y, value.z);
            }
        }

        private class QuaternionArrayConverter : JsonConverter<Quaternion>
        {
            public override Quaternion Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                float[] q = ReadFloats(ref reader, 4);
                return new Quaternion(q[0], q[1], q[2], q[3]);
            }

            public override void Write(Utf8JsonWriter writer, Quaternion value, JsonSerializerOptions options)
            {
                WriteFloats(writer, value.x, value.y, value.z, value.w);
            }
        }
    }
}
