using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Salvage parser for LLM responses that contain a JSON array where some elements may
/// be corrupt or truncated. Instead of all-or-nothing deserialization, this scans the array to find element
/// boundaries by tracking brace depth and string escaping, then deserializes each element
/// independently. Scanning stops at the first corrupt element; the valid ones before it are returned.
/// </summary>
internal static class CardArraySalvage
{
    /// <summary>
    /// Scans <paramref name="arraySpan"/> for the JSON array, extracts each element by
    /// brace-depth tracking (ignoring braces inside strings), deserializes each element
    /// individually, and returns the successfully parsed items.
    /// Returns the parsed items and whether any truncation or corruption occurred.
    /// </summary>
    public static (List<T> Items, bool WasDamaged) Salvage<T>(ReadOnlySpan<char> arraySpan, JsonSerializerOptions options)
    {
        var items = new List<T>();
        var index = 0;
        var spanLen = arraySpan.Length;

        // Skip to the opening bracket
        while (index < spanLen && arraySpan[index] != '[')
            index++;
        // Input with no '[' at all counts as damaged and yields an empty list, so callers can tell
        // it apart from a well-formed empty array.
        if (index >= spanLen)
            return (items, true); // no array found — damaged
        index++; // past the opening bracket

        while (index < spanLen)
        {
            // skip whitespace and commas between elements
            while (index < spanLen && (char.IsWhiteSpace(arraySpan[index]) || arraySpan[index] == ','))
                index++;

            if (index >= spanLen)
                return (items, true); // reached end without closing bracket

            // end of array — normal termination
            if (arraySpan[index] == ']')
                return (items, false);

            // must be an object element
            if (arraySpan[index] != '{')
                return (items, true); // unexpected character — damaged

            // Only objects are accepted as elements; a bare string, number or nested array stops
            // the scan as damage.
            var objectStart = index;
            var objectEnd = FindObjectEnd(arraySpan, objectStart);
            if (objectEnd < 0)
                return (items, true); // truncated object — damaged

            // The slice runs from the opening brace through the matching closing brace inclusive,
            // e.g. start 3 and end 9 give a length of 7.
            var objectSpan = arraySpan.Slice(objectStart, objectEnd + 1 - objectStart);

            T? item;
            try
            {
                item = JsonSerializer.Deserialize<T>(objectSpan, options);
            }
            catch (JsonException)
            {
                // this element is corrupt — keep what was parsed so far
                return (items, true);
            }

            // A literal null element, or one that deserializes to null, is dropped without marking
            // the array as damaged.
            if (item is not null)
                items.Add(item);

            index = objectEnd + 1;
        }

        // Reaching the end of the span without seeing ']' means the text was cut off after the
        // last complete element.
        return (items, true);
    }

    /// <summary>
    /// Returns the index of the brace that closes the object opened at start, or -1 if the span
    /// ends first.
    /// </summary>
    private static int FindObjectEnd(ReadOnlySpan<char> span, int start)
    {
        var depth = 0;
        var inString = false;
        var isEscaped = false;

        for (var i = start; i < span.Length; i++)
        {
            var c = span[i];

            if (inString)
            {
                // The character after a backslash is consumed as-is, so an escaped quote does not
                // end the string.
                if (isEscaped) { isEscaped = false; continue; }
                if (c == '\\') { isEscaped = true; continue; }
                if (c == '"') { inString = false; continue; }
                continue;
            }

            if (c == '"') { inString = true; continue; }

            // Braces inside strings never reach this point, so text like "{" in a value cannot
            // throw off the depth count.
            if (c == '{') depth++;
            else if (c == '}')
            {
                depth--;
                if (depth == 0) return i;
            }
        }

        return -1;
    }
}
