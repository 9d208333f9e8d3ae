/*
 * Serializes trade and finish requests into bounded binary payloads, parses them back, and derives
 * a SHA-256 fingerprint from the same encoding. TradeCodec writes the fields in one fixed order,
 * and DecodeRequest reads them back in exactly that order. FinishCodec puts a success byte in
 * front of that body and reuses TradeCodec for the body and for the one-byte boolean reply. The
 * trade body is capped one byte below the operation cap, so the finish payload with its prefix
 * still fits.
 */
using System;
using ZalraRia.Barter.Trading;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Barter.Runtime
{
    /// <summary>Trade request sent to the authority for validation.</summary>
    internal sealed class TradeRequest
    {
        internal bool Buy;
        internal bool Vanilla;
        internal int Amount;
        internal int Quality;
        internal int LotSize;
        internal int Price;
        internal byte Service;
        internal long TraderUser;
        internal uint TraderId;
        internal string Prefab = "";
        internal string Currency = "";
        internal string Token = "";
        internal string Epoch = "";
        internal string Receipt = "";
        internal string Snapshot = "";
    }
    internal sealed class FinishRequest
    {
        internal bool Success;
        internal TradeRequest Trade = new();
    }

    internal sealed class TradeCodec : IOperationCodec<TradeRequest, bool>
    {
       internal const int MaxOperationBytes = 16 * 1024;
       /// <summary>
       /// This is 16383, so a trade body plus FinishCodec's leading byte comes to at most 16384,
       /// the bound FinishCodec.DecodeRequest accepts.
       /// </summary>
       internal const int MaxTradeBytes = MaxOperationBytes - 1;
       /// <summary>
       /// Encodes with a 32-character token instead of the request's own and with the given epoch,
       /// and reports whether that fits MaxTradeBytes. Only the size-bound exception is turned into
       /// false.
       /// </summary>
       internal static bool FitsReservation(TradeRequest value, string epoch)
       {
           try { new TradeCodec().EncodeRequest(value, new string('0', 32), epoch); return true; }
           catch (System.IO.InvalidDataException) { return false; }
       }
       /// <summary>Stable self-delimiting hash, including receipt/snapshot (not Unity object identity).</summary>
       internal static string Fingerprint(TradeRequest value)
       {
           using System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create();
           // BinaryWriter length-prefixes each string, so different splits between fields cannot
           // give the same bytes. The request's own Token and Epoch are hashed, and the result is
           // the 44-character Base64 form of the 32-byte digest. An oversized request throws here.
           return System.Convert.ToBase64String(sha.ComputeHash(new TradeCodec().EncodeRequest(value)));
       }
       internal static bool MatchesReceipt(ZalraRia.Barter.Trading.PurseLedger ledger, TradeRequest value)
       { return ledger.Fingerprint == Fingerprint(value); }
       public byte[] EncodeRequest(TradeRequest value) { return EncodeRequest(value, value.Token, value.Epoch); }
       private byte[] EncodeRequest(TradeRequest value, string token, string epoch)
       {
           using System.IO.MemoryStream stream = new();
           using System.IO.BinaryWriter w = new(stream);
           // This order is the wire format. DecodeRequest reads the same order, so adding or
           // moving a field means changing both methods.
           w.Write(value.Buy); w.Write(value.Vanilla); w.Write(value.TraderUser); w.Write(value.TraderId);
           w.Write(value.Prefab); w.Write(value.Currency); w.Write(value.Amount); w.Write(value.Quality);
           w.Write(value.LotSize); w.Write(value.Price); w.Write(token); w.Write(epoch); w.Write(value.Service);
           w.Write(value.Receipt); w.Write(value.Snapshot);
           if (stream.Length > MaxTradeBytes) { throw new System.IO.InvalidDataException("Trade payload exceeds operation bound"); }
           return stream.ToArray();
       }
        /// <summary>
        /// Truncated input makes BinaryReader throw EndOfStreamException, and leftover bytes fail
        /// the position check. String lengths are checked in characters, after reading.
        /// </summary>
        public TradeRequest DecodeRequest(byte[] bytes)
        {
            // The two leading bytes are the Buy and Vanilla flags.
            if (bytes == null || bytes.Length < 2 || bytes.Length > MaxTradeBytes
                || bytes[0] > 1 || bytes[1] > 1) { throw new System.IO.InvalidDataException(); }
            using System.IO.MemoryStream stream = new(bytes);
            using System.IO.BinaryReader r = new(stream);
            // BinaryReader.ReadBoolean treats any nonzero byte as true, so the two flags were
            // already checked to be 0 or 1 above.
            TradeRequest trade = new()
            {
                 Buy = r.ReadBoolean(), Vanilla = r.ReadBoolean(), TraderUser = r.ReadInt64(), TraderId = r.ReadUInt32(),
                 Prefab = r.ReadString(), Currency = r.ReadString(), Amount = r.ReadInt32(), Quality = r.ReadInt32(),
                 LotSize = r.ReadInt32(), Price = r.ReadInt32(), Token = r.ReadString(), Epoch = r.ReadString(),
            };
            trade.Service = r.ReadByte(); trade.Receipt = r.ReadString(); trade.Snapshot = r.ReadString();
            if (stream.Position != stream.Length
                || trade.Prefab.Length > 128 || trade.Currency.Length > 128 || trade.Token.Length > 128 || trade.Epoch.Length > 128
                || trade.Service > TradeService.Repair || trade.Receipt.Length > 128 || trade.Snapshot.Length > 32768)
            { throw new System.IO.InvalidDataException(); }
            return trade;
        }
        public byte[] EncodeReply(bool reply) { return new[] { (byte)(reply ? 1 : 0) }; }
        public bool DecodeReply(byte[] bytes)
        {
            if (bytes == null || bytes.Length != 1 || bytes[0] > 1) { throw new System.IO.InvalidDataException(); }
            return bytes[0] == 1;
        }
    }

    internal sealed class FinishCodec : IOperationCodec<FinishRequest, bool>
    {
        /// <summary>
        /// The layout is one Success byte followed by the TradeCodec body. An oversized body throws
        /// before the prefix is added.
        /// </summary>
        public byte[] EncodeRequest(FinishRequest value)
        { byte[] trade = new TradeCodec().EncodeRequest(value.Trade); byte[] bytes = new byte[trade.Length + 1]; bytes[0] = (byte)(value.Success ? 1 : 0); System.Buffer.BlockCopy(trade, 0, bytes, 1, trade.Length); return bytes; }
        public FinishRequest DecodeRequest(byte[] bytes)
        {
            // Payloads of 0 or 1 bytes are rejected here. The rest after the first byte must still
            // pass TradeCodec.DecodeRequest, including its 16383-byte cap.
            if (bytes == null || bytes.Length < 2 || bytes.Length > TradeCodec.MaxOperationBytes || bytes[0] > 1) { throw new System.IO.InvalidDataException(); }
            byte[] trade = new byte[bytes.Length - 1]; System.Buffer.BlockCopy(bytes, 1, trade, 0, trade.Length);
            return new FinishRequest { Trade = new TradeCodec().DecodeRequest(trade), Success = bytes[0] == 1 };
        }
        public byte[] EncodeReply(bool reply) { return new TradeCodec().EncodeReply(reply); }
        public bool DecodeReply(byte[] bytes) { return new TradeCodec().DecodeReply(bytes); }
    }
}
