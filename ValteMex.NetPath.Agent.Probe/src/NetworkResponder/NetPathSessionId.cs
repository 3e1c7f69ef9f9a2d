/*
 * Identifies one TCP conversation by protocol and both address/port pairs, either in the probe's
 * direction or reversed for replies. NetPathSession builds it from the opening SYN and reverses it
 * with ForResponse for every reply.
 */
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;
using System.Diagnostics;

namespace ValteMex.NetPath.Agent.Probe.NetworkResponder
{
    /// <summary>
    /// As a struct without its own Equals, it compares all fields for equality, including the
    /// private response flag, so a probe id never equals its reversed reply id.
    /// </summary>
    [DebuggerDisplay("{Protocol}|{SourceIp}:{SourcePort}=>{DestinationIp}:{DestinationPort}")]
    public struct NetPathSessionId
    {
        public string SourceIp;
        public ushort SourcePort;
        public string DestinationIp;
        public ushort DestinationPort;
        public IpV4Protocol Protocol;
        private bool isForResponse;

        /// <summary>
        /// An id built from fields is always in the probe direction.
        /// </summary>
        public NetPathSessionId(string sourceIp, ushort sourcePort, string destinationIp, ushort destinationPort, IpV4Protocol protocol = IpV4Protocol.Tcp)
        {
            this.isForResponse = false;
            this.SourceIp = sourceIp;
            this.SourcePort = sourcePort;
            this.DestinationIp = destinationIp;
            this.DestinationPort = destinationPort;
            this.Protocol = protocol;
        }

        /// <summary>
        /// Swaps source and destination. Applying it twice restores the endpoints, but the response
        /// flag stays set.
        /// </summary>
        public NetPathSessionId ForResponse()
        {
            return new NetPathSessionId { SourceIp = DestinationIp, SourcePort = DestinationPort, DestinationIp = SourceIp, DestinationPort = SourcePort, Protocol = Protocol, isForResponse = true };
        }

        public bool IsForResponse => this.isForResponse;

        /// <summary>
        /// With isProbeRequest false, the packet is read as a reply and its source becomes this
        /// id's destination: a packet from A:80 to B:5000 yields source B:5000 and destination
        /// A:80. Ports come from the TCP layer whatever the protocol is.
        /// </summary>
        public NetPathSessionId(Packet packet, bool isProbeRequest)
        {
            Protocol = packet.Ethernet.IpV4.Protocol;
            isForResponse = !isProbeRequest;
            if (isProbeRequest)
            {
                SourcePort = packet.Ethernet.IpV4.Tcp.SourcePort;
                SourceIp = packet.Ethernet.IpV4.Source.ToString();
                DestinationPort = packet.Ethernet.IpV4.Tcp.DestinationPort;
                DestinationIp = packet.Ethernet.IpV4.Destination.ToString();
            }
            else
            {
                DestinationPort = packet.Ethernet.IpV4.Tcp.SourcePort;
                DestinationIp = packet.Ethernet.IpV4.Source.ToString();
                SourcePort = packet.Ethernet.IpV4.Tcp.DestinationPort;
                SourceIp = packet.Ethernet.IpV4.Destination.ToString();
            }
        }
    }
}
