// Stand-in for XProtocol and XProtocol.Stream, the binary message library: a plain framing of its
// own, used by the dispatcher slot and by the dealing-server stand-in alike. A frame is a header of
// HeaderSize bytes (payload length as Int32, then the kind as one byte) followed by the payload.
using System;
using System.IO;
using System.Text;

namespace XProtocol
{
    /// <summary>Where a BinaryWriter sends its finished frames.</summary>
    public interface IOutput
    {
        int HeaderSize { get; }
        int MaxOptimalSendSize { get; }
        void Send(byte[] Data, int Offset, int Count);
    }

    public enum FrameKind : byte
    {
        // to the server
        Auth = 1, Ping, Contracts, Layers, Order, Settings, History, Command,
        // from the server
        AuthResponse = 20, ContractsList, LayersList, OrdersUpdate, TradesUpdate, QuotesUpdate, PortfolioUpdate,
        ReplicationData, SettingsData, HistoryData, CommandResult, StatusUpdate, SessionInfo, ErrorMessage,
        Heartbeat, StockUpdate, TickData, InfoUpdate, OrderReply, MiscData, WalletList, CurrencyList,
        TopProfiters, SubAccounts, LogLevels, DisplayData, Footer,
    }

    public static class Frame
    {
        public const int HeaderSize = 5;

        /// <summary>Reads one whole frame; false when the stream ends before a header.</summary>
        public static bool Read(System.IO.Stream stream, byte[] header, out FrameKind kind, out byte[] payload)
        {
            kind = 0; payload = null;
            int got = 0, n;
            while (got < HeaderSize && (n = stream.Read(header, got, HeaderSize - got)) > 0) got += n;
            if (got < HeaderSize) return false;
            return Complete(stream, header, out kind, out payload);
        }

        /// <summary>Reads the payload of a frame whose header is already in header.</summary>
        public static bool Complete(System.IO.Stream stream, byte[] header, out FrameKind kind, out byte[] payload)
        {
            kind = (FrameKind)header[4];
            payload = new byte[BitConverter.ToInt32(header, 0)];
            stream.ReadExactly(payload, 0, payload.Length);
            return true;
        }
    }
}

namespace XProtocol.Stream
{
    /// <summary>Builds one frame of one kind; Flush sends it whole through the IOutput.</summary>
    public class BinaryWriter : System.IO.BinaryWriter
    {
        private readonly IOutput output;
        private readonly FrameKind kind;
        private readonly MemoryStream buffer;

        public BinaryWriter(IOutput output, FrameKind kind) : base(new MemoryStream(), Encoding.UTF8)
        {
            this.output = output;
            this.kind = kind;
            buffer = (MemoryStream)OutStream;
            buffer.SetLength(output.HeaderSize);
            buffer.Position = output.HeaderSize;
        }

        public void Write(DateTime value) => Write(value.ToUniversalTime().Ticks);

        public override void Flush()
        {
            byte[] data = buffer.GetBuffer();
            int count = (int)buffer.Length;
            BitConverter.TryWriteBytes(new Span<byte>(data, 0, 4), count - output.HeaderSize);
            data[4] = (byte)kind;
            buffer.SetLength(output.HeaderSize);
            buffer.Position = output.HeaderSize;
            output.Send(data, 0, count);
        }
    }

    public class BinaryReader : System.IO.BinaryReader
    {
        public BinaryReader(System.IO.Stream input) : base(input, Encoding.UTF8, true) { }

        public DateTime ReadDateTime() => new DateTime(ReadInt64(), DateTimeKind.Utc);
    }
}
