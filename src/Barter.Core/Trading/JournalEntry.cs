namespace ZalraRia.Barter.Trading;

/// <summary>One trade's recovery record, kept on disk until its outcome is settled.</summary>
public sealed class JournalEntry
{
    /// <summary>
    /// The record's file name stem. Save and Remove throw unless it is 1 to 128 letters, digits,
    /// '-' or '_', and Read rejects a record whose token differs from its file name.
    /// </summary>
    public string Token { get; set; } = "";
    public long World { get; set; }
    public string Actor { get; set; } = "";
    /// <summary>The encoded trade request.</summary>
    public byte[] Request { get; set; } = System.Array.Empty<byte>();
    /// <summary>The inventory before the exchange (base64), "" until it starts.</summary>
    public string BeforeInventory { get; set; } = "";
    /// <summary>The inventory after a completed exchange (base64), "" until then.</summary>
    public string AfterInventory { get; set; } = "";
    /// <summary>0 reserved, 1 inventory starting, 2 inventory done, 3 rolled back.</summary>
    public byte Phase { get; set; }
    /// <summary>The exchange completed and <see cref="AfterInventory"/> holds its result.</summary>
    public bool Consumed { get; set; }
}
