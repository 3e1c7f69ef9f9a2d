/*
 * Builds a raw packet of the requested type from the given packet settings.
 */
using PcapDotNet.Packets;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Packet
{
    internal interface IPacketBuilder
    {
        PcapDotNet.Packets.Packet BuildPacket(PacketType packetType, PacketSettings packetSettings);
    }
}
