/*
 * Tests the smoothing of per-hop packet loss and response times on traceroute paths. Helpers build
 * hops with ten sent packets and paths with a first-round endpoint counter. Each test runs a
 * smoother, either from SmootherFactory or a LatencySmoother, and compares the per-hop results
 * with an expected array. The loss tests cover the default, Backward and VersionOne types, and
 * VersionOne also rewrites a TestResult's LostPackets.
 */
using System;
using System.Linq;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Probe.Contract.Results;
using ValteMex.NetPath.Probe.Contract.Smoothing.PacketLoss;
using ValteMex.NetPath.Probing.Common.Smoothing;
using ValteMex.NetPath.Probing.Common.Smoothing.Latency;
using Xunit;

namespace TraceNG.Tests.ProbingCommon
{
    public class SmoothingTests
    {
        /// <summary>
        /// Every hop reports 10 sent packets, so a lost count reads as tenths of loss; passing a
        /// null ip gives a hop with no address.
        /// </summary>
        private static HopResult Hop(int ttl, string ip, int lost = 0, long? rtt = null, string mpls = null)
        {
            return new HopResult { Ttl = ttl, IpAddr = ip, SentPackets = 10, LostPackets = lost, ResponseTime = rtt, MplsLabel = mpls };
        }

        /// <summary>
        /// firstRound may be null in the latency tests, which never read it; hops are added in the
        /// order given.
        /// </summary>
        private static TracerouteResult Path(PacketCounter firstRound, bool endpointReached, params HopResult[] hops)
        {
            var path = new TracerouteResult { PathId = "path", EndpointReached = endpointReached, EndpointPacketsAtFirstRound = firstRound };
            path.Hops.AddRange(hops);
            return path;
        }

        /// <summary>
        /// Rounding to three decimals lets the assertions compare doubles exactly.
        /// </summary>
        private static double[] Smoothed(TracerouteResult path) => path.Hops.Select(h => Math.Round(h.SmoothedLostPackets, 3)).ToArray();

        private static long?[] Times(TracerouteResult path) => path.Hops.Select(h => h.ResponseTime).ToArray();

        [Fact]
        public void DefaultSmootherLowersLossBackwardsFromTheEndpoint()
        {
            // 2 of 10 first-round packets lost gives a 20% target, averaged with the endpoint's 40%.
            var path = Path(new PacketCounter(10, 2), true,
                Hop(1, "203.0.113.1", lost: 5), Hop(2, "203.0.113.2"), Hop(3, "203.0.113.10", lost: 4));

            SmootherFactory.Instance.CreateSmoother().SmoothPacketLoss(new[] { path });

            // (2/10 + 4/10) / 2 = 0.3 of ten packets gives the endpoint 3, while hop 1's 5 and hop
            // 2's 0 both end at 0.
            Assert.Equal(new double[] { 0, 0, 3 }, Smoothed(path));
        }

        [Fact]
        public void LatencySmootherGivesAHopTheFastestTimeOfTheHopsAfterIt()
        {
            var path = Path(null, true, Hop(1, "203.0.113.1", rtt: 10), Hop(2, "203.0.113.2", rtt: 30), Hop(3, "203.0.113.10", rtt: 20));

            new LatencySmoother().SmoothResponseTimes(path.Hops);

            // Hop 2's 30 drops to the 20 of hop 3, hop 1's 10 is already the lowest, and the last
            // hop keeps its own time.
            Assert.Equal(new long?[] { 10, 20, 20 }, Times(path));

            // A path on which no hop answered has nothing to smooth.
            var silent = Path(null, false, Hop(1, "203.0.113.1"), Hop(2, "203.0.113.2"));
            // Null times must stay null, without an exception.
            new LatencySmoother().SmoothResponseTimes(silent.Hops);
            Assert.Equal(new long?[] { null, null }, Times(silent));
        }

        [Fact]
        public void FactoryFallsBackToPathBasedBackwardForAnUnknownType()
        {
            // The chosen type is read back through the smoother's SmoothingType property.
            Assert.Equal(SmoothingType.PathBasedBackward, SmootherFactory.Instance.CreateSmoother(SmoothingType.Unknown).SmoothingType);
        }

        [Fact]
        public void NoFirstRoundLossResetsHopsWithAnAddressAndLeavesTimeoutsRaw()
        {
            var path = Path(new PacketCounter(10, 0), true,
                Hop(1, "203.0.113.1", lost: 3), Hop(2, null, lost: 10), Hop(3, "203.0.113.10", lost: 2));

            SmootherFactory.Instance.CreateSmoother().SmoothPacketLoss(new[] { path });

            // With a 0% first-round estimate, the addressed hops 1 and 3 drop to 0, but the
            // addressless hop 2 keeps all 10 lost.
            Assert.Equal(new double[] { 0, 10, 0 }, Smoothed(path));
        }

        [Fact]
        public void BackwardSmootherCapsByFirstRoundLossAndAHopUnderTheCapBecomesTheNextCap()
        {
            var path = Path(new PacketCounter(10, 2), true,
                Hop(1, "203.0.113.1", lost: 5), Hop(2, "203.0.113.2", lost: 1), Hop(3, "203.0.113.3", lost: 3), Hop(4, "203.0.113.10", lost: 4));

            SmootherFactory.Instance.CreateSmoother(SmoothingType.Backward).SmoothPacketLoss(new[] { path });

            // Traced from the end with a cap of 2: hop 4 goes 4→2 and hop 3 goes 3→2. Hop 2's 1 is
            // under the cap and stays, becoming the new cap, so hop 1 goes 5→1.
            Assert.Equal(new double[] { 1, 1, 2, 2 }, Smoothed(path));
        }

        [Fact]
        public void VersionOneSmootherLowersEndpointsAboveTheFirstRoundEstimateAndCorrectsTheTestTotal()
        {
            // One of four reached paths lost its first-round endpoint packet: 25% estimated loss.
            var lossy = Path(new PacketCounter(1, 1), true, Hop(1, "203.0.113.1", lost: 2), Hop(2, "203.0.113.10", lost: 10));
            // Three reached paths with no first-round loss plus the lossy one make 1 of 4 lost.
            var others = Enumerable.Range(0, 3).Select(_ => Path(new PacketCounter(1, 0), true, Hop(1, "203.0.113.10"))).ToArray();
            var test = new TestResult { LostPackets = 10 };

            SmootherFactory.Instance.CreateSmoother(SmoothingType.VersionOne).SmoothPacketLoss(others.Concat(new[] { lossy }), test);

            // The endpoint's 10 lost is lowered to 2, and hop 1's 2 is unchanged.
            Assert.Equal(new double[] { 2, 2 }, Smoothed(lossy));
            // The test total of 10 is corrected to 2.
            Assert.Equal(2, test.LostPackets);

            // Without first-round loss the test's loss counts as a false positive.
            var clean = Path(new PacketCounter(1, 0), true, Hop(1, "203.0.113.10", lost: 1));
            // The same TestResult is reused, so this call starts from the 2 left by the first.
            SmootherFactory.Instance.CreateSmoother(SmoothingType.VersionOne).SmoothPacketLoss(new[] { clean }, test);
            Assert.Equal(0, test.LostPackets);
            // The clean endpoint's 1 lost is also reset.
            Assert.Equal(new double[] { 0 }, Smoothed(clean));
        }

        [Fact]
        public void LatencyOfALabelledRunIsStraightenedAndHopsWithoutAnAddressKeepTheirTime()
        {
            var path = Path(null, true,
                Hop(1, "203.0.113.1", rtt: 10), Hop(2, "203.0.113.2", rtt: 50, mpls: "16"), Hop(3, "203.0.113.3", rtt: 5, mpls: "17"),
                Hop(4, "203.0.113.4", rtt: 40, mpls: "18"), Hop(5, "203.0.113.5", rtt: 45), Hop(6, null, rtt: 1), Hop(7, "203.0.113.10", rtt: 60));

            new LatencySmoother().SmoothResponseTimes(path.Hops);

            // Hops 2 and 3 are labelled and lie between hop 1's 10 and hop 4's 40, so they are
            // spaced evenly to 20 and 30. Hop 5 keeps 45, and the addressless hop 6 keeps 1
            // although it is lower than both neighbours.
            Assert.Equal(new long?[] { 10, 20, 30, 40, 45, 1, 60 }, Times(path));
        }
    }
}
