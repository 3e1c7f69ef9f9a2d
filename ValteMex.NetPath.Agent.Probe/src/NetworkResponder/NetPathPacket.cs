/*
 * Holds one packet of a responder session as its raw Ethernet frame plus editable IP and TCP
 * header values, so a responder can change fields and rebuild a frame. A cast from Packet reads
 * the session id and TCP control bits. A cast back to Packet builds a TCP segment, or, for ICMP, a
 * message quoting bytes of PreviousPacket's frame, or of this packet's own frame when none is
 * linked. Set PreviousPacket and IcmpLayer before the cast back if the quote and the ICMP type
 * matter.
 */
using System;
using System.Linq;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.Icmp;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Transport;

namespace ValteMex.NetPath.Agent.Probe.NetworkResponder
{
    /// <summary>
    /// A packet of a responder session: its flow, header values and the packet it was made from,
    /// with the session's previous packet. Converting to a Packet builds the frame: TCP, or ICMP
    /// quoting the previous packet's IP header and first 8 payload bytes.
    /// </summary>
    internal class NetPathPacket
    {
        private const ushort WindowSize = 8192;

        /// <summary>
        /// Raw Ethernet bytes of the source packet; ToPacket reads the MAC addresses and the ICMP
        /// quote from them.
        /// </summary>
        private readonly byte[] origin;

        public NetPathPacket(NetPathSessionId sessionId, TcpControlBits? controlBits, Packet packet)
        {
            SessionId = sessionId;
            ControlBits = controlBits;
            SourceIp = sessionId.SourceIp;
            origin = packet.Ethernet.ToArray();
            var ip = packet.Ethernet.IpV4;
            Protocol = ip.Protocol;
            Ttl = ip.Ttl;
            Identification = ip.Identification;
            // Sequence and acknowledgment stay null for non-TCP packets, and ToPacket then writes
            // 0 for them.
            if (ip.Protocol == IpV4Protocol.Tcp)
            {
                SequenceNumber = ip.Tcp.SequenceNumber;
                AcknowledgmentNumber = ip.Tcp.AcknowledgmentNumber;
            }
        }

        public NetPathSessionId SessionId { get; }
        public TcpControlBits? ControlBits { get; set; }
        public IpV4Protocol? Protocol { get; set; }
        public NetPathPacket PreviousPacket { get; set; }
        public string SourceIp { get; set; }
        public byte? Ttl { get; set; }
        public ushort Identification { get; set; }
        public uint? SequenceNumber { get; set; }
        public uint? AcknowledgmentNumber { get; set; }
        public IcmpLayer IcmpLayer { get; set; }

        public static explicit operator NetPathPacket(Packet packet)
        {
            return packet == null ? null : new NetPathPacket(packet.ToNetPathSessionId(), packet.Ethernet.IpV4.Tcp.ControlBits, packet);
        }

        public static explicit operator Packet(NetPathPacket packet)
        {
            return packet?.ToPacket();
        }

        private Packet ToPacket()
        {
            // A response goes back the way its packet came, so the MAC addresses swap.
            var ethernet = new EthernetLayer
            {
                Source = ReadMac(SessionId.IsForResponse ? 0 : 6),
                Destination = ReadMac(SessionId.IsForResponse ? 6 : 0)
            };
            // Ttl falls back to 64 when it is unset.
            var ipV4 = new IpV4Layer
            {
                Source = new IpV4Address(SourceIp),
                CurrentDestination = new IpV4Address(SessionId.DestinationIp),
                Ttl = Ttl ?? 64,
                Identification = Identification,
                Protocol = Protocol
            };

            if (Protocol == IpV4Protocol.InternetControlMessageProtocol)
            {
                // Skips the 14-byte Ethernet header and takes 28 bytes, as an ICMP error quotes
                // them: a 20-byte IPv4 header without options plus the first 8 payload bytes. If
                // the header has options, the quote holds fewer payload bytes.
                var quoted = (PreviousPacket?.origin ?? origin).Skip(14).Take(28).ToArray();
                // Without a set IcmpLayer the message is Time Exceeded.
                return PacketBuilder.Build(DateTime.Now, ethernet, ipV4, IcmpLayer ?? new IcmpTimeExceededLayer(), new PayloadLayer { Data = new Datagram(quoted) });
            }

            var tcp = new TcpLayer
            {
                SourcePort = SessionId.SourcePort,
                DestinationPort = SessionId.DestinationPort,
                SequenceNumber = SequenceNumber ?? 0,
                AcknowledgmentNumber = AcknowledgmentNumber ?? 0,
                ControlBits = ControlBits ?? TcpControlBits.None,
                Window = WindowSize
            };
            return PacketBuilder.Build(DateTime.Now, ethernet, ipV4, tcp);
        }

        private MacAddress ReadMac(int offset)
        {
            // Formats six bytes from offset as colon-separated hex pairs, e.g. bytes 0A 1B 2C 3D
            // 4E 5F give 0A:1B:2C:3D:4E:5F. Offset 0 is the frame's destination MAC and offset 6
            // its source MAC.
            return new MacAddress(string.Join(":", origin.Skip(offset).Take(6).Select(b => b.ToString("X2"))));
        }
    }
}
