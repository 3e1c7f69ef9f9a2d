/*
 * Feeds hand-built rounds of HopInfo into a TracerouteJob and has ConvertResultsToConsistentPath
 * build its Paths. It then checks merging, splitting, short paths and loss. It also checks the
 * timeout-hop cache and the completion estimator, which keep state between calls.
 * TimeoutHopsCache.Instance is shared, so each test gives its jobs an endpoint name of its own.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Agent.Probe.Traceroute.Results;
using ValteMex.NetPath.Agent.Probe.Traceroute.Results.Estimator;
using ValteMex.NetPath.Agent.Probe.Traceroute.Util;
using ValteMex.NetPath.Probe.Contract.Models;
using Xunit;

namespace TraceNG.Tests.Probe
{
    /// <summary>
    /// What the job makes of its probe results: rounds consolidated into paths, silent hops cached, and the
    /// completion estimate over repeated runs.
    /// </summary>
    public class PathRulesTests
    {
        /// <summary>One round of hops from TTL 0; null stands for a timed-out hop, the last hop is the target.</summary>
        private static HopInfo[] Round(params string[] ips)
        {
            // The array index is the TTL, so TTL 0 is the starting point and the last entry is
            // marked as reached and as the end of the path. A null address counts as one lost of
            // one sent.
            return ips.Select((ip, ttl) => new HopInfo
            {
                Ttl = ttl,
                Fqdn = string.Empty,
                Ipaddr = ip == null ? null : IPAddress.Parse(ip),
                Hopstatus = ttl == 0 ? HopStatus.StartingPoint : ip == null ? HopStatus.Timeout : HopStatus.Reachable,
                SentPackets = 1,
                LostPackets = ip == null ? 1 : 0,
                DestinationReached = ttl == ips.Length - 1,
                EndOfPath = ttl == ips.Length - 1
            }).ToArray();
        }

        private static TracerouteJob JobWithRounds(string endpoint, params HopInfo[][] rounds)
        {
            var job = new TracerouteJob(IPAddress.Parse("203.0.113.10"), new SenderSettings(), 60, DateTime.UtcNow,
                new JobSettings(endpoint, 80, ProtocolType.Tcp, TimeSpan.FromSeconds(60)));
            // The job receives all rounds as one flat hop list, in order.
            foreach (var hop in rounds.SelectMany(r => r))
            {
                job.Hops.Add(hop);
            }

            job.ConvertResultsToConsistentPath();
            return job;
        }

        [Fact]
        public void RoundsOfOneRouteConsolidateIntoOnePath()
        {
            var job = JobWithRounds("consolidate.test",
                Round("198.51.100.2", "198.51.100.1", null, "198.51.103.2", "203.0.113.10"),
                Round("198.51.100.2", "198.51.100.1", "198.51.101.2", "198.51.103.2", "203.0.113.10"));

            // The timeout at TTL 2 in the first round is filled by the second round's router, so
            // one path results.
            var path = Assert.Single(job.Paths);
            Assert.True(path.DestinationReached);
            Assert.Equal(new[] { "198.51.100.2", "198.51.100.1", "198.51.101.2", "198.51.103.2", "203.0.113.10" },
                path.Nodes.Select(n => n.HopInfo.Ipaddr.ToString()));
            // That router answered in one of two rounds: 1 lost of 2 sent is 50% loss.
            Assert.Equal(50f, path.Nodes[2].HopInfo.PacketLoss);
        }

        [Fact]
        public void RoundsThroughDifferentRoutersStaySeparatePaths()
        {
            var job = JobWithRounds("loadbalanced.test",
                Round("198.51.100.2", "198.51.100.1", "198.51.101.2", "198.51.103.2", "203.0.113.10"),
                Round("198.51.100.2", "198.51.100.1", "198.51.102.2", "198.51.104.2", "203.0.113.10"));

            // TTLs 2 and 3 differ between the rounds, so they stay two paths.
            Assert.Equal(2, job.Paths.Count);
        }

        [Fact]
        public void APathIsBuiltWhenItsLastHopIsMissing()
        {
            // The trailing null hop is left out: two nodes remain and the port is not marked
            // closed.
            var path = new TraceRoutePath(Round("198.51.100.2", "198.51.100.1").Concat(new HopInfo[] { null }), false);

            Assert.Equal(2, path.Nodes.Count);
            Assert.False(path.PortClosed);
        }

        [Fact]
        public void AHopWithLossReadsBackThroughItsDataContract()
        {
            var serializer = new DataContractSerializer(typeof(HopInfo));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, new HopInfo { Ttl = 2, Fqdn = "", SentPackets = 10, LostPackets = 2 });
            stream.Position = 0;

            var hop = (HopInfo)serializer.ReadObject(stream);
            Assert.Equal(10, hop.SentPackets);
            Assert.Equal(2, hop.LostPackets);
            // PacketLoss comes back derived from the counts: 2 lost of 10 sent is 20%.
            Assert.Equal(20f, hop.PacketLoss);
        }

        [Fact]
        public void SilentHopIsCachedUntilItAnswers()
        {
            var silent = JobWithRounds("silent.test", Round("198.51.100.2", "198.51.100.1", null, "203.0.113.10"));
            // TTL 2 is the only timed-out hop, so it alone is offered for retest.
            Assert.Equal(new[] { 2 }, silent.GetTimeoutTtlsForRetest());

            TimeoutHopsCache.Instance.UpdateCache(silent);

            Assert.True(TimeoutHopsCache.Instance.ContainsHop(2, silent.JobSettings));
            Assert.False(TimeoutHopsCache.Instance.ContainsHop(1, silent.JobSettings));
            // Once cached, TTL 2 is no longer offered for retest.
            Assert.Empty(silent.GetTimeoutTtlsForRetest());
            // The target answered at TTL 3, so the cached maximum is 3 plus the allowed timeout
            // hops, capped at MaxTtl.
            Assert.Equal(Math.Min(3 + Settings.Instance.MaxTimeoutHops, Settings.Instance.MaxTtl), TimeoutHopsCache.Instance.GetCachedMaxTtl(silent.JobSettings));

            // A later job for the same endpoint in which TTL 2 answers removes that TTL from the
            // cache.
            TimeoutHopsCache.Instance.UpdateCache(JobWithRounds("silent.test", Round("198.51.100.2", "198.51.100.1", "198.51.101.2", "203.0.113.10")));

            Assert.False(TimeoutHopsCache.Instance.ContainsHop(2, silent.JobSettings));
        }

        [Fact]
        public void AHighResponsiveTtlIsNotLoweredByALaterJob()
        {
            var settings = new JobSettings("deep.test", 80, ProtocolType.Tcp, TimeSpan.FromSeconds(60));
            // The deep TTL is cached first; the later job reaching only TTL 3 must leave the
            // maximum at the cap, MaxTtl.
            foreach (var ttl in new[] { Settings.Instance.MaxTtl - 1, 3 })
            {
                var job = new TracerouteJob(IPAddress.Parse("203.0.113.10"), new SenderSettings(), 60, DateTime.UtcNow, settings);
                job.Hops.Add(new HopInfo { Ttl = ttl, Hopstatus = HopStatus.Reachable, SentPackets = 1 });
                TimeoutHopsCache.Instance.UpdateCache(job);
            }

            Assert.Equal(Settings.Instance.MaxTtl, TimeoutHopsCache.Instance.GetCachedMaxTtl(settings));
        }

        private static PercentRange[] EstimateRuns(params string[] secondHops)
        {
            // Both use one key. Each run adds one path, rates it against what earlier runs cached,
            // then caches it and clears the results for the next run.
            var estimator = new SchumacherEschmeyerEstimator("estimate.test:80");
            var results = new TraceResults("estimate.test:80");
            return secondHops.Select(secondHop =>
            {
                results.Update(JobWithRounds("estimate.test", Round("198.51.100.2", "198.51.100.1", secondHop, "203.0.113.10")).Paths.Single());
                var ratio = estimator.CalculateCompletionRatio(results);
                estimator.UpdateCache(results);
                results.Reset();
                return ratio;
            }).ToArray();
        }

        [Fact]
        public void RecapturingOnlyTheSamePathCompletesTheEstimate()
        {
            // The first run has nothing cached, giving 0; every later run sees only edges already
            // cached, giving 100.
            var ratios = EstimateRuns("198.51.101.2", "198.51.101.2", "198.51.101.2");

            // With every edge recaptured, Chapman's (M+1)(C+1)/(R+1)-1 estimates exactly the edges seen.
            Assert.Equal(new[] { 0f, 100f, 100f }, ratios.Select(r => r.LowerBound));
        }

        [Fact]
        public void ChapmanBoundsHoldForHundredsOfEdges()
        {
            // Counts are set directly, with index 1 of each edge array filled: 400 edges marked
            // and captured, 200 recaptured.
            var counts = new TraceResultsCacheBase.MrmCounts { NumOfMarkedUniquePaths = 1, NumOfCapturedUniquePaths = 1, NumOfRecapturedUniquePaths = 1 };
            counts.NumOfMarkedUniqueEdges[1] = 400;
            counts.NumOfCapturedUniqueEdges[1] = 400;
            counts.NumOfRecapturedUniqueEdges[1] = 200;

            // 401*401/201-1 = 799 edges estimated, give or take t(399) * sqrt(401*401*200*200 / (201*201*202)) = 55.2.
            var ratio = new SchumacherEschmeyerEstimator("chapman.test:80").CalculateChapmanCompletionRatio(counts);
            // Taking 400 edges against 799 ± 55.2 gives 400 / 854.2 = 46.8% and 400 / 743.8 =
            // 53.8%.
            Assert.Equal(46.8, ratio.LowerBound, 1);
            Assert.Equal(53.8, ratio.UpperBound, 1);
        }

        [Fact]
        public void NewPathsInEveryRunKeepTheEstimateLow()
        {
            // Each run brings a new second hop, so recaptures stay few and every lower bound stays
            // under the completion threshold.
            var ratios = EstimateRuns("198.51.101.2", "198.51.102.2", "198.51.105.2", "198.51.106.2");

            Assert.All(ratios, ratio => Assert.True(ratio.LowerBound < Settings.Instance.CompletionRatioThreshold));
        }
    }
}
