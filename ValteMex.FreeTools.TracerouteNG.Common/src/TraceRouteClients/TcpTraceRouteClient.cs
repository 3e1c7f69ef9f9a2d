using PcapDotNet.Packets;
using PcapDotNet.Packets.Transport;
using ValteMex.FreeTools.TracerouteNG.Common.Initializer;
using ValteMex.NetPath.Client.Utility.Model;

namespace ValteMex.FreeTools.TracerouteNG.Common.TraceRouteClients
{
    /// <summary>
    /// Traces with TCP probes to the destination port: ACKs on the connection opened to the port,
    /// or SYNs while there is none. Routers answer through the ICMP companion, the endpoint with TCP.
    /// </summary>
    public class TcpTraceRouteClient : TcpTraceClient
    {
        public TcpTraceRouteClient(CommandParameters commandParameters) : base(commandParameters)
        {
            IcmpTraceClient = new IcmpTraceRouteClient(commandParameters, this);
        }

        /// <summary>
        /// BPF reads TCP fields over IPv4 only: over IPv6 the flags are byte 13 of the TCP header after
        /// the 40 bytes of the IPv6 header.
        /// </summary>
        public override string ConnectFilter => $"{TracerouteFilter} and {(IsIpV6 ? "ip6[53]" : "tcp[tcpflags]")} & tcp-syn != 0";

        public override string TracerouteFilter =>
            $"tcp and host {SourceIpAddress} and host {TargetIpAddress} and port {DestinationPort}";

        protected override ILayer CreateProbeLayer(ushort identification) => TcpLayerInitializer.Create(this);

        protected override void ProcessPacket(Packet packet)
        {
            var tcp = packet.Ethernet.Ip.Tcp;
            var outgoing = TryCaptureProbe(packet);

            if (CaptureOpen)
            {
                // The handshake of the connection: our SYN, then the endpoint's SYN+ACK.
                if (outgoing && tcp.ControlBits == TcpControlBits.Synchronize)
                {
                    SourcePort = tcp.SourcePort;
                    SequenceNumber = tcp.SequenceNumber;
                }
                else if (!outgoing && tcp.DestinationPort == SourcePort &&
                         tcp.ControlBits == (TcpControlBits.Synchronize | TcpControlBits.Acknowledgment))
                {
                    AcknowledgementNumber = tcp.SequenceNumber + 1;
                    EstimatedEndPointTtl = CalculateEstimatedTtl(IsIpV6 ? packet.Ethernet.IpV6.HopLimit : packet.Ethernet.IpV4.Ttl);
                    CaptureOpen = false;
                }

                return;
            }

            if (outgoing) return;

            CaptureTcpPacket(packet, CommandParameters.IpVersion);

            // A reset from the endpoint answers the probe as well, e.g. from a closed port.
            var hop = GetLastSentHop();
            if (tcp.ControlBits.HasFlag(TcpControlBits.Reset) && hop != null && hop.TimeReceived == null)
            {
                EndpointResponses.Add(packet);
                SetEndpointCompleted(hop, TargetIpAddress);
            }
        }
    }
}
