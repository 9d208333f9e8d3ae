/*
 * Loads the embedded localization JSON for each supported culture into one translation catalog.
 * Every lookup falls back to the raw key, or to a prefixed token, when no catalog is registered,
 * for example before Initialize or after Shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Barter.Runtime;

public static class BarterText
{
    static CyribexTranslations? catalog;

    public static void Initialize(BepInPlugin metadata, ManualLogSource log)
    {
        var cultures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var assembly = typeof(BarterText).Assembly;

        foreach (var culture in CyribexLanguages.Supported)
        {
            using var stream = assembly.GetManifestResourceStream("Barter.localization." + culture + ".json");

            // A culture with no embedded resource is skipped rather than treated as an error.
            if (stream is null) continue;

            using var reader = new StreamReader(stream);

            cultures.Add(culture, reader.ReadToEnd());
        }

        catalog = CyribexTranslations.Register(metadata, new ProductTranslations("barter", cultures), null, log);
    }

    public static string Text(string key) => catalog?.Text(key) ?? key;

    public static string Format(string key, params object[] arguments) => catalog?.Format(key, arguments) ?? key;

    /// <summary>
    /// Without a catalog, Token("sell") gives "$cyribex_barter_sell".
    /// </summary>
    public static string Token(string key) => "$" + (catalog?.Token(key) ?? "cyribex_barter_" + key);

    public static void Tick() => catalog?.Update();

    public static void Shutdown()
    {
        catalog?.Dispose();
        // Clearing the field makes later lookups use their fallbacks instead of a disposed
        // catalog.
        catalog = null;
    }
}
