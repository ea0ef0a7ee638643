/*
 * Supplies Newtonsoft settings for Datasync serialization and turns free text into
 * identifier-style strings. NormalizeId keeps letters and digits, splits camel case into lowercase
 * words joined by underscores, and can append a random hex suffix. MetaDataSerializerSettings is
 * one shared instance that swaps the Datasync date converter for DateTimeOffsetUnixConverter.
 */
using Microsoft.Datasync.Client.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Galsanex.Storage.Model.Helpers;

public static class JsonSerializeHelper
{
    /// <summary>
    /// Returns a new settings object on every read, so changes made by one caller never reach
    /// another.
    /// </summary>
    public static DatasyncSerializerSettings SerializerSettings => new();

    public static string NormalizeId(string idCandidate, bool includeSalt = true, bool underscoreCase = true)
    {
        var builder = new StringBuilder();
        // Starts true so a leading capital gets no underscore, and any non-capital sets it false.
        // Runs of capitals therefore stay joined: "MyRecordType" becomes "my_record_type", but
        // "HTMLPage" becomes "htmlpage".
        var lastWasUpper = true;
        foreach (var c in idCandidate)
        {
            var lastChar = builder.Length == 0 ? '_' : builder[builder.Length - 1];

            if (builder.Length >= 18 && includeSalt)
                break;

            if (c <= 'Z' && c >= 'A')
            {
                if (!lastWasUpper && builder.Length > 0 && lastChar != '_' && underscoreCase)
                    builder.Append('_');
                builder.Append(underscoreCase ? char.ToLowerInvariant(c) : c);
                lastWasUpper = true;
            }
            else
            {
                if (c <= 'z' && c >= 'a')
                    builder.Append(c);
                else if (c <= '9' && c >= '0')
                {
                    // A leading digit gets an "n_" prefix, so "3d" gives "n_3d".
                    if (builder.Length == 0)
                        builder.Append("n_");
                    builder.Append(c);
                }
                else if (c == '-' || c == '_')
                {
                    if (builder.Length > 0)
                        builder.Append(c);
                }
                else if (c == ' ')
                {
                    if (builder.Length > 0)
                        builder.Append('_');
                }
                else if (char.IsLetter(c) && (byte)c < 125)
                    builder.Append(c);
                else if (char.IsNumber(c) && builder.Length > 0)
                    builder.Append(c);
                else if (char.IsWhiteSpace(c) && builder.Length > 0)
                    builder.Append('_');
                else if (lastChar != '_')
                    builder.Append('_');

                lastWasUpper = false;
            }
        }

        if (builder.Length > 0)
        {
            if (includeSalt)
            {
                // Short text gets a longer suffix. "ab" gets 9 hex digits, giving 12 characters in
                // all, while kept text of 7 or more characters gets the minimum of 4.
                int saltLength = 11 - builder.Length;
                if (saltLength < 4)
                    saltLength = 4;

                builder.Append("_" + Guid.NewGuid().ToString("N").Substring(0, saltLength));
            }

            // Reachable only without the salt: longer ids keep their first 120 and last 5
            // characters.
            if (builder.Length > 125)
                return builder.ToString(0, 120) + builder.ToString(builder.Length - 5, 5);
            return builder.ToString();
        }
        // Null when no character was kept, as with empty or all-punctuation input.
        return null;
    }

    /// <summary>
    /// Accepts 1 to 127 characters that start with a letter or digit; later characters may also be
    /// _ . | : or -.
    /// </summary>
    public static readonly Regex ValidIdRegex = new Regex("^[a-zA-Z0-9][a-zA-Z0-9_.|:-]{0,126}$");
    public static readonly DatasyncSerializerSettings MetaDataSerializerSettings = new MetaDataJsonSerializerSettings();

    private class MetaDataJsonSerializerSettings : DatasyncSerializerSettings
    {
        public MetaDataJsonSerializerSettings()
        {
            var resolver = new DatasyncContractResolver()
            {
                NamingStrategy = new CamelCaseNamingStrategy()
                {
                    ProcessDictionaryKeys = false,
                }
            };
            this.ContractResolver = resolver;
            this.CamelCasePropertyNames = true;
            this.NullValueHandling = NullValueHandling.Ignore;

            var converter = this.Converters.OfType<DatasyncIsoDateTimeConverter>().FirstOrDefault();
            this.Converters.Remove(converter);
            this.Converters.Add(new DateTimeOffsetUnixConverter());
        }
    }
}
