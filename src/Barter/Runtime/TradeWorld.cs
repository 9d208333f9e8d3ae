/*
 * Bridges barter's trading and storage abstractions to the running game. TradeWorld answers
 * trade-context queries (global and player keys, item knowledge, stack size) from the game's
 * singletons, and returns false or null when the world or local player is absent. It also resolves
 * item prefabs by trimmed name. WorldAuthorityStorage maps authority file operations onto the
 * game's FileHelpers for one file source. It normalises backslashes to forward slashes, bounds
 * every read, and re-reads after each write or replacement to confirm the stored bytes.
 */
using System;
using System.IO;
using System.Linq;
using ZalraRia.Barter.Availability;
using ZalraRia.Barter.Lists;
using ZalraRia.Barter.Trading;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Barter.Runtime;

internal sealed class TradeWorld : ITradeContext
{
    /// <summary>
    /// Shared stateless instance; every query reads live game state, so results follow the current
    /// world and local player.
    /// </summary>
    internal static readonly TradeWorld Instance = new();
    public bool HasGlobalKey(string key) { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key); }
    public bool HasPlayerKey(string key) { return Player.m_localPlayer != null && Player.m_localPlayer.HaveUniqueKey(key); }
    /// <summary>
    /// Knowledge is checked by the item's shared display name, not the prefab name.
    /// </summary>
    public bool IsKnown(string prefab) { ItemDrop item = Item(prefab); return item != null && Player.m_localPlayer != null && Player.m_localPlayer.IsMaterialKnown(item.m_itemData.m_shared.m_name); }
    /// <summary>
    /// Null means the prefab could not be resolved, kept distinct from a real stack size.
    /// </summary>
    public int? MaxStack(string prefab) { ItemDrop item = Item(prefab); return item == null ? null : item.m_itemData.m_shared.m_maxStackSize; }
    internal static ItemDrop Item(string prefab)
    {
        if (string.IsNullOrWhiteSpace(prefab) || ObjectDB.instance == null) return null;
        GameObject item = ObjectDB.instance.GetItemPrefab(prefab.Trim());
        return item == null ? null : item.GetComponent<ItemDrop>();
    }
    /// <summary>
    /// Returns the normalised prefab name of the trader object, or an empty string for a null
    /// trader.
    /// </summary>
    internal static string TraderName(Trader trader) { return trader == null ? string.Empty : TraderNames.Normalize(Utils.GetPrefabName(trader.gameObject)); }
    internal static string PrefabName(ItemDrop.ItemData item) { return item == null || item.m_dropPrefab == null ? string.Empty : Utils.GetPrefabName(item.m_dropPrefab); }
}

/// <summary>Adapts the game's file helpers to barter's authority storage.</summary>
internal sealed class WorldAuthorityStorage : IAuthorityStorage
{
    private readonly FileHelpers.FileSource source;
    internal WorldAuthorityStorage(FileHelpers.FileSource source) { this.source = source; }
    /// <summary>
    /// Converts backslashes so paths from any caller match the forward-slash form used by listing
    /// and prefix checks.
    /// </summary>
    private static string NativePath(string path)
    {
        return path.Replace('\\', '/');
    }
    public bool Exists(string path) { return FileHelpers.Exists(NativePath(path), source); }
    public byte[] Read(string path, int maximumBytes)
    {
        using var measured = RefillTiming.Measure(RefillTiming.Operation.CloudRead);
        path = NativePath(path);
        // The reported size is checked first so an oversized file is refused before any bytes are
        // read.
        if (FileHelpers.GetFileSize(path, source) > (ulong)maximumBytes)
            throw new InvalidDataException("Authority file bound");
        using var reader = new FileReader(path, source);
        // On a seekable stream the rest is read in one call, then one extra byte is probed: end of
        // stream means the file was complete, otherwise it holds more than measured and reading
        // continues through the bounded loop.
        if (reader.m_binary.BaseStream.CanSeek)
        {
            long remaining = reader.m_binary.BaseStream.Length - reader.m_binary.BaseStream.Position;
            if (remaining < 0 || remaining > maximumBytes) throw new InvalidDataException("Authority file bound");
            byte[] payload = reader.m_binary.ReadBytes((int)remaining);
            int boundary = reader.m_binary.BaseStream.ReadByte();
            if (boundary < 0) return payload;
            // A full maximumBytes payload plus one more byte already exceeds the bound.
            if (payload.Length == maximumBytes) throw new InvalidDataException("Authority file bound");
            return ReadRemainder(reader.m_binary, payload, boundary, maximumBytes);
        }
        // Non-seekable streams are read entirely through the bounded loop.
        return ReadRemainder(reader.m_binary, Array.Empty<byte>(), -1, maximumBytes);
    }

    /// <summary>
    /// Accumulates the prefix, the optional probed byte (next, or -1 for none) and the rest of the
    /// stream, throwing as soon as the total would pass maximumBytes.
    /// </summary>
    private static byte[] ReadRemainder(BinaryReader reader, byte[] prefix, int next, int maximumBytes)
    {
        using var all = new MemoryStream(prefix.Length + (next >= 0 ? 1 : 0));
        all.Write(prefix, 0, prefix.Length);
        if (next >= 0) all.WriteByte((byte)next);
        byte[] buffer = new byte[(int)Math.Min(4096, maximumBytes + 1L)];
        while (true)
        {
            // Requests at most one byte beyond the limit, which is enough to detect overflow; e.g.
            // with limit 10 and 8 bytes held, at most 3 are asked for.
            int wanted = (int)Math.Min(buffer.Length, maximumBytes - all.Length + 1L);
            int count = reader.Read(buffer, 0, wanted);
            if (count == 0) break;
            if (all.Length + count > maximumBytes) throw new InvalidDataException("Authority file bound");
            all.Write(buffer, 0, count);
        }
        return all.ToArray();
    }
    public void WriteNew(string path, byte[] bytes)
    {
        using var measured = RefillTiming.Measure(RefillTiming.Operation.CloudWrite);
        path = NativePath(path);
        // Pending files are create-only; an existing one is an error, not overwritten.
        if (Exists(path)) throw new IOException("Authority pending file already exists");
        var writer = new FileWriter(path, Splatform.CloudStorageFileGrouping.Root, source: source);
        if (writer.Status != FileWriter.WriterStatus.Open)
            throw new IOException("Authority storage could not open pending file");
        try { writer.m_binary.Write(bytes); }
        finally { using var commit = RefillTiming.Measure(RefillTiming.Operation.CloudFinish); writer.Finish(); }
        // Commit is confirmed both by the writer status and by reading the file back and comparing
        // every byte.
        if (writer.Status != FileWriter.WriterStatus.CloseSucceeded || !Read(path, bytes.Length).SequenceEqual(bytes))
            throw new IOException("Authority storage did not commit pending file");
    }
    public void Promote(string pending, string current, string backup)
    {
        using var measured = RefillTiming.Measure(RefillTiming.Operation.Promote);
        pending = NativePath(pending);
        current = NativePath(current);
        backup = NativePath(backup);
        // Read the pending file first so the replacement can be verified against it.
        byte[] expected = Read(pending, AuthenticatedStateStore.MaximumRecordBytes);
        FileHelpers.ReplaceOldFile(current, pending, backup, Splatform.CloudStorageFileGrouping.Root, source);
        // Verification compares the new current file against the pending bytes captured before the
        // swap.
        if (!Exists(current) || !Read(current, expected.Length).SequenceEqual(expected))
            throw new IOException("Authority storage replacement failed");
    }
    public System.Collections.Generic.IEnumerable<string> Files(string directory, string pattern)
    {
        // The prefix ends in exactly one slash so StartsWith matches only entries inside the
        // directory.
        string prefix = NativePath(directory).TrimEnd('/') + "/";
        // Wildcards are dropped and the rest is used as a suffix filter, so a pattern like *.dat
        // matches names ending in .dat.
        string suffix = pattern.Replace("*", "");
        // A null listing is an error; results are narrowed to direct children by rejecting any
        // further slash after the prefix.
        return (FileHelpers.GetFiles(source, prefix, null, suffix)
            ?? throw new IOException("Authority storage listing failed"))
            .Where(path => NativePath(path).StartsWith(prefix, StringComparison.Ordinal)
                && !NativePath(path).Substring(prefix.Length).Contains("/"));
    }
    public void Delete(string path)
    {
        path = NativePath(path);
        // Deleting a missing file returns quietly; otherwise the file must be gone afterwards or
        // an error is thrown.
        if (!Exists(path)) return;
        if (!FileHelpers.Delete(path, source) || Exists(path))
            throw new IOException("Authority storage deletion failed");
    }
}
