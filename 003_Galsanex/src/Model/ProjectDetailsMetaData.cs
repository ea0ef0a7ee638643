/*
 * Validates a JSON payload holding a UserDefinedMetadata array and turns it into key/value items,
 * cleaning each string through Sanitize before checking it. PrettifyKey separately formats
 * identifier-style keys for display.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galsanex.Model;

public sealed record ProjectDetailsMetaData(
    IReadOnlyList<ProjectDetailItem> UserDefinedMetadata
    )
{
    /// <summary>
    /// Attempt to parse the raw JSON string into a view.
    /// Returns false when the payload is missing, malformed, or has no items.
    /// </summary>
    public static bool TryParse(string rawJson, out ProjectDetailsMetaData? parsed)
    {
        // Set first so every false return leaves parsed null.
        parsed = null;
        if (string.IsNullOrWhiteSpace(rawJson))
            return false;

        try
        {
            if (JToken.Parse(rawJson) is not JObject root)
                return false;

            // The property name matches in any letter case; a missing, non-array or empty value
            // fails.
            if (!root.TryGetValue("UserDefinedMetadata", StringComparison.OrdinalIgnoreCase, out var tok) ||
                tok is not JArray arr || arr.Count == 0)
            {
                return false;
            }

            List<ProjectDetailItem> items = new(arr.Count);
            foreach (var node in arr)
            {
                // Rejection is all-or-nothing: one bad element discards the items already
                // collected.
                if (node is not JObject obj)
                    return false;

                string? key = Sanitize(obj.Value<string?>("Key"));
                string? value = Sanitize(obj.Value<string?>("Value"));
                string? displayName = Sanitize(obj.Value<string?>("DisplayName"));

                // Checked after Sanitize, so a whitespace-only Key or Value fails here, while a
                // blank DisplayName becomes null.
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
                    return false;

                items.Add(new ProjectDetailItem(key, value, string.IsNullOrWhiteSpace(displayName) ? null : displayName));
            }

            parsed = new ProjectDetailsMetaData(items);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (Exception)
        {
            // Any other exception raised while reading items also turns into false, so callers
            // never see a throw.
            return false;
        }
    }

    /// <summary>
    /// Trims the string and collapses each run of whitespace to one space, so "  a \t b  " becomes
    /// "a b"; null stays null.
    /// </summary>
    private static string? Sanitize(string? value)
    {
        if (value is null)
            return null;

        StringBuilder sb = new(value.Length);
        bool lastWasWs = false;
        foreach (char c in value)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!lastWasWs && sb.Length > 0)
                    sb.Append(' ');
                lastWasWs = true;
            }
            else
            {
                sb.Append(c);
                lastWasWs = false;
            }
        }
        // The sb.Length check keeps leading whitespace out, so only a trailing space needs
        // dropping.
        if (sb.Length > 0 && sb[^1] == ' ')
            sb.Length--;
        return sb.ToString();
    }

    /// <summary>
    /// Fold an identifier like Act_Year_Num into "Act Year Num" for display.
    /// </summary>
    public static string? PrettifyKey(string? key)
    {
        if (string.IsNullOrEmpty(key))
            return key;

        StringBuilder sb = new(key.Length + 4);
        bool lastWasUpper = true;
        for (int i = 0; i < key.Length; i++)
        {
            char c = key[i];
            bool isSep = c == '_' || c == '-';

            if (isSep)
            {
                // Checking the last character collapses repeated separators and skips leading
                // ones, so "__x" gives "X".
                if (sb.Length > 0 && sb[^1] != ' ')
                    sb.Append(' ');
                lastWasUpper = true;
                continue;
            }

            // A lower-to-upper change starts a new word, while a run of capitals stays one word,
            // so "userID" becomes "User Id".
            if (i > 0 && char.IsUpper(c) && !char.IsUpper(key[i - 1]))
            {
                if (sb.Length > 0 && sb[^1] != ' ')
                    sb.Append(' ');
                lastWasUpper = true;
            }

            sb.Append(lastWasUpper ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
            lastWasUpper = false;
        }

        return sb.ToString();
    }
}
