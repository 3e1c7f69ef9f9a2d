// Stand-in for PcapDotNet (PcapDotNet.Packets.Icmp): ICMP and ICMPv6 layers and view, own code written from the
// callers; the checksum is checked and computed by PacketDotNet.
using PacketDotNet;
using PcapDotNet.Packets.Ip;
using PcapDotNet.Packets.IpV4;

namespace PcapDotNet.Packets.Icmp
{
    /// <summary>ICMP type wire values.</summary>
    public enum IcmpMessageType : byte
    {
        EchoReply = 0,
        Echo = 8,
        TimeExceeded = 11
    }

    public enum IcmpCodeTimeExceeded : byte
    {
        TimeToLive = 0
    }

    /// <summary>The 8-byte ICMP header; the checksum over it and what follows is always filled.</summary>
    public abstract class IcmpLayer : Layer
    {
        internal abstract IcmpMessageType MessageType { get; }

        internal abstract byte CodeValue { get; }

        public override int Length => 8;

        internal override void Write(byte[] buffer, int offset, int payloadLength, ILayer nextLayer)
        {
            buffer[offset] = (byte)MessageType;
            buffer[offset + 1] = CodeValue;
        }
    }

    /// <summary>Time Exceeded; the quoted datagram follows as the next layers.</summary>
    public sealed class IcmpTimeExceededLayer : IcmpLayer
    {
        public IcmpCodeTimeExceeded Code { get; set; }

        internal override IcmpMessageType MessageType => IcmpMessageType.TimeExceeded;

        internal override byte CodeValue => (byte)Code;
    }

    /// <summary>Echo request with its identifier and sequence number.</summary>
    public sealed class IcmpEchoLayer : IcmpLayer
    {
        public ushort Identifier { get; set; }

        public ushort SequenceNumber { get; set; }

        internal override IcmpMessageType MessageType => IcmpMessageType.Echo;

        internal override byte CodeValue => 0;

        internal override void Write(byte[] buffer, int offset, int payloadLength, ILayer nextLayer)
        {
            base.Write(buffer, offset, payloadLength, nextLayer);
            buffer.Write(offset + 4, Identifier, 2);
            buffer.Write(offset + 6, SequenceNumber, 2);
        }
    }

    /// <summary>ICMPv6 type wire values.</summary>
    public enum IcmpV6MessageType : byte
    {
        TimeExceeded = 3,
        EchoRequest = 128,
        EchoReply = 129
    }

    /// <summary>ICMPv6 echo request with its identifier and sequence number; the IPv6 layer fills the checksum.</summary>
    public sealed class IcmpV6EchoRequestLayer : Layer
    {
        public ushort Identifier { get; set; }

        public ushort SequenceNumber { get; set; }

        public override int Length => 8;

        internal override void Write(byte[] buffer, int offset, int payloadLength, ILayer nextLayer)
        {
            buffer[offset] = (byte)IcmpV6MessageType.EchoRequest;
            buffer.Write(offset + 4, Identifier, 2);
            buffer.Write(offset + 6, SequenceNumber, 2);
        }
    }

    /// <summary>The ICMP (or ICMPv6) message an IP datagram carries.</summary>
    public sealed class IcmpDatagram : Datagram
    {
        private readonly IpDatagram ip;

        internal IcmpDatagram(IpDatagram ip) : base(ip.Buffer, ip.StartOffset + ip.HeaderLength, ip.TotalLength - ip.HeaderLength)
        {
            this.ip = ip;
        }

        public IcmpMessageType MessageType => (IcmpMessageType)ByteAt(0);

        /// <summary>The IP datagram carries ICMP and the checksum is right (false for TCP and anything else).</summary>
        public override bool IsValid =>
            ip.TransportIsValid<IcmpV4Packet>(IpV4Protocol.InternetControlMessageProtocol, icmp => Length >= 8 && icmp.ValidIcmpChecksum);
    }
}
