/*
 * Runs TCP-based traceroute probes of a single hop over a pcap capture device, and separately
 * captures the endpoint's reply to an ordinary TCP connection. Subclasses supply how probes are
 * sent and how a TCP reply is recognised. This base class installs a BPF filter, sends, reads
 * packets until enough replies are recorded or time runs out, turns each matching ICMP
 * time-exceeded or TCP reply into a HopInfo, and consolidates them. Job, PacketSettings, Dh and
 * OptWaitTime must be set before a run, because the filter, matching and retry logic read them.
 * The JobTimer and the accumulated hop list are instance state shared by every run on the same
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ValteMex.NetPath.Agent.Probe.Traceroute.Util;
using PcapDotNet.Core;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.Icmp;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Transport;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Agent.Probe.Traceroute.Packet;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Probing.Common.Util;
using ValteMex.Orion.NetPath.Logging;
using ValteMex.NetPath.Shared.ErrorCodes;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Sender
{
    using Packet = PcapDotNet.Packets.Packet;

    public abstract class TcpTracerouteSender : ITracerouteSender
    {
        /// <summary>
        /// Both settings are read once when the sender is constructed, so later changes to Settings
        /// do not reach an existing sender.
        /// </summary>
        protected readonly bool EnableAdvancedBpf = Settings.Instance.EnableAdvancedBpf;
        protected readonly int TcpConnectTimeout = Settings.Instance.TcpConnectTimeout;
        /// <summary>
        /// Receives hops from UpdateHop only when a run probes with a single packet, including the
        /// starting-point hop. The list-returning RunAsync returns it as is, and the shown code
        /// only ever adds to it, so it grows across calls on the same instance.
        /// </summary>
        private readonly IList<HopInfo> mostRecentHopList = new List<HopInfo>();
        /// <summary>
        /// One timer per sender, restarted at the start of each capture loop and after each retry,
        /// so runs on one instance must not overlap.
        /// </summary>
        protected readonly IJobTimer JobTimer = new JobTimer();
        /// <summary>
        /// When false while EnableAdvancedBpf is on, ICMP time-exceeded replies are accepted
        /// without parsing the quoted packet, because the kernel filter has already matched IPID
        /// and target.
        /// </summary>
        protected bool ExtractIcmpExtension = true;
        /// <summary>
        /// Supplies OptRetryTimes to ProbeTracerouteHop and must be set before a run.
        /// </summary>
        protected DataHolder Dh;

        public ITracerouteJob Job;

        private static readonly Log Logger = new Log();
        /// <summary>
        /// Shared by all instances and seeded from the clock tick count truncated to int.
        /// </summary>
        protected static readonly Random RandomGen = new Random((int)DateTime.Now.Ticks);

        public PacketSettings PacketSettings { get; set; }

        /// <summary>
        /// Getter/Setter the time (in millisecond) to wait until we timeout waiting for response packet
        /// </summary>
        public int OptWaitTime { get; set; }

        protected uint ExpectedAckNumber { get; set; }

        /// <summary>
        /// The subclass decides whether a valid TCP packet is the endpoint's reply to the probe. It
        /// is called only for packets that are not valid ICMP, and elapsedTime is the round trip
        /// already computed for that packet.
        /// </summary>
        protected abstract bool FoundReplyPacket(Packet packet, IPacketCommunicatorWrapper communicator, long eslapsedTime);
        /// <summary>
        /// Called once before the receive loop with the requested count, and with 1 for each
        /// single-packet retry.
        /// </summary>
        protected abstract void SendProbingPacket(IPacketCommunicatorWrapper communicator, int numOfPackets);

        #region Public Functions

        /// <summary>
        /// Probes the hop at PacketSettings.Ttl with one packet and returns the shared hop list,
        /// not the consolidated result. The list therefore holds every hop recorded by
        /// single-packet runs so far. The communicator is disposed before returning.
        /// </summary>
        public async Task<IList<HopInfo>> RunAsync(IPacketDeviceWrapper device, CancellationToken ct)
        {
            using (var communicator = await device.OpenAsync(Settings.Instance.PCapSnapLen, Settings.Instance.PCapReadTimeout, ct))
            {
                ProbeTracerouteHop(communicator, 1);
            }

            return mostRecentHopList;
        }

        /// <summary>
        /// The consolidated result is null when the replies came from different routers or nothing
        /// was recorded.
        /// </summary>
        public async Task<HopInfo> RunAsync(IPacketDeviceWrapper device, int numOfPackets, CancellationToken ct)
        {
            HopInfo hopInfo;

            using (var communicator = await device.OpenAsync(Settings.Instance.PCapSnapLen, Settings.Instance.PCapReadTimeout, ct))
            {
                hopInfo = ProbeTracerouteHop(communicator, numOfPackets);
            }

            return hopInfo;
        }

        public async Task<TcpLayer> CaptureResponsePacketAsync(IPacketDeviceWrapper device, TcpClient tcpClient, CancellationToken ct)
        {
            using (var communicator = await device.OpenAsync(Settings.Instance.PCapSnapLen, Settings.Instance.PCapReadTimeout, ct))
            {
                return CaptureResponsePacket(communicator, tcpClient);
            }
        }

        /// <summary>
        /// Opens a real TCP connection and captures the endpoint's ACK-bearing packet for it. It
        /// returns null if connecting fails or if OptWaitTime passes without a match. The filter is
        /// installed and the timer restarted before connecting, so replies sent during the
        /// handshake are already captured and the connect time counts against OptWaitTime.
        /// </summary>
        protected TcpLayer CaptureResponsePacket(IPacketCommunicatorWrapper communicator, TcpClient tcpClient)
        {
            communicator.SetFilter(BuildResponsePacketFilter(Job));
            JobTimer.RestartTimer();

            if (!tcpClient.ConnectWithTimeout(Job.TargetIp, Job.JobSettings.EndpointPort ,TimeSpan.FromMilliseconds(TcpConnectTimeout)))
            {
                return null;
            }

            while (JobTimer.GetElapsedMilliseconds() <= OptWaitTime)
            {
                var result = communicator.ReceivePacket(out var packet);

                if (result == PacketCommunicatorReceiveResult.Ok)
                {
                    if (!IsPacketValidIpv4(packet))
                        continue;

                    if (!IsPacketValidTcp(packet))
                        continue;

                    Logger.Debug("Potential Packet received from communicator...");
                    
                    // Packets lacking the ACK flag are skipped without further parsing.
                    if (packet.Ethernet.IpV4.Tcp.ControlBits.HasFlag(TcpControlBits.Acknowledgment))
                    {
                        if (PacketHelper.Default.TryGetIpV4Layer(packet.IpV4.ToArray(), 14, out var ipV4, out _))
                        {
                            int tcpOffset = 14 + ipV4.Length;
                            if (PacketHelper.Default.TryGetTcpLayer(packet.IpV4.ToArray(), tcpOffset, out var tcpLayer))
                            {
                                var localEndPoint = tcpClient.Client.LocalEndPoint as IPEndPoint;
                                // A destination port different from the client's local port
                                // belongs to another connection to the same endpoint, so the loop
                                // keeps reading. If the local endpoint is not available, this
                                // check is skipped.
                                if (localEndPoint != null && tcpLayer.DestinationPort != localEndPoint.Port)
                                {
                                    Logger.DebugFormat("Get Packet from existing connection with source port: {0}. Try to get packet from new connection with source port: {1} again", tcpLayer.DestinationPort, localEndPoint.Port);
                                    continue;
                                }

                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("...it's a TCP packet with matching source port {0} ", tcpLayer.DestinationPort);
                                    Logger.Debug("* The length of our tcp Payload hex is: " + packet.IpV4.ToHexadecimalString().Substring(14 + ipV4.Length));
                                }
                                return tcpLayer;
                            }                      
                        }
                    }
                }
                
                // The wait limit is checked after each receive and before the next, skipped packets
                // included, so the total wait can exceed OptWaitTime by up to one read timeout.
                if (JobTimer.GetElapsedMilliseconds() > OptWaitTime)
                {
                    break;
                }
            }

            Logger.Info("Failed to capture response packet ... Timed out");
            return null;
        }

        /// <summary>
        /// Matches only traffic from the destination back to the source on the destination port.
        /// With SourcePort 0 the dst port clause is left out, giving for example "(tcp and src A
        /// and dst B and src port 443)", and CaptureResponsePacket's local-port check then picks
        /// the right connection.
        /// </summary>
        protected string BuildResponsePacketFilter(ITracerouteJob job)
        {
            var filter = "(tcp" +
                         " and src " + PacketSettings.DestinationIpV4 +
                         " and dst " + PacketSettings.SourceIpV4 +
                         " and src port " + PacketSettings.DestinationPort +
                         (PacketSettings.SourcePort == 0 ? "" : " and dst port " + PacketSettings.SourcePort) + ")";

            Logger.InfoFormat("Endpoint: {0} Filter: {1}", job.JobSettings.Endpoint, filter);

            return filter;
        }

        /// <summary>
        /// Returns false for a null packet, which can accompany an Ok receive result, and for
        /// packets pcap marks invalid. Nothing else about the packet is checked.
        /// </summary>
        internal bool IsPacketValidIpv4(Packet packet)
        {
            if (packet == null)
            {
                Logger.Warn("Packet is null with PacketCommunicatorReceiveResult.Ok. Continue ReceivePacket");
                return false;
            }

            if (!packet.IsValid)
            {
                Logger.DebugFormat("Packet is not valid. DataLink Kind: {0} Continue ReceivePacket", packet.DataLink.Kind);
                return false;
            }

            return true;
        }

        internal bool IsPacketValidIcmp(Packet packet)
        {
            if (!packet.Ethernet.IpV4.Icmp.IsValid)
            {
                Logger.Debug("packet has no valid ICMP header. Continue ReceivePacket");
                return false;
            }

            return true;
        }

        internal bool IsPacketValidTcp(Packet packet)
        {
            // IsPacketValidIpv4 runs first, so a null packet is rejected before its layers are
            // touched, and the null-conditional in the log covers the same case.
            if (!IsPacketValidIpv4(packet) || packet.Ethernet.IpV4.Protocol != IpV4Protocol.Tcp || !packet.Ethernet.IpV4.Tcp.IsValid)
            {
                Logger.DebugFormat("Packet has no valid Tcp header. DataLink Kind {0} Continue ReceivePacket", packet?.DataLink.Kind);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates an ICMP error against this probe. It parses the outer IPv4 header, then the
        /// IPv4 header quoted in the ICMP payload, and requires the quoted destination to equal
        /// Job.TargetIp and the quoted identification to equal PacketSettings.IdentificationNumber.
        /// On success, ipV4Header holds the outer header, whose source is the responding router.
        /// </summary>
        private bool ParsePacketForIcmp(Packet packet, out IpV4Layer ipV4Header, out int icmpExtensionOffset)
        {
            Logger.DebugFormat("Start to extract payload from Icmp packet. TTL: {0}", PacketSettings.Ttl);
            icmpExtensionOffset = 0;
            
            if (!PacketHelper.Default.TryGetIpV4Layer(packet.IpV4.ToArray(), 14, out ipV4Header, out var icmpLen))
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.InfoFormat("Failed to parse IP packet. TTL: {0}, Payload: {1}", PacketSettings.Ttl, packet.IpV4.ToHexadecimalString().Substring(14));
                }

                return false;
            }

            if (!PacketHelper.Default.TryGetIcmpPayloadIpV4Layer(packet.IpV4.ToArray(), 14 + ipV4Header.Length, out var payLoadIpV4Layer, out var bytesConsumed))
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug($"Failed to extract payload from Icmp packet. TTL: {PacketSettings.Ttl}, " +
                                 "Payload: " + packet.IpV4.ToHexadecimalString().Substring(14 + ipV4Header.Length));
                }

                return false;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("...its got a payload");
                Logger.Debug("* The length of our Icmp Payload hex is: " + packet.IpV4.ToHexadecimalString().Substring(14 + ipV4Header.Length));
            }

            if (payLoadIpV4Layer.Destination.ToString() != Job.TargetIp.ToString())
            {
                Logger.DebugFormat("Failed to match destination IP from Icmp playload. TTL: {0} Payload DestIp: {1}  Job TargetIp {2}",
                                   PacketSettings.Ttl, payLoadIpV4Layer.Destination, Job.TargetIp);

                return false;
            }

            if (payLoadIpV4Layer.Identification != PacketSettings.IdentificationNumber)
            {
                Logger.DebugFormat("Failed to match IPID from Icmp playload. TTL: {0}. Expect: {1}, Get: {2}",
                                   PacketSettings.Ttl, PacketSettings.IdentificationNumber, payLoadIpV4Layer.Identification);
                return false;
            }

            // The offset is computed from the lengths the two helpers reported and stays 0 on
            // every failure path.
            icmpExtensionOffset = 14 + (icmpLen - bytesConsumed);
            return true;
        }

        /// <summary>
        /// Handles a valid ICMP packet and ignores anything but time-exceeded. It returns true once
        /// the number of non-timeout hops in hops reaches numOfPackets, which ends the receive
        /// loop.
        /// </summary>
        private bool ProcessIcmpPacket(Packet packet, IList<HopInfo> hops, long elapsedTime, int numOfPackets)
        {
            Logger.DebugFormat("Messagetype is... {0}", packet.Ethernet.IpV4.Icmp.MessageType);

            if (packet.Ethernet.IpV4.Icmp.MessageType != IcmpMessageType.TimeExceeded)
            {
                return false;
            }

            Logger.Debug("...its a time-exceeded");
            // With the advanced filter and no extension extraction, parsing is skipped and the
            // outer source address becomes the hop.
            if (EnableAdvancedBpf && !ExtractIcmpExtension)
            {
                hops.Add(UpdateHop(packet.Ethernet.IpV4.Source, elapsedTime, HopStatus.Reachable, IcmpExtension.None, packet.Ethernet.IpV4.Icmp.MessageType.ToString(), false, numOfPackets == 1));
                // With numOfPackets 3, the first two matches return false and the third returns
                // true. Timeout entries already in the list are not counted.
                if (hops.Count(h => h.Hopstatus != HopStatus.Timeout) == numOfPackets)
                {
                    return true;
                }

                return false;
            }

            if (!ParsePacketForIcmp(packet, out var ipV4Header, out var icmpExtensionOffset))
            {
                return false;
            }

            Logger.Debug("found matching ICMP time exceed packet");

            var icmpExtension = IcmpExtension.None;
            // The extension stays None when extraction is off or the helper finds none, and such a
            // failure does not reject the hop.
            if (ExtractIcmpExtension && PacketHelper.Default.TryGetIcmpExtension(packet.IpV4.ToArray(), icmpExtensionOffset, out icmpExtension))
            {
                Logger.Debug("Found ICMP extension");
            }
            hops.Add(UpdateHop(ipV4Header.Source, elapsedTime, HopStatus.Reachable, icmpExtension, packet.Ethernet.IpV4.Icmp.MessageType.ToString(), false, numOfPackets == 1));
            if (hops.Count(h => h.Hopstatus != HopStatus.Timeout) == numOfPackets)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Recognises the probe itself on the wire, which the first clause of the returning filter
        /// lets through. It must be a valid TCP packet carrying our IPID, source address and source
        /// port, and its capture timestamp becomes the start of the round-trip time.
        /// </summary>
        protected bool IsRequestPacket(ITracerouteJob job, Packet receivedPacket)
        {
            if (!IsPacketValidTcp(receivedPacket))
            {
                return false;
            }

            if (receivedPacket.Ethernet.IpV4.Identification == PacketSettings.IdentificationNumber)
            {
                if (receivedPacket.Ethernet.IpV4.Source.ToString() == PacketSettings.SourceIpV4.ToString() &&
                    receivedPacket.Ethernet.IpV4.Tcp.SourcePort == PacketSettings.SourcePort)
                {
                    return true;
                }
            }

            return false;
        }

        protected bool ProcessResponsePacket(
            bool capturedRequest, 
            DateTime requestTimeStamp, Packet packet, 
            IPacketCommunicatorWrapper communicator, 
            int numOfPackets, 
            List<HopInfo> hops)
        {
            long elapsedTime;
            // Without a captured request, the timer restarted right after sending measures the
            // round trip.
            if (!capturedRequest)
            {
                elapsedTime = JobTimer.GetElapsedMilliseconds();
            }
            else
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Calculate ElapsedTime from request Packet at {0} and response packet at {1}", requestTimeStamp, packet.Timestamp);
                }

                // A request captured at t and a reply at t+35 ms give 35. A reply stamped no later
                // than the request gives 0, and anything above 1000 ms falls back to the timer
                // value.
                if (packet.Timestamp > requestTimeStamp)
                {
                    elapsedTime = (long)(packet.Timestamp - requestTimeStamp).TotalMilliseconds;
                }
                else
                {
                    elapsedTime = 0;
                }

                if (Math.Abs(elapsedTime) > 1000)
                {
                    Logger.DebugFormat("elapsedTime from packet timestamp {0} is too high. Use timer elapsed time", elapsedTime);
                    elapsedTime = JobTimer.GetElapsedMilliseconds();
                }
            }


            Logger.DebugFormat("Potential Packet received from communicator...ElapsedTime from Packet: {0} ms (timer elapsed {1} ms)", elapsedTime,
                JobTimer.GetElapsedMilliseconds());

            // ICMP is tried first, and a packet that is valid ICMP but not a matching
            // time-exceeded is not then tested as TCP.
            if (IsPacketValidIcmp(packet))
            {
                if (ProcessIcmpPacket(packet, hops, elapsedTime, numOfPackets))
                {
                    return true;
                }
            } else if (IsPacketValidTcp(packet) && FoundReplyPacket(packet, communicator, elapsedTime))
            {
                // A RST reply marks the hop Reset and any other accepted reply AckIcmp. The hop
                // takes the configured destination address and is flagged as reaching the
                // destination.
                var status = packet.Ethernet.IpV4.Tcp.ControlBits.HasFlag(TcpControlBits.Reset) ? HopStatus.Reset : HopStatus.AckIcmp;

                hops.Add(UpdateHop(PacketSettings.DestinationIpV4, elapsedTime, status, IcmpExtension.None, status.ToString(),true, numOfPackets == 1));
                if (hops.Count(h => h.Hopstatus != HopStatus.Timeout) == numOfPackets)
                {
                    return true;
                }
            }

            Logger.Debug("wrong packet continue...");
            return false;
        }

        /// <summary>
        /// Installs the returning filter, sends, and reads packets until enough replies are
        /// recorded or the wait runs out, then consolidates. Each expiry of OptWaitTime adds a
        /// timeout hop. Single-packet runs resend up to Dh.OptRetryTimes attempts in total, while
        /// multi-packet runs stop at the first expiry.
        /// </summary>
        private HopInfo ProbeTracerouteHop(IPacketCommunicatorWrapper communicator, int numOfPackets)
        {
            if (communicator == null)
                throw new ArgumentNullException(nameof(communicator));

            // For the first TTL the local address is recorded as a TTL 0 starting point. It is
            // kept only in the shared list, and only for single-packet runs, and is not part of
            // the returned result.
            if (PacketSettings.Ttl == Settings.Instance.FirstTtl)
            {
                UpdateHop(new IpV4Address(Job.SenderSettings.LocalIpAddress.ToString()), 0, HopStatus.StartingPoint, IcmpExtension.None, "StartingPoint", false, numOfPackets == 1);
            }

            var numAttempt = 1;   // The number of time we've tried to probe this hop
            
            // Multi-packet runs add the ACK-number check to the TCP reply clause, and the ICMP
            // clause is always included here.
            communicator.SetFilter(BuildReturningPacketFilter(Job, numOfPackets > 1, false));
            SendProbingPacket(communicator, numOfPackets);

            var hopInfos = new List<HopInfo>();
            JobTimer.RestartTimer();
            var capturedRequest = false;
            // Read only once capturedRequest is true, at which point it holds the probe's capture
            // time.
            var requestTimeStamp = DateTime.Now;

            while (true)
            {
                var skipPacket = false;
                var result = communicator.ReceivePacket(out var packet);

                if (result == PacketCommunicatorReceiveResult.Ok)
                {
                    if (!IsPacketValidIpv4(packet))
                    {
                        skipPacket = true;
                    }

                    if (IsRequestPacket(Job, packet))
                    {
                        capturedRequest = true;
                        requestTimeStamp = packet.Timestamp;
                        skipPacket = true;
                    }

                    if (!skipPacket && ProcessResponsePacket(capturedRequest, requestTimeStamp, packet, communicator, numOfPackets, hopInfos))
                    {
                        break;
                    }
                }

                // The wait is checked after every receive, whether or not a packet arrived, so it
                // can run over OptWaitTime by up to one pcap read timeout.
                var elapsedTime = JobTimer.GetElapsedMilliseconds();
                if (elapsedTime > OptWaitTime)
                {
                    hopInfos.Add(UpdateHop(IpV4Address.Zero, elapsedTime, HopStatus.Timeout, IcmpExtension.None, "timed out", false, numOfPackets == 1));

                    Logger.DebugFormat("Timed out, current num_attempts is {0} and retry times is {1}", numAttempt, Dh.OptRetryTimes);
                    // With OptRetryTimes 3 and one packet, up to three probes and three timeout
                    // hops occur before the loop ends. A reply after a retry still ends it,
                    // leaving the earlier timeout hops for ConsolidateHops.
                    if (numAttempt < Dh.OptRetryTimes && numOfPackets <= 1)
                    {
                        numAttempt++;
                        
                        Logger.Debug("Lost a packet, sending a new probing packet...");
                        SendProbingPacket(communicator, 1);
                        JobTimer.RestartTimer();
                    }
                    else
                    {
                        break;
                    }
                }
            }

            JobTimer.StopTimer();

            var hopInfo = ConsolidateHops(hopInfos, numOfPackets);

            return hopInfo;
        }

        /// <summary>
        /// A single record for a single packet is returned as is. Otherwise null records are
        /// dropped, and if the rest name at most one router address, the records at the current TTL
        /// are merged. Status comes from HopInfoHelper and response time is averaged over
        /// non-timeout records. More than one distinct address, or no records, gives null.
        /// </summary>
        internal HopInfo ConsolidateHops(IList<HopInfo> hops, int numOfPackets)
        {
            // optimized for default case
            if (numOfPackets == 1 && hops.Count == 1)
            {
                return hops[0];
            }

            var hopResults = hops.Where(h => h != null).ToArray();
            var routerIps = hopResults.Where(x => x.Ipaddr != null).Select(y => y.Ipaddr).Distinct().ToList();

            if (hopResults.Length > 0 && routerIps.Count <= 1)
            {
                var hopsOnSameHop = hopResults.Where(h => h.Ttl == PacketSettings.Ttl).ToArray();

                if (hopsOnSameHop.Length > 0)
                {
                    // LostPackets also counts probes with no record: numOfPackets 3 with two
                    // records of SentPackets 1 and LostPackets 0 gives 0 + 3 - 2 = 1. A record
                    // with SentPackets 0 still counts as one sent.
                    var result = new HopInfo
                    {
                        Fqdn = string.Empty,
                        Ipaddr = routerIps.FirstOrDefault(),
                        Ttl = PacketSettings.Ttl,
                        Hopstatus = HopInfoHelper.ConsolidateHopStatus(hopsOnSameHop),
                        Responsetime = (long?)hopsOnSameHop.Where(r => r.Hopstatus != HopStatus.Timeout).Average(r => r.Responsetime),
                        SentPackets = numOfPackets,
                        LostPackets =
                            hopsOnSameHop.Sum(r => r.LostPackets) + numOfPackets - hopsOnSameHop.Sum(r => Math.Max(r.SentPackets, 1)),
                        IcmpExtension = hopsOnSameHop[0].IcmpExtension,
                        Msg = hopsOnSameHop[0].Msg,
                        DestinationReached = hopsOnSameHop.Any(hopInfo => hopInfo.DestinationReached),
                        EndOfPath = hopsOnSameHop.Any(hopInfo => hopInfo.EndOfPath),
                    };

                    Logger.DebugFormat("NumOfPackets:{0}, TTL:{1}, SentPackets: {2}, PacketLoss: {3}, RTT: {4}", hopResults.Length, result.Ttl, result.SentPackets, result.PacketLoss, result.Responsetime);
                    
                    return result;
                }

                // Records exist but none is at the current TTL, so the first is returned
                // unchanged.
                return hopResults[0];
            }

            Logger.Warn("Found hops with different router IP " + string.Join(",", routerIps) + ". Discard the results ... ", ErrCode.From(Codes.Probe.TraceRouteFoundDifferentRouterIps));
            return null;
        }

        /// <summary>
        /// Lets through the outgoing probe, so its timestamp can be captured, and the endpoint's
        /// TCP reply. Unless endpointResponseOnly is set, it also admits ICMP, either unrestricted
        /// or, with EnableAdvancedBpf, limited to time-exceeded messages quoting our IPID and
        /// target.
        /// </summary>
        protected virtual string BuildReturningPacketFilter(ITracerouteJob job, bool checkAckNumberForReplyPacket , bool endpointResponseOnly)
        {
            // Reversing BitConverter's bytes gives network order on a little-endian host.
            // SequenceNumber 0x00001000 yields expected ACK 0x00001001, written as "00001001" and
            // compared against the acknowledgement field at tcp[8:4].
            var expectedAckHex = string.Join("", BitConverter.GetBytes(PacketSettings.SequenceNumber + 1u).Reverse().Select(x => x.ToString("X2")));
            // icmp[12:2] and icmp[24:4] read the identification and destination of the IPv4 header
            // quoted after the 8-byte ICMP header. The target address bytes are already in network
            // order, so they are not reversed.
            var firstFilter = "icmp[0]==0x0b and icmp[12:2]==0x" + string.Join("", BitConverter.GetBytes(PacketSettings.IdentificationNumber).Reverse().Select(x => x.ToString("X2")));
            var secondFilter = " and icmp[24:4]==0x" + string.Join("", job.TargetIp.GetAddressBytes().Select(x => x.ToString("X2")));
            var thirdFilter = "";

            if (Settings.Instance.MatchTcpSequenceNumber)
            {
                // icmp[32:4] is the quoted TCP sequence number when the quoted IPv4 header is 20
                // bytes long.
                thirdFilter = " and icmp[32:4]==0x" + string.Join("", BitConverter.GetBytes(PacketSettings.SequenceNumber).Reverse().Select(x => x.ToString("X2")));
            }

            var filter = $"(tcp and dst {PacketSettings.DestinationIpV4} and src {PacketSettings.SourceIpV4} and " +
                         $"dst port {PacketSettings.DestinationPort} and src port {PacketSettings.SourcePort}) or ";

            filter += $"(tcp and src {PacketSettings.DestinationIpV4} and dst {PacketSettings.SourceIpV4} and " +
                      $"src port {PacketSettings.DestinationPort} and " +
                      $"dst port {PacketSettings.SourcePort} {(checkAckNumberForReplyPacket ? " and tcp[8:4]==0x" + expectedAckHex : "")})";

            var icmpFilter = " or icmp ";

            // endpointResponseOnly drops every ICMP clause, leaving only the two TCP clauses.
            filter += endpointResponseOnly
                ? ""
                : EnableAdvancedBpf
                    ? " or ( " + firstFilter + " " + secondFilter + " " + thirdFilter + " )"
                    : icmpFilter;

            Logger.DebugFormat("Endpoint: {0}, {1} Filter: {2}", job.JobSettings.Endpoint, endpointResponseOnly ? "TCP ONLY" : "ICMP", filter);

            return filter;
        }

        /// <summary>
        /// Call sites pass numOfPackets == 1 as appendHop, so only single-packet runs feed the
        /// shared list.
        /// </summary>
        protected HopInfo UpdateHop(IpV4Address ip, long hrtTook, HopStatus hopStatus, IcmpExtension icmpExtension, string message, bool destinationReached, bool appendHop)
        {
            var hop = CreateHop(ip, hrtTook, hopStatus, icmpExtension, message, destinationReached);

            if (appendHop)
            {
                mostRecentHopList.Add(hop);
            }

            return hop;
        }

        internal HopInfo CreateHop(IpV4Address ip, long hrtTook, HopStatus hopStatus, IcmpExtension icmpExtension, string message, bool destinationReached)
        {
            // StartingPoint hops get TTL 0. With MaxTtl 30, a hop at TTL 30 sets EndOfPath even
            // when it is a timeout.
            var ttl = hopStatus == HopStatus.StartingPoint ? 0: PacketSettings.Ttl;
            // LostPackets is 1 or 0 and SentPackets is always 1, which ConsolidateHops relies on
            // when summing.
            var isPacketLost = HopInfoHelper.IsPacketLoss(hopStatus) ? 1 : 0;
            IPAddress hopIp;
            if (hopStatus == HopStatus.Timeout)
            {
                hopIp = null;
                Logger.DebugFormat("Created a timeout hop with TTL: {0}. ElapsedTime = {1}, DestinationReached = {2}, job maxTtl = {3}",
                    ttl, hrtTook, destinationReached, Job.JobSettings.MaxTtl);   
            }
            else
            {
                // The pcap address is converted to IPAddress through its text form, and timeout
                // hops get no address at all.
                hopIp = IPAddress.Parse(ip.ToString());
                Logger.DebugFormat("Created a hop with IP: {0} TTL: {1}, ElapsedTime = {2}, MSG = {3}, DestinationReached = {4}, job maxTtl = {5}",
                    hopIp, ttl, hrtTook, message, destinationReached, Job.JobSettings.MaxTtl);
            }

            var hopInfo = new HopInfo
            {
                Ttl = ttl,
                Fqdn = string.Empty,
                Hopstatus = hopStatus,
                Ipaddr = hopIp,
                EndOfPath = ttl == Job.JobSettings.MaxTtl || destinationReached,
                Responsetime = hrtTook,
                Msg = message,
                SentPackets = 1,
                LostPackets = isPacketLost,
                DestinationReached = destinationReached
            };
            
            Logger.DebugFormat("Created hop: {0}", hopInfo);

            return hopInfo;
        }

        #endregion
    }
}
