using System.Net;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Transport;
using ValteMex.NetPath.Client.Utility.Enum;

namespace ValteMex.NetPath.Client.Utility.Extensions
{
    public static class PacketExtensions
    {
        /// <summary>
        /// The TCP control bits and the source address of an IPv4 or IPv6 packet.
        /// </summary>
        public static void GetControlBitsAndIpAddress(this Packet packet, IpVersion ipVersion,
            out TcpControlBits controlBits, out IPAddress ipAddress)
        {
            controlBits = packet.Ethernet.Ip.Tcp.ControlBits;
            // The IPv6 source address is the 16 bytes after the first 8 of the header.
            ipAddress = ipVersion == IpVersion.IPv6
                ? new IPAddress(packet.Ethernet.IpV6.ToArray().ReadBytes(8, 16))
                : IPAddress.Parse(packet.Ethernet.IpV4.Source.ToString());
        }
    }
}
