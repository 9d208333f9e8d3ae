/*
 * Tracks one trader's purse balance with at most one reservation at a time, identified by actor,
 * token and epoch. Reserve takes a debit at once but holds a credit back. Finish or FinishReported
 * later settle the reservation as committed or rolled back, and QuarantineExpired parks one that
 * has waited too long. Encode and Decode carry the whole state as base64 of a versioned binary
 * layout.
 */
using System.IO;

namespace ZalraRia.Barter.Trading;

/// <summary>Network-independent purse and journal state extracted for tests.</summary>
public sealed class PurseLedger
{
    public PurseLedger(int initial) => Balance = System.Math.Max(initial, 0);

    public int Balance { get; private set; }
    public long Delta { get; private set; }
    public string Actor { get; private set; } = "";
    public string Token { get; private set; } = "";
    public string Epoch { get; private set; } = "";
    public string Fingerprint { get; private set; } = "";
    public bool Pending { get; private set; }
    public bool Committed { get; private set; }
    public bool Quarantined { get; private set; }
    public long ReservedAt { get; private set; }
    public bool Reserve(string actor, string token, string epoch,
        string fingerprint, long delta, out string reason)
    {
        reason = "InvalidReservation";
        // Delta is bounded to ±int.MaxValue, which excludes int.MinValue, so every later int cast
        // and negation fits.
        if (string.IsNullOrEmpty(actor) || string.IsNullOrEmpty(token) ||
            string.IsNullOrEmpty(epoch) || string.IsNullOrEmpty(fingerprint) ||
            delta < -int.MaxValue || delta > int.MaxValue) return false;
        // A repeat of the same reservation succeeds only while it is still pending with the same
        // fingerprint and delta. Any other repeat reports AlreadyFinished.
        if (Actor == actor && Token == token && Epoch == epoch)
        {
            reason = Pending && Fingerprint == fingerprint && Delta == delta
                ? "Reserved" : "AlreadyFinished";
            return Pending && Fingerprint == fingerprint && Delta == delta;
        }
        if (Pending) { reason = "TraderBusy"; return false; }
        // Only a debit can make the purse poor and only a credit can overflow it. For example,
        // balance 50 with delta -80 gives -30 and fails as TraderPoor. The sums are computed in
        // long, so the overflow test itself can't wrap.
        if (Balance + System.Math.Min(delta, 0L) < 0) { reason = "TraderPoor"; return false; }
        if (Balance + System.Math.Max(delta, 0L) > int.MaxValue) { reason = "PurseOverflow"; return false; }
        (Actor, Token, Epoch, Fingerprint, Delta) = (actor, token, epoch, fingerprint, delta);
        // A debit is taken now; a credit waits for commit.
        Balance += (int)System.Math.Min(delta, 0L);
        Pending = true; Committed = false; Quarantined = false; ReservedAt = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        reason = "Reserved"; return true;
    }
    public bool Finish(string actor, string token, string epoch, bool committed,
        bool inventoryVerified = false)
    {
        // The inventory must be verified. After settlement, a repeat returns true only if it
        // reports the same outcome.
        if (!inventoryVerified || Quarantined || Actor != actor || Token != token || Epoch != epoch) return false;
        if (!Pending) return Committed == committed;
        Settle(committed);
        return true;
    }
    public bool FinishReported(string actor, string token, string epoch, bool committed)
    {
        // Unlike Finish, no verification flag is needed, and a repeat after settlement returns
        // true whatever outcome it reports.
        if (Quarantined || Actor != actor || Token != token || Epoch != epoch) return false;
        if (Pending) Settle(committed);
        return true;
    }
    private void Settle(bool committed)
    {
        // Example: delta -30 took the balance from 100 to 70 at reservation; rollback adds 30 back
        // to 100, and commit adds nothing. With delta +40, 40 is added only on commit.
        Balance += (int)(committed ? System.Math.Max(Delta, 0L) : -System.Math.Min(Delta, 0L));
        Pending = false;
        Committed = committed;
    }
    public bool QuarantineExpired(long now, int timeoutSeconds = 120)
    {
        // Example: reserved at 1000 with the default 120 seconds, time 1119 is not expired and
        // 1120 is. No settlement runs, so a debit stays deducted. Both finish methods refuse this
        // actor, token and epoch until a new Reserve clears the flag.
        if (!Pending || timeoutSeconds < 1 || now < ReservedAt || now - ReservedAt < timeoutSeconds) return false;
        Pending = false; Quarantined = true; return true;
    }
    public bool Refill(int next)
    {
        // A pending reservation owns the tentative balance and settlement path.
        if (Pending || next < 0) return false;
        // Reserve and Finish check only the actor, token and epoch, so a refill leaves a settled
        // outcome's repeat checks intact.
        Balance = next; return true;
    }
    public string Encode()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // Version 2 layout; Decode reads the fields in exactly this order.
        writer.Write(2); writer.Write(Balance); writer.Write(Actor); writer.Write(Token);
        writer.Write(Epoch); writer.Write(Fingerprint); writer.Write(Delta);
        writer.Write(Pending); writer.Write(Committed); writer.Write(Quarantined); writer.Write(ReservedAt);
        return System.Convert.ToBase64String(stream.ToArray());
    }
    public static PurseLedger Decode(string encoded)
    {
        // The 4096 limit applies to the base64 text, before decoding.
        if (encoded is null || encoded.Length > 4096) throw new InvalidDataException("Ledger exceeds bounds.");
        using var stream = new MemoryStream(System.Convert.FromBase64String(encoded));
        using var reader = new BinaryReader(stream);
        int version = reader.ReadInt32();
        // Version 1 carries no quarantine flag or reservation time, so those stay false and 0.
        if (version != 1 && version != 2) throw new InvalidDataException("Unsupported ledger version.");
        int balance = reader.ReadInt32();
        // The raw balance is validated below, because the constructor would clamp a negative value
        // to 0.
        var ledger = new PurseLedger(balance)
        {
            Actor = reader.ReadString(), Token = reader.ReadString(), Epoch = reader.ReadString(),
            Fingerprint = reader.ReadString(), Delta = reader.ReadInt64(),
            Pending = reader.ReadBoolean(), Committed = reader.ReadBoolean(),
        };
        if (version == 2) { ledger.Quarantined = reader.ReadBoolean(); ledger.ReservedAt = reader.ReadInt64(); }
        // Rejects states Reserve could never produce, such as a quarantined ledger still pending
        // or committed, as well as trailing bytes.
        if (balance < 0 || ledger.ReservedAt < 0 ||
            (ledger.Quarantined && (ledger.Pending || ledger.Committed)) ||
            ledger.Delta < -int.MaxValue || ledger.Delta > int.MaxValue ||
            (ledger.Pending && balance + System.Math.Abs(ledger.Delta) > int.MaxValue) ||
            ledger.Actor.Length > 128 || ledger.Token.Length > 128 ||
            ledger.Epoch.Length > 128 || ledger.Fingerprint.Length > 128 ||
            stream.Position != stream.Length ||
            (ledger.Pending && (ledger.Actor.Length == 0 || ledger.Token.Length == 0 ||
                ledger.Epoch.Length == 0 || ledger.Fingerprint.Length == 0))) throw new InvalidDataException("Invalid ledger state.");
        return ledger;
    }
}
