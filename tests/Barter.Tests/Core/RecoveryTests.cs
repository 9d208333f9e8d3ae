/*
 * Tests the on-disk trade journal and the recovery gate for trades whose outcome is open.
 * TradeJournal keeps one record per token in a folder and reads them all back. It throws on
 * damaged bytes, on a record filed under another token's name and on a token holding path
 * characters. TradeRecovery decides when a recovery request may be sent. It waits for the
 * inventory check and must match world and actor. It allows one request in flight and backs off
 * after a failed reply. It sends no more after success or suspension.
 */
using System;
using System.IO;
using System.Linq;
using ZalraRia.Barter.Trading;
using Xunit;

namespace ZalraRia.Barter.Tests.Core;

public class RecoveryTests
{
    [Fact]
    public void Journal_survives_a_reload_detects_damage_and_removes()
    {
        using var dir = new TempFolder();
        string folder = Path.Combine(dir.Path, "Barter.Recovery");
        var entry = new JournalEntry { Token = "abc123", World = 7, Actor = "42", Request = new byte[] { 1, 2, 3 } };
        new TradeJournal(folder).Save(entry);
        entry.Phase = 2; entry.Consumed = true; entry.BeforeInventory = "before"; entry.AfterInventory = "after";
        // Saving the same token again replaces the record, which Read().Single() below relies on.
        new TradeJournal(folder).Save(entry);

        JournalEntry read = new TradeJournal(folder).Read().Single();
        Assert.Equal(("abc123", 7L, "42", "before", "after", (byte)2, true),
            (read.Token, read.World, read.Actor, read.BeforeInventory, read.AfterInventory, read.Phase, read.Consumed));
        Assert.Equal(new byte[] { 1, 2, 3 }, read.Request);
        // A token that would climb out of the folder is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => new TradeJournal(folder).Save(new JournalEntry { Token = "../x" }));

        string path = Directory.GetFiles(folder).Single();
        byte[] bytes = File.ReadAllBytes(path);
        // One bit flipped near the end of the file must fail the integrity check on Read.
        bytes[^3] ^= 0x40;
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => new TradeJournal(folder).Read());

        new TradeJournal(folder).Save(entry);
        // The copy holds a valid record whose stored token, abc123, differs from its file name,
        // other.
        File.Copy(path, Path.Combine(folder, "other.trade"));
        Assert.Throws<InvalidDataException>(() => new TradeJournal(folder).Read()); // a record under another token's name

        File.Delete(Path.Combine(folder, "other.trade"));
        // After Remove the folder reads as empty, and a folder that does not exist also reads as
        // empty rather than throwing.
        new TradeJournal(folder).Remove("abc123", true);
        Assert.Empty(new TradeJournal(folder).Read());
        Assert.Empty(new TradeJournal(Path.Combine(dir.Path, "none")).Read());
    }

    [Fact]
    public void Recovery_dispatches_once_retries_after_failure_and_confirms_from_the_journal()
    {
        var recovery = new TradeRecovery(7, "42");
        // Between InventoryStarting and InventoryFinished the trade's effect is unknown, so
        // nothing may dispatch.
        recovery.InventoryStarting();
        Assert.False(recovery.TryDispatch(7, "42", 0));  // outcome unknown
        recovery.InventoryFinished(true);
        Assert.False(recovery.TryDispatch(8, "42", 0));  // another world
        Assert.True(recovery.TryDispatch(7, "42", 0));
        Assert.False(recovery.TryDispatch(7, "42", 1));  // already in flight
        recovery.Reply(false);
        // The reply failed at t = 1, so the next try is due at 1 + 2 = 3: 2.9 is refused and 3.1
        // goes.
        Assert.False(recovery.TryDispatch(7, "42", 1));  // back-off starts: 2 s
        Assert.False(recovery.TryDispatch(7, "42", 2.9));
        Assert.True(recovery.TryDispatch(7, "42", 3.1));
        recovery.Reply(true);
        Assert.False(recovery.TryDispatch(7, "42", 100));

        var ended = new TradeRecovery(7, "42");
        // ReservationEnded leaves Outcome false, and Suspend then blocks any dispatch.
        ended.ReservationEnded();
        Assert.False(ended.Outcome);
        ended.Suspend();
        Assert.False(ended.TryDispatch(7, "42", 0));

        // Confirming from the journal needs both a consumed entry and a current inventory
        // identical to the recorded after-state.
        var entry = new JournalEntry { Consumed = true, AfterInventory = "inv" };
        Assert.True(TradeRecovery.CanConfirm(entry, "inv"));
        Assert.False(TradeRecovery.CanConfirm(entry, "changed"));
        entry.Consumed = false;
        Assert.False(TradeRecovery.CanConfirm(entry, "inv"));
    }
}
