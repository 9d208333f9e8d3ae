/*
 * Keeps buyback offers in a ZDO and checks the buyback and repair services, using
 * TradeItemSnapshot to turn item stacks into base64 strings that are compared as text. A store
 * sale that passes CanCapture is recorded by Finish as an offer that stays live until the next
 * in-game day. Validate checks a later buyback request for that offer, ReserveBuyback holds the
 * offer under the request token, and Finish then removes the offer or releases it depending on
 * success. Every change reads the whole row list, edits it and writes it back, and writing is only
 * allowed on the server.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalraRia.Barter.Trading;

namespace ZalraRia.Barter.Runtime;

/// <summary>
/// One escrowed sale that its Actor may buy back; ReservedBy holds the token of a buyback in
/// progress and is empty while the offer is free.
/// </summary>
internal sealed class BuybackOffer
{
    internal string Id = "", Actor = "", Label = "", Currency = "", Snapshot = "", ReservedBy = "";
    /// <summary>
    /// Expires is an in-game day number, and the offer counts as live while it is greater than the
    /// current Day.
    /// </summary>
    internal int Amount, Price, Expires;
}

internal static class TradeFeatures
{
    private static readonly int Key = "cyribex.barter.escrow.v1".GetStableHashCode();
    /// <summary>
    /// Current in-game day, or 0 when no environment manager exists.
    /// </summary>
    internal static int Day => EnvMan.instance == null ? 0 : EnvMan.instance.GetCurrentDay();
    /// <summary>
    /// Parses the stored offer list, returning an empty list for a null ZDO or an empty value and
    /// throwing on any bound, version or layout problem, so malformed state never produces partial
    /// rows.
    /// </summary>
    internal static List<BuybackOffer> Read(ZDO zdo)
    {
        var encoded = zdo == null ? "" : AuthorityState.Read(zdo, "escrow", zdo.GetString(Key));
        var result = new List<BuybackOffer>();
        if (encoded.Length == 0)
            return result;
        if (encoded.Length > AuthenticatedStateStore.MaximumValueLength)
            throw new InvalidDataException("Escrow storage bound");
        using var stream = new MemoryStream(Convert.FromBase64String(encoded));
        using var reader = new BinaryReader(stream);
        // Version 1 rows lack the ReservedBy field and load with it empty; version 2 appends it to
        // each row.
        var version = reader.ReadInt32();
        if (version != 1 && version != 2)
            throw new InvalidDataException("Escrow version");
        var count = reader.ReadInt32();
        // The cap of 64 rows matches the limit CanCapture enforces before an offer is added.
        if (count < 0 || count > 64)
            throw new InvalidDataException("Escrow count");
        for (var i = 0; i < count; i++)
        {
            var offer = new BuybackOffer { Id = reader.ReadString(), Actor = reader.ReadString(), Label = reader.ReadString(), Currency = reader.ReadString(), Snapshot = reader.ReadString(), Amount = reader.ReadInt32(), Price = reader.ReadInt32(), Expires = reader.ReadInt32() };
            if (version == 2) offer.ReservedBy = reader.ReadString();
            // Rows must carry a positive amount and price; Expires is not range-checked.
            if (offer.ReservedBy.Length > 128 || offer.Id.Length > 128 || offer.Actor.Length > 128 || offer.Label.Length > 256 || offer.Currency.Length > 128 || offer.Snapshot.Length > 65_536 || offer.Amount <= 0 || offer.Price <= 0)
                throw new InvalidDataException("Escrow row");
            result.Add(offer);
        }
        // Leftover bytes after the last row mean the count and the payload disagree, so the whole
        // value is rejected.
        if (stream.Position != stream.Length)
            throw new InvalidDataException("Escrow trailing data");
        return result;
    }
    /// <summary>
    /// Always serializes in the version 2 layout, so a version 1 value is upgraded on its next
    /// write; it throws before storing anything when not running on the server or when the base64
    /// result exceeds the store's value limit.
    /// </summary>
    private static void Write(ZDO zdo, List<BuybackOffer> rows)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
            throw new InvalidOperationException("Authority only");
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(2); writer.Write(rows.Count);
        foreach (var row in rows)
        {
            writer.Write(row.Id); writer.Write(row.Actor); writer.Write(row.Label); writer.Write(row.Currency); writer.Write(row.Snapshot);
            writer.Write(row.Amount); writer.Write(row.Price); writer.Write(row.Expires); writer.Write(row.ReservedBy);
        }
        var encoded = Convert.ToBase64String(stream.ToArray());
        if (encoded.Length > AuthenticatedStateStore.MaximumValueLength)
            throw new InvalidDataException("Escrow full");
        AuthorityState.Write(zdo, "escrow", encoded);
        zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.Set(Key, encoded);
    }
    /// <summary>
    /// Approves only buyback and repair requests, and only when inventoryVerified is set; delta is
    /// set to the request price when that price is paid in the trader's own currency and a purse
    /// applies, otherwise it stays 0.
    /// </summary>
    internal static bool Validate(string actor, TradeRequest request, Trader trader, ZDO zdo, out long delta, bool inventoryVerified = false)
    {
        delta = 0;
        if (!inventoryVerified)
            return false;
        var name = TradeWorld.TraderName(trader);
        if (request.Service == TradeService.Buyback)
        {
            if (!request.Buy || !Plugin.Settings.GetFor(Config.BarterSettings.Services.BuybackEnabled, name))
                return false;
            // The offer must belong to this actor, still be live and be unreserved, so one offer
            // cannot be bought back twice at the same time.
            var row = Read(zdo).FirstOrDefault(r => r.Id == request.Receipt && r.Actor == actor && r.Expires > Day && r.ReservedBy.Length == 0);
            // Every stored field must equal the request's, so amount, price and currency cannot be
            // altered; Matches then checks prefab, quality and total amount against the snapshot
            // itself.
            if (row == null || request.Snapshot != row.Snapshot || request.Amount != row.Amount || request.Price != row.Price || request.Currency != row.Currency || !TradeItemSnapshot.Matches(request))
                return false;
            if (TradeItemSnapshot.Decode(request.Snapshot).Any(i => i.Item.m_equipped))
                return false;
        }
        else if (request.Service == TradeService.Repair)
        {
            // Each decoded stack has an amount of at least 1, so Matches with Amount 1 forces
            // exactly one stack of 1, which lets Single below succeed.
            if (!request.Buy || !Plugin.Settings.GetFor(Config.BarterSettings.Services.RepairEnabled, name) ||
                request.Amount != 1 || request.LotSize != 1 || !TradeItemSnapshot.Matches(request))
                return false;
            var item = TradeItemSnapshot.Decode(request.Snapshot).Single().Item;
            var currency = Currencies.OfTrader(name);
            // The price is recomputed from the trader's base price, the item's quality and
            // durability and the purse buy factor; the request fails if RepairPrice refuses or the
            // recomputed price differs.
            if (!item.m_shared.m_useDurability || !item.m_shared.m_canBeReparied || item.m_stack != 1 || currency == null ||
                request.Currency != Utils.GetPrefabName(currency.gameObject) ||
                !Trading.ServiceRules.RepairPrice(Plugin.Settings.GetFor(Config.BarterSettings.Services.RepairBasePrice, name),
                    item.m_quality, item.m_durability, item.GetMaxDurability(), Purses.BuyFactor(trader, zdo), out var price) ||
                price != request.Price)
                return false;
        }
        else
        {
            return false;
        }
        var money = Currencies.OfTrader(name);
        if (money != null && Purses.Applies(trader) && request.Currency == Utils.GetPrefabName(money.gameObject))
            delta = request.Price;
        return true;
    }
    /// <summary>
    /// Requests that are not Store sales with a snapshot need no escrow and pass; a sale with a
    /// snapshot is refused when the snapshot disagrees with the request, holds equipped items,
    /// buyback is off for the trader, or storage would pass its bounds.
    /// </summary>
    internal static bool CanCapture(TradeRequest request, Trader trader, ZDO zdo)
    {
        if (request.Service != TradeService.Store || request.Buy || request.Snapshot.Length == 0) return true;
        if (!TradeItemSnapshot.Matches(request)) return false;
        if (TradeItemSnapshot.Decode(request.Snapshot).Any(i => i.Item.m_equipped)) return false;
        if (!Plugin.Settings.GetFor(Config.BarterSettings.Services.BuybackEnabled, TradeWorld.TraderName(trader))) return false;
        // Live rows are the unexpired or reserved ones, the same set Finish keeps when it prunes.
        // Example: 63 live rows whose snapshots total 690,000 characters admit a 9,000-character
        // snapshot (699,000) but not a 10,000-character one (700,000).
        var rows = Read(zdo).Where(r => r.Expires > Day || r.ReservedBy.Length > 0).ToList();
        return rows.Count < 64 && rows.Sum(r => (long)r.Snapshot.Length) + request.Snapshot.Length < 700_000L;
    }
    /// <summary>
    /// On a successful buyback the offer is removed, and on a failed one its reservation is
    /// released. A successful Store sale with a snapshot adds an offer keyed by the request token
    /// unless that Id already exists. No other case writes anything.
    /// </summary>
    internal static void Finish(string actor, TradeRequest request, bool success, ZDO zdo, bool inventoryVerified = false)
    {
        if (!inventoryVerified)
            return;
        var rows = Read(zdo);
        if (request.Service == TradeService.Buyback)
        {
            // Only the row reserved under this request's token is touched, so this call cannot
            // complete or release a different buyback that is in flight.
            if (success) rows.RemoveAll(r => r.Id == request.Receipt && r.Actor == actor && r.ReservedBy == request.Token);
            else foreach (var row in rows) if (row.Id == request.Receipt && row.Actor == actor && row.ReservedBy == request.Token) row.ReservedBy = "";
        }
        else if (success && request.Service == TradeService.Store && !request.Buy && request.Snapshot.Length > 0 && rows.All(r => r.Id != request.Token))
        {
            // Expired unreserved rows are pruned only when an offer is added, leaving the same
            // live set CanCapture counted.
            rows.RemoveAll(r => r.Expires <= Day && r.ReservedBy.Length == 0);
            // Day + 1 keeps the offer live for the rest of the current day: an offer stored on day
            // 10 expires at 11, and Validate accepts it only while Day is 10.
            rows.Add(new BuybackOffer { Id = request.Token, Actor = actor, Label = request.Prefab, Currency = request.Currency, Snapshot = request.Snapshot, Amount = request.Amount, Price = request.Price, Expires = Day + 1 });
        }
        else return;
        Write(zdo, rows);
    }
    /// <summary>
    /// Single throws when there is no matching free row or more than one, so this must follow a
    /// Validate that found the row free and must come before the Finish that matches on the same
    /// token.
    /// </summary>
    internal static void ReserveBuyback(string actor, TradeRequest request, ZDO zdo)
    {
        var rows = Read(zdo);
        rows.Single(r => r.Id == request.Receipt && r.Actor == actor && r.ReservedBy.Length == 0).ReservedBy = request.Token;
        Write(zdo, rows);
    }
}

/// <summary>
/// Converts item stacks to and from a bounded base64 form whose text equality serves as item
/// equality for MatchesInventory and Validate.
/// </summary>
internal static class TradeItemSnapshot
{
    private const byte Version = 2;
    /// <summary>
    /// Writes a version byte and the stack count, then for each stack the prefab name, the taken
    /// amount and the full item state; custom data is sorted by ordinal key so that equal
    /// dictionaries encode to the same string whatever their insertion order.
    /// </summary>
    internal static string Encode(IReadOnlyList<SafeTradeInventory.Take> items)
    {
        if (items == null || items.Count == 0 || items.Count > 64)
            throw new InvalidDataException("Invalid item count");
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Version);
        writer.Write(items.Count);
        foreach (var take in items)
        {
            var item = take.Item;
            if (item == null || take.Amount <= 0 || take.Amount > item.m_stack || item.m_customData.Count > 256)
                throw new InvalidDataException("Invalid stack");
            // The taken amount goes where Decode reads m_stack, so a decoded item's stack is the
            // amount taken rather than the size of the source stack.
            writer.Write(TradeWorld.PrefabName(item)); writer.Write(take.Amount); writer.Write(item.m_quality);
            writer.Write(item.m_variant); writer.Write(item.m_durability); writer.Write(item.m_worldLevel);
            writer.Write(item.m_equipped); writer.Write(item.m_pickedUp); writer.Write(item.m_cheated);
            writer.Write(item.m_crafterID); writer.Write(item.m_crafterName ?? "");
            writer.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if (pair.Key.Length > 1_024 || pair.Value == null || pair.Value.Length > 16_384)
                    throw new InvalidDataException("Invalid item metadata");
                writer.Write(pair.Key); writer.Write(pair.Value);
            }
            // The stream limit is checked after each stack; 24,576 bytes base64-encode to exactly
            // 32,768 characters, the longest input Decode accepts.
            if (stream.Length > 24 * 1_024)
                throw new InvalidDataException("Item metadata exceeds escrow bound");
        }
        var encoded = Convert.ToBase64String(stream.ToArray());
        if (encoded.Length > 32_768)
            throw new InvalidDataException("Item metadata exceeds escrow bound");
        return encoded;
    }
    /// <summary>
    /// Rebuilds items by cloning each named prefab's item data and overlaying the stored state. It
    /// rejects unknown prefabs, stack or quality outside the prefab's limits, non-finite or
    /// negative durability, duplicate metadata keys and trailing bytes.
    /// </summary>
    internal static IReadOnlyList<SafeTradeInventory.Take> Decode(string encoded)
    {
        if (string.IsNullOrEmpty(encoded) || encoded.Length > 32_768)
            throw new InvalidDataException("Invalid escrow snapshot");
        var items = new List<SafeTradeInventory.Take>();
        using var stream = new MemoryStream(Convert.FromBase64String(encoded));
        using var reader = new BinaryReader(stream);
        var version = reader.ReadByte();
        // Version 1 payloads must carry three zero bytes after the version byte, and these are
        // consumed before the count.
        if (version == 1)
        {
            if (reader.ReadByte() != 0 || reader.ReadByte() != 0 || reader.ReadByte() != 0)
                throw new InvalidDataException("Unsupported snapshot version");
        }
        else if (version != Version)
            throw new InvalidDataException("Unsupported snapshot version");
        var count = reader.ReadInt32();
        if (count <= 0 || count > 64)
            throw new InvalidDataException("Invalid item count");
        for (var i = 0; i < count; i++)
        {
            var prefab = reader.ReadString();
            if (prefab.Length == 0 || prefab.Length > 128)
                throw new InvalidDataException("Invalid prefab");
            var prefabComponent = TradeWorld.Item(prefab);
            if (prefabComponent == null)
                throw new InvalidDataException("Missing item prefab");
            // Cloning the prefab's data gives the item its shared definition, which the stack and
            // quality limits below are checked against.
            var item = prefabComponent.m_itemData.Clone();
            item.m_dropPrefab = prefabComponent.gameObject;
            item.m_stack = reader.ReadInt32(); item.m_quality = reader.ReadInt32(); item.m_variant = reader.ReadInt32();
            item.m_durability = reader.ReadSingle(); item.m_worldLevel = reader.ReadInt32();
            item.m_equipped = reader.ReadBoolean(); item.m_pickedUp = reader.ReadBoolean(); item.m_cheated = reader.ReadBoolean();
            item.m_crafterID = reader.ReadInt64(); item.m_crafterName = reader.ReadString();
            var metadata = reader.ReadInt32();
            if (metadata < 0 || metadata > 256 || item.m_crafterName.Length > 1_024 || item.m_variant < 0 ||
                item.m_stack <= 0 || item.m_stack > item.m_shared.m_maxStackSize || item.m_quality <= 0 || item.m_quality > item.m_shared.m_maxQuality ||
                float.IsNaN(item.m_durability) || float.IsInfinity(item.m_durability) || item.m_durability < 0)
                throw new InvalidDataException("Invalid item state");
            item.m_customData = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var pair = 0; pair < metadata; pair++)
            {
                var key = reader.ReadString(); var value = reader.ReadString();
                if (key.Length > 1_024 || value.Length > 16_384 || item.m_customData.ContainsKey(key))
                    throw new InvalidDataException("Invalid item metadata");
                item.m_customData.Add(key, value);
            }
            items.Add(new SafeTradeInventory.Take(item, item.m_stack));
        }
        if (stream.Position != stream.Length)
            throw new InvalidDataException("Snapshot trailing bytes");
        return items;
    }
    /// <summary>
    /// Every stack must be of the request's prefab and quality, and the amounts must add up to
    /// Amount; for example, stacks of 3 and 2 match Amount 5, and an undecodable snapshot yields
    /// false.
    /// </summary>
    internal static bool Matches(TradeRequest request)
    {
        try
        {
            var items = Decode(request.Snapshot);
            return items.Sum(i => (long)i.Amount) == request.Amount &&
                items.All(i => TradeWorld.PrefabName(i.Item) == request.Prefab && i.Item.m_quality == request.Quality);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
