/*
 * Converts VectorData for System.Text.Json: Read walks the properties of the object and keeps only
 * x, y and z, while Write always writes all three.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using SydenorLib.AR;

namespace Sydenor.SydenorLib.ThirdParty.SystemTextJson
{
    /// <summary>
    /// System.Text.Json converter of <see cref="VectorData"/>: {"x":…,"y":…,"z":…}; missing components read as 0.
    /// </summary>
    public class VectorDataConverterNative : JsonConverter<VectorData>
    {
        public override VectorData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                // A JSON null gives a null vector, not one whose components are zero.
                return null;
            }

            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("VectorData must be a JSON object.");
            }

            var vector = new VectorData();
            // Each turn of the loop starts on a property name: it reads the name, moves to the
            // value, and then stores it or skips it, leaving the reader on the value's last token.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                string name = reader.GetString();
                reader.Read();
                // A name that is repeated keeps its last value.
                switch (name)
                {
                    case "x":
                        // GetSingle throws when the value is not a JSON number, for example "x":
                        // "1".
                        vector.x = reader.GetSingle();
                        break;
                    case "y":
                        vector.y = reader.GetSingle();
                        break;
                    case "z":
                        vector.z = reader.GetSingle();
                        break;
                    default:
                        // Skip moves past a whole nested object or array, so an unknown property
                        // such as "w": {"a": 1} does not break the loop.
                        reader.Skip();
                        break;
                }
            }

            return vector;
        }

        public override void Write(Utf8JsonWriter writer, VectorData value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteNumber("x", value.x);
            writer.WriteNumber("y", value.y);
            writer.WriteNumber("z", value.z);
            writer.WriteEndObject();
        }
    }
}
