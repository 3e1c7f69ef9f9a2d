// Stand-in for PcapDotNet (PcapDotNet.Packets.Ip, .IpV4, .IpV6): IP addresses, the IPv4 and IPv6 layers and the IP
// views, own code written from the callers; checksums are checked and computed by PacketDotNet, IPv6 addresses are
// parsed and written by System.Net.
using System;
using System.Linq;
using System.Net;
using PacketDotNet;
using PacketDotNet.Utils;
using PcapDotNet.Packets.Icmp;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Transport;

namespace PcapDotNet.Packets.Ip
{
    /// <summary>An IPv4 or IPv6 datagram and the TCP or ICMP datagram it carries.</summary>
    public abstract class IpDatagram : Datagram
    {
        internal IpDatagram(byte[] buffer, int offset, int length) : base(buffer, offset, length)
        {
        }

        public TcpDatagram Tcp => new TcpDatagram(this);

        public IcmpDatagram Icmp => new IcmpDatagram(this);

        internal abstract int HeaderLength { get; }

        /// <summary>Header and payload, without the link layer's padding.</summary>
        internal abstract int TotalLength { get; }

        internal abstract byte TransportProtocol { get; }

        internal abstract bool HeaderIsSane { get; }

        internal abstract IPPacket Parse();

        /// <summary>The payload is the given protocol and PacketDotNet finds it valid.</summary>
        internal bool TransportIsValid<T>(IpV4Protocol protocol, Func<T, bool> isValid) where T : PacketDotNet.Packet
        {
            if (!HeaderIsSane || TransportProtocol != (byte)protocol)
            {
                return false;
            }

            try
            {
                return Parse().PayloadPacket is T transport && isValid(transport);
            }
            catch (Exception)
            {
                return false;
            }
        }


        internal ByteArraySegment Segment() => new ByteArraySegment(Buffer, StartOffset, TotalLength);
    }
}

namespace PcapDotNet.Packets.IpV4
{
    using PcapDotNet.Packets.Ip;

    public struct IpV4Address
    {
        public static readonly IpV4Address Zero = new IpV4Address(0u);

        private readonly uint value;

        internal IpV4Address(uint value)
        {
            this.value = value;
        }

        /// <summary>Dotted decimal, e.g. 198.51.100.2.</summary>
        public IpV4Address(string address)
        {
            var parts = address.Split('.');
            if (parts.Length != 4)
            {
                throw new ArgumentException("not an IPv4 address: " + address, nameof(address));
            }

            value = parts.Aggregate(0u, (sum, part) => (sum << 8) | byte.Parse(part));
        }

        internal uint ToValue() => value;

        public override string ToString() => $"{value >> 24}.{(value >> 16) & 0xFF}.{(value >> 8) & 0xFF}.{value & 0xFF}";
    }

    /// <summary>IANA protocol numbers.</summary>
    public enum IpV4Protocol : byte
    {
        InternetControlMessageProtocol = 1,
        Tcp = 6,
        InternetControlMessageProtocolForIpV6 = 58
    }

    /// <summary>The flag bits of the IPv4 flags and fragment offset field.</summary>
    public enum IpV4FragmentationOptions : ushort
    {
        None = 0,
        DoNotFragment = 0x4000
    }

    public struct IpV4Fragmentation
    {
        public IpV4Fragmentation(IpV4FragmentationOptions options, ushort offset)
        {
            Options = options;
            Offset = offset;
        }

        public IpV4FragmentationOptions Options { get; }

        /// <summary>The 13-bit fragment offset field.</summary>
        public ushort Offset { get; }
    }

    /// <summary>An IPv4 header without options; Protocol and HeaderChecksum are filled when left unset.</summary>
    public sealed class IpV4Layer : Layer
    {
        public IpV4Address Source { get; set; }

        public IpV4Address CurrentDestination { get; set; }

        /// <summary>With no routing options the final destination is the current one.</summary>
        public IpV4Address Destination => CurrentDestination;

        public byte Ttl { get; set; }

        public IpV4Fragmentation Fragmentation { get; set; }

        public ushort Identification { get; set; }

        public byte TypeOfService { get; set; }

        public IpV4Protocol? Protocol { get; set; }

        public ushort? HeaderChecksum { get; set; }

        public override int Length => 20;

        internal override void Write(byte[] buffer, int offset, int payloadLength, ILayer nextLayer)
        {
            buffer[offset] = 0x45;
            buffer[offset + 1] = TypeOfService;
            buffer.Write(offset + 2, (uint)(Length + payloadLength), 2);
            buffer.Write(offset + 4, Identification, 2);
            buffer.Write(offset + 6, (uint)Fragmentation.Options | Fragmentation.Offset, 2);
            buffer[offset + 8] = Ttl;
            buffer[offset + 9] = (byte)(Protocol ?? (nextLayer is TcpLayer ? IpV4Protocol.Tcp
                : nextLayer is IcmpLayer ? IpV4Protocol.InternetControlMessageProtocol : 0));
            buffer.Write(offset + 10, HeaderChecksum ?? 0, 2);
            buffer.Write(offset + 12, Source.ToValue(), 4);
            buffer.Write(offset + 16, CurrentDestination.ToValue(), 4);
        }

        /// <summary>PacketDotNet computes the header checksum and the TCP or ICMP checksum that were left unset.</summary>
        internal void FillChecksums(byte[] buffer, int offset, ILayer nextLayer)
        {
            var packet = new IPv4Packet(new ByteArraySegment(buffer, offset, buffer.Length - offset));
            if (HeaderChecksum == null)
            {
                packet.UpdateIPChecksum();
            }

            if (nextLayer is TcpLayer tcpLayer && tcpLayer.Checksum == null)
            {
                ((TcpPacket)packet.PayloadPacket).UpdateTcpChecksum();
            }

            if (nextLayer is IcmpLayer)
            {
                ((IcmpV4Packet)packet.PayloadPacket).UpdateIcmpChecksum();
            }
        }
    }

    public sealed class IpV4Datagram : IpDatagram
    {
        internal IpV4Datagram(byte[] buffer, int offset, int length) : base(buffer, offset, length)
        {
        }

        public IpV4Protocol Protocol => (IpV4Protocol)ByteAt(9);

        public IpV4Address Source => new IpV4Address(UIntAt(12));

        public IpV4Address Destination => new IpV4Address(UIntAt(16));

        public ushort Identification => UShortAt(4);

        public byte Ttl => ByteAt(8);

        /// <summary>Version, lengths and header checksum, and the checksum of the TCP or ICMP payload.</summary>
        public override bool IsValid
        {
            get
            {
                try
                {
                    if (!HeaderIsSane || !((IPv4Packet)Parse()).ValidIPChecksum)
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }

                switch (Protocol)
                {
                    case IpV4Protocol.Tcp:
                        return Tcp.IsValid;
                    case IpV4Protocol.InternetControlMessageProtocol:
                        return Icmp.IsValid;
                    default:
                        return true;
                }
            }
        }

        internal override int HeaderLength => Length > 0 ? (ByteAt(0) & 0x0F) * 4 : 0;

        internal override int TotalLength => Length >= 4 ? Math.Min(UShortAt(2), Length) : 0;

        internal override byte TransportProtocol => (byte)Protocol;

        internal override bool HeaderIsSane =>
            Length >= 20 && ByteAt(0) >> 4 == 4 && HeaderLength >= 20 && UShortAt(2) >= HeaderLength && UShortAt(2) <= Length;

        internal override IPPacket Parse() => new IPv4Packet(Segment());
    }
}

namespace PcapDotNet.Packets.IpV6
{
    using PcapDotNet.Packets.Ip;

    public struct IpV6Address
    {
        private readonly byte[] bytes;

        /// <summary>Any IPv6 text form, e.g. 2001:db8:100::2.</summary>
        public IpV6Address(string address)
        {
            var parsed = IPAddress.Parse(address);
            if (parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                throw new ArgumentException("not an IPv6 address: " + address, nameof(address));
            }

            bytes = parsed.GetAddressBytes();
        }

        internal IpV6Address(byte[] buffer, int offset)
        {
            bytes = buffer.ReadBytes(offset, 16);
        }

        internal void Write(byte[] buffer, int offset) => System.Buffer.BlockCopy(bytes ?? new byte[16], 0, buffer, offset, 16);

        /// <summary>The shortest text form, as System.Net writes it.</summary>
        public override string ToString() => new IPAddress(bytes ?? new byte[16]).ToString();
    }

    /// <summary>
    /// The fixed IPv6 header (no extension headers); the next header is the layer after it (TCP or ICMPv6), and the
    /// flow label its low 20 bits.
    /// </summary>
    public sealed class IpV6Layer : Layer
    {
        public IpV6Address Source { get; set; }

        public IpV6Address CurrentDestination { get; set; }

        public byte HopLimit { get; set; }

        public int FlowLabel { get; set; }

        public override int Length => 40;

        internal override void Write(byte[] buffer, int offset, int payloadLength, ILayer nextLayer)
        {
            buffer.Write(offset, 0x60000000u | ((uint)FlowLabel & 0xFFFFF), 4);
            buffer.Write(offset + 4, (uint)payloadLength, 2);
            buffer[offset + 6] = (byte)(nextLayer is TcpLayer ? IpV4Protocol.Tcp
                : nextLayer is IcmpV6EchoRequestLayer ? IpV4Protocol.InternetControlMessageProtocolForIpV6 : 0);
            buffer[offset + 7] = HopLimit;
            Source.Write(buffer, offset + 8);
            CurrentDestination.Write(buffer, offset + 24);
        }

        /// <summary>PacketDotNet computes the TCP checksum that was left unset, or the ICMPv6 one.</summary>
        internal void FillChecksums(byte[] buffer, int offset, ILayer nextLayer)
        {
            var packet = new IPv6Packet(new ByteArraySegment(buffer, offset, buffer.Length - offset));
            if (nextLayer is TcpLayer tcpLayer && tcpLayer.Checksum == null)
            {
                ((TcpPacket)packet.PayloadPacket).UpdateTcpChecksum();
            }

            if (nextLayer is IcmpV6EchoRequestLayer)
            {
                ((IcmpV6Packet)packet.PayloadPacket).UpdateIcmpChecksum();
            }
        }
    }

    /// <summary>An IPv6 datagram whose payload follows the fixed header (no extension headers).</summary>
    public sealed class IpV6Datagram : IpDatagram
    {
        internal IpV6Datagram(byte[] buffer, int offset, int length) : base(buffer, offset, length)
        {
        }

        public byte HopLimit => ByteAt(7);

        public int FlowLabel => (int)(UIntAt(0) & 0xFFFFF);

        public IpV6Address Source => new IpV6Address(Buffer, StartOffset + 8);

        public override bool IsValid => HeaderIsSane && (TransportProtocol != (byte)IpV4Protocol.Tcp || Tcp.IsValid);

        internal override int HeaderLength => 40;

        internal override int TotalLength => Length >= 6 ? Math.Min(HeaderLength + UShortAt(4), Length) : 0;

        internal override byte TransportProtocol => ByteAt(6);

        internal override bool HeaderIsSane => Length >= HeaderLength && ByteAt(0) >> 4 == 6 && HeaderLength + UShortAt(4) <= Length;


        internal override IPPacket Parse() => new IPv6Packet(Segment());
    }
}
