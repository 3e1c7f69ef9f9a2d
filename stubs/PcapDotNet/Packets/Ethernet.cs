// Stand-in for PcapDotNet (PcapDotNet.Packets.Ethernet): MAC addresses, the Ethernet layer and its view; hands on to
// nothing, own code written from the callers.
using System;
using System.Linq;
using PcapDotNet.Packets.Ip;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.IpV6;

namespace PcapDotNet.Packets.Ethernet
{
    public struct MacAddress
    {
        private readonly byte[] bytes;

        /// <summary>Six hex pairs separated by colons, e.g. 00:1A:2B:3C:4D:5E.</summary>
        public MacAddress(string address)
        {
            bytes = address.Split(':').Select(part => Convert.ToByte(part, 16)).ToArray();
            if (bytes.Length != 6)
            {
                throw new ArgumentException("not a MAC address: " + address, nameof(address));
            }
        }

        internal void Write(byte[] buffer, int offset) => Buffer.BlockCopy(bytes ?? new byte[6], 0, buffer, offset, 6);

        public override string ToString() => string.Join(":", (bytes ?? new byte[6]).Select(b => b.ToString("X2")));
    }

    /// <summary>EtherType wire values.</summary>
    public enum EthernetType : ushort
    {
        IpV4 = 0x0800,
        IpV6 = 0x86DD
    }

    public sealed class EthernetLayer : Layer
    {
        public MacAddress Source { get; set; }

        public MacAddress Destination { get; set; }

        public override int Length => EthernetDatagram.HeaderLength;

        internal override void Write(byte[] buffer, int offset, int payloadLength, ILayer nextLayer)
        {
            Destination.Write(buffer, offset);
            Source.Write(buffer, offset + 6);
            // The EtherType always comes from the next layer and is 0 when that layer is neither
            // IPv4 nor IPv6. Unlike PcapDotNet's EthernetLayer, this stub has no EtherType
            // property for setting it by hand.
            buffer.Write(offset + 12, nextLayer is IpV4Layer ? (uint)EthernetType.IpV4 : nextLayer is IpV6Layer ? (uint)EthernetType.IpV6 : 0, 2);
        }
    }

    public sealed class EthernetDatagram : Datagram
    {
        internal const int HeaderLength = 14;

        internal EthernetDatagram(byte[] buffer, int offset, int length) : base(buffer, offset, length)
        {
        }

        public EthernetType EtherType => (EthernetType)UShortAt(12);

        public IpV4Datagram IpV4 => new IpV4Datagram(Buffer, StartOffset + HeaderLength, Length - HeaderLength);

        public IpV6Datagram IpV6 => new IpV6Datagram(Buffer, StartOffset + HeaderLength, Length - HeaderLength);

        /// <summary>The IP datagram, IPv4 or IPv6 by the EtherType.</summary>
        public IpDatagram Ip => EtherType == EthernetType.IpV6 ? (IpDatagram)IpV6 : IpV4;

        public override bool IsValid =>
            Length >= HeaderLength &&
            (EtherType == EthernetType.IpV4 ? IpV4.IsValid : EtherType != EthernetType.IpV6 || IpV6.IsValid);
    }
}
