/*
 * Carries the header values of one probe packet. Addresses, destination port and window size are
 * fixed at construction, while TTL, identification, ports, and sequence and acknowledgment numbers
 * can change per probe. The copy constructor lets each sender change its own copy without touching
 * another's.
 */
using System.Net.Sockets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Packet
{
    /// <summary>
    /// Addresses, ports and header values of one probe packet. Each sender works on its own copy.
    /// </summary>
    public class PacketSettings
    {
        /// <summary>
        /// Every constructor leaves WindowSize at this value, since the copy constructor copies it
        /// from an instance built the same way.
        /// </summary>
        private const ushort DefaultWindowSize = 8192;

        public PacketSettings(MacAddress srcMac, MacAddress dstMac, IpV4Address srcIp, IpV4Address dstIp, ProtocolType protocolType, ushort destPort)
        {
            SourceMac = srcMac;
            DestinationMac = dstMac;
            SourceIpV4 = srcIp;
            DestinationIpV4 = dstIp;
            Protocol = protocolType;
            DestinationPort = destPort;
            WindowSize = DefaultWindowSize;
        }

        /// <summary>
        /// A call with six arguments binds to the first constructor, because C# prefers the
        /// overload that needs no default argument. In that case SequenceNumber stays 0.
        /// </summary>
        public PacketSettings(MacAddress mac, MacAddress arpMac, IpV4Address source, IpV4Address destination, ProtocolType protocol, ushort port, uint seqNum = 0)
            : this(mac, arpMac, source, destination, protocol, port)
        {
            SequenceNumber = seqNum;
        }

        public PacketSettings(PacketSettings other)
            : this(other.SourceMac, other.DestinationMac, other.SourceIpV4, other.DestinationIpV4, other.Protocol, other.DestinationPort)
        {
            WindowSize = other.WindowSize;
            Ttl = other.Ttl;
            IdentificationNumber = other.IdentificationNumber;
            SourcePort = other.SourcePort;
            SequenceNumber = other.SequenceNumber;
            AcknowledgmentNumber = other.AcknowledgmentNumber;
            Host = other.Host;
        }

        public MacAddress SourceMac { get; }
        public MacAddress DestinationMac { get; }
        public IpV4Address SourceIpV4 { get; }
        public IpV4Address DestinationIpV4 { get; }
        public ushort DestinationPort { get; }
        public ushort WindowSize { get; }

        public int Ttl { get; set; }
        public ushort IdentificationNumber { get; set; }
        public ushort SourcePort { get; set; }
        public uint SequenceNumber { get; set; }
        public uint AcknowledgmentNumber { get; set; }
        public string Host { get; set; }
        public ProtocolType Protocol { get; set; }

        public override string ToString()
        {
            return $"{SourceIpV4}:{SourcePort} -> {DestinationIpV4}:{DestinationPort} TTL {Ttl} ID {IdentificationNumber} SEQ {SequenceNumber} ACK {AcknowledgmentNumber}";
        }
    }
}
