using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Galsanex.Storage.Model.Helpers;

/// <summary>
/// Stores JSON in a string property: text that parses as JSON is written as raw JSON, and any other
/// text is written as a quoted JSON string.
/// </summary>
public class JsonStringConverter : JsonConverter<string>
{
    public override void WriteJson(JsonWriter writer, string? value, JsonSerializer serializer)
    {
        if (value is not null)
        {
            try
            {
                // Remember that JSON deserialization only produces JValues not JObjects or JArray
                // Actually could get JObject if nested values
                // None the less if the value is parseable as JSON write it as JSON (otherwise the JValue is escaped here to a JSON string)
                JToken.Parse(value);
                // The raw text is written unchanged, so "{\"a\":1}" is written as an object and
                // not as an escaped string.
                writer.WriteRawValue(value);
            }
            catch (JsonReaderException)
            {
                // Fall back to string
                writer.WriteRawValue(JsonConvert.SerializeObject(value)); // JSON string (this works ok for OData queries)
            }
        }
        else
        {
            writer.WriteRawValue(value);
        }
    }

    public override string ReadJson(JsonReader reader, Type objectType, string existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.Value is string s)
            return s;

        if (reader.Value is null && reader.TokenType == JsonToken.Null)
            return null;

        try
        {
            // Non-string tokens such as objects or arrays are read back as their raw JSON text;
            // unreadable input gives null.
            return JRaw.Create(reader).ToString();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
