/*
 * Parses the JSON buy and sell list files into per-trader entry lists and one shared list of
 * common entries, refusing anything outside a strict schema. Parse sends each file to Read, which
 * checks the document shape and hands each trader's array to Entries to build TradeEntry rows.
 * Every failure becomes an InvalidDataException prefixed with the file name. Buy and Sell look
 * lists up by normalized trader name, and Sell merges in the common entries. A parsed book is not
 * changed afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalraRia.Barter.Lists;

/// <summary>
/// The parsed trade-list files: what each trader sells (Barter.Buy.json, the player's buys) and
/// buys (Barter.Sell.json, plus the "common" valuables every trader may buy).
/// </summary>
public sealed class TradeBook
{
    public const string BuyFile = "Barter.Buy.json";
    public const string SellFile = "Barter.Sell.json";
    /// <summary>
    /// The size is measured in UTF-8 bytes after any BOM is removed: 262,144 bytes.
    /// </summary>
    public const int MaximumBytes = 256 * 1024;
    private static readonly string[] Fields =
        { "prefab", "price", "stack", "quality", "currency", "requiredGlobalKey", "requiredPlayerKey" };

    private readonly Dictionary<string, IReadOnlyList<TradeEntry>> buy = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<TradeEntry>> sell = new(StringComparer.Ordinal);
    /// <summary>
    /// Only the sell file can set this; it stays empty when that file has no "common" array.
    /// </summary>
    private IReadOnlyList<TradeEntry> common = Array.Empty<TradeEntry>();
    private readonly HashSet<string> traders = new(StringComparer.Ordinal);

    private TradeBook() { }

    public static TradeBook Empty { get; } = new();

    /// <summary>Normalized names of the traders with a buy or sell list.</summary>
    public IReadOnlySet<string> Traders => traders;

    public IReadOnlyList<TradeEntry> Buy(string trader) =>
        buy.TryGetValue(TraderNames.Normalize(trader), out var list) ? list : Array.Empty<TradeEntry>();

    /// <summary>The trader's sell entries, then (when asked) the common ones for prefabs it does not list.</summary>
    public IReadOnlyList<TradeEntry> Sell(string trader, bool commonValuables)
    {
        var own = sell.TryGetValue(TraderNames.Normalize(trader), out var list) ? list : Array.Empty<TradeEntry>();
        // Returns the trader's own list unchanged when common entries are off or absent; otherwise
        // it builds a new array on each call.
        if (!commonValuables || common.Count == 0) return own;
        var listed = new HashSet<string>(own.Select(e => e.Prefab), StringComparer.Ordinal);
        // Common entries are filtered by prefab alone, at any quality. If the trader lists Amber
        // and common lists Amber and Ruby, the result is the trader's Amber row, then common Ruby.
        return own.Concat(common.Where(e => !listed.Contains(e.Prefab))).ToArray();
    }

    /// <summary>Parses the files by name; a missing one counts as empty.</summary>
    /// <exception cref="InvalidDataException">names the file and its problem</exception>
    public static TradeBook Parse(IReadOnlyDictionary<string, string> files)
    {
        var book = new TradeBook();
        foreach (var file in files ?? new Dictionary<string, string>())
        {
            bool isSell = file.Key == SellFile;
            // File names must match exactly, so any other name throws, including one that differs
            // only in case.
            if (!isSell && file.Key != BuyFile) throw new InvalidDataException("Unknown trade list file '" + file.Key + "'.");
            // common is passed by ref so that the sell file's Read can replace it.
            try { Read(file.Value, isSell, isSell ? book.sell : book.buy, ref book.common); }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or ArgumentException or InvalidCastException or
                                       OverflowException or FormatException)
            {
                throw new InvalidDataException(file.Key + ": " + ex.Message, ex);
            }
        }
        // Filled after all files are read, so a trader with only a buy list or only a sell list is
        // still included.
        book.traders.UnionWith(book.buy.Keys.Concat(book.sell.Keys));
        return book;
    }

    /// <summary>What is wrong with <paramref name="text"/> as the named file; empty when it parses.</summary>
    public static IReadOnlyList<string> Problems(string fileName, string text)
    {
        // A file name other than the two list names is reported as a problem, and so is null,
        // which becomes "".
        try { Parse(new Dictionary<string, string> { [fileName ?? ""] = text }); return Array.Empty<string>(); }
        catch (InvalidDataException ex) { return new[] { ex.Message }; }
    }

    private static void Read(string text, bool isSell, Dictionary<string, IReadOnlyList<TradeEntry>> lists,
        ref IReadOnlyList<TradeEntry> common)
    {
        // A leading BOM is dropped, and whitespace-only text leaves the file empty rather than
        // failing.
        text = (text ?? "").TrimStart('\uFEFF');
        if (text.Trim().Length == 0) return;
        if (Encoding.UTF8.GetByteCount(text) > MaximumBytes) throw new InvalidDataException("exceeds 256 KiB.");
        // DateParseHandling.None keeps date-like strings as plain strings, and MaxDepth caps
        // nesting at 8.
        using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, MaxDepth = 8 };
        // Repeated property names throw here, including a trader name repeated exactly.
        JObject root = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        // Anything after the root object, such as a second object, fails here.
        if (reader.Read()) throw new InvalidDataException("unexpected content after the root object.");
        // version must be the integer token 1; "1" as a string fails.
        if (root["version"] is not JValue { Type: JTokenType.Integer } version || version.Value<long>() != 1 ||
            root["traders"] is not JObject traders)
            throw new InvalidDataException("expected \"version\": 1 and a \"traders\" object.");
        foreach (var property in root.Properties())
        {
            if (property.Name is not ("version" or "traders") && !(isSell && property.Name == "common"))
                throw new InvalidDataException("unknown property '" + property.Name + "'.");
        }
        foreach (var trader in traders.Properties())
        {
            string name = TraderNames.Normalize(trader.Name);
            // Names that differ only in case or by a (Clone) suffix pass the JSON duplicate check
            // but collide here.
            if (name.Length == 0 || lists.ContainsKey(name))
                throw new InvalidDataException("trader '" + trader.Name + "' is empty or listed twice.");
            lists.Add(name, Entries(trader.Value, "trader '" + trader.Name + "'", isSell));
        }
        if (root["common"] is JToken commonList) common = Entries(commonList, "common", true);
    }

    private static IReadOnlyList<TradeEntry> Entries(JToken token, string where, bool isSell)
    {
        if (token is not JArray array) throw new InvalidDataException(where + ": expected an array of entries.");
        var entries = new List<TradeEntry>();
        foreach (JToken item in array)
        {
            string at = where + ", entry " + (entries.Count + 1) + ": ";
            if (item is not JObject row) throw new InvalidDataException(at + "expected an object.");
            foreach (var field in row.Properties())
            {
                if (!Fields.Contains(field.Name)) throw new InvalidDataException(at + "unknown field '" + field.Name + "'.");
                // Only integer and string values pass, so 2.5, true, null or nested values are
                // refused before any conversion.
                if (field.Value is not JValue { Type: JTokenType.Integer or JTokenType.String })
                    throw new InvalidDataException(at + "'" + field.Name + "' must be a number or a string.");
            }
            if (row["prefab"]?.Type != JTokenType.String || row["price"]?.Type != JTokenType.Integer)
                throw new InvalidDataException(at + "\"prefab\" (string) and \"price\" (integer) are required.");
            TradeEntry entry;
            try
            {
                // Missing fields take defaults: stack 1, quality 0, and empty text, which
                // TradeEntry treats as the trader's currency and no required keys.
                entry = new TradeEntry((string)row["prefab"], Number(row, "price", 0), Number(row, "stack", 1),
                    Number(row, "quality", 0), Text(row, "currency"), Text(row, "requiredGlobalKey"), Text(row, "requiredPlayerKey"));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidCastException or OverflowException or FormatException)
            {
                // TradeEntry's range checks (price or stack below 1, or a negative quality) end up
                // here with the entry's position. So does an integer too large for int.
                throw new InvalidDataException(at + ex.Message);
            }
            // Only sell lists refuse a repeated prefab and quality. Buy lists may repeat a prefab,
            // and quality 0 and quality 1 of one prefab are different rows.
            if (isSell && entries.Any(e => e.Prefab == entry.Prefab && e.Quality == entry.Quality))
                throw new InvalidDataException(at + entry.Prefab + " at quality " + entry.Quality + " is listed twice.");
            entries.Add(entry);
        }
        return entries;
    }

    /// <summary>
    /// A field that is present but has the wrong type throws: "stack": "5" passes the field check
    /// in Entries but fails here.
    /// </summary>
    private static int Number(JObject row, string name, int fallback) => row[name] is JToken value
        ? value.Type == JTokenType.Integer ? (int)value : throw new InvalidDataException("'" + name + "' must be an integer.")
        : fallback;

    private static string Text(JObject row, string name) => row[name] is JToken value
        ? value.Type == JTokenType.String ? (string)value : throw new InvalidDataException("'" + name + "' must be a string.")
        : "";
}
