/*
 * Stores settlement receipts on a ZDO, one field per token named "receipt-" plus the token, each
 * holding base64-encoded binary. Read parses and validates a receipt, and Save always writes the
 * current layout. FinalizePrevious settles the receipt for the ledger's last token once the ledger
 * is no longer pending, choosing a final state from the ledger's flags. Rotate prunes applied
 * receipts from other epochs. It runs once per ZDO per epoch and tracks this in a static map that
 * empties whenever the epoch changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalraRia.Barter.Trading;
using Jotunn.Extensions;

namespace ZalraRia.Barter.Runtime;

internal sealed class AuthorityReceipt
{
    internal string Actor = "";
    internal string Fingerprint = "";
    internal string Epoch = "";
    internal byte State;
    internal bool Applied, CharacterConsumed;
    // A world may contain many merchants. Process-local purse relocations are therefore rotated
    // per ZDO, not by one global high-water mark that could orphan another merchant's receipt.
    static readonly Dictionary<ZDOID, string> rotated = new();
    /// <summary>
    /// The epoch that the rotated map belongs to. A call with a different epoch clears the map, so
    /// every ZDO is pruned again under the new epoch.
    /// </summary>
    static string rotationEpoch = "";

    internal static void Rotate(ZDO zdo, PurseLedger ledger, string epoch)
    {
        if (rotationEpoch != epoch)
        {
            rotated.Clear();
            rotationEpoch = epoch;
        }
        // Already pruned for this epoch, so skip the field scan.
        if (rotated.TryGetValue(zdo.m_uid, out var recorded) && recorded == epoch) return;

        foreach (string key in AuthorityState.Fields(zdo, "receipt-"))
        {
            string token = key.Substring("receipt-".Length);
            // The receipt for the ledger's own token is kept whatever its epoch.
            if (token == ledger.Token) continue;
            AuthorityReceipt? retained = Read(zdo, token);
            // Only applied receipts stamped with another epoch are removed; unapplied ones stay.
            // If Read throws on a malformed field, the ZDO is not recorded at the end, so the next
            // call scans it again.
            if (retained is not null && retained.Applied && retained.Epoch != epoch)
                AuthorityState.Remove(zdo, key);
        }
        rotated[zdo.m_uid] = epoch;
    }

    internal static void FinalizePrevious(ZDO zdo, PurseLedger ledger)
    {
        // Nothing to settle while a settlement is pending or before any token exists.
        if (ledger.Pending || ledger.Token.Length == 0) return;
        AuthorityReceipt? receipt = Read(zdo, ledger.Token);
        if (receipt is null || receipt.Applied) return;
        // A receipt whose actor or fingerprint differs from the ledger is refused instead of
        // overwritten.
        if (receipt.Actor != ledger.Actor || receipt.Fingerprint != ledger.Fingerprint)
            throw new InvalidDataException("Prior settlement receipt mismatch");
        // Quarantined gives 4 whatever the stored state. Otherwise a stored 5 or 6 is kept.
        // Otherwise committed gives 1 and anything else gives 2. Example: not quarantined, stored
        // 3, committed gives 1.
        receipt.State = ledger.Quarantined ? (byte)4 :
            receipt.State is 5 or 6 ? receipt.State : ledger.Committed ? (byte)1 : (byte)2;
        receipt.Applied = true;
        receipt.Save(zdo, ledger.Token);
    }

    internal static AuthorityReceipt? Read(ZDO zdo, string token)
    {
        string text = AuthorityState.Read(zdo, "receipt-" + token, "");
        if (text.Length == 0) return null;
        using MemoryStream memory = new(Convert.FromBase64String(text));
        using BinaryReader reader = new(memory);
        byte version = reader.ReadByte();
        // Layouts 1 and 2 are accepted. Layout 1 lacks Epoch and CharacterConsumed.
        if (version is not 1 and not 2) throw new InvalidDataException("Receipt version");
        AuthorityReceipt receipt = new() { Actor = reader.ReadString(), Fingerprint = reader.ReadString(),
            State = reader.ReadByte(), Applied = reader.ReadBoolean() };
        // For layout 1, Epoch stays empty and CharacterConsumed is derived from State being 1 or
        // 5.
        if (version >= 2)
        {
            receipt.Epoch = reader.ReadString();
            receipt.CharacterConsumed = reader.ReadBoolean();
        }
        else receipt.CharacterConsumed = receipt.State is 1 or 5;
        // Trailing bytes are rejected by the position check, as are out-of-range lengths and any
        // State above 6.
        if (receipt.Actor.Length is 0 or > 128 || receipt.Fingerprint.Length != 44 ||
            receipt.Epoch.Length > 128 || receipt.State > 6 || memory.Position != memory.Length)
            throw new InvalidDataException("Receipt state");
        return receipt;
    }

    internal void Save(ZDO zdo, string token)
    {
        using MemoryStream memory = new();
        using BinaryWriter writer = new(memory);
        // Always writes layout 2, so a layout-1 receipt that is read and saved again comes back
        // upgraded.
        writer.Write((byte)2);
        writer.Write(Actor); writer.Write(Fingerprint); writer.Write(State); writer.Write(Applied);
        writer.Write(Epoch); writer.Write(CharacterConsumed);
        AuthorityState.Write(zdo, "receipt-" + token, Convert.ToBase64String(memory.ToArray()));
    }
}
