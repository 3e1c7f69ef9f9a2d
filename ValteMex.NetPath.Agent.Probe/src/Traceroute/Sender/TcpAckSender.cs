/*
 * Sends TCP ACK probes for a traceroute and decides which captured packets end it.
 * SendProbingPacket sends ACKs built from the shared PacketSettings and records the acknowledgment
 * number a reply must carry. FoundReplyPacket checks each captured packet against that number, and
 * marks the shared DataHolder done on a plain ACK. BuildReturningPacketFilter builds the capture
 * filter for the probes, the target's TCP replies and, optionally, ICMP messages.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Transport;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Agent.Probe.Traceroute.Packet;
using ValteMex.Orion.NetPath.Logging;
using Log = ValteMex.Orion.NetPath.Logging.Log;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Sender
{
    internal class TcpAckSender : TcpTracerouteSender
    {
        private static readonly Log Logger = new Log();

        public TcpAckSender(ITracerouteJob job, DataHolder dh, int optWaitTime,
            PacketSettings packetSettings, bool extractIcmpExtension)
        {
            Job = job;
            Dh = dh;
            OptWaitTime = optWaitTime;
            PacketSettings = packetSettings;

            // The identification number is stored in the shared settings, so the probes carry it
            // and the advanced ICMP filter can match it in the quoted IP header.
            PacketSettings.IdentificationNumber = (ushort)RandomGen.Next(500, ushort.MaxValue);
            ExtractIcmpExtension = extractIcmpExtension;
        }

        protected override bool FoundReplyPacket(PcapDotNet.Packets.Packet packet, IPacketCommunicatorWrapper communicator, long eslapsedTime)
        {
            // SendAck sets ExpectedAckNumber to the probe's sequence number plus one, so any reply
            // that does not acknowledge the latest probe is ignored.
            if (packet.Ethernet.IpV4.Tcp.AcknowledgmentNumber != ExpectedAckNumber)
            {
                Logger.DebugFormat("Received ACK {0} is different from expected ACK {1}", packet.Ethernet.IpV4.Tcp.AcknowledgmentNumber, ExpectedAckNumber);
                return false;
            }

            // The reply's sequence number is compared with the acknowledgment number the probes
            // send; a smaller one is taken as a keep-alive and skipped.
            if (packet.Ethernet.IpV4.Tcp.SequenceNumber < PacketSettings.AcknowledgmentNumber)
            {
                Logger.DebugFormat("Received Sequence number {0} is smaller than expected Sequence number {1}. Likely Keep-alive", 
                    packet.Ethernet.IpV4.Tcp.SequenceNumber, PacketSettings.AcknowledgmentNumber);

                return false;
            }
            else if (packet.Ethernet.IpV4.Tcp.SequenceNumber > PacketSettings.AcknowledgmentNumber &&
                      packet.Ethernet.IpV4.Tcp.PayloadLength > 0)
            {
                Logger.DebugFormat("Received Sequence number {0} is larger than expected Sequence number {1}. It contains data",
                    packet.Ethernet.IpV4.Tcp.SequenceNumber, PacketSettings.AcknowledgmentNumber);

                // Moving the acknowledgment number to the end of the received data makes later
                // probes acknowledge it; for example, sequence 1000 with 20 payload bytes sets it
                // to 1020.
                PacketSettings.AcknowledgmentNumber = packet.Ethernet.IpV4.Tcp.NextSequenceNumber;

                return false;
            }

            Logger.Debug("... control bits:" + packet.Ethernet.IpV4.Tcp.ControlBits);

            // Only a pure ACK with no other control bits ends the trace; a SYN/ACK is logged but
            // still returns false.
            if (packet.Ethernet.IpV4.Tcp.ControlBits == TcpControlBits.Acknowledgment)
            {
                //we found the packet
                Dh.Done = true;
                Logger.DebugFormat("...its a KeepAlive ACK, Port {0} {1} (port open)", PacketSettings.DestinationPort, packet.Ethernet.IpV4.Tcp.ControlBits);

                return true;
            }
            else if (packet.Ethernet.IpV4.Tcp.ControlBits.HasFlag(TcpControlBits.Synchronize) && 
                     packet.Ethernet.IpV4.Tcp.ControlBits.HasFlag(TcpControlBits.Acknowledgment))
            {
                Logger.DebugFormat("Its a SYN/ACK, Port {0} {1} (port open)", PacketSettings.DestinationPort, packet.Ethernet.IpV4.Tcp.ControlBits);
            }
            else if (packet.Ethernet.IpV4.Tcp.ControlBits.HasFlag(TcpControlBits.Reset) ||
                     packet.Ethernet.IpV4.Tcp.ControlBits.HasFlag(TcpControlBits.Fin))
            {
                var msg = $"Captured {packet.Ethernet.IpV4.Tcp.ControlBits} packet. Something is not right.";
                Logger.InfoFormat(msg);

                // A RST or FIN aborts probing with an exception instead of returning false.
                throw new TracerouteException(msg);
            }

            return false;
        }

        protected override void SendProbingPacket(IPacketCommunicatorWrapper communicator, int numOfPackets)
        {
            SendAck(communicator, numOfPackets);
        }

        protected override string BuildReturningPacketFilter(ITracerouteJob job, bool checkAckNumberForReplyPacket, bool endpointResponseOnly)
        {
            var destIp = string.Join("", job.TargetIp.GetAddressBytes().Select(x => x.ToString("X2")));

            // GetBytes returns host byte order, so on a little-endian host the reversal yields
            // network order, and identification 0x1234 becomes "1234".
            var idNum = string.Join("", BitConverter.GetBytes(PacketSettings.IdentificationNumber).Reverse()
                    .Select(x => x.ToString("X2")));
            var seqNum = string.Join("", BitConverter.GetBytes(PacketSettings.SequenceNumber + 1).Reverse()
                .Select(x => x.ToString("X2")));

            var matchPacket = $"(tcp and dst {PacketSettings.DestinationIpV4} and src {PacketSettings.SourceIpV4} and " +
                              $"dst port {PacketSettings.DestinationPort} and src port {PacketSettings.SourcePort}) or ";
            // tcp[8:4] is the TCP acknowledgment field, so when requested only replies
            // acknowledging the sequence number plus one pass.
            var responsePacket = $"(tcp and src {PacketSettings.DestinationIpV4} and dst {PacketSettings.SourceIpV4} and " +
                                 $"src port {PacketSettings.DestinationPort} and " +
                                 $"dst port {PacketSettings.SourcePort} " +
                                 $"{(checkAckNumberForReplyPacket? " and tcp[8:4]==0x" + seqNum : "")})";
            
            // Unless only endpoint replies are wanted, ICMP is also admitted. With advanced BPF
            // only type 0x0b messages pass whose quoted header holds this identification (offset
            // 12) and target (offset 24); otherwise any ICMP passes.
            var filter = matchPacket + responsePacket + (endpointResponseOnly ? "" :
                        EnableAdvancedBpf ?
                            " or (icmp[0]==0x0b and icmp[12:2]==0x" + idNum + " and icmp[24:4]==0x" + destIp + " )"
                        : " or icmp ");

            Logger.DebugFormat("Endpoint: {0}, {1} Filter: {2}", 
                job.JobSettings.Endpoint, endpointResponseOnly ? "TCP ONLY" : "ICMP", filter);
            return filter;
        }

        private void SendAck(IPacketCommunicatorWrapper communicator, int numOfPackets)
        {
            Logger.DebugFormat("{0} sending {1} Ack {2}", DateTime.Now, numOfPackets, PacketSettings);
            for (int i = 0; i < numOfPackets; i++)
            {
                communicator.SendPacket(TcpPacketBuilder.Default.BuildPacket(PacketType.TcpAck, PacketSettings));
            }
            Logger.DebugFormat("{0} Done sending Ack {1}", DateTime.Now, PacketSettings);
            
            // This is set after sending, so FoundReplyPacket can require replies to acknowledge
            // this sequence number plus one.
            ExpectedAckNumber = PacketSettings.SequenceNumber + 1;
        }
    }
}
