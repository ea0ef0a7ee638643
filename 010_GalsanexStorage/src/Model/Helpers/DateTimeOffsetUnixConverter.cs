/*
 * Reads DateTimeOffset values from Unix-millisecond integers, nulls, strings or date tokens, and
 * falls back to the Datasync ISO converter for anything else. Writing goes only through that ISO
 * converter, so a value read as a number is written back as ISO text.
 */
using Microsoft.Datasync.Client.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Galsanex.Storage.Model.Helpers
{
   public class DateTimeOffsetUnixConverter : JsonConverter<DateTimeOffset>
    {
        private readonly DatasyncIsoDateTimeConverter _default = new DatasyncIsoDateTimeConverter();
        public override DateTimeOffset ReadJson(JsonReader reader, Type objectType, DateTimeOffset existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Integer)
            {
                long l = Convert.ToInt64(reader.Value);
                // Integers count milliseconds since the Unix epoch at zero offset, so 1500 is one
                // and a half seconds after it.
                return DateTimeOffset.FromUnixTimeMilliseconds(l);
            }
            else if (reader.TokenType == JsonToken.Null)
            {
                // A JSON null becomes MinValue rather than an error.
                return DateTimeOffset.MinValue;
            }
            else
            {
                if (reader is JTokenReader jr && jr.CurrentToken != null)
                {
                    if (jr.CurrentToken.Type == JTokenType.String)
                    {
                        string strValue = jr.CurrentToken.Value<string>();
                        if (DateTimeOffset.TryParse(strValue, out DateTimeOffset dto))
                            return dto;
                    }
                    else if (jr.CurrentToken.Type == JTokenType.Date)
                    {
                        DateTime date = jr.CurrentToken.Value<DateTime>();
                        // A date token is shifted to local time and takes the local offset when
                        // converted to DateTimeOffset.
                        return date.ToLocalTime();
                    }
                }

                // Other tokens, and strings that fail TryParse, go to the ISO converter. A result
                // that is neither DateTime nor DateTimeOffset ends in the JsonException below.
                object? obj = _default.ReadJson(reader, objectType, existingValue, serializer);
                if (obj is DateTime dt)
                    return dt;

                if (obj is DateTimeOffset dto2)
                    return dto2;
            }

            throw new JsonException("Unexpected JSON format for DateTimeOffset.");
        }

        public override void WriteJson(JsonWriter writer, DateTimeOffset value, JsonSerializer serializer)
        {
            _default.WriteJson(writer, value, serializer);
        }
    }
}
