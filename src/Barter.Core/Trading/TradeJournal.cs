/*
 * Keeps one recovery record per trade token, as a file named after the token inside a fixed
 * folder. Save writes a versioned binary body behind its SHA-256 hash through a uniquely named
 * temp file. Read walks every record in ordinal name order and throws on the first one that fails
 * the size, hash, version, field or name checks, so a caller gets every record or an exception.
 * Save and Read must keep the same field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalraRia.Barter.Trading;

/// <summary>
/// The trade recovery journal: one checksummed file per token, written atomically, so a crash
/// mid-trade leaves either the old or the new record and a damaged one is detected.
/// </summary>
public sealed class TradeJournal
{
    private const string Extension = ".trade";
    /// <summary>
    /// Read refuses any larger file before loading it into memory.
    /// </summary>
    private const int MaximumBytes = 16 * 1024 * 1024;
    /// <summary>
    /// PathOf checks every token against this, so a token holds no path separator or dot and each
    /// record sits directly in the folder.
    /// </summary>
    private static readonly Regex TokenShape = new("^[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant);
    private readonly string folder;

    public TradeJournal(string folder)
    {
        if (string.IsNullOrEmpty(folder)) throw new ArgumentException("A journal folder is required.", nameof(folder));
        // Resolved once, so a relative folder stays fixed even if the working directory changes
        // later.
        this.folder = Path.GetFullPath(folder);
    }

    /// <summary>Writes (or replaces) the entry's record: temp file, flush to disk, then rename over.</summary>
    public void Save(JournalEntry entry)
    {
        if (entry is null) throw new ArgumentNullException(nameof(entry));
        string path = PathOf(entry.Token);
        byte[] body;
        using (var stream = new MemoryStream())
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                byte[] request = entry.Request ?? Array.Empty<byte>();
                // The body layout, which Read mirrors field for field: version 1, token, world,
                // actor (null as empty), request length and bytes, the inventories before and
                // after (null as empty), phase, consumed flag.
                writer.Write(1); writer.Write(entry.Token); writer.Write(entry.World); writer.Write(entry.Actor ?? "");
                writer.Write(request.Length); writer.Write(request);
                writer.Write(entry.BeforeInventory ?? ""); writer.Write(entry.AfterInventory ?? "");
                writer.Write(entry.Phase); writer.Write(entry.Consumed);
            }
            body = stream.ToArray();
        }
        Directory.CreateDirectory(folder);
        // A fresh GUID per call keeps concurrent saves of one token off each other's temp file,
        // and CreateNew fails rather than reuse an existing file.
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(SHA256.HashData(body)); file.Write(body);
                // Forces the bytes to disk before the rename, so the file that replaces the old
                // record is already complete.
                file.Flush(true);
            }
            File.Move(temp, path, true);
        }
        finally
        {
            // After a successful move the temp name no longer exists, so this only removes a
            // partial file left by a failure.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>Every record (none when the folder is missing).</summary>
    /// <exception cref="InvalidDataException">a damaged record, or one whose token is not its file name</exception>
    public IReadOnlyList<JournalEntry> Read()
    {
        if (!Directory.Exists(folder)) return Array.Empty<JournalEntry>();
        var entries = new List<JournalEntry>();
        foreach (string path in Directory.EnumerateFiles(folder, "*" + Extension)
                     .Where(p => p.EndsWith(Extension, StringComparison.Ordinal)).OrderBy(p => p, StringComparer.Ordinal))
        {
            string name = Path.GetFileName(path);
            if (new FileInfo(path).Length > MaximumBytes) throw new InvalidDataException("Journal record " + name + " is too large.");
            byte[] bytes = File.ReadAllBytes(path);
            // A record needs the 32-byte hash plus at least one body byte; the hash is recomputed
            // over everything after it.
            if (bytes.Length < 33 || !SHA256.HashData(bytes.AsSpan(32)).AsSpan().SequenceEqual(bytes.AsSpan(0, 32)))
                throw new InvalidDataException("Journal record " + name + " is damaged.");
            try
            {
                using var reader = new BinaryReader(new MemoryStream(bytes, 32, bytes.Length - 32), Encoding.UTF8);
                if (reader.ReadInt32() != 1) throw new InvalidDataException("Journal record " + name + " has an unknown version.");
                var entry = new JournalEntry { Token = reader.ReadString(), World = reader.ReadInt64(), Actor = reader.ReadString() };
                int length = reader.ReadInt32();
                // ReadBytes returns fewer bytes instead of throwing at the end of the stream, so
                // the length is bounded here and compared again below.
                if (length < 0 || length > bytes.Length) throw new InvalidDataException("Journal record " + name + " is damaged.");
                entry.Request = reader.ReadBytes(length);
                entry.BeforeInventory = reader.ReadString(); entry.AfterInventory = reader.ReadString();
                entry.Phase = reader.ReadByte(); entry.Consumed = reader.ReadBoolean();
                // Rejects a short request, a phase above 3, trailing bytes, and a record copied
                // under another token's file name.
                if (entry.Request.Length != length || entry.Phase > 3 || reader.BaseStream.Position != reader.BaseStream.Length ||
                    name != entry.Token + Extension)
                    throw new InvalidDataException("Journal record " + name + " does not match its file.");
                entries.Add(entry);
            }
            catch (EndOfStreamException) { throw new InvalidDataException("Journal record " + name + " is truncated."); }
        }
        return entries;
    }

    /// <summary>
    /// Deletes the token's record once its outcome is settled; <paramref name="characterSaved"/>
    /// says the character's receipt marker carries the outcome from here on.
    /// </summary>
    public void Remove(string token, bool characterSaved)
    {
        // A malformed token throws even when no file exists; removing a token that has no record
        // does nothing.
        string path = PathOf(token);
        if (File.Exists(path)) File.Delete(path);
    }

    private string PathOf(string token) => token != null && TokenShape.IsMatch(token)
        ? Path.Combine(folder, token + Extension)
        : throw new ArgumentException("A journal token is 1 to 128 letters, digits, '-' or '_'.", nameof(token));
}
