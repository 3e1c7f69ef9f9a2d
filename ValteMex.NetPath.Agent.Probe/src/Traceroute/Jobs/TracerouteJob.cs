using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ValteMex.NetPath.Agent.Probe.Traceroute.Results;
using ValteMex.NetPath.Agent.Probe.Traceroute.Util;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Probing.Common.Util;
using ValteMex.NetPath.Shared.Util;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    /// <summary>
    /// One TCP traceroute to a single target. Each instance probes from its own source port, so
    /// the copies made for every pass follow the flows a load balancer may split.
    /// </summary>
    internal class TracerouteJob : ITracerouteJob
    {
        private const ushort FixedSourcePort = 52628;

        private static readonly Log Logger = new Log();
        private static readonly Random RandomGen = new Random((int)DateTime.Now.Ticks);

        private int runCount;

        public TracerouteJob(IPAddress targetIp, ISenderSettings senderSettings, int jobTimeout, DateTime probeStartTime, JobSettings jobSettings)
            : this(senderSettings, jobTimeout, probeStartTime, jobSettings)
        {
            TargetIp = targetIp;
        }

        public TracerouteJob(ISenderSettings senderSettings, int jobTimeout, DateTime probeStartTime, JobSettings jobSettings)
        {
            SenderSettings = senderSettings;
            JobTimeout = jobTimeout;
            ProbeStartTime = probeStartTime;
            JobSettings = jobSettings;
            lock (RandomGen)
            {
                SourcePort = Settings.Instance.FixSourcePort ? FixedSourcePort : (ushort)RandomGen.Next(49152, 65536);
            }
        }

        public int JobTimeout { get; }
        public JobStatus JobStatus { get; set; }
        public bool UsedConnectionBased { get; set; }
        public ISenderSettings SenderSettings { get; }
        public JobSettings JobSettings { get; }
        public IList<HopInfo> Hops { get; } = new ThreadSafeList<HopInfo>();
        public IList<TraceRoutePath> Paths { get; } = new ThreadSafeList<TraceRoutePath>();
        public ITestResult TestResult { get; set; }
        public IPAddress TargetIp { get; set; }
        public string GatewayMac { get; private set; }
        public ushort SourcePort { get; set; }
        public DateTime ProbeStartTime { get; set; }
        public DnsResolutionStatus DnsResolutionStatus { get; set; }
        public IEndpointMetrics EndpointMetrics { get; set; }
        public string PcapFileName { get; set; }
        public IPacketRecorder PacketRecorder { get; set; }

        /// <summary>
        /// A TTL cached as a silent hop is given half the traceroute timeout.
        /// </summary>
        public int GetAdjustedHopTimeout(int ttl)
        {
            return TimeoutHopsCache.Instance.ContainsHop(ttl, JobSettings)
                ? Settings.Instance.TracerouteTimeout / 2
                : Settings.Instance.TracerouteTimeout;
        }

        /// <summary>
        /// Timed-out hops of the paths that the cache does not already know as silent.
        /// </summary>
        public IList<int> GetTimeoutTtlsForRetest()
        {
            return Paths.SelectMany(p => p.Nodes)
                .Where(n => n.HopInfo.Ttl > 0 && n.HopInfo.Hopstatus == HopStatus.Timeout && !TimeoutHopsCache.Instance.IsCachedTimeoutNode(n, JobSettings))
                .Select(n => n.HopInfo.Ttl)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Merges the retested hops into the timed-out nodes at their TTL and rebuilds the paths.
        /// </summary>
        public void UpdatePaths(IList<HopInfo> hopsToUpdate)
        {
            foreach (var hop in hopsToUpdate.Where(h => h != null && h.Hopstatus != HopStatus.Timeout))
            {
                foreach (var node in Paths.SelectMany(p => p.Nodes).Where(n => n.HopInfo.Ttl == hop.Ttl && n.HopInfo.Hopstatus == HopStatus.Timeout))
                {
                    HopInfoHelper.UpdateHopPacketLossWithPerfTest(node.HopInfo, hop, hop.DestinationReached);
                    node.HopInfo.DestinationReached |= hop.DestinationReached;
                }
            }

            for (var i = 0; i < Paths.Count; i++)
            {
                var path = Paths[i];
                Paths[i] = new TraceRoutePath(path.Nodes.Select(n => n.HopInfo), path.DestinationReached || path.Nodes.Any(n => n.HopInfo.DestinationReached))
                {
                    EndpointPacketCounts = path.EndpointPacketCounts
                };
            }

            ConsolidateDuplicateEndpoints();
        }

        /// <summary>
        /// An endpoint that accepts connections answers the probes, so all TTLs may be tried;
        /// otherwise probing stops a few hops past the highest hop that answered before.
        /// </summary>
        public void UpdatedMaxTtl(bool portAvailable)
        {
            JobSettings.MaxTtl = portAvailable ? Settings.Instance.MaxTtl : TimeoutHopsCache.Instance.GetCachedMaxTtl(JobSettings);
        }

        public string GetEndpointId()
        {
            return $"{JobSettings.Endpoint}:{JobSettings.EndpointPort}";
        }

        public TracerouteType GetTracerouteType()
        {
            return TracerouteType.TcpTraceroute;
        }

        /// <summary>
        /// Resolves the MAC of the next hop towards the target; false when it cannot be had.
        /// </summary>
        public bool Reinitialize()
        {
            if (TargetIp == null)
            {
                return false;
            }

            try
            {
                GatewayMac = LocalIpMacResolver.Default.GetNextHopGatewayMacAddress(TargetIp);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to resolve the next hop MAC address for {TargetIp}: {ex.Message}");
                GatewayMac = null;
            }

            return !string.IsNullOrEmpty(GatewayMac);
        }

        public async Task UpdateFqdnAsync(CancellationToken ct)
        {
            foreach (var hop in Paths.SelectMany(p => p.Nodes).Select(n => n.HopInfo).Where(h => h.Ipaddr != null && string.IsNullOrEmpty(h.Fqdn)))
            {
                ct.ThrowIfCancellationRequested();
                hop.Fqdn = await DnsResolver.Default.GetFqdnAsync(hop.Ipaddr);
            }
        }

        /// <summary>
        /// Splits the hops into the rounds that produced them (each starts at TTL 0) and
        /// consolidates the rounds into one path. Rounds that differ are kept as separate paths.
        /// </summary>
        public bool ConvertResultsToConsistentPath()
        {
            if (Settings.Instance.ExportFullResults)
            {
                ResultsExporter.Default.ExportFullResults(this, Hops);
            }

            var rounds = new List<List<HopInfo>>();
            foreach (var hop in Hops.Where(h => h != null))
            {
                if (rounds.Count == 0 || hop.Ttl == 0)
                {
                    rounds.Add(new List<HopInfo>());
                }

                rounds[rounds.Count - 1].Add(hop);
            }

            var routes = rounds.Select(r => new TraceRoutePath(r.OrderBy(h => h.Ttl), r.Any(h => h.DestinationReached))).ToList();
            if (RouteComparator.Instance.TryConsolidateRoutes(routes, out var consolidatedRoute))
            {
                if (consolidatedRoute != null)
                {
                    Paths.Add(consolidatedRoute);
                }

                return true;
            }

            foreach (var route in routes.GroupBy(r => r.GetCacheKey()).Select(g => g.First()))
            {
                Paths.Add(route);
            }

            return false;
        }

        public List<IPathResult> ConvertPathsToPathResults()
        {
            return Paths.Select(p => (IPathResult)p.ConvertToJobPathResult(this)).ToList();
        }

        /// <summary>
        /// Adds the endpoint hop's packet counts of the first path to the endpoint metrics.
        /// </summary>
        public void UpdateEndpointMetrics()
        {
            var endpointHop = Paths.FirstOrDefault()?.Nodes.LastOrDefault(n => n.HopInfo.DestinationReached)?.HopInfo;
            if (EndpointMetrics == null || endpointHop == null || endpointHop.SentPackets <= 0)
            {
                return;
            }

            var lost = EndpointMetrics.EndPointLostPackets;
            EndpointMetrics.EndpointSentPackets += endpointHop.SentPackets;
            EndpointMetrics.EndPointLostPackets = lost + endpointHop.LostPackets;
        }

        /// <summary>
        /// Counts the runs of this job; every EndpointRemeasureFrequency runs the endpoint metrics
        /// start over.
        /// </summary>
        public void StartRun()
        {
            runCount++;
            if (Settings.Instance.EndpointRemeasureFrequency > 0 && runCount % Settings.Instance.EndpointRemeasureFrequency == 0)
            {
                EndpointMetrics?.ResetEndPointPacketLoss();
            }
        }

        public int GetEndpointTtl()
        {
            return Paths.Count == 0 ? Settings.Instance.MaxTtl : RouteComparator.Instance.GetMinEndPointTtl(Paths);
        }

        /// <summary>
        /// Marks a path whose hops reached the destination and caches the hop statuses of each
        /// path.
        /// </summary>
        public void CalculatePathFlags()
        {
            foreach (var path in Paths)
            {
                path.DestinationReached |= path.Nodes.Any(n => n.HopInfo.DestinationReached);
                HopStatusCache.Instance.UpdateCache(path);
            }
        }

        public void ConsolidateDuplicateEndpoints()
        {
            for (var i = 0; i < Paths.Count; i++)
            {
                Paths[i] = ResultsHelper.Instance.ConsolidateDuplicateEndpoints(Paths[i], TargetIp);
            }
        }
    }
}
