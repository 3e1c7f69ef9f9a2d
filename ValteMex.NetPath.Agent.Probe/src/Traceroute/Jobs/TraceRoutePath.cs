/*
 * Represents one traceroute path as a chain of nodes built from hop records, with an edge between
 * each pair of neighbouring nodes. Node IDs, the cache key and the reported PathId are Base64
 * strings of bytes from RouteIdentityProvider. The path can report its hop status and IP by index,
 * sum packet counts across hops, and convert itself into a TracerouteResult with per-hop results
 * for a given job.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using ValteMex.NetPath.Agent.Probe.Traceroute.Util;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Probe.Contract.Route;
using ValteMex.NetPath.Shared.Extensions;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    [DataContract(IsReference = true)]
    public class TraceRoutePath : IRoute
    {
        public TraceRoutePath(IEnumerable<HopInfo> hopInfos, bool destinationReached)
        {
            Nodes = new List<Node>();
            Edges = new List<Edge>();
            HitCounter = 0;

            DestinationReached = destinationReached;
            var info = hopInfos as HopInfo[] ?? hopInfos.ToArray();
            // Checks the last entry before nulls are filtered out, so a trailing null entry or an
            // empty sequence leaves PortClosed false.
            PortClosed = info.Length != 0 && HopStatus.Reset.Equals(info.Last()?.Hopstatus);
            var nonNullNodes = info.Where(hop => hop != null);
            foreach (var nonNullNode in nonNullNodes)
            {
                Nodes.Add(new Node(nonNullNode));
            }

            // All nodes are added before this loop, so identities are computed with the full node
            // list; the first node gets no ID here, and N nodes produce N-1 edges, for example 3
            // hops give 2 edges.
            for (int i = 1, count = Nodes.Count; i < count; i++)
            {
                Nodes[i].NodeId = Convert.ToBase64String(RouteIdentityProvider.Instance.Get(this, i));
                Edges.Add(new Edge(Nodes[i - 1], Nodes[i]));
            }
        }

        /// <summary>
        /// Starts at 0 and changes only through IncrementsHitCount.
        /// </summary>
        public int HitCounter { get; private set; }

        public bool DestinationReached { get; set; }
        public bool PortClosed { get; set; }

        public IList<PacketCounter> EndpointPacketCounts { get; set; }

        /// <summary>
        /// Sums the per-hop counts, giving 0 for a path with no nodes.
        /// </summary>
        public int SentPackets => Nodes.Select(n => n.HopInfo.SentPackets).DefaultIfEmpty(0).Sum();
        public int LostPackets => Nodes.Select(n => n.HopInfo.LostPackets).DefaultIfEmpty(0).Sum();
        /// <summary>
        /// Taken from the global agent settings, not from any job.
        /// </summary>
        public Guid AgentId => Settings.Instance.AgentGuid;

        public int Length
        {
            get => Nodes.Count;
        }

        public IList<Node> Nodes { get; }

        public IList<Edge> Edges { get; }

        public void IncrementsHitCount()
        {
            HitCounter++;
        }

        public string GetCacheKey()
        {
            return Convert.ToBase64String(RouteIdentityProvider.Instance.Get(this));
        }

        public override string ToString()
        {
            return ToString(true);
        }

        public bool ContainsNode(IPAddress nodeIp)
        {
            // Hops without an IP are skipped, so a null nodeIp never matches and returns false.
            return Nodes.Any(x => x.HopInfo.Ipaddr != null && x.HopInfo.Ipaddr.Equals(nodeIp));
        }

        public string ToString(bool includeIcmpExtension)
        {
            return string.Join("->",
                Nodes.Select(x => x.ToString(includeIcmpExtension)));
        }

        public HopStatus GetHopStatus(int nodeIndex)
        {
            // Valid indexes run from 0 to Length-1, for example 0 to 4 for five nodes.
            if (nodeIndex < 0 || nodeIndex > Length - 1)
            {
                throw new IndexOutOfRangeException($"nodeIndex {nodeIndex} is out of range");
            }

            return Nodes[nodeIndex].GetStatus();
        }

        public IPAddress GetNodeIpAddress(int nodeIndex)
        {
            if (nodeIndex < 0 || nodeIndex > Length - 1)
            {
                throw new IndexOutOfRangeException($"nodeIndex {nodeIndex} is out of range");
            }

            return Nodes[nodeIndex].HopInfo.Ipaddr;
        }

        public bool HasConflictElements()
        {
            // True when two nodes yield the same index ID.
            return Nodes.Select(x => x.GetIndexId()).HasDuplicates();
        }

        public TracerouteResult ConvertToJobPathResult(ITracerouteJob job)
        {
            var result = new TracerouteResult
            {
                AgentId = job.SenderSettings.AgentId,
                UtcStartTime = job.ProbeStartTime,
                DestinationPort = job.JobSettings.EndpointPort,
                Protocol = job.JobSettings.ProtocolType.ToString(),
                SourcePort = job.SourcePort,
                EndpointIp = job.TargetIp?.ToString(),
                EndpointReached = DestinationReached,
                PortClosed = PortClosed,
                DnsResolutionStatus = job.DnsResolutionStatus,
                Target = job.JobSettings.Endpoint,
                ConnectionBased = job.UsedConnectionBased,
                EndpointPacketsAtFirstRound = new PacketCounter(EndpointPacketCounts?.FirstOrDefault()?.SentPackets ?? 0, EndpointPacketCounts?.FirstOrDefault()?.LostPackets ?? 0)
            };
            result.Hops.AddRange(Nodes.Select(n => new HopResult
            {
                Fqdn = n.HopInfo.Fqdn,
                IpAddr = n.HopInfo.Ipaddr?.ToString(),
                SentPackets = n.HopInfo.SentPackets,
                LostPackets = n.HopInfo.LostPackets,
                ResponseTime = n.HopInfo.Responsetime,
                RawResponseTime = n.HopInfo.Responsetime,
                Ttl = n.HopInfo.Ttl,
                MplsLabel = n.HopInfo.IcmpExtension.ExtensionType == IcmpExtensionType.None ? string.Empty : string.Join(",", ((IcmpMPLSExtension)n.HopInfo.IcmpExtension).MplsInfos.Select(y => y.Label.ToString(CultureInfo.InvariantCulture)))
            }));
            // Computed after the hops are added, so the ID reflects the complete result.
            result.PathId = Convert.ToBase64String(RouteIdentityProvider.Instance.Get(result));
            return result;
        }
    }
}
