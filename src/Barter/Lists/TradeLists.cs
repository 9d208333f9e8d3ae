/*
 * Loads the buy and sell list files into the TradeBook in force and keeps host and clients on the
 * same text. Initialize binds a hidden, read-only config entry as the carrier and subscribes to
 * synchronization. Tick, limited to one read every two seconds, has the host read the files,
 * serialize them to JSON, parse them and amend the carrier, while a client parses the carrier's
 * effective value once the authority has applied it this session. A new session generation empties
 * the book until the next good read, and Changed fires after each new book.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using ZalraRia.Barter.Runtime;
using ZalraRia.Cyribex.Crucible;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Barter.Lists;

/// <summary>
/// The trade-list files: read on the host from the config folder, carried to clients through a
/// synced entry, and parsed into the book in force. Shaped like TraderPolicies.
/// </summary>
internal static class TradeLists
{
    /// <summary>
    /// The only files that are read, defaulted and published.
    /// </summary>
    static readonly string[] Names = { TradeBook.BuyFile, TradeBook.SellFile };
    static readonly IReadOnlyDictionary<string, string> None = new Dictionary<string, string>();
    static ConfigEntry<string>? carrier;
    static CyribexLog? log;
    /// <summary>
    /// Unscaled time before which Tick skips reading; zero makes the next Tick read.
    /// </summary>
    static float nextCheck;
    /// <summary>
    /// The JSON last parsed; the same text while Ready is not parsed again.
    /// </summary>
    static string? applied;
    static bool initialized;
    /// <summary>
    /// Set by Initialize and cleared on the host's first read past the gates, so defaults are
    /// written once per Initialize.
    /// </summary>
    static bool defaults;
    static SyncReceipt receipt = new();
    /// <summary>
    /// Minus one until Tick copies the session generation; any mismatch resets the book.
    /// </summary>
    static long generation = -1;
    internal static bool Ready { get; private set; }
    internal static event Action? Changed;
    /// <summary>List file name to text, as the list editor browses them.</summary>
    internal static IReadOnlyDictionary<string, string> Files { get; private set; } = None;
    /// <summary>The book in force this session; empty until the session's lists are read.</summary>
    internal static TradeBook Effective { get; private set; } = TradeBook.Empty;
    /// <summary>The book as last read from the files; its traders get a purse.</summary>
    internal static TradeBook Written { get; private set; } = TradeBook.Empty;

    internal static void Initialize(ConfigFile config, CyribexLog? logger)
    {
        log = logger;
        // Saving on each set is off during the bind and restored in the finally even if binding
        // throws; the file is then saved once.
        bool save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            carrier = config.BindConfig("Trade Lists", "Managed Trade Lists", "",
                "Managed by Barter: server trade lists. Edit " + TradeBook.BuyFile + " and " +
                TradeBook.SellFile + " on the host.",
                true, null, null, null, new ConfigurationManagerAttributes
                {
                    Browsable = false, ReadOnly = true
                });
        }
        finally
        {
            config.SaveOnConfigSet = save;
        }

        config.Save();
        defaults = true;
        SynchronizationManager.OnConfigurationSynchronized += Synchronized;
        initialized = true;
        // Reads at once, so a ready host does not wait for a later Tick.
        Tick();
    }

    /// <summary>A new host gets the shipped lists on its first start, so it has wares to buy and sell.</summary>
    static void WriteDefaults()
    {
        foreach (string name in Names)
        {
            string path = Path.Combine(BepInEx.Paths.ConfigPath, name);
            // An existing file is never overwritten, and a list with no embedded resource is
            // skipped.
            if (File.Exists(path)) continue;
            using Stream? stream = typeof(TradeLists).Assembly.GetManifestResourceStream("Barter.defaults." + name);
            if (stream is null) continue;
            using var reader = new StreamReader(stream);
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            File.WriteAllText(path, reader.ReadToEnd(), new UTF8Encoding(false));
            log?.Info("Wrote the default trade list " + name + ".");
        }
    }

    static void Synchronized(object? sender, ConfigurationSynchronizationEventArgs args)
    {
        // Only a sync naming this plugin counts: it records the receipt and clears the wait so the
        // next Tick reads the carrier.
        if (CruciblePlugin.IsReady && args.UpdatedPluginGUIDs?.Contains("com.cyribex.barter") == true)
        {
            receipt.Observe();
            nextCheck = 0;
        }
    }

    /// <summary>Reads the files again now, as after an edit.</summary>
    internal static void Reload()
    {
        nextCheck = 0;
        Tick();
    }

    internal static void Tick()
    {
        if (!initialized || !CruciblePlugin.IsReady) return;
        if (generation != CruciblePlugin.Session.Generation)
        {
            generation = CruciblePlugin.Session.Generation;
            applied = null;
            Effective = TradeBook.Empty;
            Ready = false;
            nextCheck = 0;
        }
        if (Time.unscaledTime < nextCheck) return;
        // Set before the read, so a failing read is also retried only two seconds later.
        nextCheck = Time.unscaledTime + 2F;

        try
        {
            bool client = CruciblePlugin.Session.Role == SessionRole.Client;
            AuthorityDecision decision = CyribexAuthority.Decide(
                "com.cyribex.barter", ConfigScope.Server, true);
            // A client keeps an empty book with Ready false until its config is applied for this
            // generation; a blocked source empties the book for every role.
            if (decision.Source == ConfigValueSource.Blocked ||
                (client && (decision.Source != ConfigValueSource.Applied ||
                    receipt.CurrentGeneration != generation)))
            {
                Effective = TradeBook.Empty;
                Ready = false;
                return;
            }

            if (!client && defaults)
            {
                defaults = false;
                WriteDefaults();
            }
            // The host's dictionary is sorted ordinally, so unchanged files serialize to the same
            // JSON and the check below skips them.
            string text = client
                ? CyribexConfig.Effective(carrier!, "com.cyribex.barter", ConfigScope.Server, "", true)
                : JsonConvert.SerializeObject(ReadFiles());
            if (text == applied && Ready) return;

            // A JSON literal null deserializes to null and is refused like malformed text.
            var files = JsonConvert.DeserializeObject<Dictionary<string, string>>(text)
                ?? throw new InvalidDataException("No trade lists were received.");
            // Parsed before any field is set, so a refused list leaves the previous files, book
            // and applied text in place.
            TradeBook book = TradeBook.Parse(files);
            Files = files;
            Written = book;
            Effective = book;
            applied = text;
            Ready = true;
            // The host amends the carrier only when its text differs, so an unchanged list is not
            // published again.
            if (!client && carrier!.Value != text)
                CyribexConfig.Amend(carrier!, "com.cyribex.barter", ConfigScope.Server,
                    text, null, true);
            Changed?.Invoke();
        }
        catch (Exception exception)
        {
            // A malformed list never crashes the game: the last valid book stays in effect
            // while the file itself remains as written.
            Runtime.Plugin.Log?.Warning("Trade list reload refused: " +
                exception.GetType().Name + ": " + exception.Message);
        }
    }

    static SortedDictionary<string, string> ReadFiles()
    {
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (string name in Names)
        {
            string path = Path.Combine(BepInEx.Paths.ConfigPath, name);
            if (!File.Exists(path)) continue;
            if (new FileInfo(path).Length > TradeBook.MaximumBytes)
                throw new InvalidDataException(name + " exceeds 256 KiB.");
            // The decoder throws on invalid UTF-8 and a leading byte-order mark is trimmed; a
            // missing file is simply absent from the dictionary.
            files.Add(name, new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)).TrimStart('\uFEFF'));
        }
        return files;
    }

    internal static void Shutdown()
    {
        SynchronizationManager.OnConfigurationSynchronized -= Synchronized;
        initialized = false;
        carrier = null;
        log = null;
        Effective = TradeBook.Empty;
        Files = None;
        applied = null;
        Ready = false;
        generation = -1;
        // A fresh receipt and a generation of minus one make the next Initialize start as if
        // nothing had been received.
        receipt = new();
        Changed = null;
    }
}
