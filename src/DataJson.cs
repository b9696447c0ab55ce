using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace MapTracker
{
    /// <summary>
    /// The mod's JSON over Newtonsoft.Json for saves, the catalog, presets and packets. Settings are
    /// never changed after start-up, so every method is safe on worker threads. Malformed input
    /// throws a JsonException.
    /// </summary>
    internal static class DataJson
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Converters = { new Vector3Converter() },
            // Trailing text after the document is an error, as with JsonConvert.
            CheckAdditionalContent = true
        };

        internal static T Read<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        internal static T ReadFrom<T>(TextReader input)
        {
            using var reader = new JsonTextReader(input) { CloseInput = false };
            return JsonSerializer.Create(Settings).Deserialize<T>(reader);
        }

        internal static string Write(object value, bool indented) =>
            JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None, Settings);

        /// <summary>Indented, like SavedMarkerFile; the caller's writer stays open.</summary>
        internal static void WriteTo(TextWriter output, object value)
        {
            using var writer = new JsonTextWriter(output) { Formatting = Formatting.Indented, CloseOutput = false };
            JsonSerializer.Create(Settings).Serialize(writer, value);
            writer.Flush();
        }

        /// <summary>Compact text for packets, which must stay within 4096 bytes.</summary>
        internal static string WriteNetwork(object value) => Write(value, false);

        /// <summary>Vector3 as {"x":..,"y":..,"z":..}, the shape SavedMarkerFile writes by hand.</summary>
        private sealed class Vector3Converter : JsonConverter
        {
            public override bool CanConvert(Type type) => type == typeof(Vector3) || type == typeof(Vector3?);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var point = (Vector3)value;
                writer.WriteStartObject();
                writer.WritePropertyName("x"); writer.WriteValue(point.x);
                writer.WritePropertyName("y"); writer.WriteValue(point.y);
                writer.WritePropertyName("z"); writer.WriteValue(point.z);
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null && type == typeof(Vector3?)) return null;
                if (reader.TokenType != JsonToken.StartObject) throw new JsonSerializationException("Expected a vector object at " + reader.Path);
                var point = new Vector3();
                // Unknown members are skipped; missing ones stay 0.
                while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
                {
                    string name = (string)reader.Value;
                    if (name != "x" && name != "y" && name != "z") { reader.Read(); reader.Skip(); continue; }
                    float value = (float)(reader.ReadAsDouble() ?? throw new JsonSerializationException("Null vector component at " + reader.Path));
                    if (name == "x") point.x = value; else if (name == "y") point.y = value; else point.z = value;
                }
                if (reader.TokenType != JsonToken.EndObject) throw new JsonSerializationException("Unterminated vector at " + reader.Path);
                return point;
            }
        }
    }
}
