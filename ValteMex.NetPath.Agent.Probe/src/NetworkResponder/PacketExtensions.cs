/*
 * Extension helpers that test a captured packet's TCP control bits and ICMP type, and derive a
 * NetPathSessionId from the packet.
 */
using PcapDotNet.Packets;
using PcapDotNet.Packets.Icmp;
using PcapDotNet.Packets.IpV4;

namespace ValteMex.NetPath.Agent.Probe.NetworkResponder
{
    public static class PacketExtensions
    {
        public static bool IsNetPathRequest(this Packet packet)
        {
            return false;
        }
        public static bool IsNetPathResponse(this Packet packet)
        {
            return false;
        }

        public static bool IsSync(this Packet packet)
        {
            // A bit test: true whenever SYN is set, whatever other bits come with it, so a SYN+ACK
            // also counts.
            return (packet.Ethernet.Ip.Tcp.ControlBits & PcapDotNet.Packets.Transport.TcpControlBits.Synchronize) > 0;
        }

        public static bool IsReset(this Packet packet)
        {
            return (packet.Ethernet.Ip.Tcp.ControlBits & PcapDotNet.Packets.Transport.TcpControlBits.Reset) > 0;
        }


        public static bool IsFin(this Packet packet)
        {
            return (packet.Ethernet.Ip.Tcp.ControlBits & PcapDotNet.Packets.Transport.TcpControlBits.Fin) > 0;
        }

        /// <summary>
        /// Both bits must be set; a bare SYN or a bare ACK gives false.
        /// </summary>
        public static bool IsSyncAck(this Packet packet)
        {
            return packet.IsSync() && packet.IsAck();
        }

        public static bool IsAck(this Packet packet)
        {
            return (packet.Ethernet.Ip.Tcp.ControlBits & PcapDotNet.Packets.Transport.TcpControlBits.Acknowledgment) > 0;
        }

        /// <summary>
        /// Validity is checked first, so a packet without a valid ICMP layer gives false without
        /// its message type being read.
        /// </summary>
        public static bool IsIcmpTimeoutExceeded(this Packet packet)
        {
            return packet.Ethernet.Ip.Icmp.IsValid && packet.Ethernet.Ip.Icmp.MessageType == IcmpMessageType.TimeExceeded;
        }

        /// <summary>
        /// Defaults to the probe direction; pass false to read the packet as a reply, with its
        /// endpoints swapped.
        /// </summary>
        public static NetPathSessionId ToNetPathSessionId(this Packet packet, bool isProbeRequest = true)
        {
            return new NetPathSessionId(packet, isProbeRequest);
        }
    }
}
