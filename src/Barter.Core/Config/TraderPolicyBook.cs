/*
 * Builds a validated table of per-trader overrides from already parsed name/value maps, and
 * answers lookups from it. The constructor normalizes each trader name and resolves each key
 * against BarterSettings.All by Id or Key, or as the special Currency key. It then converts the
 * raw value to the setting's type and stores it under the Id. Any problem throws
 * InvalidDataException at once, so no half-built book is returned. Get and Currency read the table
 * using the same name normalization.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZalraRia.Barter.Lists;

namespace ZalraRia.Barter.Config;

/// <summary>
/// Per-trader overrides of settings (Barter.Traders.json). Validated whole on construction,
/// so a book that exists holds only known settings with values of their type.
/// </summary>
public sealed class TraderPolicyBook
{
    private const string CurrencyKey = "Currency";
    public static TraderPolicyBook Empty { get; } = new(new Dictionary<string, IDictionary<string, object>>());

    private readonly Dictionary<string, IReadOnlyDictionary<string, object>> traders = new(StringComparer.Ordinal);

    /// <param name="traders">trader name -> setting Id or Key (or "Currency") -> scalar value</param>
    /// <exception cref="InvalidDataException">a duplicate trader, unknown setting or unconvertible value</exception>
    public TraderPolicyBook(IDictionary<string, IDictionary<string, object>> traders)
    {
        if (traders is null) throw new ArgumentNullException(nameof(traders));
        foreach (var trader in traders)
        {
            // Normalizing makes "Haldor(Clone)" and " haldor" one trader, so listing both throws
            // as a duplicate.
            string name = TraderNames.Normalize(trader.Key);
            if (name.Length == 0 || this.traders.ContainsKey(name))
                throw new InvalidDataException("Trader '" + trader.Key + "' is empty or listed twice.");
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var pair in trader.Value ?? new Dictionary<string, object>())
            {
                string where = "Trader '" + trader.Key + "', key '" + pair.Key + "': ";
                BarterSetting setting = BarterSettings.All.FirstOrDefault(s =>
                    string.Equals(s.Id, pair.Key, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(s.Key, pair.Key, StringComparison.OrdinalIgnoreCase));
                // Setting matches are tried first, so Currency applies only when no setting has
                // that Id or Key.
                string id = setting?.Id ??
                    (string.Equals(pair.Key, CurrencyKey, StringComparison.OrdinalIgnoreCase) ? CurrencyKey
                        : throw new InvalidDataException(where + "not a Barter setting."));
                // Currency has no setting, so its value is converted as a string.
                if (!TryConvert(pair.Value, setting?.ValueType ?? typeof(string), out object value))
                    throw new InvalidDataException(where + "expected a " + (setting?.ValueType ?? typeof(string)).Name + " value.");
                // Ids are compared, not the keys as written, so "Maximum Balance" and
                // "Purse.MaximumBalance" under one trader count as set twice.
                if (values.ContainsKey(id)) throw new InvalidDataException(where + "set twice.");
                values.Add(id, value);
            }
            this.traders.Add(name, values);
        }
    }

    /// <summary>Normalized trader name -> setting Id (or "Currency") -> typed value.</summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> Traders => traders;

    /// <summary>The trader's own value for the setting, normalized; <paramref name="fallback"/> when it has none.</summary>
    public T Get<T>(string trader, BarterSetting<T> setting, T fallback)
    {
        if (setting is null) throw new ArgumentNullException(nameof(setting));
        // Values are stored unclamped and normalized on each read, so a stored Discount of 1.5
        // comes back as 0.9. The cast holds because the constructor stored a value of the
        // setting's ValueType.
        return traders.TryGetValue(TraderNames.Normalize(trader), out var values) &&
               values.TryGetValue(setting.Id, out object value) ? setting.Normalize((T)value) : fallback;
    }

    /// <summary>The trader's currency prefab, or <paramref name="fallback"/>.</summary>
    public string Currency(string trader, string fallback) =>
        traders.TryGetValue(TraderNames.Normalize(trader), out var values) &&
        values.TryGetValue(CurrencyKey, out object value) && ((string)value).Length > 0 ? (string)value : fallback;

    private static bool TryConvert(object raw, Type type, out object value)
    {
        var c = CultureInfo.InvariantCulture;
        value = null;
        switch (raw)
        {
            case bool b when type == typeof(bool): value = b; break;
            case string s when type == typeof(string): value = s.Trim(); break;
            case string s when type == typeof(bool) && bool.TryParse(s.Trim(), out bool b): value = b; break;
            case string s when type == typeof(int) && int.TryParse(s.Trim(), NumberStyles.Integer, c, out int i): value = i; break;
            // Invariant culture means "0.5" parses on any machine and "0,5" does not. Strings such
            // as "NaN" or "Infinity" are refused by the finite check.
            case string s when type == typeof(float) && float.TryParse(s.Trim(), NumberStyles.Float, c, out float f) && float.IsFinite(f): value = f; break;
            case long or int or short or byte or double or float or decimal:
                double x = Convert.ToDouble(raw, c);
                if (!double.IsFinite(x)) break;
                // A number becomes an int only when it is whole and in range: 3.0 gives 3, and 3.5
                // fails. It becomes a float when it is within float range. A number never converts
                // to a bool or a string.
                if (type == typeof(int) && x == Math.Floor(x) && x >= int.MinValue && x <= int.MaxValue) value = (int)x;
                else if (type == typeof(float) && Math.Abs(x) <= float.MaxValue) value = (float)x;
                break;
        }
        // Every success stores a non-null boxed value, so null means no case matched.
        return value != null;
    }
}
