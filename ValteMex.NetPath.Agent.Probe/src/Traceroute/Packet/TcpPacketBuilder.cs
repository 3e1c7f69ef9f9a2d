/*
 * Builds the outgoing TCP probe frames: Ethernet, IPv4 and TCP layers filled from PacketSettings.
 * The packet type chooses the TCP flag and whether a payload is added. Every frame sets
 * don't-fragment, carries the same fixed TCP options, and is stamped with the local time when it
 * is built.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ValteMex.Orion.NetPath.Logging;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.Http;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Transport;
using ValteMex.NetPath.Shared;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Packet
{
    using System.Text;
    using HttpVersion = PcapDotNet.Packets.Http.HttpVersion;

    internal class TcpPacketBuilder : IPacketBuilder
    {
        #region Static Fields

        private static readonly Log Logger = new Log();

        /// <summary>
        /// Stateless singleton exposed through IPacketBuilder; the private constructor keeps it the
        /// only instance.
        /// </summary>
        public static readonly IPacketBuilder Default = new TcpPacketBuilder();

        #endregion

        #region Constructors and Destructors

        private TcpPacketBuilder() {}

        #endregion

        #region Public Methods and Operators

        public PcapDotNet.Packets.Packet BuildPacket(PacketType packetType, PacketSettings packetSettings)
        {
            Logger.DebugFormat("building {0} packet", packetType);

            var ethernetLayer = new EthernetLayer
            {
                Source = packetSettings.SourceMac,
                Destination = packetSettings.DestinationMac
            };

            // Convert.ToByte throws when the configured TTL doesn't fit in a byte. Don't-fragment
            // keeps each probe a single IP packet.
            var ipV4Layer = new IpV4Layer
            {
                Source = packetSettings.SourceIpV4,
                CurrentDestination = packetSettings.DestinationIpV4,
                Ttl = Convert.ToByte(packetSettings.Ttl),
                Fragmentation = new IpV4Fragmentation(IpV4FragmentationOptions.DoNotFragment, 0),
                Identification = packetSettings.IdentificationNumber
            };

            TcpControlBits tcpControlBits;
            // TcpAck and HttpGet both send ACK; any type not listed falls back to SYN.
            switch (packetType)
            {
                case PacketType.TcpSync:
                    tcpControlBits = TcpControlBits.Synchronize;
                    break;
                case PacketType.TcpFin:
                    tcpControlBits = TcpControlBits.Fin;
                    break;
                case PacketType.TcpReset:
                    tcpControlBits = TcpControlBits.Reset;
                    break;
                case PacketType.TcpAck:
                case PacketType.HttpGet:
                    tcpControlBits = TcpControlBits.Acknowledgment;
                    break;
                default:
                    tcpControlBits = TcpControlBits.Synchronize;
                    break;
            }

            var tcpLayer = new TcpLayer
            {
                SourcePort = packetSettings.SourcePort,
                DestinationPort = packetSettings.DestinationPort,
                SequenceNumber = packetSettings.SequenceNumber,
                AcknowledgmentNumber = packetSettings.AcknowledgmentNumber,
                ControlBits = tcpControlBits,
                Window = packetSettings.WindowSize,
                Options = createTCPOptions()
            };

            // Plain ACK probes carry one ASCII space as data, so the segment is not empty.
            if (tcpControlBits == TcpControlBits.Acknowledgment && packetType != PacketType.HttpGet)
            {
                tcpLayer.AcknowledgmentNumber = packetSettings.AcknowledgmentNumber;

                var payloadLayer = new PayloadLayer {Data = new Datagram(Encoding.ASCII.GetBytes(" "))};

                return PacketBuilder.Build(DateTime.Now, new ILayer[] {ethernetLayer, ipV4Layer, tcpLayer, payloadLayer});
            }

            // HttpGet sends a GET for / over HTTP/1.1 with a Host header from the settings, in a
            // segment flagged ACK only.
            if (packetType == PacketType.HttpGet)
            {
                var httpLayer = new HttpRequestLayer
                {
                    Uri = "/",
                    Header = new HttpHeader(HttpField.CreateField("Host", packetSettings.Host)),
                    Method = new HttpRequestMethod(HttpRequestKnownMethod.Get),
                    Version = HttpVersion.Version11
                };

                return PacketBuilder.Build(DateTime.Now, new ILayer[] {ethernetLayer, ipV4Layer, tcpLayer, httpLayer});
            }

            // SYN, FIN, RST and unlisted types go out with no payload.
            return PacketBuilder.Build(DateTime.Now, new ILayer[] {ethernetLayer, ipV4Layer, tcpLayer});
        }

        #endregion

        #region Methods

        /// <summary>
        /// The options are MSS 1460, NOP, window scale 8, two NOPs and SACK-permitted: 4 + 1 + 3 +
        /// 1 + 1 + 2 = 12 bytes, a multiple of 4 as the TCP header length requires.
        /// </summary>
        private TcpOptions createTCPOptions()
        {
            var tcpOptions = new List<TcpOption>
            {
                new TcpOptionMaximumSegmentSize(1460),
                TcpOption.Nop,
                new TcpOptionWindowScale(8),
                TcpOption.Nop,
                TcpOption.Nop,
                new TcpOptionSelectiveAcknowledgmentPermitted()
            };

            return new TcpOptions(tcpOptions);
        }

        #endregion
    }
}
