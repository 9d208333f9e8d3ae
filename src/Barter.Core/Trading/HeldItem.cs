using System;
using System.Collections.Generic;

namespace ZalraRia.Barter.Trading;

/// <summary>
/// Game-independent item facts. Ixnenor owns the authoritative inventory lookup,
/// conservation check and atomic mutation.
/// </summary>
public sealed class HeldItem
{
    /// <summary>
    /// Only id and prefab are rejected when null; stack, quality and max stack are stored without
    /// any range check.
    /// </summary>
    public HeldItem(object id, string prefab, int stack, int quality, int maxStack)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Prefab = prefab ?? throw new ArgumentNullException(nameof(prefab));
        Stack = stack;
        Quality = quality;
        MaxStack = maxStack;
    }

    /// <summary>
    /// Ixnenor's item.Id. Barter only round-trips this value; vanilla's legacy
    /// GUID-like inventory slot is deliberately not used as identity.
    /// </summary>
    public object Id { get; }
    public string Prefab { get; }
    public int Stack { get; }
    public int Quality { get; }
    public int MaxStack { get; }
}

/// <summary>Network-authoritative prices used when building a sale offer.</summary>
public sealed class SellSettings
{
    public SellSettings(float priceFactor, float qualityMultiplier)
    {
        PriceFactor = priceFactor;
        QualityMultiplier = qualityMultiplier;
    }
    public float PriceFactor { get; }
    public float QualityMultiplier { get; }
}

/// <summary>
/// One adjacent sale. Quantity-bearing kinds have app-owned opaque actions, so
/// the exact amount confirmed here is the amount executed later; no item shape
/// or source order is inferred by the game adapter.
/// </summary>
public sealed class SellOffer
{
    /// <summary>
    /// Filled only through AddSource; Sources exposes this same list read-only, so later additions
    /// show through it.
    /// </summary>
    private readonly System.Collections.Generic.List<object> sources = new();

    internal SellOffer(SellKind kind, string prefab, int stack, int amount,
        int quality, int pricePerItem, int price, string currency)
    {
        Kind = kind;
        Prefab = prefab;
        Stack = stack;
        Amount = amount;
        Quality = quality;
        PricePerItem = pricePerItem;
        Price = price;
        Currency = currency;
    }

    public SellKind Kind { get; }
    public string Prefab { get; }
    /// <summary>
    /// Stack, Amount and Price can change inside the assembly after construction, and Lots follows
    /// them.
    /// </summary>
    public int Stack { get; internal set; }
    public int Amount { get; internal set; }
    public int Quality { get; }
    public int PricePerItem { get; }
    public int Price { get; internal set; }
    public string Currency { get; }
    public System.Collections.Generic.IReadOnlyList<object> Sources => sources;
    /// <summary>
    /// Equipment is always one lot and Combined counts each unit. Other kinds count whole stacks:
    /// Amount 45 with Stack 20 gives 2, and the remainder is dropped. A Stack of zero or less
    /// divides by 1.
    /// </summary>
    public int Lots => Kind switch { SellKind.Equipment => 1, SellKind.Combined => Amount,
        _ => Amount / System.Math.Max(Stack, 1) };
    internal void AddSource(object source) => sources.Add(source);
}
