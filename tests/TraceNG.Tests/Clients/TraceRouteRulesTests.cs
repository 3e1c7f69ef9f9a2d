/*
 * Checks the trace clients' own code: how the endpoint's hop count is estimated from a returned
 * TTL, when a hop times out and what loss it then shows, and how hop results are ordered, scaled
 * and smoothed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteMex.FreeTools.TracerouteNG.Common.Enums;
using ValteMex.FreeTools.TracerouteNG.Common.Extensions;
using ValteMex.FreeTools.TracerouteNG.Common.TraceRouteClients;
using ValteMex.FreeTools.TracerouteNG.Common.TraceRouteHopClients;
using ValteMex.NetPath.Client.Utility.Enum;
using ValteMex.NetPath.Client.Utility.Model;
using Xunit;

namespace TraceNG.Tests.Clients
{
    /// <summary>
    /// The rules the trace clients rest on: endpoint ttl estimate, hop timeout and loss, hop results.
    /// </summary>
    public class TraceRouteRulesTests
    {
        /// <summary>
        /// Subclassed only to reach CalculateEstimatedTtl from the test.
        /// </summary>
        private class EstimatingClient : TcpTraceRouteClient
        {
            public EstimatingClient() : base(new CommandParameters())
            {
            }

            public int? Estimate(int returnedTtl) => CalculateEstimatedTtl(returnedTtl);
        }

        /// <summary>
        /// The cases fit counting from the nearest common initial TTL at or above the returned one:
        /// 64 gives 64-64+1 = 1, 65 gives 128-65+1 = 64, 250 gives 255-250+1 = 6.
        /// </summary>
        [Theory]
        [InlineData(64, 1)]
        [InlineData(65, 64)]
        [InlineData(250, 6)]
        public void EndpointTtlIsCountedFromTheNearestInitialTtl(int returnedTtl, int hops)
        {
            Assert.Equal(hops, new EstimatingClient().Estimate(returnedTtl));
        }

        [Fact]
        public void HopTimesOutTwoSecondsAfterItsProbeAndCountsTheLoss()
        {
            var hop = new TraceRouteHop(500, ScanType.Tcp) { Status = TraceStatus.Sent, TimeSent = DateTime.Now };
            // A probe sent just now has not reached the two-second limit.
            Assert.False(hop.UpdateTimeoutStatus());

            // The hop answered one earlier probe, and the new probe was sent 3 seconds ago, past
            // the limit.
            hop.TimeReceived = hop.TimeSent.AddMilliseconds(12);
            hop.Status = TraceStatus.Sent;
            hop.TimeSent = DateTime.Now.AddSeconds(-3);

            Assert.True(hop.UpdateTimeoutStatus());
            Assert.Equal(TraceStatus.TimedOut, hop.Status);
            // One answer and one timeout out of two probes give a loss of 0.5. The earlier answer
            // keeps the hop from counting as a timeout hop.
            Assert.Equal(0.5, hop.PacketLoss);
            Assert.False(hop.IsTimeoutHop);
        }

        [Fact]
        public void HopResultsComeInTtlOrderWithLatencyInHundredthsThatSmoothingTakesBack()
        {
            var far = new TraceRouteHop(500, ScanType.Tcp) { Ttl = 2, IpAddress = "198.51.101.2", Latency = 12.346 };
            var near = new TraceRouteHop(500, ScanType.Tcp) { Ttl = 1, IpAddress = "198.51.100.1", Latency = 0.001 };
            IList<ITraceRouteHop> hops = new List<ITraceRouteHop> { far, near };

            // far is listed first, so the results must come sorted by TTL.
            var results = hops.ToHopResults();
            Assert.Equal(new[] { 1, 2 }, results.Select(r => r.Ttl));
            // 0.001 ms is under a hundredth and rounds to nothing, which gives no response time.
            Assert.Null(results[0].ResponseTime);
            // 12.346 ms is 1234.6 hundredths, rounded to 1235.
            Assert.Equal(1235, results[1].ResponseTime);

            hops.SmoothLatency();
            // Smoothing turns the 1235 hundredths back into 12.35 ms.
            Assert.Equal(12.35, far.LatencySmoothed);
            Assert.Equal(0, near.LatencySmoothed);
        }
    }
}
