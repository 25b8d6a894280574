/*
 * Wraps System.Text.Json serialization in extension methods that fall back to one shared default
 * options object. JsonOptionsProvider builds those options: fields included, NaN and Infinity
 * allowed as named literals, and PlainObjectConverter added. ToJSON, ToNiceJSON and ToObject use
 * the defaults unless given other options, and MakeCopy hands out a fresh instance to alter.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sydenor.SydenorLib.ThirdParty.SystemTextJson
{
    /// <summary>
    /// System.Text.Json with the project's default options: public fields included, and values of type
    /// object read as plain .NET values (string, long, double, bool, lists and dictionaries).
    /// </summary>
    public static class JsonUtils
    {
        public static string ToJSON(this object value, JsonSerializerOptions options = null)
        {
            // Serializing by the runtime type writes a derived object's own members; a null value
            // is serialized as typeof(object), giving the JSON null.
            return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options ?? JsonOptionsProvider.Default);
        }

        public static string ToNiceJSON(this object value, JsonSerializerOptions options = null)
        {
            // Copies the given or default options first, so setting WriteIndented never changes
            // the shared Default instance.
            JsonSerializerOptions nice = new JsonSerializerOptions(options ?? JsonOptionsProvider.Default) { WriteIndented = true };
            return ToJSON(value, nice);
        }

        public static T ToObject<T>(this string json, JsonSerializerOptions options = null)
        {
            return JsonSerializer.Deserialize<T>(json, options ?? JsonOptionsProvider.Default);
        }

        public static JsonSerializerOptions MakeCopy(Action<JsonSerializerOptions> change)
        {
            // Starts from a newly built instance, not from Default, so change cannot alter the
            // shared options.
            JsonSerializerOptions copy = JsonOptionsProvider.GetMutableCopy();
            change?.Invoke(copy);
            return copy;
        }
    }

    public static class JsonOptionsProvider
    {
        /// <summary>
        /// Shared by every call that passes no options. System.Text.Json makes options read-only
        /// once they are used, so callers that need changes go through MakeCopy or GetMutableCopy.
        /// </summary>
        internal static readonly JsonSerializerOptions Default = GetMutableCopy();

        public static JsonSerializerOptions GetMutableCopy()
        {
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                IncludeFields = true,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            };
            options.Converters.Add(new PlainObjectConverter());
            return options;
        }
    }

    internal class PlainObjectConverter : JsonConverter<object>
    {
        public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using (JsonDocument document = JsonDocument.ParseValue(ref reader))
            {
                return ToPlain(document.RootElement);
            }
        }

        public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
        {
            // Dispatches to the serializer for the value's concrete type instead of writing it as
            // a bare object.
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }

        private static object ToPlain(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // Whole numbers that fit in a long stay exact: 42 becomes long 42, while 1.5
                    // or 99999999999999999999 become double.
                    return element.TryGetInt64(out long integer) ? (object)integer : element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Array:
                    List<object> list = new List<object>();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        list.Add(ToPlain(item));
                    }
                    return list;
                case JsonValueKind.Object:
                    // When a property name repeats, the indexer overwrites, so the last value
                    // wins.
                    Dictionary<string, object> map = new Dictionary<string, object>();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        map[property.Name] = ToPlain(property.Value);
                    }
                    return map;
                default:
                    // JSON null, and any other kind, becomes a C# null.
                    return null;
            }
        }
    }
}
