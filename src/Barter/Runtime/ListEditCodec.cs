/*
 * Serializes a list edit request as three length-prefixed strings (name, revision, text) and a
 * boolean reply as a single byte. Both encode and decode reject anything outside fixed bounds.
 * FitsRequest runs the encoder to test whether values would be accepted, so callers can check them
 * before sending.
 */
using System.IO;
using System.Text;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Barter.Runtime;

internal sealed class ListEditRequest
{
    public string Name = "";
    public string Revision = "";
    public string Text = "";
}

internal sealed class ListEditCodec : IOperationCodec<ListEditRequest, bool>
{
    internal const int TextLimit = 45000;
    internal const int RequestLimit = 16384;
    /// <summary>
    /// Returns false instead of throwing when validation or the size bound fails; any other
    /// exception from encoding still propagates.
    /// </summary>
    internal static bool FitsRequest(string name, string revision, string text)
    {
        try
        {
            new ListEditCodec().EncodeRequest(new ListEditRequest { Name = name, Revision = revision, Text = text });
            return true;
        }
        catch (InvalidDataException) { return false; }
    }

    public byte[] EncodeRequest(ListEditRequest request)
    {
        if (!ValidFields(request)) throw new InvalidDataException("Invalid list edit fields");
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(request.Name); w.Write(request.Revision); w.Write(request.Text);
        // Checked after writing because length prefixes and UTF-8 widths make the final size
        // depend on content; text may pass the 45000-byte field check yet still exceed this
        // 16384-byte total.
        if (ms.Length > RequestLimit) throw new InvalidDataException("List edit payload exceeds operation bound");
        return ms.ToArray();
    }

    public ListEditRequest DecodeRequest(byte[] bytes)
    {
        if (bytes == null || bytes.Length > RequestLimit) throw new InvalidDataException();
        using var ms = new MemoryStream(bytes);
        // The throwing UTF8Encoding makes invalid byte sequences fail the read instead of being
        // silently replaced.
        using var r = new BinaryReader(ms, new UTF8Encoding(false, true));
        var request = new ListEditRequest { Name = r.ReadString(), Revision = r.ReadString(), Text = r.ReadString() };
        // Trailing bytes after the third string are rejected, so only an exact encoding decodes.
        if (ms.Position != ms.Length || !ValidFields(request)) throw new InvalidDataException();
        return request;
    }

    private static bool ValidFields(ListEditRequest request)
    {
        // Revision must be exactly 44 characters, name at most 256 characters, and text at most
        // TextLimit UTF-8 bytes.
        return request != null && request.Name != null && request.Name.Length <= 256
            && request.Revision != null && request.Revision.Length == 44 && request.Text != null
            && Encoding.UTF8.GetByteCount(request.Text) <= TextLimit;
    }

    public byte[] EncodeReply(bool reply) => new byte[] { (byte)(reply ? 1 : 0) };
    public bool DecodeReply(byte[] bytes)
    {
        // Only a single byte of 0 or 1 is accepted; any other length or value throws.
        if (bytes == null || bytes.Length != 1 || bytes[0] > 1) throw new InvalidDataException();
        return bytes[0] == 1;
    }
}
