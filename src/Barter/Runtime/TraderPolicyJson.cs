/*
 * Parses trader policy JSON into a TraderPolicyBook, rejecting anything outside a strict shape,
 * and serialises a book back to the same shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZalraRia.Barter.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalraRia.Barter.Runtime;

internal static class TraderPolicyJson
{
    internal const int MaximumBytes = 256 * 1024;

    internal static TraderPolicyBook Read(string text)
    {
        // The size limit is measured in UTF-8 bytes, not characters.
        if (Encoding.UTF8.GetByteCount(text) > MaximumBytes)
            throw new InvalidDataException("Trader policies exceed 256 KiB.");

        // Date-like strings stay strings, and nesting deeper than 12 levels throws.
        using var reader = new JsonTextReader(new StringReader(text))
        {
            DateParseHandling = DateParseHandling.None,
            MaxDepth = 12
        };
        // A repeated property name anywhere in the document throws.
        JObject root = JObject.Load(reader, new JsonLoadSettings
        { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });

        // Any token after the root object throws, for example a second object.
        if (reader.Read()) throw new InvalidDataException("Unexpected content after trader policies.");

        // The root must have exactly two properties: an integer version equal to 1 and a traders
        // object. For example, {"version":1,"traders":{},"x":0} has a count of 3 and is rejected.
        if (root.Count != 2 || root["version"]?.Type != JTokenType.Integer ||
            root["version"]!.Value<int>() != 1 || root["traders"] is not JObject traders)
            throw new InvalidDataException("Expected version 1 and a traders object.");

        var book = new Dictionary<string, IDictionary<string, object>>(StringComparer.Ordinal);
        foreach (JProperty trader in traders.Properties())
        {
            if (trader.Value is not JObject policy)
                throw new InvalidDataException("Expected trader settings object.");

            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (JProperty setting in policy.Properties())
            {
                // Each setting must be a non-null scalar; an array, an object or null throws.
                if (setting.Value is not JValue value || value.Value is null)
                    throw new InvalidDataException("Expected scalar setting values.");
                values.Add(setting.Name, value.Value);
            }

            book.Add(trader.Name, values);
        }

        return new(book);
    }

    /// <summary>
    /// Writes the traders map under version 1, indented.
    /// </summary>
    internal static string Write(TraderPolicyBook book)
        => JsonConvert.SerializeObject(new { version = 1, traders = book.Traders }, Formatting.Indented);
}
