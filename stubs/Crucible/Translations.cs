// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>The cultures products translate to, English first.</summary>
public static class CyribexLanguages
{
    public static IReadOnlyList<string> Supported { get; } = Array.AsReadOnly(new[] { "en", "de", "fr", "es", "ru", "pt-BR", "zh-CN" });
    private static readonly string[] gameNames = { "English", "German", "French", "Spanish", "Russian", "Portuguese_Brazilian", "Chinese" };

    /// <summary>The culture for a game language name (or a culture code); "en" when unknown.</summary>
    public static string ForGameLanguage(string language)
    {
        for (int index = 0; index < gameNames.Length; index++)
            if (string.Equals(language, gameNames[index], StringComparison.OrdinalIgnoreCase) ||
                string.Equals(language, Supported[index], StringComparison.OrdinalIgnoreCase)) return Supported[index];
        return "en";
    }
}

/// <summary>A product's translation files: culture code to the JSON text of a flat key/text object.</summary>
public sealed class ProductTranslations
{
    public ProductTranslations(string product, IDictionary<string, string> cultures)
    {
        if (string.IsNullOrWhiteSpace(product)) throw new ArgumentException("A product name is needed.", nameof(product));
        Product = product;
        Cultures = cultures ?? new Dictionary<string, string>();
    }

    public string Product { get; }
    public IDictionary<string, string> Cultures { get; }
}

/// <summary>A product's texts in the current culture, and its words in the game's localization.</summary>
public sealed class CyribexTranslations : IDisposable
{
    private readonly Dictionary<string, Dictionary<string, string>> tables =
        new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
    private readonly Func<string> culture;
    private Localization registeredWith;
    private string registeredCulture;
    private bool disposed;

    private CyribexTranslations(string product, Func<string> culture) { Product = product; this.culture = culture; }

    public string Product { get; }

    /// <summary>The culture in use: the selector's, else the game's selected language.</summary>
    public string Culture => CyribexLanguages.ForGameLanguage(culture != null ? culture()
        : Localization.instance?.GetSelectedLanguage());

    /// <summary>Parses each culture's JSON; one that is not a flat object of texts is left out, with a warning.</summary>
    public static CyribexTranslations Register(BepInPlugin metadata, ProductTranslations translations,
        Func<string> culture, ManualLogSource log)
    {
        var catalog = new CyribexTranslations((translations ?? throw new ArgumentNullException(nameof(translations))).Product, culture);
        foreach (var pair in translations.Cultures)
        {
            try
            {
                var table = new Dictionary<string, string>();
                foreach (var property in JObject.Parse(pair.Value ?? "").Properties())
                    table[property.Name] = property.Value.Type == JTokenType.String ? (string)property.Value
                        : throw new FormatException("'" + property.Name + "' is not a text");
                catalog.tables[pair.Key] = table;
            }
            catch (Exception failure)
            {
                log?.LogWarning((metadata?.GUID ?? catalog.Product) + ": translation " + pair.Key + " ignored: " + failure.Message);
            }
        }
        catalog.Update();
        return catalog;
    }

    /// <summary>The key's text in the current culture, else in English, else the key itself.</summary>
    public string Text(string key)
    {
        if (key == null) return "";
        if (tables.TryGetValue(Culture, out var table) && table.TryGetValue(key, out string text)) return text;
        return tables.TryGetValue("en", out table) && table.TryGetValue(key, out text) ? text : key;
    }

    public string Format(string key, params object[] args)
    {
        string text = Text(key);
        try { return string.Format(CultureInfo.InvariantCulture, text, args ?? Array.Empty<object>()); }
        catch (FormatException) { return text; }
    }

    /// <summary>The key's game word ("$" + token localizes), added to the game's localization.</summary>
    public string Token(string key)
    {
        string token = "cyribex_" + Product + "_" + key;
        if (!disposed && !tokens.ContainsKey(token))
        {
            tokens[token] = key;
            Localization.instance?.AddWord(token, Text(key));
        }
        return token;
    }

    /// <summary>Adds the words again when the game's localization or its language changed.</summary>
    public void Update()
    {
        Localization current = Localization.instance;
        string language = Culture;
        if (disposed || (current == registeredWith && language == registeredCulture)) return;
        registeredWith = current;
        registeredCulture = language;
        foreach (var pair in tokens) current?.AddWord(pair.Key, Text(pair.Value));
    }

    public void Dispose()
    {
        disposed = true;
        tokens.Clear();
    }
}
