// Stand-in for PcapDotNet (PcapDotNet.Packets.Transport): TCP flags, options, layer and view, own code written
// from the callers; the checksum is checked and computed by PacketDotNet.
using System;
using System.Collections.Generic;
using System.Linq;
using PacketDotNet;
using PcapDotNet.Packets.Ip;
using PcapDotNet.Packets.IpV4;

namespace PcapDotNet.Packets.Transport
{
    /// <summary>The TCP flag bits that TraceNG reads or sets, with their wire values.</summary>
    [Flags]
    public enum TcpControlBits : ushort
    {
        None = 0,
        Fin = 0x001,
        Synchronize = 0x002,
        Reset = 0x004,
        Acknowledgment = 0x010
    }

    /// <summary>One TCP option: its kind followed by its bytes (kind and length included).</summary>
    public class TcpOption
    {
        public static readonly TcpOption Nop = new TcpOption(1);

        internal readonly byte[] Bytes;

        internal TcpOption(params byte[] bytes)
        {
            Bytes = bytes;
        }
    }

    public sealed class TcpOptionMaximumSegmentSize : TcpOption
    {
        public TcpOptionMaximumSegmentSize(ushort maximumSegmentSize) : base(2, 4, (byte)(maximumSegmentSize >> 8), (byte)maximumSegmentSize)
        {
        }
    }

    public sealed class TcpOptionWindowScale : TcpOption
    {
        public TcpOptionWindowScale(byte scaleFactorLog) : base(3, 3, scaleFactorLog)
        {
        }
    }

    public sealed class TcpOptionSelectiveAcknowledgmentPermitted : TcpOption
    {
        public TcpOptionSelectiveAcknowledgmentPermitted() : base(4, 2)
        {
        }
    }

    /// <summary>A timestamp option with value and echo reply 0.</summary>
    public sealed class TcpOptionTimestamp : TcpOption
    {
        public TcpOptionTimestamp() : base(8, 10, 0, 0, 0, 0, 0, 0, 0, 0)
        {
        }
    }

    /// <summary>The options in order, padded with zeros (end of list) to a multiple of four bytes.</summary>
    public sealed class TcpOptions
    {
        internal readonly byte[] Bytes;

        public TcpOptions(IList<TcpOption> options)
        {
            var bytes = options.SelectMany(option => option.Bytes).ToList();
            Bytes = bytes.Concat(new byte[(4 - bytes.Count % 4) % 4]).ToArray();
        }

        public TcpOptions(params TcpOption[] options) : this((IList<TcpOption>)options)
        {
        }
    }

    /// <summary>A TCP header; Checksum is filled when left unset.</summary>
    public sealed class TcpLayer : Layer
    {
        public ushort SourcePort { get; set; }

        public ushort DestinationPort { get; set; }

        public uint SequenceNumber { get; set; }

        public uint AcknowledgmentNumber { get; set; }

        public TcpControlBits ControlBits { get; set; }

        public ushort Window { get; set; }

        public TcpOptions Options { get; set; }

        public ushort? Checksum { get; set; }

        public ushort UrgentPointer { get; set; }

        public override int Length => 20 + (Options?.Bytes.Length ?? 0);

        internal override void Write(byte[] buffer, int offset, int payloadLength, ILayer nextLayer)
        {
            buffer.Write(offset, SourcePort, 2);
            buffer.Write(offset + 2, DestinationPort, 2);
            buffer.Write(offset + 4, SequenceNumber, 4);
            buffer.Write(offset + 8, AcknowledgmentNumber, 4);
            buffer.Write(offset + 12, (uint)(Length / 4) << 12 | (uint)ControlBits, 2);
            buffer.Write(offset + 14, Window, 2);
            buffer.Write(offset + 16, Checksum ?? 0, 2);
            buffer.Write(offset + 18, UrgentPointer, 2);
            if (Options != null)
            {
                Buffer.BlockCopy(Options.Bytes, 0, buffer, offset + 20, Options.Bytes.Length);
            }
        }
    }

    /// <summary>The TCP segment an IP datagram carries.</summary>
    public sealed class TcpDatagram : Datagram
    {
        private readonly IpDatagram ip;

        internal TcpDatagram(IpDatagram ip) : base(ip.Buffer, ip.StartOffset + ip.HeaderLength, ip.TotalLength - ip.HeaderLength)
        {
            this.ip = ip;
        }

        public ushort SourcePort => UShortAt(0);

        public ushort DestinationPort => UShortAt(2);

        public uint SequenceNumber => UIntAt(4);

        public uint AcknowledgmentNumber => UIntAt(8);

        public TcpControlBits ControlBits => (TcpControlBits)(UShortAt(12) & 0x01FF);

        private int HeaderLength => (ByteAt(12) >> 4) * 4;

        public int PayloadLength => Length - HeaderLength;

        /// <summary>The sequence number that follows this segment's data.</summary>
        public uint NextSequenceNumber => SequenceNumber + (uint)PayloadLength;

        /// <summary>The IP datagram carries TCP, the header fits and the checksum is right.</summary>
        public override bool IsValid =>
            ip.TransportIsValid<TcpPacket>(IpV4Protocol.Tcp, tcp => Length >= 20 && HeaderLength >= 20 && HeaderLength <= Length &&
                tcp.ValidTcpChecksum);
    }
}
