namespace ZalraRia.Barter.Runtime;

/// <summary>How a guarded inventory exchange ended.</summary>
internal enum ExchangeResult
{
    /// <summary>
    /// Members take the values 0 to 3 in declared order.
    /// </summary>
    Completed,
    RolledBack,
    Unresolved,
    InventoryHeld
}
