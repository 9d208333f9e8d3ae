using System;

namespace ZalraRia.Barter.Trading;

/// <summary>
/// When a trade's outcome may be reported to the authority: only once it is known, one report
/// in flight at a time, retried with back-off (2 s doubling to 60 s) until acknowledged.
/// </summary>
public sealed class TradeRecovery
{
    private readonly long world;
    private readonly string actor;
    private bool inFlight, acknowledged, suspended, backOff;
    /// <summary>
    /// A retryAt of negative infinity lets the first report go at once.
    /// </summary>
    private double delay, retryAt = double.NegativeInfinity;

    public TradeRecovery(long world, string actor) => (this.world, this.actor) = (world, actor ?? "");

    /// <summary>Whether the exchange landed; null while unknown.</summary>
    public bool? Outcome { get; private set; }

    /// <summary>The inventory may be changing: the outcome is unknown.</summary>
    public void InventoryStarting() => Outcome = null;

    /// <summary>The inventory settled: the outcome is known and ready to report.</summary>
    public void InventoryFinished(bool success) => Outcome = success;

    /// <summary>The reservation ended without a permit: the inventory never changed.</summary>
    public void ReservationEnded() => Outcome = false;

    /// <summary>True (once per reply) when this world and actor should report the known outcome now.</summary>
    public bool TryDispatch(long world, string actor, double now)
    {
        // Nothing is sent for another world or actor, while the outcome is unknown or a report is
        // in flight, or after acknowledgement or suspension.
        if (world != this.world || actor != this.actor || Outcome is null || inFlight || suspended || acknowledged)
            return false;
        // The wait after a refusal is counted from the first dispatch attempt that follows the
        // reply.
        if (backOff) { backOff = false; retryAt = now + delay; }
        if (now < retryAt) return false;
        inFlight = true;
        return true;
    }

    /// <summary>The report's reply: acknowledged ends the reports, otherwise one is retried later.</summary>
    public void Reply(bool acknowledged)
    {
        inFlight = false;
        if (acknowledged) { this.acknowledged = true; return; }
        // Delays run 2, 4, 8, 16, 32 and then stay at 60 seconds.
        delay = delay <= 0 ? 2d : Math.Min(60d, delay * 2d);
        backOff = true;
    }

    /// <summary>No more reports until a new state replaces this one.</summary>
    public void Suspend() => suspended = true;

    /// <summary>The journal proves the exchange landed: it recorded exactly this inventory after it.</summary>
    public static bool CanConfirm(JournalEntry entry, string inventory) =>
        entry != null && entry.Consumed && !string.IsNullOrEmpty(entry.AfterInventory) && entry.AfterInventory == inventory;
}
