/*
 * Tests the trader purse ledger and the authenticated per-world state store. The ledger test takes
 * one PurseLedger through its reservations. A payout (negative delta) leaves the balance at once,
 * and income is added only when Finish commits. A second caller is refused while a reservation is
 * open, and a reservation left open 120 seconds quarantines the ledger. The store tests write and
 * read records keyed by world number, trader and name. They also recover a pending write left by a
 * crash, reject a changed byte and import a legacy folder's records into a new root.
 */
using System;
using System.IO;
using System.Linq;
using ZalraRia.Barter.Trading;
using Xunit;

namespace ZalraRia.Barter.Tests.Core;

public class LedgerAndStoreTests
{
    [Fact]
    public void Ledger_reserves_settles_refuses_and_quarantines()
    {
        // Reserve takes the reserving party and the trade token first, then a signed delta whose
        // sign sets whether the purse pays out or receives.
        var ledger = new PurseLedger(100);
        Assert.True(ledger.Reserve("a", "t1", "e", "f", -40, out _));
        Assert.Equal(60, ledger.Balance); // a payout leaves the purse at once
        Assert.False(ledger.Reserve("b", "t2", "e", "f", 10, out string busy));
        Assert.Equal("TraderBusy", busy);
        // Finish with false rolls the reservation back, so the 40 paid out returns and 60 becomes
        // 100 again.
        Assert.True(ledger.Finish("a", "t1", "e", false, inventoryVerified: true));
        Assert.Equal(100, ledger.Balance); // rolled back

        Assert.True(ledger.Reserve("a", "t2", "e", "f", 25, out _));
        Assert.Equal(100, ledger.Balance); // income only on commit
        Assert.True(ledger.Finish("a", "t2", "e", true, inventoryVerified: true));
        Assert.Equal(125, ledger.Balance);

        // A payout of 200 exceeds the current 125, so Reserve refuses with the reason TraderPoor.
        Assert.False(ledger.Reserve("a", "t3", "e", "f", -200, out string poor));
        Assert.Equal("TraderPoor", poor);

        Assert.True(ledger.Reserve("a", "t4", "e", "f", -5, out _));
        // The boundary is exact: 119 seconds after ReservedAt the reservation is still live and
        // 120 expires it. After that, Finish on the same token returns false even when asked to
        // commit.
        Assert.False(ledger.QuarantineExpired(ledger.ReservedAt + 119));
        Assert.True(ledger.QuarantineExpired(ledger.ReservedAt + 120));
        Assert.False(ledger.Finish("a", "t4", "e", true, inventoryVerified: true));
        Assert.True(ledger.Quarantined);
    }

    [Fact]
    public void Ledger_round_trips_and_refuses_oversize_or_invalid_state()
    {
        var ledger = new PurseLedger(50);
        ledger.Reserve("a", "t", "e", "f", -20, out _);
        PurseLedger copy = PurseLedger.Decode(ledger.Encode());
        Assert.Equal((30, true, "t", -20L), (copy.Balance, copy.Pending, copy.Token, copy.Delta));

        // Both inputs must be refused: 5000 characters of valid base64 for being oversize, and a
        // true encoding with one extra byte appended. So Decode must consume exactly the encoded
        // length.
        Assert.Throws<InvalidDataException>(() => PurseLedger.Decode(new string('A', 5000)));
        byte[] extra = Convert.FromBase64String(ledger.Encode()).Append((byte)0).ToArray();
        Assert.Throws<InvalidDataException>(() => PurseLedger.Decode(Convert.ToBase64String(extra)));
    }

    /// <summary>
    /// The store keeps each world's records in a subfolder named by its number, so world 7 yields
    /// exactly one .state file here.
    /// </summary>
    static string StateFile(string root) =>
        Directory.GetFiles(Path.Combine(root, "7"), "*.state").Single();

    [Fact]
    public void Store_round_trips_refuses_tampering_and_promotes_a_pending_write()
    {
        using var dir = new TempFolder();
        new AuthenticatedStateStore(dir.Path).Write(7, "trader", "ledger", "v1");
        Assert.Equal("v1", new AuthenticatedStateStore(dir.Path).Read(7, "trader", "ledger"));

        string path = StateFile(dir.Path);
        byte[] v1 = File.ReadAllBytes(path);
        var store = new AuthenticatedStateStore(dir.Path);
        store.Write(7, "trader", "ledger", "v2");
        byte[] v2 = File.ReadAllBytes(path);

        // A crash after the new record was written, before it was promoted.
        File.Delete(path + ".backup");
        // The crash state is rebuilt with v1 in place, v2 beside it as .pending and no backup.
        // Read must then return v2, move it into the main file and remove the .pending copy.
        File.WriteAllBytes(path, v1);
        File.WriteAllBytes(path + ".pending", v2);
        Assert.Equal("v2", store.Read(7, "trader", "ledger"));
        Assert.False(File.Exists(path + ".pending"));
        Assert.Equal(v2, File.ReadAllBytes(path));

        // With no backup present, flipping the lowest bit of the last byte must make Read throw
        // InvalidDataException.
        File.Delete(path + ".backup");
        byte[] tampered = (byte[])v2.Clone();
        tampered[^1] ^= 1;
        File.WriteAllBytes(path, tampered);
        Assert.Throws<InvalidDataException>(() => store.Read(7, "trader", "ledger"));
    }

    [Fact]
    public void Store_imports_a_legacy_folder()
    {
        using var legacy = new TempFolder();
        using var current = new TempFolder();
        new AuthenticatedStateStore(legacy.Path).Write(7, "trader", "ledger", "old");
        var store = new AuthenticatedStateStore(current.Path);
        // ImportLocal copies world 7's records from the legacy root. The second read goes through
        // a fresh store to show the import reached disk, not only this instance.
        store.ImportLocal(7, legacy.Path);
        Assert.Equal("old", store.Read(7, "trader", "ledger"));
        Assert.Equal("old", new AuthenticatedStateStore(current.Path).Read(7, "trader", "ledger"));
    }
}
