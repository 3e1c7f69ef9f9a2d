using ValteMex.FreeTools.TracerouteNG.Common.TraceRouteHopClients;
using ValteMex.NetPath.Probe.Contract.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteMex.FreeTools.TracerouteNG.Common.Extensions
{
    public static class TraceRouteHopsExtension
    {
        private static readonly double latencyScalingFactor = 100;

        public static void SmoothLatency(this IList<ITraceRouteHop> hops)
        {
            if (hops.Count == 0) return;

            List<IHopResult> hopResults = hops.ToHopResults();

            foreach (IHopResult hopResult in hopResults)
            {
                // If several hops share a TTL, only the first one is updated. A null response time
                // gives a smoothed value of 0, so only the rounding to two decimals survives.
                TraceRouteHop hop = (TraceRouteHop)hops.FirstOrDefault(h => h.Ttl == hopResult.Ttl);
                if (hop is null)
                {
                    continue;
                }

                hop.LatencySmoothed = hopResult.ResponseTime.GetValueOrDefault() / latencyScalingFactor;
            }
        }

        public static List<IHopResult> ToHopResults(this IList<ITraceRouteHop> hops)
        {
            List<IHopResult> list;
            list = new List<IHopResult>();
            // The cast to TraceRouteHop throws if the list holds any other ITraceRouteHop type.
            // Null entries are skipped.
            foreach (TraceRouteHop item in hops)
            {
                TraceRouteHop current = item;
                if (current == null)
                {
                    continue;
                }

                // Latency is scaled by 100 and rounded, e.g. 12.345 becomes 1235. A scaled value
                // of zero becomes null, so it reads as no response.
                long? latencyReduced = ((current.Latency.HasValue) ? new long?(Convert.ToInt64(Math.Round(current.Latency.Value * latencyScalingFactor))) : ((long?)null));
                long? num = latencyReduced;
                long? num2 = ((num.HasValue && num.GetValueOrDefault() == 0) ? ((long?)null) : latencyReduced);
                list.Add(new HopResult
                {
                    IpAddr = current.IpAddress,
                    LostPackets = current.TotalTimeouts,
                    Ttl = current.Ttl,
                    ResponseTime = num2,
                    SentPackets = current.TotalPings
                });
            }

            // Results come back ordered by TTL, whatever the input order.
            return list.OrderBy((IHopResult h) => h.Ttl).ToList();
        }
    }
}
