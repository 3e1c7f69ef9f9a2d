/*
 * Singleton helper that merges repeated trailing hops answered by the endpoint into one hop. It
 * works only on paths that reached the destination and uses the given endpoint address or one
 * taken from the path. It walks back to where those hops begin, merges them through
 * RouteComparator and rebuilds the path. When a step finds nothing to merge, the original path is
 * returned.
 */
using System;
using System.Linq;
using System.Net;
using ValteMex.Orion.NetPath.Logging;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Agent.Probe.Traceroute.Util;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Results
{
    internal class ResultsHelper
    {
        internal static readonly ResultsHelper Instance = new ResultsHelper();

        private ResultsHelper()
        {
        }

        public TraceRoutePath ConsolidateDuplicateEndpoints(TraceRoutePath path, IPAddress endpointIp)
        {
            // Return unless we need to do consolidation
            if (!path.DestinationReached)
                return path;

            // Without a given address, the last hop that both reached the destination and ended
            // the path supplies it.
            if (endpointIp == null)
            {
                endpointIp = path.Nodes.LastOrDefault(
                    n => n.HopInfo.DestinationReached && n.HopInfo.EndOfPath && n.HopInfo.Ipaddr != null)?.HopInfo?.Ipaddr;
                if (endpointIp == null)
                    return path;
            }
            else if (!path.Nodes.Any(node => node.HopInfo != null && endpointIp.Equals(node.HopInfo.Ipaddr)))
            {
                // Validation
                return path;
            }

            // Consolidate
            int start = path.Nodes.Count - 1;
            for (int i = start; i >= 0; i--)
            {
                if (endpointIp.Equals(path.Nodes[i].HopInfo.Ipaddr))
                    start = i;
                else
                {
                    if (path.Nodes[i].HopInfo.Ipaddr != null)
                        break;
                }
            }
            var consolidatedNode = RouteComparator.Instance.ConsolidateHops(path.Nodes.Skip(start).Select(n => n.HopInfo).ToList(),
                false, false);

            if (consolidatedNode == null)
                return path;

            return new TraceRoutePath(
                path.Nodes.Take(start).Select(n => n.HopInfo).ToList().Concat(new[] { consolidatedNode }),
                path.DestinationReached || consolidatedNode.DestinationReached)
            {
                EndpointPacketCounts = path.EndpointPacketCounts,
                PortClosed = path.PortClosed && !(HopStatus.Reachable == consolidatedNode.Hopstatus)
            };
        }
    }
}
