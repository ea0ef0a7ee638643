/*
 * A Json.NET converter for MetaData. Writing emits only the Data dictionary as a JSON object.
 * Reading accepts null, a string containing JSON, an inline object, or another scalar. A payload
 * whose only key is "serialized" becomes a MetaData holding that raw string, and any other payload
 * is parsed into a dictionary stored in Data.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Convert the saved value to a metadata document.
    /// </summary>
    public class MetaDataSerializer : JsonConverter
    {

        /// <inheritdoc />
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var convertedValue = (MetaData)value;
            JObject jo = JObject.FromObject(convertedValue.Data);
            jo.WriteTo(writer);
        }

        /// <inheritdoc />
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            string readValue;
            // A string token carries the JSON text itself, which is parsed into a dictionary
            // below.
            if (reader.Value is string stringValue)
            {
                readValue = stringValue;
            }
            else if (reader.TokenType == JsonToken.StartObject)
            {
                var jo = JObject.Load(reader);
                // For an inline {"serialized": ...} object, a null or empty value yields null
                // rather than an empty MetaData.
                if (jo.Count == 1 && jo.ContainsKey("serialized"))
                {
                    var serialized = jo["serialized"]?.ToString();
                    if (!string.IsNullOrEmpty(serialized))
                    {
                        return new MetaData { Serialized = serialized };
                    }
                    return null;
                }

                // Other objects are turned back into text so that they share the dictionary parse
                // below.
                readValue = jo.ToString();
            }
            else
            {
                readValue = Convert.ToString(reader.Value);
            }

            var result = JsonConvert.DeserializeObject<Dictionary<string, object>>(readValue);
            MetaData convertedValue;
            // The string-input path repeats the single-key check but also requires the value to be
            // a string; otherwise the whole dictionary goes into Data.
            if (result.Count == 1 && result.ContainsKey("serialized") && result["serialized"] is string)
            {
                convertedValue = new MetaData { Serialized = result["serialized"].ToString() };
            }
            else
            {
                convertedValue = new MetaData { Data = result };
            }

            return convertedValue;
        }

        public override bool CanConvert(Type objectType) => objectType == typeof(MetaData);
    }
}
