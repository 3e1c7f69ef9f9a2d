/*
 * Drives HttpGetSender at TTL 2 against RouterCommunicator, which implements both the device
 * wrapper and the communicator wrapper. OpenAsync hands back the same object, so sent probes can
 * be answered from an in-memory queue. The tests check which Time Exceeded replies are matched to
 * a probe, how empty receives and retries are handled, how endpoint reply times are combined, and
 * how an MPLS extension is parsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PcapDotNet.Core;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.Icmp;
using PcapDotNet.Packets.IpV4;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Agent.Probe.Traceroute.Packet;
using ValteMex.NetPath.Agent.Probe.Traceroute.Sender;
using ValteMex.NetPath.Probe.Contract.Models;
using Xunit;

namespace TraceNG.Tests.Probe
{
    /// <summary>
    /// A probe's ICMP Time Exceeded is matched by the quoted header; MPLS labels are read from the ICMP
    /// extension.
    /// </summary>
    public class PacketRulesTests
    {
        private static readonly IPAddress Local = IPAddress.Parse("198.51.100.2");
        private static readonly IPAddress Router = IPAddress.Parse("198.51.101.2");
        private static readonly IPAddress Target = IPAddress.Parse("203.0.113.10");

        /// <summary>
        /// Answers each probe sent after the first Unanswered ones with a Time Exceeded from Router quoting it, its IP
        /// ID changed by idShift; with NullFirst, the first receive gives no packet.
        /// </summary>
        private class RouterCommunicator : IPacketDeviceWrapper, IPacketCommunicatorWrapper
        {
            /// <summary>
            /// Filled by SendPacket and drained by ReceivePacket, one reply per answered probe.
            /// </summary>
            private readonly Queue<PcapDotNet.Packets.Packet> replies = new Queue<PcapDotNet.Packets.Packet>();
            /// <summary>
            /// Added to the quoted IP ID: 0 quotes the probe exactly, while any other value quotes
            /// an ID the probe never had.
            /// </summary>
            private readonly ushort idShift;

            public RouterCommunicator(ushort idShift)
            {
                this.idShift = idShift;
            }

            public int Sent { get; private set; }
            public int Unanswered { get; set; }
            public bool NullFirst { get; set; }

            public Task<IPacketCommunicatorWrapper> OpenAsync(int pcapSnapLen, int readTimeout, CancellationToken ct) =>
                Task.FromResult<IPacketCommunicatorWrapper>(this);

            public void SendPacket(PcapDotNet.Packets.Packet probe)
            {
                // The first Unanswered sends get no reply; with Unanswered = 1, only the first
                // send goes unanswered.
                if (++Sent <= Unanswered)
                    return;
                // Skips the 14-byte Ethernet header and quotes 28 bytes: the 20-byte IPv4 header
                // plus the first 8 bytes of its payload.
                var quoted = probe.Ethernet.ToArray().Skip(14).Take(28).ToArray();
                // Bytes 4 and 5 hold the big-endian IP ID; the ushort cast wraps, so 0xFFFF
                // shifted by 1 gives 0.
                var id = (ushort)((quoted[4] << 8 | quoted[5]) + idShift);
                quoted[4] = (byte)(id >> 8);
                quoted[5] = (byte)id;
                // The reply travels from Router to Local, with the MAC addresses the reverse of
                // the probe's.
                replies.Enqueue(PacketBuilder.Build(DateTime.Now,
                    new EthernetLayer { Source = new MacAddress("02:00:00:00:00:01"), Destination = new MacAddress("02:00:00:00:00:02") },
                    new IpV4Layer { Source = new IpV4Address(Router.ToString()), CurrentDestination = new IpV4Address(Local.ToString()), Ttl = 64 },
                    new IcmpTimeExceededLayer { Code = IcmpCodeTimeExceeded.TimeToLive },
                    new PayloadLayer { Data = new Datagram(quoted) }));
            }

            public PacketCommunicatorReceiveResult ReceivePacket(out PcapDotNet.Packets.Packet packet)
            {
                // One receive reports Ok with no packet, then the flag is cleared so later
                // receives read the queue.
                if (NullFirst)
                {
                    NullFirst = false;
                    packet = null;
                    return PacketCommunicatorReceiveResult.Ok;
                }
                packet = replies.Count > 0 ? replies.Dequeue() : null;
                return packet == null ? PacketCommunicatorReceiveResult.Timeout : PacketCommunicatorReceiveResult.Ok;
            }

            /// <summary>
            /// Not exercised here: the filter is ignored, while dumps and bulk receives throw.
            /// </summary>
            public void SetFilter(string filterValue) { }
            public PacketDumpFile OpenDump(string fullFilePath) => throw new NotSupportedException();
            public void ReceivePackets(int count, Action<PcapDotNet.Packets.Packet> callback) => throw new NotSupportedException();
            public void Break() { }
            public void Dispose() { }
        }

        /// <summary>
        /// Sends one probe at TTL 2 from Local to Target's TCP port 80, with the MACs the reverse
        /// of the router's replies; retries goes to DataHolder.
        /// </summary>
        private static HttpGetSender SenderForTtl2(int retries = 0)
        {
            var senderSettings = new SenderSettings();
            senderSettings.SetSender("02:00:00:00:00:02", Local, null);
            var job = new TracerouteJob(Target, senderSettings, 60, DateTime.UtcNow, new JobSettings("target.test", 80, ProtocolType.Tcp, TimeSpan.FromSeconds(60)));
            var packetSettings = new PacketSettings(new MacAddress("02:00:00:00:00:02"), new MacAddress("02:00:00:00:00:01"),
                new IpV4Address(Local.ToString()), new IpV4Address(Target.ToString()), ProtocolType.Tcp, 80) { Ttl = 2 };
            return new HttpGetSender(job, new DataHolder(retries), 200, packetSettings);
        }

        /// <summary>
        /// This RunAsync overload returns every hop it built; at TTL 2 a single one is expected.
        /// </summary>
        private static IList<HopInfo> ProbeTtl2(ushort idShift) =>
            SenderForTtl2().RunAsync(new RouterCommunicator(idShift), CancellationToken.None).Result;

        [Fact]
        public void TimeExceededQuotingTheProbeGivesTheRouterHop()
        {
            var hop = Assert.Single(ProbeTtl2(0));

            Assert.Equal(HopStatus.Reachable, hop.Hopstatus);
            Assert.Equal(Router, hop.Ipaddr);
            Assert.Equal(2, hop.Ttl);
        }

        [Fact]
        public void TimeExceededQuotingAnotherProbeIsNotTaken()
        {
            // The quote carries an IP ID one higher than the probe's, so it is not taken and the
            // hop times out with no address.
            var hop = Assert.Single(ProbeTtl2(1));

            Assert.Equal(HopStatus.Timeout, hop.Hopstatus);
            Assert.Null(hop.Ipaddr);
        }

        [Fact]
        public void AReceiveWithoutAPacketIsSkipped()
        {
            // The null receive must be skipped without ending the wait, so the queued reply is
            // still read.
            var hop = SenderForTtl2().RunAsync(new RouterCommunicator(0) { NullFirst = true }, 1, CancellationToken.None).Result;

            Assert.Equal(Router, hop.Ipaddr);
        }

        [Fact]
        public void AReplyToTheRetriedProbeEndsTheWait()
        {
            var router = new RouterCommunicator(0) { Unanswered = 1 };
            var hop = SenderForTtl2(retries: 3).RunAsync(router, 1, CancellationToken.None).Result;

            // Two sends mean the answered retry ended the wait before the remaining retries; the
            // lost first try is not counted.
            Assert.Equal(2, router.Sent);
            Assert.Equal(HopStatus.Reachable, hop.Hopstatus);
            Assert.Equal(Router, hop.Ipaddr);
            Assert.Equal(0, hop.LostPackets);
        }

        [Fact]
        public void EndpointRepliesKeepTheirResponseTime()
        {
            var sender = SenderForTtl2();
            var replies = new[] { 4, 6 }.Select(ms => sender.CreateHop(new IpV4Address(Target.ToString()), ms, HopStatus.AckIcmp, IcmpExtension.None, "AckIcmp", true)).ToList();

            // Consolidated over 2 probes, the reply times of 4 and 6 ms average to (4 + 6) / 2 =
            // 5.
            Assert.Equal(5, sender.ConsolidateHops(replies, 2).Responsetime);
        }

        [Fact]
        public void MplsLabelIsTheTop20BitsOfTheEntry()
        {
            // Extension header (version 2), an MPLS object of 8 bytes, one entry: label 16005, EXP 0, S 1, TTL 1.
            var extension = new byte[] { 0x20, 0x00, 0x00, 0x00, 0x00, 0x08, 0x01, 0x01, 0x03, 0xE8, 0x51, 0x01 };

            Assert.True(PacketHelper.Default.TryGetIcmpExtension(extension, 0, out var icmpExtension));
            // The result is cast to the MPLS extension type, which must hold exactly one label
            // entry.
            var entry = Assert.Single(((IcmpMPLSExtension)icmpExtension).MplsInfos);
            Assert.Equal(16005, entry.Label);
            Assert.Equal(1, entry.TTL);
        }
    }
}
