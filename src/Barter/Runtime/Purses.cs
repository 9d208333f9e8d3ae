/*
 * Keeps each trader's coin purse as a ledger stored on the trader's ZDO and turns it into price
 * factors and payment checks. Rules merges the global purse settings with per-trader policy
 * overrides, and Balance, BuyFactor, SellFactor and CanPay all build on those rules. ReadLedger is
 * the single read path. On the trade authority it also creates a missing ledger, writes back an
 * expired quarantine, and mirrors the encoded ledger and balance into plain ZDO keys. Refill runs
 * on the server, scans every ZDO and replenishes enabled traders' ledgers when PurseRefill allows
 * it, recording the day of each refill.
 */
namespace ZalraRia.Barter.Runtime;

using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using Config;
using Lists;
using Pricing;

internal static class Purses
{
    /// <summary>
    /// Hashed ZDO keys. Mirror keeps BalanceKey and LedgerKey in step with the authority ledger,
    /// and Refill stamps DayKey.
    /// </summary>
    static readonly int BalanceKey = "traderCoins".GetStableHashCode();
    static readonly int DayKey = "traderCoinsReplenished".GetStableHashCode();
    static readonly int LedgerKey = "cyribex.barter.ledger.v1".GetStableHashCode();

    /// <summary>
    /// A name has a purse if it matches a normalized vanilla trader, appears in the custom-traders
    /// setting, is in the written trade lists, or has a policy entry. An empty name, or settings
    /// that are not loaded yet, gives false.
    /// </summary>
    internal static bool HasPurse(string trader)
    {
        if (string.IsNullOrEmpty(trader) || Plugin.Settings == null) return false;
        if (TraderNames.Vanilla.Any(name => TraderNames.Normalize(name) == trader)) return true;
        if (TraderNames.ListContains(Plugin.Settings.Get<string>(BarterSettings.Lists.CustomTraders), trader)) return true;
        return TradeLists.Written.Traders.Contains(trader) || TraderPolicies.HasTrader(trader);
    }

    /// <summary>
    /// Each field starts from the global purse settings and is replaced by the trader's policy
    /// value when one exists. The purse is then forced off for any name HasPurse rejects, so an
    /// override cannot enable a purse for an unknown trader.
    /// </summary>
    internal static PurseRules Rules(string trader)
    {
        PurseRules rules = Plugin.Settings.Purse();
        rules.Enabled = TraderPolicies.Get(BarterSettings.Purse.Enabled, trader, rules.Enabled);
        rules.Flexible = TraderPolicies.Get(BarterSettings.Purse.FlexiblePricing, trader, rules.Flexible);
        rules.Minimum = TraderPolicies.Get(BarterSettings.Purse.MinimumBalance, trader, rules.Minimum);
        rules.Maximum = TraderPolicies.Get(BarterSettings.Purse.MaximumBalance, trader, rules.Maximum);
        rules.DailyIncrease = TraderPolicies.Get(BarterSettings.Purse.DailyIncrease, trader, rules.DailyIncrease);
        rules.DailyDecrease = TraderPolicies.Get(BarterSettings.Purse.DailyDecrease, trader, rules.DailyDecrease);
        rules.Discount = TraderPolicies.Get(BarterSettings.Purse.Discount, trader, rules.Discount);
        rules.Markup = TraderPolicies.Get(BarterSettings.Purse.Markup, trader, rules.Markup);
        rules.ReplenishDays = TraderPolicies.Get(BarterSettings.Purse.ReplenishDays, trader, rules.ReplenishDays);
        if (!HasPurse(trader)) rules.Enabled = false;
        return rules;
    }

    internal static bool Applies(global::Trader trader) => Rules(TradeWorld.TraderName(trader)).Enabled;

    /// <summary>
    /// Prefers an explicitly passed authority ZDO. Otherwise it reads the trader's own network
    /// view. Without a valid view it falls back to the rules' initial balance, without touching any
    /// ZDO.
    /// </summary>
    internal static int Balance(global::Trader trader, global::ZDO authorityZdo = null)
    {
        int initial = PurseRefill.Initial(Rules(TradeWorld.TraderName(trader)));
        if (authorityZdo != null) return ReadLedger(authorityZdo, initial).Balance;
        global::ZNetView view = trader != null ? trader.GetComponent<global::ZNetView>() : null;
        if (view == null || !view.IsValid()) return initial;
        return ReadLedger(view.GetZDO(), initial).Balance;
    }

    internal static float BuyFactor(global::Trader trader, global::ZDO authorityZdo = null)
    {
        PurseRules rules = Rules(TradeWorld.TraderName(trader));
        // A disabled purse yields a neutral factor of 1, leaving prices unchanged.
        return rules.Enabled ? PriceCurve.BuyFactor(Balance(trader, authorityZdo), rules) : 1f;
    }

    internal static float SellFactor(global::Trader trader, global::ZDO authorityZdo = null)
    {
        PurseRules rules = Rules(TradeWorld.TraderName(trader));
        return rules.Enabled ? PriceCurve.SellFactor(Balance(trader, authorityZdo), rules) : 1f;
    }

    /// <summary>
    /// Amounts of zero or less are never payable. When the purse does not apply, any positive
    /// amount passes. Otherwise, for example, a balance of 500 allows 500 but not 501.
    /// </summary>
    internal static bool CanPay(global::Trader trader, int amount) => amount > 0 && (!Applies(trader) || amount <= Balance(trader));

    /// <summary>
    /// Direct balance changes are not applied here. A nonzero delta only logs a warning, and purse
    /// writes go through WriteLedger instead.
    /// </summary>
    internal static void Change(global::Trader trader, long delta)
    {
        if (delta == 0) return;
        Plugin.Log?.Warning("Ignored purse write outside the trade authority protocol.");
    }

    internal static Trading.PurseLedger ReadLedger(global::ZDO zdo, int initial)
    {
        // The mirrored LedgerKey string serves as the fallback when the authority state has no
        // ledger entry.
        string encoded = AuthorityState.Read(zdo, "ledger", zdo.GetString(LedgerKey, ""));
        Trading.PurseLedger ledger = encoded.Length == 0
            ? new Trading.PurseLedger(initial)
            : Trading.PurseLedger.Decode(encoded);
        if (AuthorityState.IsAuthority)
        {
            // The old mirrored ledger string and the legacy int balance are kept under a separate
            // key, joined by a newline. The new ledger still starts from the initial balance and
            // does not take over the legacy value.
            if (encoded.Length == 0)
            {
                AuthorityState.Write(zdo, "untrusted-legacy-ledger",
                    zdo.GetString(LedgerKey, "") + "\n" + zdo.GetInt(BalanceKey, initial).ToString(CultureInfo.InvariantCulture));
                AuthorityState.Write(zdo, "ledger", ledger.Encode());
            }
            // The ledger is persisted only when its quarantine has expired, using the current Unix
            // time and a 120-second window.
            if (ledger.QuarantineExpired(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 120))
                WriteLedger(zdo, ledger);
            // Mirrors on every authority read, so the plain ZDO keys catch up even when nothing
            // else changed.
            Mirror(zdo, ledger);
        }
        return ledger;
    }

    internal static void WriteLedger(global::ZDO zdo, Trading.PurseLedger ledger)
    {
        // Throws instead of silently skipping, so a client-side call fails loudly.
        if (global::ZNet.instance == null || !global::ZNet.instance.IsServer()) throw new InvalidOperationException("Only the server writes purse state.");
        AuthorityState.Write(zdo, "ledger", ledger.Encode());
        Mirror(zdo, ledger);
    }

    /// <summary>
    /// Takes ownership of the ZDO for this session, then sets each key only when its value differs,
    /// avoiding needless ZDO updates.
    /// </summary>
    static void Mirror(global::ZDO zdo, Trading.PurseLedger ledger)
    {
        zdo.SetOwner(global::ZDOMan.GetSessionID());
        string value = ledger.Encode();
        if (zdo.GetString(LedgerKey, "") != value) zdo.Set(LedgerKey, value);
        if (zdo.GetInt(BalanceKey, -1) != ledger.Balance) zdo.Set(BalanceKey, ledger.Balance);
    }

    /// <summary>
    /// A missing entry counts as day 0. NumberStyles.None rejects signs and whitespace, so a value
    /// such as "-3" or " 7" throws instead of being read.
    /// </summary>
    static int RefillDay(global::ZDO zdo)
    {
        string value = AuthorityState.Read(zdo, "refill-day", "");
        if (value.Length == 0) return 0;
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int day) || day < 0)
            throw new InvalidDataException("Invalid authority refill day");
        return day;
    }

    internal static bool Refill()
    {
        // Does nothing and reports no message unless it is the server and the environment, scene,
        // ZDO manager and settings all exist.
        if (global::ZNet.instance == null || !global::ZNet.instance.IsServer() || !global::EnvMan.instance || !global::ZNetScene.instance || global::ZDOMan.instance == null || Plugin.Settings == null) return false;
        bool showMessage = false;
        int day = global::EnvMan.instance.GetCurrentDay();
        Trading.RefillTiming.SetDay(day);
        // Caches, per prefab hash, the prefab name and the purse trader name, or "" for
        // non-traders. Many ZDOs of one prefab then cost a single prefab lookup and HasPurse
        // check.
        Dictionary<int, (string Prefab, string Trader)> prefabs = new();
        foreach (global::ZDO zdo in global::ZDOMan.instance.m_objectsByID.Values.Where(zdo => zdo != null))
        {
            Trading.RefillTiming.Scanned();
            int prefabHash = zdo.GetPrefab();
            if (!prefabs.TryGetValue(prefabHash, out var identity))
            {
                string prefab = global::ZNetScene.instance.GetPrefab(prefabHash)?.name;
                string normalized = TraderNames.Normalize(prefab);
                identity = (prefab, !string.IsNullOrEmpty(prefab) && HasPurse(normalized) ? normalized : "");
                prefabs.Add(prefabHash, identity);
            }
            if (identity.Trader.Length == 0) continue;
            var trader = identity.Trader;
            PurseRules rules = Rules(trader);
            if (!rules.Enabled) continue;
            Trading.RefillTiming.Trader();
            var ledger = ReadLedger(zdo, PurseRefill.Initial(rules));
            // Ledgers with a pending transaction are left alone and reconsidered on a later pass.
            if (ledger.Pending) continue;
            int oldBalance = ledger.Balance;
            // Both checks must pass: PurseRefill must produce a target for the old balance, the
            // last refill day and today, and the ledger must accept it.
            if (PurseRefill.TryReplenish(oldBalance, RefillDay(zdo), day, rules, out int target)
                && ledger.Refill(target))
            {
                // The refill day is stored before the ledger is written, so the next pass compares
                // against today.
                AuthorityState.Write(zdo, "refill-day", day.ToString(CultureInfo.InvariantCulture));
                WriteLedger(zdo, ledger);
                zdo.Set(DayKey, day);
                Trading.RefillTiming.Refilled();
                // A message is shown if any refilled trader's policy, or the global default, asks
                // for one.
                showMessage |= TraderPolicies.Get(BarterSettings.Purse.ReplenishMessage, trader,
                    Plugin.Settings.Get<bool>(BarterSettings.Purse.ReplenishMessage));
                Plugin.Log?.Verbose($"{identity.Prefab} balance updated {oldBalance} -> {target}");
            }
        }
        return showMessage;
    }
}
