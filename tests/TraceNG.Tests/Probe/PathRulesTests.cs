using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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

            var path = Assert.Single(job.Paths);
            Assert.True(path.DestinationReached);
            Assert.Equal(new[] { "198.51.100.2", "198.51.100.1", "198.51.101.2", "198.51.103.2", "203.0.113.10" },
                path.Nodes.Select(n => n.HopInfo.Ipaddr.ToString()));
            Assert.Equal(50f, path.Nodes[2].HopInfo.PacketLoss);
        }

        [Fact]
        public void RoundsThroughDifferentRoutersStaySeparatePaths()
        {
            var job = JobWithRounds("loadbalanced.test",
                Round("198.51.100.2", "198.51.100.1", "198.51.101.2", "198.51.103.2", "203.0.113.10"),
                Round("198.51.100.2", "198.51.100.1", "198.51.102.2", "198.51.104.2", "203.0.113.10"));

            Assert.Equal(2, job.Paths.Count);
        }

        [Fact]
        public void SilentHopIsCachedUntilItAnswers()
        {
            var silent = JobWithRounds("silent.test", Round("198.51.100.2", "198.51.100.1", null, "203.0.113.10"));
            Assert.Equal(new[] { 2 }, silent.GetTimeoutTtlsForRetest());

            TimeoutHopsCache.Instance.UpdateCache(silent);

            Assert.True(TimeoutHopsCache.Instance.ContainsHop(2, silent.JobSettings));
            Assert.False(TimeoutHopsCache.Instance.ContainsHop(1, silent.JobSettings));
            Assert.Empty(silent.GetTimeoutTtlsForRetest());
            Assert.Equal(Math.Min(3 + Settings.Instance.MaxTimeoutHops, Settings.Instance.MaxTtl), TimeoutHopsCache.Instance.GetCachedMaxTtl(silent.JobSettings));

            TimeoutHopsCache.Instance.UpdateCache(JobWithRounds("silent.test", Round("198.51.100.2", "198.51.100.1", "198.51.101.2", "203.0.113.10")));

            Assert.False(TimeoutHopsCache.Instance.ContainsHop(2, silent.JobSettings));
        }

        private static PercentRange[] EstimateRuns(params string[] secondHops)
        {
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
            var ratios = EstimateRuns("198.51.101.2", "198.51.101.2", "198.51.101.2");

            Assert.Equal(0f, ratios[0].LowerBound);
            Assert.True(ratios[1].LowerBound < Settings.Instance.CompletionRatioThreshold);
            Assert.Equal(100f, ratios[2].LowerBound);
        }

        [Fact]
        public void NewPathsInEveryRunKeepTheEstimateLow()
        {
            var ratios = EstimateRuns("198.51.101.2", "198.51.102.2", "198.51.105.2", "198.51.106.2");

            Assert.All(ratios, ratio => Assert.True(ratio.LowerBound < Settings.Instance.CompletionRatioThreshold));
        }
    }
}
