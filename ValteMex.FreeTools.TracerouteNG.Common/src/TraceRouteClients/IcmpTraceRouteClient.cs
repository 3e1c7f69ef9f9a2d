using System.Net;
using System.Threading.Tasks;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Icmp;
using ValteMex.NetPath.Client.Utility.Enum;
using ValteMex.NetPath.Client.Utility.Extensions;
using ValteMex.NetPath.Client.Utility.Model;

namespace ValteMex.FreeTools.TracerouteNG.Common.TraceRouteClients
{
    /// <summary>
    /// Traces with ICMP echo requests: routers answer Time Exceeded, the endpoint an echo reply. As
    /// the companion of another client it takes the Time Exceeded answers to that client's probes.
    /// </summary>
    public class IcmpTraceRouteClient : TraceRouteClient
    {
        private static readonly ushort EchoIdentifier = (ushort)RandomHelper.GetRandomNumber();
        private readonly TraceRouteClient owner;

        public IcmpTraceRouteClient(CommandParameters commandParameters) : base(commandParameters)
        {
            owner = this;
        }

        internal IcmpTraceRouteClient(CommandParameters commandParameters, TraceRouteClient owner) : base(commandParameters)
        {
            this.owner = owner;
        }

        public override string ProbeType => "ICMP";

        public override ScanType ScanType => ScanType.Icmp;

        public override async Task<bool> ConnectAsync(IPAddress serviceAddress, ushort port, int timeOut,
            string unresolvedServiceAddress = null)
        {
            await base.ConnectAsync(serviceAddress, port, timeOut, unresolvedServiceAddress);
            Communicator.SetFilter($"{(IsIpV6 ? "icmp6" : "icmp")} and (dst host {SourceIpAddress} or (src host {SourceIpAddress} and dst host {TargetIpAddress}))");
            return true;
        }

        /// <summary>
        /// The echo request carries the probe's identification as its sequence number, so that the
        /// reply names the probe it answers.
        /// </summary>
        protected override ILayer CreateProbeLayer(ushort identification) => IsIpV6
            ? new IcmpV6EchoRequestLayer { Identifier = EchoIdentifier, SequenceNumber = identification }
            : (ILayer)new IcmpEchoLayer { Identifier = EchoIdentifier, SequenceNumber = identification };

        protected override void ProcessPacket(Packet packet)
        {
            if (TryCaptureProbe(packet)) return;

            if (IsIpV6)
            {
                ProcessIpV6Packet(packet);
                return;
            }

            var ipV4 = packet.Ethernet.IpV4;
            var source = IPAddress.Parse(ipV4.Source.ToString());
            var icmp = ipV4.Icmp.ToArray();

            if (ipV4.Icmp.MessageType == IcmpMessageType.EchoReply && source.Equals(TargetIpAddress) &&
                icmp.ReadUShort(4, Endianity.Big) == EchoIdentifier)
            {
                var hop = FindProbedHop(icmp.ReadUShort(6, Endianity.Big));
                if (hop == null) return;

                EndpointResponses.Add(packet);
                SetEndpointCompleted(hop, source);
            }
            else if (ipV4.Icmp.MessageType == IcmpMessageType.TimeExceeded &&
                     icmp.ReadIpV4Address(24, Endianity.Big).ToString() == TargetIpAddress.ToString())
            {
                // The quoted header of the probe follows the 8 bytes of the ICMP header.
                var hop = owner.FindProbedHop(icmp.ReadUShort(12, Endianity.Big));
                if (hop == null) return;

                hop.IsEndpoint = false;
                owner.SetHopReply(hop, source, packet.Timestamp);
            }
        }

        /// <summary>
        /// ICMPv6: the echo reply as over IPv4; Time Exceeded quotes the probe's IPv6 header after its
        /// 8 bytes, the flow label naming the probe and the destination following at 24.
        /// </summary>
        private void ProcessIpV6Packet(Packet packet)
        {
            var ipV6 = packet.Ethernet.IpV6;
            var source = IPAddress.Parse(ipV6.Source.ToString());
            var icmp = ipV6.Icmp.ToArray();
            var messageType = (IcmpV6MessageType)icmp.ReadByte(0);

            if (messageType == IcmpV6MessageType.EchoReply && source.Equals(TargetIpAddress) &&
                icmp.ReadUShort(4, Endianity.Big) == EchoIdentifier)
            {
                var hop = FindProbedHop(icmp.ReadUShort(6, Endianity.Big));
                if (hop == null) return;

                EndpointResponses.Add(packet);
                SetEndpointCompleted(hop, source);
            }
            else if (messageType == IcmpV6MessageType.TimeExceeded &&
                     new IPAddress(icmp.ReadBytes(32, 16)).Equals(TargetIpAddress))
            {
                var hop = owner.FindProbedHop((int)(icmp.ReadUInt(8, Endianity.Big) & 0xFFFFF));
                if (hop == null) return;

                hop.IsEndpoint = false;
                owner.SetHopReply(hop, source, packet.Timestamp);
            }
        }
    }
}
