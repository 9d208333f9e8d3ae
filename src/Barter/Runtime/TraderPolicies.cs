/*
 * Loads per-trader setting overrides. The host reads Barter.Traders.json from the BepInEx config
 * folder and publishes its text through a hidden server config entry; clients read the
 * synchronised copy of that entry. Tick is polled and checks at most every two seconds, clearing
 * the book whenever the session generation changes. On clients it also requires applied server
 * authority and a matching SyncReceipt generation. Text is parsed by TraderPolicyJson, and Changed
 * fires only when a new book is installed. A configuration sync for this plugin re-observes the
 * session and forces the next Tick to check.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Barter.Config;
using ZalraRia.Barter.Lists;
using ZalraRia.Cyribex.Crucible;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Barter.Runtime;

internal static class TraderPolicies
{
    internal const string FileName = "Barter.Traders.json";
    /// <summary>
    /// The host uses this text when the file is absent, which gives an empty book.
    /// </summary>
    const string Empty = "{\"version\":1,\"traders\":{}}";
    static ConfigEntry<string>? carrier;
    static float nextCheck;
    /// <summary>
    /// The last text that parsed, used to skip parsing identical text again.
    /// </summary>
    static string? applied;
    static bool initialized;
    static SyncReceipt receipt = new();
    static TraderPolicyBook current = TraderPolicyBook.Empty;
    /// <summary>
    /// Holds -1 until a Tick copies the session generation.
    /// </summary>
    static long generation = -1;
    internal static bool Ready { get; private set; }
    internal static event Action? Changed;

    internal static void Initialize(ConfigFile config)
    {
        bool save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            // The entry carries the host's policy text to clients. It is hidden and read-only, and
            // its default is empty.
            carrier = config.BindConfig("Trade Lists", "Managed Trader Policies", "",
                "Managed by Barter: server trader policies. Edit " + FileName + " on the host.",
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
        SynchronizationManager.OnConfigurationSynchronized += Synchronized;
        initialized = true;
        Tick();
    }

    static void Synchronized(object? sender, ConfigurationSynchronizationEventArgs args)
    {
        if (CruciblePlugin.IsReady && args.UpdatedPluginGUIDs?.Contains("com.cyribex.barter") == true)
        {
            receipt.Observe();
            // A zero deadline makes the next Tick bypass the two-second throttle.
            nextCheck = 0;
        }
    }

    internal static T Get<T>(BarterSetting<T> setting, string trader, T fallback)
        => current.Get(trader, setting, fallback);

    internal static string? Currency(string trader, string? fallback)
        => current.Currency(trader, fallback);

    /// <summary>
    /// The name is normalised before lookup.
    /// </summary>
    internal static bool HasTrader(string trader) => current.Traders.ContainsKey(TraderNames.Normalize(trader));

    internal static void Tick()
    {
        if (!initialized || !CruciblePlugin.IsReady) return;
        // A new session generation discards the previous book and forces an immediate check.
        if (generation != CruciblePlugin.Session.Generation)
        {
            generation = CruciblePlugin.Session.Generation;
            applied = null;
            current = TraderPolicyBook.Empty;
            Ready = false;
            nextCheck = 0;
        }
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 2F;

        try
        {
            bool client = CruciblePlugin.Session.Role == SessionRole.Client;
            AuthorityDecision decision = CyribexAuthority.Decide(
                "com.cyribex.barter", ConfigScope.Server, true);
            // Blocked authority empties the book on both host and client. A client also needs an
            // applied server value and a receipt generation equal to this session's.
            if (decision.Source == ConfigValueSource.Blocked ||
                (client && (decision.Source != ConfigValueSource.Applied ||
                    receipt.CurrentGeneration != generation)))
            {
                current = TraderPolicyBook.Empty;
                Ready = false;
                return;
            }

            string text;
            if (client)
            {
                text = CyribexConfig.Effective(
                    carrier!, "com.cyribex.barter", ConfigScope.Server, "", true);
            }
            else
            {
                string path = Path.Combine(BepInEx.Paths.ConfigPath, FileName);
                // On the host, a missing file gives the empty text and a file over the byte limit
                // throws. The strict UTF-8 decoder throws on invalid bytes, and a leading
                // byte-order mark is trimmed.
                if (!File.Exists(path)) text = Empty;
                else if (new FileInfo(path).Length > TraderPolicyJson.MaximumBytes)
                    throw new InvalidDataException("Trader policies exceed 256 KiB.");
                else text = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)).TrimStart('\uFEFF');
            }
            // Identical text with a ready book means no parse and no Changed event.
            if (text == applied && Ready) return;

            // current is assigned only after Read returns, so a parse failure leaves applied and
            // Ready untouched.
            current = TraderPolicyJson.Read(text);
            applied = text;
            Ready = true;
            // The host republishes only when the file text differs from the carried value.
            if (!client && carrier!.Value != text)
                CyribexConfig.Amend(carrier!, "com.cyribex.barter", ConfigScope.Server,
                    text, null, true);
            Changed?.Invoke();
        }
        catch (Exception exception)
        {
            // A malformed administrator catalogue must never crash the game. The last valid book,
            // or the empty book, stays in effect while the file itself remains unchanged.
            Plugin.Log?.Warning("Trader policy reload refused: " +
                exception.GetType().Name + ": " + exception.Message);
        }
    }

    internal static void Shutdown()
    {
        SynchronizationManager.OnConfigurationSynchronized -= Synchronized;
        initialized = false;
        carrier = null;
        current = TraderPolicyBook.Empty;
        applied = null;
        Ready = false;
        generation = -1;
        // A fresh receipt drops the connection and session captured during the previous run.
        receipt = new();
        Changed = null;
    }
}
