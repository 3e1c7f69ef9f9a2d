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
            ipAddress = IPAddress.Parse(ipVersion == IpVersion.IPv6
                ? packet.Ethernet.IpV6.Source.ToString()
                : packet.Ethernet.IpV4.Source.ToString());
        }
    }
}
