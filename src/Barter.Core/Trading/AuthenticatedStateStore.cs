/*
 * Keeps string values per world, object and field in files named by a SHA-256 hash of the
 * identity. Each record starts with an HMAC-SHA256 tag computed under a random 32-byte key kept
 * for each world. Every write goes to a ".pending" file first and is then promoted over the
 * current file, and the old current file becomes ".backup". Recover settles those three files in
 * the order pending, current, backup before any value is returned. Write, Fields, Remove and the
 * import methods call Read first, so leftover pending or damaged files are promoted, quarantined
 * or restored before they act. All file access goes through IAuthorityStorage.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZalraRia.Barter.Trading;

/// <summary>
/// LocalStorage's WriteNew refuses to overwrite an existing file, and its Promote keeps the
/// replaced current file under the backup name. The recovery logic below is built on those two
/// behaviours.
/// </summary>
public interface IAuthorityStorage
{
    bool Exists(string path);
    byte[] Read(string path, int maximumBytes);
    void WriteNew(string path, byte[] bytes);
    void Promote(string pending, string current, string backup);
    System.Collections.Generic.IEnumerable<string> Files(string directory, string pattern);
    void Delete(string path);
}
public sealed class AuthenticatedStateStore
{
    /// <summary>
    /// The bound is 4 × MaximumValueLength + 4096 bytes. That covers a maximum-length value at up
    /// to four UTF-8 bytes per character, plus the tag, the header and both identity strings.
    /// </summary>
    internal const int MaximumRecordBytes = 4198400;
    public const int MaximumValueLength = 1048576;

    private sealed class Record
    {
        internal string Object = "";
        internal string Field = "";
        internal string Value = "";
    }
    private sealed class LocalStorage : IAuthorityStorage
    {
        public bool Exists(string path) => File.Exists(path);
        public byte[] Read(string path, int maximumBytes)
        {
            using (RefillTiming.Measure(RefillTiming.Operation.LocalRead))
            {
                // The length is checked before reading so an oversized file is never loaded. It is
                // checked again afterwards because the file can change between the two calls.
                if (new FileInfo(path).Length > maximumBytes) throw new InvalidDataException("Authority file bound");
                var bytes = File.ReadAllBytes(path);
                if (bytes.Length > maximumBytes) throw new InvalidDataException("Authority file bound");
                return bytes;
            }
        }
        public void WriteNew(string path, byte[] bytes)
        {
            using (RefillTiming.Measure(RefillTiming.Operation.LocalWrite))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // CreateNew makes the write fail if a pending file is already there, so a leftover
                // pending file is never silently overwritten. Callers clear it first through
                // Recover, Quarantine or ImportFile.
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) forces the bytes to disk before Promote renames the file. Its time
                // is counted both as Flush and inside the surrounding LocalWrite span.
                using (RefillTiming.Measure(RefillTiming.Operation.Flush)) stream.Flush(true);
            }
        }
        public void Promote(string pending, string current, string backup)
        {
            using (RefillTiming.Measure(RefillTiming.Operation.Promote))
            {
                // File.Replace needs an existing destination and keeps the old current file at the
                // backup path. On a first write the pending file is simply moved into place, and
                // no backup is made.
                if (File.Exists(current)) File.Replace(pending, current, backup);
                else File.Move(pending, current);
            }
        }
        public System.Collections.Generic.IEnumerable<string> Files(string directory, string pattern) => Directory.Exists(directory) ? Directory.EnumerateFiles(directory, pattern) : Array.Empty<string>();
        public void Delete(string path) => File.Delete(path);
    }
    private readonly string directory;
    private readonly IAuthorityStorage files;
    private readonly bool requireExistingKey;
    /// <summary>
    /// A directory passed with a custom storage is kept as given; only local storage turns it into
    /// an absolute path.
    /// </summary>
    public AuthenticatedStateStore(string directory, IAuthorityStorage storage = null, bool requireExistingKey = false) =>
        (this.directory, files, this.requireExistingKey) = (storage is null ? Path.GetFullPath(directory) : directory, storage ?? new LocalStorage(), requireExistingKey);
    private string WorldDirectory(long world)
    {
        // World 0 is rejected, so no key or record is ever placed under a directory named 0.
        if (world == 0) throw new InvalidDataException("Authority world is unavailable");
        return Path.Combine(directory, world.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
    private static void Identity(string objectId, string field)
    {
        // Object ids are limited to 1–128 characters and fields to 1–256. Decode runs the same
        // check on decoded records.
        if (string.IsNullOrEmpty(objectId) || objectId.Length > 128 ||
            string.IsNullOrEmpty(field) || field.Length > 256)
            throw new InvalidDataException("Authority state identity bound");
    }
    private string RecordPath(long world, string objectId, string field)
    {
        Identity(objectId, field);
        using var hash = SHA256.Create();
        // The NUL separator keeps ("ab","c") apart from ("a","bc"). The file name is always 64
        // uppercase hex digits plus ".state", so ids never reach the path.
        return Path.Combine(WorldDirectory(world), BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(objectId + "\0" + field))).Replace("-", "") + ".state");
    }
    private byte[] Key(long world, bool create)
    {
        string worldDirectory = WorldDirectory(world);
        string path = Path.Combine(worldDirectory, "authority.key");
        // A pending key is kept only when it equals a valid current or backup key; a differing one
        // is quarantined, so the key that signed existing records is never swapped. If no valid
        // current or backup key exists, the pending key is left for Recover to promote.
        if (files.Exists(path + ".pending"))
        {
            byte[] current = null;
            foreach (var candidate in new[] { path, path + ".backup" })
            {
                if (!files.Exists(candidate)) continue;
                try
                {
                    var bytes = files.Read(candidate, 32);
                    if (bytes.Length == 32) { current = bytes; break; }
                }
                catch (InvalidDataException) { }
            }
            if (current != null)
            {
                byte[] pending = null;
                try { pending = files.Read(path + ".pending", 32); } catch (InvalidDataException) { }
                if (pending is null || !pending.SequenceEqual(current)) Quarantine(path + ".pending");
            }
        }
        // Only exactly 32 bytes count as a key. A damaged authority.key falls back to the backup
        // copy.
        var key = Recover(path, p => { var bytes = files.Read(p, 32); if (bytes.Length != 32) throw new InvalidDataException("Authority key bound"); return bytes; });
        if (key != null) return key;
        // Records that exist without a key can't be authenticated, so a fresh key is never made
        // over them.
        if (files.Files(worldDirectory, "*.state*").Any()) throw new InvalidDataException("Authority key missing for existing state");
        string marker = Path.Combine(worldDirectory, "allow-new-authority-key");
        // The marker must hold the world id as invariant decimal text; surrounding whitespace is
        // ignored. It is deleted once a key has been created under it.
        bool unverified = files.Exists(marker) && Encoding.UTF8.GetString(files.Read(marker, 64)).Trim() == world.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (requireExistingKey && !unverified)
            throw new InvalidDataException("Existing world is missing Barter authority state. Restore Barter.Authority or create allow-new-authority-key containing the world UID to authorize its initial balance.");
        // Readers pass create = false and get an empty array, which Read and ImportFrom treat as
        // "no key".
        if (!create) return Array.Empty<byte>();
        key = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(key);
        // Both a current copy and a backup copy are written, so Recover can restore the key if
        // authority.key is damaged.
        AtomicWrite(path, key);
        AtomicWrite(path + ".backup", key);
        if (unverified) files.Delete(marker);
        return key;
    }
    /// <summary>Makes the world's key now: a world new to this server is never taken for one saved before Barter.</summary>
    public void CreateKey(long world) => Key(world, true);
    private Record Decode(string path, long world, byte[] key, string objectId = null, string field = null)
    {
        var bytes = files.Read(path, MaximumRecordBytes);
        // Layout: a 32-byte tag, then the body of version int, world long and three
        // length-prefixed UTF-8 strings. The 48-byte floor rejects any file too short to hold the
        // tag and that header.
        if (bytes.Length < 48 || bytes.Length > MaximumRecordBytes) throw new InvalidDataException("Authority record bound");
        byte[] expected;
        using (var hmac = new HMACSHA256(key)) expected = hmac.ComputeHash(bytes, 32, bytes.Length - 32);
        // All 32 bytes are compared without an early exit, so timing does not reveal how many
        // leading bytes matched.
        int difference = 0; for (int i = 0; i < 32; i++) difference |= expected[i] ^ bytes[i];
        if (difference != 0) throw new InvalidDataException("Authority state authentication failed");
        using var stream = new MemoryStream(bytes, 32, bytes.Length - 32); using var reader = new BinaryReader(stream, Encoding.UTF8);
        // A record signed for another world is rejected even when the key is the same.
        if (reader.ReadInt32() != 1 || reader.ReadInt64() != world) throw new InvalidDataException("Authority world mismatch");
        var record = new Record { Object = reader.ReadString(), Field = reader.ReadString(), Value = reader.ReadString() };
        Identity(record.Object, record.Field);
        // With no expected identity (scans), the file name must be the hash of the decoded
        // identity, or its .pending or .backup form. This stops a validly signed record from being
        // served under another record's name. Backslashes are normalised so both separator styles
        // compare equal.
        if (objectId is null)
        {
            string expectedPath = RecordPath(world, record.Object, record.Field).Replace('\\', '/');
            string actualPath = path.Replace('\\', '/');
            if (actualPath != expectedPath && actualPath != expectedPath + ".pending" && actualPath != expectedPath + ".backup")
                throw new InvalidDataException("Authority record filename mismatch");
        }
        else if (record.Object != objectId || record.Field != field)
            throw new InvalidDataException("Authority state identity mismatch");
        // Bytes left over after the value also fail, so a record must decode exactly.
        if (record.Value.Length > MaximumValueLength || stream.Position != stream.Length) throw new InvalidDataException("Authority state value bound");
        return record;
    }
    public string Read(long world, string objectId, string field) => Read(world, objectId, field, RecordPath(world, objectId, field));
    private string Read(long world, string objectId, string field, string path)
    {
        // Returns the last or backup committed value until a pending transition is
        // durably promoted.
        var key = Key(world, false);
        return Recover(path, p =>
        {
            if (key.Length != 32) throw new InvalidDataException("Authority key missing");
            return Decode(p, world, key, objectId, field);
        })?.Value ?? "";
    }
    /// <summary>
    /// Only InvalidDataException, EndOfStreamException and FormatException count as corruption; any
    /// other exception propagates. A valid pending file is promoted, making the old current file
    /// the backup. An invalid pending file is quarantined. Failing a valid current file, the backup
    /// is copied back as current. When no pending, current or backup file exists, the result is
    /// null.
    /// </summary>
    private T Recover<T>(string path, Func<string, T> validate) where T : class
    {
        string pending = path + ".pending";
        string backup = path + ".backup";
        bool sawCorrupt = false;
        if (files.Exists(pending))
        {
            T value = null;
            try { value = validate(pending); } catch (Exception exception) when (exception is InvalidDataException or EndOfStreamException or FormatException) { sawCorrupt = true; }
            if (value != null)
            {
                files.Promote(pending, path, backup);
                return value;
            }
            Quarantine(pending);
        }
        if (files.Exists(path))
        {
            try { return validate(path); } catch (Exception exception) when (exception is InvalidDataException or EndOfStreamException or FormatException) { sawCorrupt = true; }
        }
        if (files.Exists(backup))
        {
            // Backup validation is not guarded, so a damaged backup throws straight out. The
            // backup is restored through a fresh pending write, and the replace-backup name
            // ".replaced" leaves .backup itself untouched.
            var value = validate(backup); var bytes = files.Read(backup, MaximumRecordBytes);
            if (files.Exists(path)) Quarantine(path);
            files.WriteNew(pending, bytes);
            files.Promote(pending, path, path + ".replaced");
            return value;
        }
        // A corrupt pending or current file with no backup to fall back on is fatal, rather than
        // being read as an absent value.
        if (sawCorrupt || files.Exists(path)) throw new InvalidDataException("No valid authority state remains; restore the world backup");
        return null;
    }
    /// <summary>
    /// The random 32-hex-digit suffix keeps repeated quarantines from colliding. The new name no
    /// longer ends in .state, .pending or .backup, so scans and Recover ignore it.
    /// </summary>
    private void Quarantine(string path) => files.Promote(path, path + ".quarantine-" + Guid.NewGuid().ToString("N"), path + ".unused");
    public void Write(long world, string objectId, string field, string value)
    {
        // The limit counts UTF-16 characters, matching the check in Decode.
        if (value is null || value.Length > MaximumValueLength) throw new InvalidDataException("Authority state value bound");
        string path = RecordPath(world, objectId, field);
        // Settles any pending or damaged copy first. This frees the pending name that
        // AtomicWrite's CreateNew needs, and throws if the existing state can't be authenticated.
        Read(world, objectId, field);
        // The key is created only after that Read. With requireExistingKey, the marker rule in Key
        // still applies.
        var key = Key(world, true);
        byte[] body;
        // This is the body Decode expects: version 1, world, object, field and value. The tag
        // computed over it is then written in front.
        using (var stream = new MemoryStream()) { using (var writer = new BinaryWriter(stream, Encoding.UTF8)) { writer.Write(1); writer.Write(world); writer.Write(objectId); writer.Write(field); writer.Write(value); body = stream.ToArray(); } }
        using var packet = new MemoryStream();
        using (var hmac = new HMACSHA256(key)) { var tag = hmac.ComputeHash(body); packet.Write(tag, 0, tag.Length); }
        packet.Write(body, 0, body.Length);
        AtomicWrite(path, packet.ToArray());
    }
    public string[] Fields(long world, string objectId, string prefix)
    {
        // An empty prefix is checked as "*" only so the field length rule passes; matching below
        // still uses the empty prefix.
        Identity(objectId, string.IsNullOrEmpty(prefix) ? "*" : prefix);
        var key = Key(world, false);
        var result = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var path in RecordFiles(WorldDirectory(world)))
        {
            // Decode runs without an expected identity here, so the file-name check applies. The
            // following Read re-checks the record under its own identity before the field is
            // reported.
            var record = Recover(path, p => Decode(p, world, key));
            if (record != null && record.Object == objectId && record.Field.StartsWith(prefix ?? "", StringComparison.Ordinal))
            { Read(world, objectId, record.Field, path); result.Add(record.Field); }
        }
        return result.ToArray();
    }
    /// <summary>
    /// Each record is reduced to its base path: "X.state.pending" and "X.state.backup" both become
    /// "X.state", so Recover runs once per record. Quarantined files end differently and drop out.
    /// </summary>
    private System.Collections.Generic.IEnumerable<string> RecordFiles(string folder) => files.Files(folder, "*.state*")
        .Where(path => path.EndsWith(".state", StringComparison.Ordinal) || path.EndsWith(".state.pending", StringComparison.Ordinal) || path.EndsWith(".state.backup", StringComparison.Ordinal))
        .Select(path => path.EndsWith(".pending", StringComparison.Ordinal) ? path[..^8] : path.EndsWith(".backup", StringComparison.Ordinal) ? path[..^7] : path)
        .Distinct(StringComparer.Ordinal).ToArray();
    public void Remove(long world, string objectId, string field)
    {
        string path = RecordPath(world, objectId, field); Read(world, objectId, field, path); // Settled state only.
        // The current file is deleted last, so an interrupted removal still leaves the committed
        // value readable.
        foreach (string suffix in new[] { ".pending", ".backup", "" }) files.Delete(path + suffix);
    }
    public void ImportLocal(long world, string legacyDirectory)
    {
        string worldDirectory = WorldDirectory(world), old = Path.Combine(legacyDirectory, world.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // If the target world already has a key, or the legacy folder lacks this world, nothing is
        // copied.
        if (files.Exists(Path.Combine(worldDirectory, "authority.key")) || !Directory.Exists(old)) return;
        // The legacy store always uses local files, whatever storage this store was given.
        ImportFrom(world, new AuthenticatedStateStore(legacyDirectory), false);
    }

    public void ImportFrom(long world, AuthenticatedStateStore old, bool replaceExisting = false)
    {
        string target = WorldDirectory(world), source = old.WorldDirectory(world);
        byte[] key = old.Key(world, false);
        // Without a source key there is nothing signed to import.
        if (key.Length != 32) return;
        string targetKey = Path.Combine(target, "authority.key");
        // Records are copied byte for byte with their tags, so a target key that already exists
        // must be the same key.
        if (files.Exists(targetKey) && !Key(world, false).SequenceEqual(key)) throw new InvalidDataException("Authority world migration key conflict");
        var records = new System.Collections.Generic.Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var path in old.RecordFiles(source))
        {
            var record = old.Recover(path, p => old.Decode(p, world, key));
            if (record is null) continue;
            old.Read(world, record.Object, record.Field); // Settled, quarantine-aware records only.
            string recordPath = old.RecordPath(world, record.Object, record.Field);
            // Only the settled current file is copied, after Read has promoted or restored it,
            // keyed by its hash file name.
            records[Path.GetFileName(recordPath)] = old.files.Read(recordPath, MaximumRecordBytes);
        }
        foreach (var pair in records)
        {
            string targetPath = Path.Combine(target, pair.Key);
            // With replaceExisting, a differing target record is first settled by Recover and then
            // overwritten. Its previous value goes to .backup.
            if (replaceExisting && files.Exists(targetPath) && !files.Read(targetPath, MaximumRecordBytes).SequenceEqual(pair.Value))
            {
                Recover(targetPath, p => Decode(p, world, key));
                AtomicWrite(targetPath, pair.Value);
            }
            else ImportFile(targetPath, pair.Value);
        }
        // The key files go in after all records. If an import stops part way, the target still has
        // no authority.key, so ImportLocal's check lets it run again, and ImportFile accepts the
        // files already copied with identical bytes.
        ImportFile(Path.Combine(target, "authority.key.backup"), key);
        ImportFile(Path.Combine(target, "authority.key"), key);
    }
    private void ImportFile(string path, byte[] bytes)
    {
        // Identical existing bytes are accepted and differing ones raise a conflict. A matching
        // pending file is promoted, and any other pending file is quarantined before a fresh
        // atomic write.
        if (files.Exists(path))
        {
            if (!files.Read(path, MaximumRecordBytes).SequenceEqual(bytes)) throw new InvalidDataException("Authority import conflicts with existing world state");
            return;
        }
        if (files.Exists(path + ".pending"))
        {
            bool sameKey = false;
            try { sameKey = files.Read(path + ".pending", MaximumRecordBytes).SequenceEqual(bytes); } catch (InvalidDataException) { }
            if (sameKey) { files.Promote(path + ".pending", path, path + ".backup"); return; }
            Quarantine(path + ".pending");
        }
        AtomicWrite(path, bytes);
    }
    private void AtomicWrite(string path, byte[] bytes)
    {
        // WriteNew fails while a pending file remains. The promote keeps the previous current file
        // as .backup.
        string pending = path + ".pending";
        files.WriteNew(pending, bytes);
        files.Promote(pending, path, path + ".backup");
    }
}
