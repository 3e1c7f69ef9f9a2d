/*
 * TCP SYN probe sender built on TcpTracerouteSender. Each probing round sends a burst of identical
 * SYN packets from PacketSettings and records the acknowledgment number a reply must carry.
 * FoundReplyPacket accepts only packets with that number, marks the DataHolder done on SYN-ACK or
 * RST-ACK, and may answer a SYN-ACK with a reset. The FIN, RESET and HTTP GET senders follow the
 * same pattern of building from PacketSettings and then updating ExpectedAckNumber.
 */
using System;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Agent.Probe.Traceroute.Packet;
using ValteMex.NetPath.Probe.Contract.Models;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.Http;
using ValteMex.NetPath.Probing.Common;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ip;
using PcapDotNet.Packets.Transport;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Sender
{
    class HttpGetSender : TcpTracerouteSender
    {
        private static readonly ValteMex.Orion.NetPath.Logging.Log Logger = new ValteMex.Orion.NetPath.Logging.Log();

        public HttpGetSender(ITracerouteJob job, DataHolder dh, int optWaitTime, PacketSettings packetSettings, bool extractIcmpExtention = true, ushort? sourcePort = null)
        {
			Job = job;
            Dh = dh;
            OptWaitTime = optWaitTime;
            PacketSettings = packetSettings;
            // The packet settings are changed in place: an explicit source port wins over the
            // job's, and the protocol is always TCP whatever the caller passed.
            PacketSettings.SourcePort = sourcePort ?? job.SourcePort;
            PacketSettings.Protocol = System.Net.Sockets.ProtocolType.Tcp;
            PacketSettings.IdentificationNumber = (ushort)RandomGen.Next(500, ushort.MaxValue);
            ExtractIcmpExtension = extractIcmpExtention;
        }

        protected override void SendProbingPacket(IPacketCommunicatorWrapper communicator, int numOfPackets)
        {
            SendSyn(communicator, numOfPackets);
        }

        protected override bool FoundReplyPacket(PcapDotNet.Packets.Packet packet, IPacketCommunicatorWrapper communicator, long eslapsedTime)
        {
            // A reply belongs to this probe only if it acknowledges the last sequence number sent
            // plus one; with sequence 1000 sent, only acknowledgment 1001 matches, and anything
            // else returns false.
            if (packet.Ethernet.IpV4.Tcp.AcknowledgmentNumber == ExpectedAckNumber)
            {
                Logger.Debug("... packet is TCP with a matching ACK number");

                // Sequence and acknowledgment are advanced to continue the handshake, so a reset
                // sent next uses sequence 1001 and acknowledges the peer's sequence plus one.
                PacketSettings.SequenceNumber = ExpectedAckNumber;
                PacketSettings.AcknowledgmentNumber = packet.Ethernet.IpV4.Tcp.SequenceNumber + 1;
                try
                {
                    Logger.Debug("... control bits:" + packet.Ethernet.IpV4.Tcp.ControlBits.ToString());

                    if (packet.Ethernet.IpV4.Tcp.ControlBits.HasFlag(TcpControlBits.Synchronize) && packet.Ethernet.IpV4.Tcp.ControlBits.HasFlag(TcpControlBits.Acknowledgment))
                    {
                        // SYN-ACK - Port is open
                        Logger.DebugFormat("...its a SYN/ACK, Port {0} {1} SEQ {2} ACK{3} (port open)", PacketSettings.DestinationPort,
                                            packet.Ethernet.IpV4.Tcp.ControlBits, packet.Ethernet.IpV4.Tcp.SequenceNumber, packet.Ethernet.IpV4.Tcp.AcknowledgmentNumber);
                        Dh.Done = true;

                        // The reset goes out only when Settings enables it per round.
                        if (Settings.Instance.SendResetPerRoundStandard)
                        {
                            SendReset(communicator);
                        }

						return true;
                    }
                    
                    // An RST-ACK with a matching acknowledgment also ends the probe, since the
                    // endpoint has answered.
                    if (packet.Ethernet.IpV4.Tcp.ControlBits.HasFlag(TcpControlBits.Reset) && packet.Ethernet.IpV4.Tcp.ControlBits.HasFlag(TcpControlBits.Acknowledgment))
                    {

                        // RESET - Port is NOT open...
                        Logger.DebugFormat("Port {0} {1} (port open)", PacketSettings.DestinationPort, packet.Ethernet.IpV4.Tcp.ControlBits);

						Dh.Done = true;
						return true;
                    }

                }
                catch (Exception err)
                {
                    Logger.InfoFormat("Failed to recieve response packet {0}", err.Message);
                    return false;
                }

				// A matching acknowledgment with other flags is still accepted as a reply, but
				// Done is left unset.
				return true;
			}

			return false;
        }

        private void SendFin(IPacketCommunicatorWrapper communicator)
        {

            Logger.Debug("sending FIN");
            communicator.SendPacket(TcpPacketBuilder.Default.BuildPacket(PacketType.TcpFin, PacketSettings));
            // As with a SYN, the peer is expected to acknowledge sequence plus one.
            ExpectedAckNumber = PacketSettings.SequenceNumber + 1;
        }

        private void SendSyn(IPacketCommunicatorWrapper communicator)
        {

            Logger.Debug("sending SYN");
            communicator.SendPacket(TcpPacketBuilder.Default.BuildPacket(PacketType.TcpSync, PacketSettings));
            ExpectedAckNumber = PacketSettings.SequenceNumber + 1;
        }

        private void SendSyn(IPacketCommunicatorWrapper communicator, int numOfPackets)
        {

            Logger.DebugFormat("{0} sending {1} SYNC {2}", DateTime.Now, numOfPackets, PacketSettings);
            for (int i = 0; i < numOfPackets; i++)
            {
                communicator.SendPacket(TcpPacketBuilder.Default.BuildPacket(PacketType.TcpSync, PacketSettings));
            }
            ExpectedAckNumber = PacketSettings.SequenceNumber + 1;
        }

        private void SendReset(IPacketCommunicatorWrapper communicator)
        {

            Logger.DebugFormat("{0} sending {1} RESET {2}", DateTime.Now, 1, PacketSettings);
            communicator.SendPacket(TcpPacketBuilder.Default.BuildPacket(PacketType.TcpReset, PacketSettings));
            ExpectedAckNumber = PacketSettings.SequenceNumber + 1;
        }

        private void SendGet(IPacketCommunicatorWrapper communicator, uint ackNumber)
        {
            Logger.DebugFormat("{0} sending Sync {1}", DateTime.Now, PacketSettings);
			PacketSettings.AcknowledgmentNumber = ackNumber;
			var packet = TcpPacketBuilder.Default.BuildPacket(PacketType.HttpGet, PacketSettings);
			communicator.SendPacket(packet);
			Logger.DebugFormat("{0} Done sending Sync {1}", DateTime.Now, PacketSettings);
            // Data is acknowledged by byte count, so with sequence 1001 and an 80-byte payload the
            // expected acknowledgment is 1081.
            ExpectedAckNumber = (uint)(PacketSettings.SequenceNumber + packet.Ethernet.IpV4.Tcp.PayloadLength);
        }
    }
}
